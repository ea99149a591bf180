namespace PDFToolkit.Models;

/// <summary>
/// A named page area whose text fills {macro:Name} in file names. Corners are 0..1 fractions of
/// the page with a top-left origin, like SplitTag's; the area is read on each part's first page.
/// </summary>
public class TextMacro
{
    public string Name { get; set; } = string.Empty;
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public string SearchText { get; set; } = string.Empty;
}
