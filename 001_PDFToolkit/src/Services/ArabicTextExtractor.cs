using System;
using System.Collections.Generic;
using System.Linq;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace PDFToolkit.Services;

/// <summary>
/// Extracts text from Arabic PDFs and outputs proper order for RTL text.
/// Lines are built by grouping chunks on their vertical center; chunks on a line
/// that lie close together are merged without a space, others are joined with a space.
/// </summary>
public class ArabicTextExtractor : ITextExtractionStrategy
{
    // --- Entry points ---

    public void EventOccurred(IEventData data, EventType type)
    {
        if (type != EventType.RENDER_TEXT) return;
        if (data is not TextRenderInfo textInfo) return;

        var text = textInfo.GetText();
        if (string.IsNullOrWhiteSpace(text)) return;

        var baseline  = textInfo.GetBaseline();
        var ascent    = textInfo.GetAscentLine();
        var descent   = textInfo.GetDescentLine();

        // The box spans baseline, ascent and descent start and end points, so it holds even for
        // rotated text or a descending run; X values come from index 0, Y from index 1.
        float minX = Math.Min(Math.Min(baseline.GetStartPoint().Get(0), baseline.GetEndPoint().Get(0)),
                     Math.Min(Math.Min(ascent.GetStartPoint().Get(0), ascent.GetEndPoint().Get(0)),
                              Math.Min(descent.GetStartPoint().Get(0), descent.GetEndPoint().Get(0))));
        float maxX = Math.Max(Math.Max(baseline.GetStartPoint().Get(0), baseline.GetEndPoint().Get(0)),
                     Math.Max(Math.Max(ascent.GetStartPoint().Get(0), ascent.GetEndPoint().Get(0)),
                              Math.Max(descent.GetStartPoint().Get(0), descent.GetEndPoint().Get(0))));
        float minY = Math.Min(Math.Min(baseline.GetStartPoint().Get(1), baseline.GetEndPoint().Get(1)),
                     Math.Min(Math.Min(ascent.GetStartPoint().Get(1), ascent.GetEndPoint().Get(1)),
                              Math.Min(descent.GetStartPoint().Get(1), descent.GetEndPoint().Get(1))));
        float maxY = Math.Max(Math.Max(baseline.GetStartPoint().Get(1), baseline.GetEndPoint().Get(1)),
                     Math.Max(Math.Max(ascent.GetStartPoint().Get(1), ascent.GetEndPoint().Get(1)),
                              Math.Max(descent.GetStartPoint().Get(1), descent.GetEndPoint().Get(1))));

        // CenterY is what lines are grouped on; MinX and MaxX decide ordering and merging. A chunk
        // counts as Arabic if it holds any character from U+0600 to U+06FF, digits included.
        _chunks.Add(new TextChunk
        {
            Text = text,
            MinX = minX, MaxX = maxX,
            MinY = minY, MaxY = maxY,
            CenterY = (minY + maxY) / 2f,
            IsArabic = IsArabicContent(text)
        });
    }

    public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT };

    // --- Public API for page extractor ---

    public string GetResultantText()
    {
        if (_chunks.Count == 0) return string.Empty;
        return BuildOrderedText(_chunks);
    }

    /// <summary>
    /// Extracts text from a rectangular region of a page.
    /// rect is in iText coordinates (Y-up, origin bottom-left).
    /// pageWidth/Height used only for block coordinate conversion (not text extraction).
    /// </summary>
    public static string ExtractFromRectangle(PdfPage page, iText.Kernel.Geom.Rectangle rect, float pageWidth, float pageHeight)
    {
        var extractor = new ArabicTextExtractor();
        // These two fields are set but not read by BuildOrderedText; text order depends only on
        // chunk positions.
        extractor._pageWidth = pageWidth;
        extractor._pageHeight = pageHeight;
        // Only chunks the region filter passes reach EventOccurred, so the result covers just the
        // rectangle given in PDF user space.
        var filter = new iText.Kernel.Pdf.Canvas.Parser.Filter.TextRegionEventFilter(rect);
        var filtered = new FilteredTextEventListener(extractor, filter);
        return PdfTextExtractor.GetTextFromPage(page, filtered);
    }

    /// <summary>
    /// Extracts structured text blocks from a page using adaptive chunk merging.
    /// Returns blocks with coordinates in PDFGrid space (Y-down, origin top-left, normalized 0..1).
    /// Chunk text on Arabic lines is passed through FixCharOrder so that editors
    /// display the Arabic text in logical order.
    /// </summary>
    public static List<TextBlockInfo> ExtractBlocks(PdfPage page)
    {
        var detector = new TextBlockDetector();
        PdfTextExtractor.GetTextFromPage(page, detector);
        var pageSize = page.GetPageSize();
        return detector.MergeChunksAdaptive(pageSize.GetWidth(), pageSize.GetHeight(), pageSize.GetLeft(), pageSize.GetBottom());
    }

    // --- Private ---

    private float _pageWidth;
    private float _pageHeight;

    private readonly List<TextChunk> _chunks = new();

    private string BuildOrderedText(List<TextChunk> chunks)
    {
        if (chunks.Count == 0) return string.Empty;
        // PDF Y grows upward, so sorting by CenterY descending reads lines from the top of the
        // page down.
        var sorted   = chunks.OrderByDescending(c => c.CenterY).ToList();
        var lines    = new List<List<TextChunk>>();
        var curLine  = new List<TextChunk> { sorted[0] };
        for (int i = 1; i < sorted.Count; i++)
        {
            // Each chunk is compared with the last chunk added to the line, not the first, so a
            // slowly drifting run can chain into one line. Centers 100, 104 and 108 all join, even
            // though 100 and 108 are 8 apart.
            if (Math.Abs(sorted[i].CenterY - curLine[^1].CenterY) < 5f) curLine.Add(sorted[i]);
            else { lines.Add(curLine); curLine = new List<TextChunk> { sorted[i] }; }
        }
        lines.Add(curLine);

        var allLines = new List<string>();
        foreach (var line in lines)
        {
            // One Arabic chunk makes the whole line right-to-left, so Latin words on a mixed line
            // are also ordered by descending MaxX; only Arabic words are reversed.
            bool hasArabic = line.Any(c => c.IsArabic);
            var ordered = hasArabic
                ? line.OrderByDescending(c => c.MaxX).ToList()
                : line.OrderBy(c => c.MinX).ToList();

            // This overwrites Text on the stored chunks. Calling GetResultantText twice reverses
            // Arabic chunks back again, and merging below also changes their bounds.
            for (int i = 0; i < ordered.Count; i++)
                ordered[i].Text = FixCharOrder(ordered[i].Text, hasArabic);

            // Merge adjacent chunks that are close — small threshold
            var merged = new List<TextChunk> { ordered[0] };
            for (int i = 1; i < ordered.Count; i++)
            {
                // The gap is measured in reading direction: for RTL it runs from the left edge of
                // the merged run to the right edge of the next chunk. Overlapping chunks give a
                // negative gap and always merge.
                float gap = hasArabic
                    ? merged[^1].MinX - ordered[i].MaxX
                    : ordered[i].MinX - merged[^1].MaxX;
                // 8 is in PDF units whatever the font size, so large type with real word spaces
                // under 8 units runs words together.
                if (gap < 8f) // only merge if no real space between
                {
                    merged[^1].MaxX   = Math.Max(merged[^1].MaxX,   ordered[i].MaxX);
                    merged[^1].MinX   = Math.Min(merged[^1].MinX,   ordered[i].MinX);
                    merged[^1].MinY   = Math.Min(merged[^1].MinY,   ordered[i].MinY);
                    merged[^1].MaxY   = Math.Max(merged[^1].MaxY,   ordered[i].MaxY);
                    merged[^1].Text  += ordered[i].Text; // no space — stays within word
                }
                else merged.Add(ordered[i]);
            }

            // Both branches join with a single space; line direction only affects chunk order.
            string lineText = hasArabic
                ? string.Join(" ", merged.Select(c => c.Text))
                : string.Join(" ", merged.Select(c => c.Text));
            allLines.Add(lineText);
        }
        return string.Join("\n", allLines);
    }

    private static string FixCharOrder(string text, bool isArabicLine)
    {
        // Empty, whitespace-only and one-character strings come back unchanged, as reversing them
        // would change nothing.
        if (string.IsNullOrWhiteSpace(text) || text.Length < 2) return text;

        // Arabic words on Arabic and Hebrew lines: reverse their characters so text reads correctly.
        // iText extracts Arabic glyphs in visual order (left-to-right as rendered),
        // but PDF viewers render RTL text right-to-left. Reversing the string
        // converts visual order to logical order. Latin words and numbers are already in
        // logical order and stay as they are.
        if (!isArabicLine || !IsArabicWord(text)) return text;

        // Reversal works on UTF-16 code units, so surrogate pairs and combining marks are reversed
        // too. "abc" becomes "cba".
        return new string(text.Reverse().ToArray());
    }

    private static bool IsArabicWord(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        int arabic = 0, nonArabicNonSpace = 0;
        foreach (char c in text)
        {
            if (c >= '\u0600' && c <= '\u06FF'
             && !(c >= '\u0660' && c <= '\u0669') // Arabic-Indic digits
             && !(c >= '\u06F0' && c <= '\u06F9')) // Extended Arabic digits
                arabic++;
            else if (!char.IsWhiteSpace(c))
                nonArabicNonSpace++;
        }
        // Counts only non-digit Arabic letters against other non-space characters. A tie with at
        // least one Arabic letter counts as Arabic, so "بa" is true and "12" is false.
        return arabic > 0 && arabic >= nonArabicNonSpace;
    }

    private static bool IsArabicContent(string text) =>
        !string.IsNullOrWhiteSpace(text) && text.Any(c => c >= '\u0600' && c <= '\u06FF');

    // --- Inner types ---

    private class TextChunk
    {
        public string Text { get; set; } = string.Empty;
        public float MinX { get; set; }
        public float MaxX { get; set; }
        public float MinY { get; set; }
        public float MaxY { get; set; }
        public float CenterY { get; set; }
        public bool IsArabic { get; set; }
    }

    /// <summary>
    /// Collects text chunks and produces TextBlockInfo using an ADAPTIVE merge threshold.
    /// threshold = average character width of the line * 0.6, merging WITHIN words only.
    /// Word spaces (gap > threshold) are kept as separate blocks.
    /// </summary>
    private class TextBlockDetector : ITextExtractionStrategy
    {
        private readonly List<TextBlockChunk> _chunks = new();

        public void EventOccurred(IEventData data, EventType type)
        {
            if (type != EventType.RENDER_TEXT) return;
            if (data is not TextRenderInfo textInfo) return;
            var text = textInfo.GetText();
            if (string.IsNullOrWhiteSpace(text)) return;

            var baseline  = textInfo.GetBaseline();
            var ascent    = textInfo.GetAscentLine();
            var descent   = textInfo.GetDescentLine();

            float minX = Math.Min(Math.Min(baseline.GetStartPoint().Get(0), baseline.GetEndPoint().Get(0)),
                         Math.Min(Math.Min(ascent.GetStartPoint().Get(0), ascent.GetEndPoint().Get(0)),
                                  Math.Min(descent.GetStartPoint().Get(0), descent.GetEndPoint().Get(0))));
            float maxX = Math.Max(Math.Max(baseline.GetStartPoint().Get(0), baseline.GetEndPoint().Get(0)),
                         Math.Max(Math.Max(ascent.GetStartPoint().Get(0), ascent.GetEndPoint().Get(0)),
                                  Math.Max(descent.GetStartPoint().Get(0), descent.GetEndPoint().Get(0))));
            float minY = Math.Min(Math.Min(baseline.GetStartPoint().Get(1), baseline.GetEndPoint().Get(1)),
                         Math.Min(Math.Min(ascent.GetStartPoint().Get(1), ascent.GetEndPoint().Get(1)),
                                  Math.Min(descent.GetStartPoint().Get(1), descent.GetEndPoint().Get(1))));
            float maxY = Math.Max(Math.Max(baseline.GetStartPoint().Get(1), baseline.GetEndPoint().Get(1)),
                         Math.Max(Math.Max(ascent.GetStartPoint().Get(1), ascent.GetEndPoint().Get(1)),
                                  Math.Max(descent.GetStartPoint().Get(1), descent.GetEndPoint().Get(1))));

            _chunks.Add(new TextBlockChunk
            {
                Text    = text,
                MinX    = minX, MaxX = maxX,
                MinY    = minY, MaxY = maxY,
                CenterY = (minY + maxY) / 2f,
                IsArabic = IsArabicContent(text)
            });
        }

        public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT };

        public string GetResultantText() => string.Join(" ", _chunks.Select(c => c.Text));

        /// <summary>
        /// Groups chunks into lines, orders each line (right-to-left for Arabic lines),
        /// applies FixCharOrder to every chunk and merges chunks using an ADAPTIVE threshold.
        /// </summary>
        public List<TextBlockInfo> MergeChunksAdaptive(float pageWidth, float pageHeight, float pageLeft, float pageBottom)
        {
            if (_chunks.Count == 0) return new List<TextBlockInfo>();

            // ThenBy(MinX) keeps chunks on the same center in a stable left-to-right order before
            // lines are grouped.
            var sorted = _chunks.OrderByDescending(c => c.CenterY).ThenBy(c => c.MinX).ToList();
            var lines   = new List<List<TextBlockChunk>>();
            var curLine = new List<TextBlockChunk> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                if (Math.Abs(sorted[i].CenterY - curLine[^1].CenterY) < 5f) curLine.Add(sorted[i]);
                else { lines.Add(curLine); curLine = new List<TextBlockChunk> { sorted[i] }; }
            }
            lines.Add(curLine);

            var result = new List<TextBlockInfo>();
            foreach (var line in lines)
            {
                if (line.Count == 0) continue;
                bool isArabicLine = line.Any(c => c.IsArabic);

                var sortedLine = isArabicLine ? line.OrderByDescending(c => c.MaxX).ToList() : line.OrderBy(c => c.MinX).ToList();

                // Apply FixCharOrder before computing the adaptive threshold.
                foreach (var chunk in sortedLine)
                    chunk.Text = FixCharOrder(chunk.Text, isArabicLine);

                // Adaptive merge distance
                float totalWidth = 0f; int totalFixedChars = 0;
                foreach (var c in sortedLine) { float cw = c.MaxX - c.MinX; if (cw > 0 && !string.IsNullOrEmpty(c.Text)) { totalWidth += cw; totalFixedChars += c.Text.Length; } }
                // The average width per character of the reversed text sets the threshold. For 120
                // units over 20 characters, charW is 6, mergeDist 3.6 and spaceDist 18. A line
                // with no measurable width falls back to 6.
                float charW = totalFixedChars > 0 ? totalWidth / totalFixedChars : 6f;
                float mergeDist = charW * 0.6f;   // within words: tight
                float spaceDist = charW * 3f;     // word spaces: definitely not adjacent chars

                // Merge adjacent chunks that are close — small threshold
                var merged = new List<TextBlockChunk> { sortedLine[0] };
                for (int i = 1; i < sortedLine.Count; i++)
                {
                    float gap = isArabicLine
                        ? merged[^1].MinX - sortedLine[i].MaxX
                        : sortedLine[i].MinX - merged[^1].MaxX;
                    // spaceDist is always 5 times mergeDist, so gap <= mergeDist alone decides the
                    // merge.
                    if (gap <= mergeDist && gap <= spaceDist) // close AND not a word space
                    {
                        merged[^1].MaxX   = Math.Max(merged[^1].MaxX,   sortedLine[i].MaxX);
                        merged[^1].MinX   = Math.Min(merged[^1].MinX,   sortedLine[i].MinX);
                        merged[^1].MinY   = Math.Min(merged[^1].MinY,   sortedLine[i].MinY);
                        merged[^1].MaxY   = Math.Max(merged[^1].MaxY,   sortedLine[i].MaxY);
                        merged[^1].Text  += sortedLine[i].Text; // no space — stays within word
                    }
                    else merged.Add(sortedLine[i]);
                }

                foreach (var m in merged)
                {
                    // Y is flipped so 0 is the page top: the chunk top (MaxY) becomes Y1. On an
                    // 800-high page from 0, MaxY 700 gives Y1 0.125. Positions are taken from the
                    // page's lower-left corner. Values are clamped to 0..1, so text partly off the
                    // page is cut at the edge.
                    float x1 = Math.Max(0f, (m.MinX - pageLeft) / pageWidth);
                    float y1 = Math.Max(0f, 1f - ((m.MaxY - pageBottom) / pageHeight));
                    float x2 = Math.Min(1f, (m.MaxX - pageLeft) / pageWidth);
                    float y2 = Math.Min(1f, 1f - ((m.MinY - pageBottom) / pageHeight));
                    var block = new TextBlockInfo
                    {
                        X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                        Text = m.Text.Trim(),
                        PageWidth = pageWidth, PageHeight = pageHeight
                    };
                    // Blocks that are only whitespace after trimming are dropped, so a line may
                    // add no blocks.
                    if (!string.IsNullOrWhiteSpace(block.Text)) result.Add(block);
                }
            }
            return result;
        }

        private class TextBlockChunk
        {
            public string Text { get; set; } = string.Empty;
            public float MinX { get; set; }
            public float MaxX { get; set; }
            public float MinY { get; set; }
            public float MaxY { get; set; }
            public float CenterY { get; set; }
            public bool IsArabic { get; set; }
        }
    }
}
