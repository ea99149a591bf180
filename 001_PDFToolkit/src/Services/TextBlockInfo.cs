/*
 * Holds one extracted text block, its box given as fractions of the page size with Y counted from
 * the top.
 */
namespace PDFToolkit.Services;

public class TextBlockInfo
{
    public string Text { get; set; } = string.Empty;
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }
}
