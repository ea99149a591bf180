using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace PDFToolkit.Services
{
    /// <summary>
    /// An <see cref="ITextExtractionStrategy"/> wrapper that passes every
    /// event on to the inner strategy and, for each rendered text chunk,
    /// records the corrected order of its stored string when it differs,
    /// then applies those fixes to the inner strategy's resultant text.
    /// </summary>
    internal sealed class LigatureAwareStrategy(ITextExtractionStrategy inner) : ITextExtractionStrategy
    {
        private readonly Dictionary<string, string> _fixes = [];

        public void EventOccurred(IEventData data, EventType type)
        {
            // Only text render events are inspected; every event, including these, is still passed
            // to the inner strategy below.
            if (type == EventType.RENDER_TEXT && data is TextRenderInfo info)
            {
                try
                {
                    var stored = info.GetText();
                    var corrected = ArabicGlyphText.Of(info);
                    if (!string.IsNullOrEmpty(stored) && corrected != stored)
                    {
                        // Keyed by the raw stored string, so the last correction seen for
                        // identical text is the one applied to all of its occurrences.
                        _fixes[stored] = corrected;
                    }
                }
                catch
                {
                    // never let this side channel break the real text extraction
                }
            }

            inner.EventOccurred(data, type);
        }

        public ICollection<EventType> GetSupportedEvents() => inner.GetSupportedEvents();

        public string GetResultantText()
        {
            // Fixes are plain string replacements over the whole text, so they also change any
            // matching text that came from other chunks.
            var text = inner.GetResultantText() ?? string.Empty;
            // Longest stored string first, so a shorter group that's
            // a substring of a longer one can't partially match first.
            foreach (var fix in _fixes.OrderByDescending(f => f.Key.Length))
            {
                text = text.Replace(fix.Key, fix.Value);
            }

            return text;
        }
    }
}
