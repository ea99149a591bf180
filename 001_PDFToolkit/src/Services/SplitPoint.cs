/*
 * Plain data holders for tag-based splitting. TagOccurrence records a tag found on one page with
 * its extracted value and the page text. SplitPoint pairs a start and end page with tag values and
 * a suggested filename.
 */
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace PDFToolkit.Services;

public class TagOccurrence
{
    public int PageNumber { get; set; }
    public string TagName { get; set; } = string.Empty;
    public string ExtractedValue { get; set; } = string.Empty;
    public string FullText { get; set; } = string.Empty;
}

public class SplitPoint
{
    public int StartPage { get; set; }
    public int EndPage { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public Dictionary<string, string> TagValues { get; set; } = new();
    public string SuggestedFilename { get; set; } = string.Empty;
}
