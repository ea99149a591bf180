using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace PDFToolkit.Services
{
    /// <summary>
    /// Helpers for Arabic glyph groups whose extracted text comes out in
    /// visual rather than logical order.
    /// </summary>
    internal static class ArabicGlyphText
    {
        private const char Lam = '\u0644';

        private static bool IsAlef(char c) =>
            c == '\u0622' || c == '\u0623' || c == '\u0625' || c == '\u0627' || c == '\u0671';

        private static bool IsArabic(char c) =>
            (c >= '\u0600' && c <= '\u06FF') || // Arabic
            (c >= '\uFB50' && c <= '\uFDFF') || // Arabic Presentation Forms-A
            (c >= '\uFE70' && c <= '\uFEFF');   // Arabic Presentation Forms-B

        /// <summary>
        /// The text of one render event, glyph group by glyph group: a group of two or more
        /// characters holding Arabic goes through <see cref="VisualToLogical"/>, any other group is kept.
        /// Without per-glyph infos the event's own text is returned. Never null.
        /// </summary>
        public static string Of(TextRenderInfo info)
        {
            var glyphs = info.GetCharacterRenderInfos();
            if (glyphs == null || glyphs.Count == 0)
                return info.GetText() ?? string.Empty;

            var text = new System.Text.StringBuilder();
            foreach (var glyph in glyphs)
            {
                var t = glyph.GetText() ?? string.Empty;
                text.Append(t.Length >= 2 && t.Any(IsArabic) ? VisualToLogical(t) : t);
            }
            return text.ToString();
        }

        /// <summary>
        /// Visual -> logical for one glyph group: a two-character lam+alef
        /// group always comes out as alef followed by lam, anything else is
        /// simply reversed.
        /// </summary>
        private static string VisualToLogical(string glyph)
        {
            // Matches lam+alef in either order, because the visual order of the pair differs from
            // the logical one.
            if (glyph.Length == 2 && (glyph[0] == Lam && IsAlef(glyph[1]) || glyph[1] == Lam && IsAlef(glyph[0])))
            {
                // Always yields lam first when read logically: for example alef+lam and lam+alef
                // both become the same two-char string here.
                return new string([glyph[0] == Lam ? glyph[1] : glyph[0], Lam]);
            }

            var chars = glyph.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }
}
