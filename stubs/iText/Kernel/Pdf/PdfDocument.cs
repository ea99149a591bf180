// Replaces iText 7 (not served) for the PDF Toolkit app: PdfDocument. PdfPig reads (page count,
// geometry, text); PDFsharp writes (new documents, stamping, page copies, the object model).
using iText.Kernel.Exceptions;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf;

public class PdfDocument : IDisposable
{
    private readonly PdfReader? _reader;
    private readonly PdfWriter? _writer;
    private UglyToad.PdfPig.PdfDocument? _pig;
    // The document being written: new, or the source opened for modification.
    private readonly Sharp.PdfDocument? _target;
    // The source opened for import, for page copies and the object model of a read-only document.
    private Sharp.PdfDocument? _import;
    private readonly Dictionary<int, PdfPage> _pages = new();
    private readonly Dictionary<Sharp.PdfItem, PdfObject> _wrappers = new(ReferenceEqualityComparer.Instance);
    private readonly List<PdfStream> _touched = new();
    private Dictionary<int, Sharp.PdfObject>? _objectsByNumber;
    private bool _closed;

    /// <summary>Read mode; a user-password file throws BadPasswordException here.</summary>
    public PdfDocument(PdfReader reader)
    {
        _reader = reader;
        _pig = OpenPig(reader.Bytes);
    }

    public PdfDocument(PdfWriter writer)
    {
        _writer = writer;
        _target = new Sharp.PdfDocument();
    }

    public PdfDocument(PdfReader reader, PdfWriter writer) : this(reader, writer, new StampingProperties()) { }

    /// <summary>Stamp mode; any encrypted source throws BadPasswordException (L3).</summary>
    public PdfDocument(PdfReader reader, PdfWriter writer, StampingProperties properties)
    {
        _reader = reader;
        _writer = writer;
        _target = OpenSharp(reader.Bytes, PdfDocumentOpenMode.Modify);
    }

    /// <summary>The PDFsharp document the object model and content walker work on.</summary>
    internal Sharp.PdfDocument Native => _target ?? Import;

    private Sharp.PdfDocument Import => _import ??= OpenSharp(_reader!.Bytes, PdfDocumentOpenMode.Import);

    internal UglyToad.PdfPig.PdfDocument Pig => _pig ??= OpenPig(_reader!.Bytes);

    public int GetNumberOfPages() => _target?.PageCount ?? Pig.NumberOfPages;

    public PdfPage GetPage(int pageNum)
    {
        if (!_pages.TryGetValue(pageNum, out var page)) _pages[pageNum] = page = new PdfPage(this, pageNum);
        return page;
    }

    /// <summary>The pages in the given order, duplicates allowed, with their resources and annotations.</summary>
    public IList<PdfPage> CopyPagesTo(IList<int> pagesToCopy, PdfDocument toDocument)
    {
        var copied = new List<PdfPage>();
        foreach (var n in pagesToCopy)
        {
            toDocument.Native.AddPage(Import.Pages[n - 1]);
            copied.Add(toDocument.GetPage(toDocument.Native.PageCount));
        }
        return copied;
    }

    /// <summary>One more than the highest object number.</summary>
    public int GetNumberOfPdfObjects() => ObjectsByNumber.Count == 0 ? 1 : ObjectsByNumber.Keys.Max() + 1;

    public PdfObject? GetPdfObject(int objNum)
        => ObjectsByNumber.TryGetValue(objNum, out var obj) ? Wrap(obj) : null;

    private Dictionary<int, Sharp.PdfObject> ObjectsByNumber
    {
        get
        {
            if (_objectsByNumber != null) return _objectsByNumber;
            _objectsByNumber = new Dictionary<int, Sharp.PdfObject>();
            foreach (var obj in Native.Internals.GetAllObjects())
                if (obj.Reference != null) _objectsByNumber[obj.Reference.ObjectNumber] = obj;
            return _objectsByNumber;
        }
    }

    public PdfCatalog GetCatalog() => new((PdfDictionary)Wrap(Native.Internals.Catalog)!);

    /// <summary>PDFsharp keeps no trailer object: this one only holds /Info.</summary>
    public PdfDictionary GetTrailer()
    {
        var trailer = new Sharp.PdfDictionary(Native);
        trailer.Elements["/Info"] = Native.Info;
        return (PdfDictionary)Wrap(trailer)!;
    }

    /// <summary>Writes pending canvas bytes, compresses touched streams and saves to the writer's target.</summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        try
        {
            if (_writer == null || _target == null) return;
            var level = _writer.Properties.CompressionLevel;
            if (level == 0)
            {
                _target.Options.NoCompression = true;
                _target.Options.CompressContentStreams = false;
            }
            else
            {
                _target.Options.CompressContentStreams = true;
                if (level >= 9) _target.Options.FlateEncodeMode = Sharp.PdfFlateEncodeMode.BestCompression;
            }
            if (_writer.Properties.Version != null) _target.Version = _writer.Properties.Version.Value;

            foreach (var stream in _touched)
            {
                if (stream.Output != null)
                {
                    var bytes = stream.Output.ToArray();
                    if (stream.Native.Stream == null) stream.Native.CreateStream(bytes);
                    else stream.Native.Stream.Value = bytes;
                }
                if ((stream.CompressionLevel ?? level) != 0 && stream.Native.Stream is { Length: > 0 }
                    && !stream.Native.Elements.ContainsKey("/Filter"))
                    stream.Native.Stream.Zip();
            }
            _writer.Save(_target);
        }
        finally
        {
            _pig?.Dispose();
            _import?.Dispose();
            _target?.Dispose();
        }
    }

    public void Dispose() => Close();

    /// <summary>A stream whose data or compression changed, settled at Close.</summary>
    internal void Touch(PdfStream stream)
    {
        if (!_touched.Contains(stream)) _touched.Add(stream);
    }

    /// <summary>The one façade of a PDFsharp item in this document (references resolved).</summary>
    internal PdfObject? Wrap(Sharp.PdfItem? item)
    {
        item = Resolve(item);
        switch (item)
        {
            case null:
                return null;
            case Sharp.PdfName name:
                return new PdfName(name.Value.TrimStart('/'));
            case Sharp.PdfInteger n: return new PdfNumber(n.Value);
            case Sharp.PdfLongInteger n: return new PdfNumber(n.Value);
            case Sharp.PdfReal n: return new PdfNumber(n.Value);
            case Sharp.PdfIntegerObject n: return new PdfNumber(n.Value);
            case Sharp.PdfLongIntegerObject n: return new PdfNumber(n.Value);
            case Sharp.PdfRealObject n: return new PdfNumber(n.Value);
        }
        if (_wrappers.TryGetValue(item, out var wrapper)) return wrapper;
        wrapper = item switch
        {
            Sharp.PdfDictionary { Stream: not null } d => new PdfStream(this, d),
            Sharp.PdfDictionary d => new PdfDictionary(this, d),
            Sharp.PdfArray a => new PdfArray(this, a),
            _ => new PdfOtherObject(item),
        };
        return _wrappers[item] = wrapper;
    }

    internal static Sharp.PdfItem? Resolve(Sharp.PdfItem? item)
        => item is Sharp.Advanced.PdfReference reference ? reference.Value : item;

    private static UglyToad.PdfPig.PdfDocument OpenPig(byte[] bytes)
    {
        try
        {
            return UglyToad.PdfPig.PdfDocument.Open(bytes, new ParsingOptions { SkipMissingFonts = true });
        }
        catch (PdfDocumentEncryptedException ex)
        {
            throw new BadPasswordException(ex.Message);
        }
    }

    // A damaged xref table that PdfPig reads leniently still fails here: PDFsharp does not rebuild it (L5).
    private static Sharp.PdfDocument OpenSharp(byte[] bytes, PdfDocumentOpenMode mode)
    {
        Sharp.PdfDocument? document;
        try
        {
            // A file that needs a password asks the provider; aborting makes Open return null.
            document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytes), mode, args => args.Abort = true);
        }
        catch (PdfReaderException ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            throw new BadPasswordException(ex.Message);
        }
        return document ?? throw new BadPasswordException(mode == PdfDocumentOpenMode.Modify
            ? "An encrypted document cannot be stamped."
            : "A password is required to open the document.");
    }
}

public class PdfCatalog
{
    private readonly PdfDictionary _dictionary;

    internal PdfCatalog(PdfDictionary dictionary) => _dictionary = dictionary;

    public PdfDictionary GetPdfObject() => _dictionary;
}
