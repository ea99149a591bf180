// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Pdf.Action (URI actions only).
namespace iText.Kernel.Pdf.Action;

public class PdfAction
{
    internal string Uri { get; }

    private PdfAction(string uri) => Uri = uri;

    public static PdfAction CreateURI(string uri) => new(uri);
}
