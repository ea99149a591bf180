// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Pdf.Canvas.Parser.Listener.
using System.Text;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Filter;

namespace iText.Kernel.Pdf.Canvas.Parser.Listener;

public interface IEventListener
{
    void EventOccurred(IEventData data, EventType type);

    ICollection<EventType> GetSupportedEvents();
}

public interface ITextExtractionStrategy : IEventListener
{
    string GetResultantText();
}

/// <summary>Text in content order: a new line when the baseline leaves the previous one, a space for a gap.</summary>
public class SimpleTextExtractionStrategy : ITextExtractionStrategy
{
    private readonly StringBuilder _result = new();
    private (float X, float Y)? _lastStart, _lastEnd;

    public void EventOccurred(IEventData data, EventType type)
    {
        if (type != EventType.RENDER_TEXT || data is not TextRenderInfo info) return;
        var text = info.GetText();
        var baseline = info.GetBaseline();
        (float X, float Y) start = (baseline.GetStartPoint().Get(0), baseline.GetStartPoint().Get(1));
        (float X, float Y) end = (baseline.GetEndPoint().Get(0), baseline.GetEndPoint().Get(1));
        if (_lastStart is { } x1 && _lastEnd is { } x2)
        {
            // Squared distance of the new start from the previous baseline's line.
            float dx = x2.X - x1.X, dy = x2.Y - x1.Y;
            float cross = dx * (x1.Y - start.Y) - dy * (x1.X - start.X);
            float lengthSquared = dx * dx + dy * dy;
            bool newLine = lengthSquared > 0 ? cross * cross / lengthSquared > 1 : Math.Abs(x1.Y - start.Y) > 1;
            float spacing = MathF.Sqrt((x2.X - start.X) * (x2.X - start.X) + (x2.Y - start.Y) * (x2.Y - start.Y));
            if (newLine) _result.Append('\n');
            else if (spacing > info.SingleSpaceWidth / 2f && _result.Length > 0 && _result[^1] != ' '
                     && text.Length > 0 && text[0] != ' ')
                _result.Append(' ');
        }
        _result.Append(text);
        _lastStart = start;
        _lastEnd = end;
    }

    public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT };

    public string GetResultantText() => _result.ToString();
}

/// <summary>
/// The default of PdfTextExtractor.GetTextFromPage(page): chunks sorted into lines top to bottom and
/// along each line, lines joined by '\n', a space where the gap is more than half a space width.
/// </summary>
internal class LocationTextExtractionStrategy : ITextExtractionStrategy
{
    private sealed record Chunk(string Text, float StartX, float StartY, float EndX, float EndY, int OrientationMagnitude,
                                int DistPerpendicular, float DistParallelStart, float DistParallelEnd, float SpaceWidth);

    private readonly List<Chunk> _chunks = new();

    public void EventOccurred(IEventData data, EventType type)
    {
        if (type != EventType.RENDER_TEXT || data is not TextRenderInfo info) return;
        var baseline = info.GetBaseline();
        float sx = baseline.GetStartPoint().Get(0), sy = baseline.GetStartPoint().Get(1);
        float ex = baseline.GetEndPoint().Get(0), ey = baseline.GetEndPoint().Get(1);
        float length = MathF.Sqrt((ex - sx) * (ex - sx) + (ey - sy) * (ey - sy));
        float ox = length > 0 ? (ex - sx) / length : 1, oy = length > 0 ? (ey - sy) / length : 0;
        _chunks.Add(new Chunk(info.GetText(), sx, sy, ex, ey, (int)(MathF.Atan2(oy, ox) * 1000),
            (int)(sx * oy - sy * ox), ox * sx + oy * sy, ox * ex + oy * ey, info.SingleSpaceWidth));
    }

    public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT };

    public string GetResultantText()
    {
        var result = new StringBuilder();
        Chunk? last = null;
        foreach (var chunk in _chunks.OrderBy(c => c.OrientationMagnitude).ThenBy(c => c.DistPerpendicular)
                                     .ThenBy(c => c.DistParallelStart))
        {
            if (last != null)
            {
                if (chunk.OrientationMagnitude != last.OrientationMagnitude || chunk.DistPerpendicular != last.DistPerpendicular)
                    result.Append('\n');
                else if (AtWordBoundary(chunk, last) && !chunk.Text.StartsWith(' ') && !last.Text.EndsWith(' '))
                    result.Append(' ');
            }
            result.Append(chunk.Text);
            last = chunk;
        }
        return result.ToString();
    }

    private static bool AtWordBoundary(Chunk chunk, Chunk previous)
    {
        // A zero-length chunk is a mark that belongs to its neighbour.
        if (chunk.DistParallelStart == chunk.DistParallelEnd || previous.DistParallelStart == previous.DistParallelEnd) return false;
        float gap = chunk.DistParallelStart - previous.DistParallelEnd;
        if (gap < 0)
        {
            // Overlapping chunks get no space; right-to-left runs are measured the other way.
            gap = previous.DistParallelStart - chunk.DistParallelEnd;
            if (gap < 0) return false;
        }
        return gap > chunk.SpaceWidth / 2f;
    }
}

/// <summary>Passes an event on only when every filter accepts it.</summary>
public class FilteredTextEventListener : ITextExtractionStrategy
{
    private readonly ITextExtractionStrategy _delegate;
    private readonly IEventFilter[] _filters;

    public FilteredTextEventListener(ITextExtractionStrategy delegate_, params IEventFilter[] filterSet)
    {
        _delegate = delegate_;
        _filters = filterSet;
    }

    public void EventOccurred(IEventData data, EventType type)
    {
        if (_filters.All(f => f.Accept(data, type))) _delegate.EventOccurred(data, type);
    }

    public ICollection<EventType> GetSupportedEvents() => _delegate.GetSupportedEvents();

    public string GetResultantText() => _delegate.GetResultantText();
}
