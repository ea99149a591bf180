// Replaces iText 7 (not served) for the PDF Toolkit app: PdfPage (geometry from PdfPig, changes through
// PDFsharp) and PdfResources.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Annot;
using UglyToad.PdfPig.Tokens;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf;

public class PdfPage
{
    private readonly PdfDocument _document;
    private readonly int _number;
    private Rectangle? _cropBox, _mediaBox;
    private int _rotation;
    private PdfResources? _resources;

    internal PdfPage(PdfDocument document, int number)
    {
        _document = document;
        _number = number;
    }

    /// <summary>The page as PdfPig reads it (letters relative to the crop box, turned by /Rotate).</summary>
    internal UglyToad.PdfPig.Content.Page PigPage => _document.Pig.GetPage(_number);

    internal Sharp.PdfPage NativePage => _document.Native.Pages[_number - 1];

    internal PdfDocument Document => _document;

    /// <summary>The CropBox in user space, or the MediaBox when there is none.</summary>
    public Rectangle GetCropBox()
    {
        LoadGeometry();
        return _cropBox!;
    }

    public Rectangle GetPageSize()
    {
        LoadGeometry();
        return _mediaBox!;
    }

    /// <summary>0..359, inherited from the page tree.</summary>
    public int GetRotation()
    {
        LoadGeometry();
        return _rotation;
    }

    private void LoadGeometry()
    {
        if (_cropBox != null) return;
        var page = PigPage;
        _cropBox = InheritedCropBox(page.Dictionary) ?? ToRectangle(page.CropBox.Bounds);
        _mediaBox = ToRectangle(page.MediaBox.Bounds);
        _rotation = ((page.Rotation.Value % 360) + 360) % 360;
    }

    /// <summary>
    /// A /CropBox inherited from the page tree: PdfPig reads only the page's own (otherwise it falls
    /// back to the MediaBox).
    /// </summary>
    private Rectangle? InheritedCropBox(DictionaryToken page)
    {
        if (page.ContainsKey(NameToken.CropBox)) return null;
        var node = page;
        for (int depth = 0; depth < 64; depth++)
        {
            if (!node.TryGet(NameToken.Parent, out IndirectReferenceToken parent)
                || _document.Pig.Structure.GetObject(parent.Data).Data is not DictionaryToken next) return null;
            node = next;
            if (!node.TryGet(NameToken.CropBox, out ArrayToken box)) continue;
            var v = box.Data.OfType<NumericToken>().Select(n => n.Double).ToArray();
            return v.Length != 4 ? null : new Rectangle((float)Math.Min(v[0], v[2]), (float)Math.Min(v[1], v[3]),
                                                        (float)Math.Abs(v[2] - v[0]), (float)Math.Abs(v[3] - v[1]));
        }
        return null;
    }

    private static Rectangle ToRectangle(UglyToad.PdfPig.Core.PdfRectangle r)
        => new((float)r.Left, (float)r.Bottom, (float)r.Width, (float)r.Height);

    public PdfStream NewContentStreamBefore() => NewContentStream(NativePage.Contents.PrependContent());

    public PdfStream NewContentStreamAfter() => NewContentStream(NativePage.Contents.AppendContent());

    private PdfStream NewContentStream(Sharp.Advanced.PdfContent content)
    {
        content.CreateStream(Array.Empty<byte>());
        var stream = (PdfStream)_document.Wrap(content)!;
        _document.Touch(stream);
        return stream;
    }

    public PdfResources GetResources() => _resources ??= new PdfResources(_document, NativePage.Resources);

    public PdfDocument GetDocument() => _document;

    public PdfDictionary GetPdfObject() => (PdfDictionary)_document.Wrap(NativePage)!;

    public PdfPage AddAnnotation(PdfAnnotation annotation)
    {
        NativePage.Annotations.Add(annotation.ToNative(_document.Native));
        return this;
    }
}

public class PdfResources
{
    private readonly PdfDocument _document;
    private readonly Sharp.Advanced.PdfResources _native;

    internal PdfResources(PdfDocument document, Sharp.Advanced.PdfResources native)
    {
        _document = document;
        _native = native;
    }

    internal PdfDocument Document => _document;

    /// <summary>
    /// The name of an indirect object under /Resources/category (e.g. Font, XObject): its existing
    /// name, or a new unused one.
    /// </summary>
    internal string NameOf(string category, Sharp.PdfObject obj, string prefix)
    {
        if (PdfDocument.Resolve(_native.Elements["/" + category]) is not Sharp.PdfDictionary names)
        {
            names = new Sharp.PdfDictionary(_document.Native);
            _native.Elements["/" + category] = names;
        }
        foreach (var key in names.Elements.Keys)
            if (ReferenceEquals(PdfDocument.Resolve(names.Elements[key]), obj)) return key;
        string name;
        int i = 1;
        while (names.Elements.ContainsKey(name = "/" + prefix + i)) i++;
        names.Elements[name] = obj.ReferenceNotNull;
        return name;
    }
}
