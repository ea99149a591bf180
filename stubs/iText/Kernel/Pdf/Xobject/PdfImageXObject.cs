// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Pdf.Xobject. An image from an
// image file becomes a PDFsharp image XObject (alpha as /SMask) in each document it is drawn into; an
// existing image stream gives its pixels back as a JPEG or PNG file.
using System.Buffers.Binary;
using System.IO.Compression;
using iText.IO.Image;
using iText.Kernel.Exceptions;
using PdfSharp.Drawing;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf.Xobject;

public abstract class PdfXObject
{
    /// <summary>The resource name under which the XObject is drawn with these resources.</summary>
    internal abstract string NameIn(PdfResources resources);
}

public class PdfImageXObject : PdfXObject
{
    private readonly ImageData? _image;
    private readonly PdfStream? _stream;
    private readonly Dictionary<Sharp.PdfDocument, Sharp.Advanced.PdfImage> _perDocument = new(ReferenceEqualityComparer.Instance);

    public PdfImageXObject(ImageData image) => _image = image;

    public PdfImageXObject(PdfStream pdfStream) => _stream = pdfStream;

    /// <summary>The image stream this XObject was made from.</summary>
    public PdfStream GetPdfObject() => _stream!;

    internal override string NameIn(PdfResources resources)
    {
        if (_stream != null) return resources.NameOf("XObject", _stream.Native, "Im");
        var document = resources.Document.Native;
        if (!_perDocument.TryGetValue(document, out var native))
        {
            _perDocument[document] = native = new Sharp.Advanced.PdfImage(document, XImage.FromStream(new MemoryStream(_image!.Bytes)));
            document.Internals.AddObject(native);
        }
        return resources.NameOf("XObject", native, "Im");
    }

    /// <summary>
    /// An image file of the stream: the JPEG itself when the last filter is DCTDecode, otherwise a PNG
    /// of the decoded samples (gray, RGB, ICCBased with 1 or 3 components, or Indexed over those).
    /// </summary>
    public byte[] GetImageBytes(bool decoded = true)
    {
        var native = _stream!.Native;
        if (!decoded) return native.Stream.Value;

        var filters = PdfDocument.Resolve(native.Elements["/Filter"]) switch
        {
            Sharp.PdfName one => new List<string> { one.Value },
            Sharp.PdfArray many => many.Elements.Select(f => (PdfDocument.Resolve(f) as Sharp.PdfName)?.Value ?? "").ToList(),
            _ => new List<string>(),
        };
        if (filters.Count > 0 && filters[^1] == "/DCTDecode")
        {
            var jpeg = native.Stream.Value;
            foreach (var filter in filters.Take(filters.Count - 1))
                jpeg = Sharp.Filters.Filtering.Decode(jpeg, filter) ?? throw new PdfException("Cannot decode " + filter + ".");
            return jpeg;
        }

        int width = native.Elements.GetInteger("/Width");
        int height = native.Elements.GetInteger("/Height");
        int bits = native.Elements.ContainsKey("/BitsPerComponent") ? native.Elements.GetInteger("/BitsPerComponent") : 8;
        var colorSpace = PdfDocument.Resolve(native.Elements["/ColorSpace"]);
        byte[]? palette = null;
        int components = Components(colorSpace);
        if (components == 0 && colorSpace is Sharp.PdfArray { Elements.Count: 4 } indexed
            && (PdfDocument.Resolve(indexed.Elements[0]) as Sharp.PdfName)?.Value is "/Indexed" or "/I")
        {
            palette = Palette(indexed);
            components = 1;
        }
        if (components == 0) throw new PdfException("Unsupported image colour space.");
        return Png(native.Stream.UnfilteredValue, width, height, bits, components, palette);
    }

    /// <summary>1 = gray, 3 = RGB, 0 = anything else.</summary>
    private static int Components(Sharp.PdfItem? colorSpace)
    {
        if (colorSpace is Sharp.PdfName name)
            return name.Value switch { "/DeviceGray" or "/CalGray" or "/G" => 1, "/DeviceRGB" or "/CalRGB" or "/RGB" => 3, _ => 0 };
        if (colorSpace is not Sharp.PdfArray { Elements.Count: > 0 } array) return 0;
        return (PdfDocument.Resolve(array.Elements[0]) as Sharp.PdfName)?.Value switch
        {
            "/CalGray" => 1,
            "/CalRGB" => 3,
            "/ICCBased" => (PdfDocument.Resolve(array.Elements[1]) as Sharp.PdfDictionary)?.Elements.GetInteger("/N") switch { 1 => 1, 3 => 3, _ => 0 },
            _ => 0,
        };
    }

    /// <summary>[/Indexed base hival lookup] as RGB triples.</summary>
    private static byte[] Palette(Sharp.PdfArray indexed)
    {
        int baseComponents = Components(PdfDocument.Resolve(indexed.Elements[1]));
        if (baseComponents == 0) throw new PdfException("Unsupported base colour space of an indexed image.");
        int entries = ((Sharp.PdfInteger)PdfDocument.Resolve(indexed.Elements[2])!).Value + 1;
        var lookup = PdfDocument.Resolve(indexed.Elements[3]) switch
        {
            Sharp.PdfString s => s.Value.Select(c => (byte)c).ToArray(),
            Sharp.PdfDictionary { Stream: not null } d => d.Stream.UnfilteredValue,
            _ => throw new PdfException("Unsupported lookup of an indexed image."),
        };
        var rgb = new byte[entries * 3];
        for (int i = 0; i < entries; i++)
            for (int c = 0; c < 3; c++)
            {
                int at = i * baseComponents + (baseComponents == 1 ? 0 : c);
                rgb[i * 3 + c] = at < lookup.Length ? lookup[at] : (byte)0;
            }
        return rgb;
    }

    private static byte[] Png(byte[] samples, int width, int height, int bits, int components, byte[]? palette)
    {
        int rowBytes = (width * components * bits + 7) / 8;
        using var idat = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[rowBytes];
            for (int y = 0; y < height; y++)
            {
                Array.Clear(row);
                int from = y * rowBytes;
                if (from < samples.Length) Array.Copy(samples, from, row, 0, Math.Min(rowBytes, samples.Length - from));
                zlib.WriteByte(0); // filter type None
                zlib.Write(row);
            }
        }

        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = (byte)bits;
        header[9] = (byte)(palette != null ? 3 : components == 1 ? 0 : 2);
        Chunk(png, "IHDR", header);
        if (palette != null) Chunk(png, "PLTE", palette);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        png.Write(head);
        png.Write(data);
        uint crc = 0xFFFFFFFF;
        foreach (var b in head.Skip(4).Concat(data))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        var tail = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
        png.Write(tail);
    }
}
