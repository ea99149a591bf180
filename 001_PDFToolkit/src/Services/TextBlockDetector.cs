/*
 * Collects text from iText page parsing as one box per rendered text piece, then groups those
 * boxes into reading lines and joins horizontally close pieces into normalized TextBlocks. A page
 * must be parsed with this strategy, filling Chunks, before MergeChunks or MergeChunksAdaptive is
 * called. Both merge methods sort the chunks top to bottom and left to right. They start a new
 * line when the vertical centre moves too far, then merge pieces whose horizontal gap is small.
 * MergeChunks takes its tolerances from the caller, while MergeChunksAdaptive derives them from
 * the average character width of each line. The merged boxes are changed in place, so the
 * TextChunk objects in Chunks are modified by either merge call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PDFToolkit.Models;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace PDFToolkit.Services;

/// <summary>
/// A text box in PDF user space, where Y grows upward from the bottom of the page.
/// </summary>
internal class TextChunk
{
    public string Text { get; set; } = string.Empty;
    public float MinX { get; set; }
    public float MaxX { get; set; }
    public float MinY { get; set; }
    public float MaxY { get; set; }
    public float CenterY { get; set; }
}

// Custom text extraction strategy to capture per-word bounding boxes
internal class TextBlockDetector : ITextExtractionStrategy
{
    /// <summary>
    /// Filled in the order that render events arrive. The merge methods later widen these same
    /// objects and append text to them.
    /// </summary>
    public readonly List<TextChunk> Chunks = new();

    /// <summary>
    /// Only RENDER_TEXT events with text that is not whitespace add a chunk. All other events are
    /// ignored.
    /// </summary>
    public void EventOccurred(IEventData data, EventType type)
    {
        if (type == EventType.RENDER_TEXT && data is TextRenderInfo info)
        {
            string text = ArabicGlyphText.Of(info);
            if (string.IsNullOrWhiteSpace(text))
                return;
            
            var baseline = info.GetBaseline();
            var ascentLine = info.GetAscentLine();
            var descentLine = info.GetDescentLine();

            // Calculate an approximate bounding box for the text segment
            // iText BaseX/Y are coordinates in PDF space (bottom-left is 0,0)
            float minX = Math.Min(baseline.GetStartPoint().Get(0), Math.Min(ascentLine.GetStartPoint().Get(0), descentLine.GetStartPoint().Get(0)));
            // The X extent uses the start points for the minimum and the end points for the
            // maximum. The Y extent below takes the minimum and maximum over all six baseline,
            // ascent and descent points.
            float maxX = Math.Max(baseline.GetEndPoint().Get(0), Math.Max(ascentLine.GetEndPoint().Get(0), descentLine.GetEndPoint().Get(0)));
            
            float minY = Math.Min(baseline.GetStartPoint().Get(1), Math.Min(baseline.GetEndPoint().Get(1), 
                         Math.Min(ascentLine.GetStartPoint().Get(1), Math.Min(ascentLine.GetEndPoint().Get(1), 
                         Math.Min(descentLine.GetStartPoint().Get(1), descentLine.GetEndPoint().Get(1))))));
            
            float maxY = Math.Max(baseline.GetStartPoint().Get(1), Math.Max(baseline.GetEndPoint().Get(1), 
                         Math.Max(ascentLine.GetStartPoint().Get(1), Math.Max(ascentLine.GetEndPoint().Get(1), 
                         Math.Max(descentLine.GetStartPoint().Get(1), descentLine.GetEndPoint().Get(1))))));

            // The vertical centre is what both merge methods use to decide which chunks share a
            // line.
            float centerY = (minY + maxY) / 2;

            Chunks.Add(new TextChunk {
                Text = text,
                MinX = minX,
                MaxX = maxX,
                MinY = minY,
                MaxY = maxY,
                CenterY = centerY
            });
        }
    }

    public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT };
    /// <summary>
    /// Joins the chunks in event order, not in the sorted reading order used by the merge methods.
    /// </summary>
    public string GetResultantText() => string.Join(" ", Chunks.Select(c => c.Text));

    /// <summary>
    /// Uses a fixed line tolerance of 5 units. Gap limits scale with the line's average character
    /// width.
    /// </summary>
    public List<TextBlock> MergeChunksAdaptive(float pageWidth, float pageHeight)
    {
        if (Chunks.Count == 0) return new List<TextBlock>();

        var sorted = Chunks.OrderByDescending(c => c.CenterY).ThenBy(c => c.MinX).ToList();
        var lines = new List<List<TextChunk>>();
        var currentLine = new List<TextChunk> { sorted[0] };

        for (int i = 1; i < sorted.Count; i++)
        {
            // Each chunk is compared with the last chunk of the current line, not the first, so a
            // line can drift: centres 100, 96 and 92 all land on one line.
            if (Math.Abs(sorted[i].CenterY - currentLine[^1].CenterY) < 5f)
            {
                currentLine.Add(sorted[i]);
            }
            else
            {
                lines.Add(currentLine);
                currentLine = new List<TextChunk> { sorted[i] };
            }
        }
        lines.Add(currentLine);

        var result = new List<TextBlock>();
        foreach (var line in lines)
        {
            if (line.Count == 0) continue;

            // Sort by X for gap calculation
            var sortedLine = line.OrderBy(c => c.MinX).ToList();
            
            float totalWidth = 0;
            int totalChars = 0;
            foreach (var c in sortedLine)
            {
                float w = c.MaxX - c.MinX;
                // Zero-width chunks and chunks without text are left out of the average.
                if (w > 0 && !string.IsNullOrEmpty(c.Text))
                {
                    totalWidth += w;
                    totalChars += c.Text.Length;
                }
            }
            
            // Two chunks of width 30 and 20 with 5 characters each give 50 / 10 = 5, so pieces
            // merge when the gap is at most 2.5. With no usable width the fallback is 6, giving 3.
            float avgCharWidth = totalChars > 0 ? (totalWidth / totalChars) : 6f;
            float adaptiveGapTolerance = avgCharWidth * 0.5f;
            float adaptiveMaxGap = avgCharWidth * 2.0f;

            var mergedChunks = new List<TextChunk> { sortedLine[0] };
            
            for (int i = 1; i < sortedLine.Count; i++)
            {
                // Overlapping pieces give a negative gap and always merge.
                float gap = sortedLine[i].MinX - mergedChunks[^1].MaxX;
                
                // Merging rule for adaptive mode
                if (gap <= adaptiveGapTolerance && gap <= adaptiveMaxGap)
                {
                    mergedChunks[^1].MaxX = Math.Max(mergedChunks[^1].MaxX, sortedLine[i].MaxX);
                    mergedChunks[^1].MinX = Math.Min(mergedChunks[^1].MinX, sortedLine[i].MinX);
                    
                    // Also grow Y if needed
                    mergedChunks[^1].MinY = Math.Min(mergedChunks[^1].MinY, sortedLine[i].MinY);
                    mergedChunks[^1].MaxY = Math.Max(mergedChunks[^1].MaxY, sortedLine[i].MaxY);
                    
                    // Only the last character of the merged text and the first of the next piece
                    // are tested. Arabic-to-Arabic joins get no space, and every other pair gets
                    // one space.
                    bool leftIsArabic = mergedChunks[^1].Text.Length > 0 && IsArabicLetter(mergedChunks[^1].Text[^1]);
                    bool rightIsArabic = sortedLine[i].Text.Length > 0 && IsArabicLetter(sortedLine[i].Text[0]);
                    
                    if (leftIsArabic && rightIsArabic)
                        mergedChunks[^1].Text += sortedLine[i].Text; // NEVER add spaces between two Arabic word fragments
                    else
                        mergedChunks[^1].Text += " " + sortedLine[i].Text; // separate English words, keep single space
                }
                else
                {
                    mergedChunks.Add(sortedLine[i]);
                }
            }

            foreach (var chunk in mergedChunks)
            {
                // A 600 x 800 page with a box from X 60–120 and Y 700–712 gives x1 0.1, x2 0.2, y1
                // 1 - 712/800 = 0.11 and y2 1 - 700/800 = 0.125, measured from the top.
                float x1 = chunk.MinX / pageWidth;
                float x2 = chunk.MaxX / pageWidth;
                float y1 = 1f - (chunk.MaxY / pageHeight);
                float y2 = 1f - (chunk.MinY / pageHeight);

                // Only the outer sides are clamped, so a box that runs past the page edge is cut
                // at 0 or 1.
                x1 = Math.Max(0, x1);
                y1 = Math.Max(0, y1);
                x2 = Math.Min(1, x2);
                y2 = Math.Min(1, y2);

                var tb = new TextBlock {
                    X1 = x1,
                    Y1 = y1,
                    X2 = x2,
                    Y2 = y2,
                    Text = chunk.Text.Trim(),
                    PageWidth = pageWidth,
                    PageHeight = pageHeight
                };

                // Blocks whose trimmed text is empty are dropped.
                if (!string.IsNullOrWhiteSpace(tb.Text))
                {
                    result.Add(tb);
                }
            }
        }

        return result;
    }

    // Check if a character is an Arabic letter (Arabic block, excluding its digits)
    private static bool IsArabicLetter(char c)
    {
        // Covers the whole U+0600–U+06FF block except the two digit runs, so Arabic punctuation
        // such as the Arabic comma also counts as a letter.
        return (c >= 0x0600 && c <= 0x06FF) &&   // Arabic
               !(c >= 0x0660 && c <= 0x0669) &&  // Arabic-Indic digits
               !(c >= 0x06F0 && c <= 0x06F9);    // Extended Arabic-Indic digits
    }

    // Merge chunks if they close sequentially (with tight tolerances)
    public List<TextBlock> MergeChunks(float pageWidth, float pageHeight, float gapTolerance, float lineTolerance, float maxGap = 12f)
    {
        // An empty Chunks list returns an empty result before sorted[0] is read.
        if (Chunks.Count == 0) return new List<TextBlock>();

        // Sort logically: Top to bottom (higher Y first), then Left to right
        var sorted = Chunks.OrderByDescending(c => c.CenterY).ThenBy(c => c.MinX).ToList();
        var lines = new List<List<TextChunk>>();
        var currentLine = new List<TextChunk> { sorted[0] };

        for (int i = 1; i < sorted.Count; i++)
        {
            // Uses the same drifting comparison with the last chunk of the line, here with the
            // caller's lineTolerance.
            if (Math.Abs(sorted[i].CenterY - currentLine[^1].CenterY) < lineTolerance)
            {
                currentLine.Add(sorted[i]);
            }
            else
            {
                lines.Add(currentLine);
                currentLine = new List<TextChunk> { sorted[i] };
            }
        }
        lines.Add(currentLine);

        var result = new List<TextBlock>();

        foreach (var line in lines)
        {
            // Sort this line's chunks left to right
            var sortedLine = line.OrderBy(c => c.MinX).ToList();
            
            // Every line holds at least one chunk, so sortedLine[0] always exists.
            var mergedChunks = new List<TextChunk> { sortedLine[0] };
            
            for (int i = 1; i < sortedLine.Count; i++)
            {
                float gap = sortedLine[i].MinX - mergedChunks[^1].MaxX;
                // The gap must be strictly below gapTolerance and also at most maxGap, which
                // defaults to 12.
                if (gap < gapTolerance && gap <= maxGap)
                {
                    // Close enough to be the same word/block
                    mergedChunks[^1].MaxX = Math.Max(mergedChunks[^1].MaxX, sortedLine[i].MaxX);
                    mergedChunks[^1].MinY = Math.Min(mergedChunks[^1].MinY, sortedLine[i].MinY);
                    mergedChunks[^1].MaxY = Math.Max(mergedChunks[^1].MaxY, sortedLine[i].MaxY);
                    // Unlike the adaptive method, every merge inserts a space, including between
                    // Arabic fragments.
                    mergedChunks[^1].Text += " " + sortedLine[i].Text; 
                }
                else
                {
                    mergedChunks.Add(sortedLine[i]);
                }
            }

            foreach (var chunk in mergedChunks)
            {
                float x1 = chunk.MinX / pageWidth;
                float x2 = chunk.MaxX / pageWidth;
                
                // Convert PDF bottom-left to UI Top-Left coordinate
                // PDF Max Y is Top, so UI Y1 = 1 - (MaxY / PageHeight)
                // PDF Min Y is Bottom, so UI Y2 = 1 - (MinY / PageHeight)
                float y1 = 1f - (chunk.MaxY / pageHeight);
                // Y is flipped so that 0 is the top of the page, matching the layout of the
                // TextBlock coordinates.
                float y2 = 1f - (chunk.MinY / pageHeight);

                // Clamp
                x1 = Math.Max(0, x1);
                y1 = Math.Max(0, y1);
                x2 = Math.Min(1, x2);
                y2 = Math.Min(1, y2);

                var tb = new TextBlock {
                    X1 = x1,
                    Y1 = y1,
                    X2 = x2,
                    Y2 = y2,
                    Text = chunk.Text.Trim(),
                    PageWidth = pageWidth,
                    PageHeight = pageHeight
                };

                // As in the adaptive method, blocks whose text is only whitespace are not
                // returned.
                if (!string.IsNullOrWhiteSpace(tb.Text))
                {
                    result.Add(tb);
                }
            }
        }

        return result;
    }
}
