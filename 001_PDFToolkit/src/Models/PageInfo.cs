/*
 * Holds the data kept for one page: its text, whether it starts a document, a suggested name and
 * OCR use.
 */
namespace PDFToolkit.Models
{
    public class PageInfo
    {
        public int PageNumber { get; set; }
        public string TextContent { get; set; } = string.Empty;
        public bool IsDocumentStart { get; set; }
        public string? SuggestedFileName { get; set; }
        public bool UsedOCR { get; set; }
    }
}
