namespace PDFToolkit.Models;

/// <summary>
/// How text is located on a page.
/// Keyword / Regex are direct PDF-text searches. The *WithOCR modes read the page
/// as an image first, for scanned PDFs that have no text layer to search.
/// </summary>
public enum ProcessingMode
{
    /// <summary>
    /// Direct text search finds nothing on scans without a text layer; the OCR modes cover that
    /// case.
    /// </summary>
    Keyword,
    Regex,
    KeywordWithOCR,
    RegexWithOCR
}
