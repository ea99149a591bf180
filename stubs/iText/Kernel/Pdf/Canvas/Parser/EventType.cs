// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Pdf.Canvas.Parser.EventType.
namespace iText.Kernel.Pdf.Canvas.Parser;

public enum EventType
{
    RENDER_TEXT,
    RENDER_IMAGE,
}
