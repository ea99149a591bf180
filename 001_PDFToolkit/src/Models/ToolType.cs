/*
 * Thirteen tool values, starting with None, from Split through PdfViewer.
 */
namespace PDFToolkit.Models;

public enum ToolType
{
    None,
    Split,
    Merge,
    Compress,
    Protect,
    Unlock,
    Rotate,
    Watermark,
    Sign,
    Ocr,
    ConvertToImages,
    ExtractPages,
    PdfViewer
}
