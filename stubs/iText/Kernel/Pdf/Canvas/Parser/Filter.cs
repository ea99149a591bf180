// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Pdf.Canvas.Parser.Filter.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas.Parser.Data;

namespace iText.Kernel.Pdf.Canvas.Parser.Filter;

public interface IEventFilter
{
    bool Accept(IEventData data, EventType type);
}

/// <summary>Accepts a text chunk whose baseline crosses the rectangle (the whole chunk, even if it sticks out).</summary>
public class TextRegionEventFilter : IEventFilter
{
    private readonly Rectangle _filterRect;

    public TextRegionEventFilter(Rectangle filterRect) => _filterRect = filterRect;

    public bool Accept(IEventData data, EventType type)
    {
        if (type != EventType.RENDER_TEXT || data is not TextRenderInfo info) return false;
        var baseline = info.GetBaseline();
        return _filterRect.IntersectsLine(baseline.GetStartPoint().Get(0), baseline.GetStartPoint().Get(1),
                                          baseline.GetEndPoint().Get(0), baseline.GetEndPoint().Get(1));
    }
}
