using System.Text.RegularExpressions;

namespace PDFToolkit.Models;

/// <summary>
/// A block of text found on a page by auto-detection. Coordinates are fractions of the page as
/// shown, with Y1 at the top; PageWidth and PageHeight are in PDF units.
/// </summary>
public class TextBlock : Services.TextBlockInfo
{
    /// <summary>
    /// Text without bidi and zero-width marks (U+200E/F, U+202A–202E, U+2066–2069, U+FEFF), with
    /// whitespace runs collapsed to one space and trimmed.
    /// </summary>
    public string SanitizedText()
    {
        var text = Regex.Replace(Text ?? string.Empty, "[\u200E\u200F\u202A-\u202E\u2066-\u2069\uFEFF]", string.Empty);
        return Regex.Replace(text, @"\s+", " ").Trim();
    }
}
