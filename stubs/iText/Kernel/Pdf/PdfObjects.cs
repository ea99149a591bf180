// Replaces iText 7 (not served) for the PDF Toolkit app: the iText.Kernel.Pdf object model, as
// façades over PDFsharp items. PdfDocument.Wrap keeps one façade per PDFsharp object, so a façade can
// be used as a dictionary key. Indirect references are resolved on every Get.
using System.Collections;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf;

public abstract class PdfObject
{
    /// <summary>The PDFsharp item to store in a dictionary or array of the given document.</summary>
    internal abstract Sharp.PdfItem ToNative(Sharp.PdfDocument document);
}

/// <summary>A value the callers never look into (string, boolean, null, …): it only has to exist.</summary>
internal sealed class PdfOtherObject : PdfObject
{
    private readonly Sharp.PdfItem _item;

    internal PdfOtherObject(Sharp.PdfItem item) => _item = item;

    internal override Sharp.PdfItem ToNative(Sharp.PdfDocument document) => _item;
}

public class PdfName : PdfObject
{
    public static readonly PdfName BitsPerComponent = new("BitsPerComponent");
    public static readonly PdfName ColorSpace = new("ColorSpace");
    public static readonly PdfName Creator = new("Creator");
    public static readonly PdfName DCTDecode = new("DCTDecode");
    public static readonly PdfName Decode = new("Decode");
    public static readonly PdfName DecodeParms = new("DecodeParms");
    public static readonly PdfName DeviceGray = new("DeviceGray");
    public static readonly PdfName DeviceRGB = new("DeviceRGB");
    public static readonly PdfName Filter = new("Filter");
    public static readonly PdfName FlateDecode = new("FlateDecode");
    public static readonly PdfName Height = new("Height");
    public static readonly PdfName Image = new("Image");
    public static readonly PdfName ImageMask = new("ImageMask");
    public static readonly PdfName Info = new("Info");
    public static readonly PdfName Mask = new("Mask");
    public static readonly PdfName Metadata = new("Metadata");
    public static readonly PdfName N = new("N");
    public static readonly PdfName ObjStm = new("ObjStm");
    public static readonly PdfName PieceInfo = new("PieceInfo");
    public static readonly PdfName Subtype = new("Subtype");
    public static readonly PdfName Thumb = new("Thumb");
    public static readonly PdfName Type = new("Type");
    public static readonly PdfName Width = new("Width");
    public static readonly PdfName XObject = new("XObject");
    public static readonly PdfName XRef = new("XRef");

    private readonly string _value;

    internal PdfName(string value) => _value = value;

    /// <summary>The name without its leading slash.</summary>
    public string GetValue() => _value;

    /// <summary>The PDFsharp dictionary key, with the slash.</summary>
    internal string Key => "/" + _value;

    public override bool Equals(object? obj) => obj is PdfName other && other._value == _value;

    public override int GetHashCode() => _value.GetHashCode();

    internal override Sharp.PdfItem ToNative(Sharp.PdfDocument document) => new Sharp.PdfName(Key);
}

public class PdfNumber : PdfObject
{
    private readonly double _value;

    public PdfNumber(int value) => _value = value;

    internal PdfNumber(double value) => _value = value;

    public int IntValue() => (int)_value;

    internal override Sharp.PdfItem ToNative(Sharp.PdfDocument document)
        => _value == Math.Floor(_value) && Math.Abs(_value) <= int.MaxValue
            ? new Sharp.PdfInteger((int)_value)
            : new Sharp.PdfReal(_value);
}

public class PdfDictionary : PdfObject
{
    internal readonly PdfDocument Document;
    internal readonly Sharp.PdfDictionary Native;

    internal PdfDictionary(PdfDocument document, Sharp.PdfDictionary native)
    {
        Document = document;
        Native = native;
    }

    public PdfObject? Get(PdfName key) => Document.Wrap(Native.Elements[key.Key]);

    public PdfNumber? GetAsNumber(PdfName key) => Get(key) as PdfNumber;

    public PdfName? GetAsName(PdfName key) => Get(key) as PdfName;

    public PdfDictionary? GetAsDictionary(PdfName key) => Get(key) as PdfDictionary;

    public bool? GetAsBool(PdfName key) => PdfDocument.Resolve(Native.Elements[key.Key]) switch
    {
        Sharp.PdfBoolean b => b.Value,
        Sharp.PdfBooleanObject b => b.Value,
        _ => null,
    };

    public bool ContainsKey(PdfName key) => Native.Elements.ContainsKey(key.Key);

    public void Put(PdfName key, PdfObject value) => Native.Elements[key.Key] = value.ToNative(Document.Native);

    public void Remove(PdfName key)
    {
        // PDFsharp writes its own /Creator into a document information dictionary that lacks one,
        // so an empty /Creator is the closest it allows (L4).
        if (Native is Sharp.PdfDocumentInformation info && key.Equals(PdfName.Creator)) info.Creator = "";
        else Native.Elements.Remove(key.Key);
    }

    internal override Sharp.PdfItem ToNative(Sharp.PdfDocument document)
        => (Sharp.PdfItem?)Native.Reference ?? Native;
}

public class PdfStream : PdfDictionary
{
    /// <summary>Set by SetCompressionLevel; null means the writer's level.</summary>
    internal int? CompressionLevel;

    /// <summary>Bytes a PdfCanvas writes; they become the stream's data when the document closes.</summary>
    internal MemoryStream? Output;

    internal PdfStream(PdfDocument document, Sharp.PdfDictionary native) : base(document, native) { }

    /// <summary>decoded: the data with all filters undone; otherwise the bytes as stored.</summary>
    public byte[] GetBytes(bool decoded)
        => Native.Stream == null ? Array.Empty<byte>() : decoded ? Native.Stream.UnfilteredValue : Native.Stream.Value;

    /// <summary>The data are taken as raw: /Filter and /DecodeParms are dropped.</summary>
    public void SetData(byte[] bytes)
    {
        if (Native.Stream == null) Native.CreateStream(bytes);
        else Native.Stream.Value = bytes;
        Native.Elements.Remove("/Filter");
        Native.Elements.Remove("/DecodeParms");
        Document.Touch(this);
    }

    /// <summary>0 stores the data as they are; any other level flates unfiltered data when the document closes.</summary>
    public void SetCompressionLevel(int compressionLevel)
    {
        CompressionLevel = compressionLevel;
        Document.Touch(this);
    }
}

public class PdfArray : PdfObject, IEnumerable<PdfObject>
{
    private readonly PdfDocument? _document;
    private readonly Sharp.PdfArray? _native;
    private readonly float[]? _values;

    public PdfArray(float[] values) => _values = values;

    internal PdfArray(PdfDocument document, Sharp.PdfArray native)
    {
        _document = document;
        _native = native;
    }

    public int Size() => _native?.Elements.Count ?? _values!.Length;

    public PdfObject? Get(int index)
        => _native != null ? _document!.Wrap(_native.Elements[index]) : new PdfNumber(_values![index]);

    public IEnumerator<PdfObject> GetEnumerator()
    {
        for (int i = 0; i < Size(); i++)
            if (Get(i) is { } item) yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override Sharp.PdfItem ToNative(Sharp.PdfDocument document)
    {
        if (_native != null) return (Sharp.PdfItem?)_native.Reference ?? _native;
        return new Sharp.PdfArray(document, _values!.Select(v => (Sharp.PdfItem)new Sharp.PdfReal(v)).ToArray());
    }
}
