// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Pdf.Annot. The annotation is
// built as a PDFsharp link annotation when it is added to a page.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Action;
using PdfSharp.Drawing;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf.Annot;

public abstract class PdfAnnotation
{
    private protected readonly Rectangle Rect;
    private PdfArray? _border;

    private protected PdfAnnotation(Rectangle rect) => Rect = rect;

    public PdfAnnotation SetBorder(PdfArray border)
    {
        _border = border;
        return this;
    }

    /// <summary>The PDFsharp annotation for the target document.</summary>
    internal Sharp.Annotations.PdfAnnotation ToNative(Sharp.PdfDocument document)
    {
        var annotation = Create();
        if (_border != null) annotation.Elements["/Border"] = _border.ToNative(document);
        return annotation;
    }

    private protected abstract Sharp.Annotations.PdfAnnotation Create();

    /// <summary>The rectangle in user space.</summary>
    private protected Sharp.PdfRectangle NativeRect()
        => new(new XPoint(Rect.GetX(), Rect.GetY()), new XPoint(Rect.GetX() + Rect.GetWidth(), Rect.GetY() + Rect.GetHeight()));
}

public class PdfLinkAnnotation : PdfAnnotation
{
    private PdfAction? _action;

    public PdfLinkAnnotation(Rectangle rect) : base(rect) { }

    public PdfLinkAnnotation SetAction(PdfAction action)
    {
        _action = action;
        return this;
    }

    private protected override Sharp.Annotations.PdfAnnotation Create()
    {
        if (_action != null) return Sharp.Annotations.PdfLinkAnnotation.CreateWebLink(NativeRect(), _action.Uri);
        var link = new Sharp.Annotations.PdfLinkAnnotation();
        link.Elements["/Rect"] = NativeRect();
        return link;
    }
}
