// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Pdf.Canvas.Parser.Data. Text
// comes from PdfPig letters, mapped back from PdfPig's crop-box-relative, rotated page space into PDF
// user space; images come from the PDFsharp content walk.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Xobject;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace iText.Kernel.Pdf.Canvas.Parser.Data;

public interface IEventData { }

/// <summary>One run of letters drawn by one text-showing operator with no gap between them.</summary>
public class TextRenderInfo : IEventData
{
    private readonly IReadOnlyList<Letter> _letters;
    private readonly Func<PdfPoint, Vector> _toUserSpace;

    internal TextRenderInfo(IReadOnlyList<Letter> letters, Func<PdfPoint, Vector> toUserSpace)
    {
        _letters = letters;
        _toUserSpace = toUserSpace;
    }

    public string GetText() => string.Concat(_letters.Select(l => l.Value));

    public LineSegment GetBaseline() => Line(_letters[0].StartBaseLine, _letters[^1].EndBaseLine);

    /// <summary>Along the top of the glyphs' font boxes (font ascent).</summary>
    public LineSegment GetAscentLine()
        => Line(_letters[0].GlyphRectangleLoose.TopLeft, _letters[^1].GlyphRectangleLoose.TopRight);

    /// <summary>Along the bottom of the glyphs' font boxes (font descent).</summary>
    public LineSegment GetDescentLine()
        => Line(_letters[0].GlyphRectangleLoose.BottomLeft, _letters[^1].GlyphRectangleLoose.BottomRight);

    /// <summary>One info per glyph.</summary>
    public IList<TextRenderInfo> GetCharacterRenderInfos()
        => _letters.Select(l => new TextRenderInfo(new[] { l }, _toUserSpace)).ToList();

    /// <summary>Width of a space in user space, taken as a quarter of the font size.</summary>
    internal float SingleSpaceWidth => (float)(0.25 * _letters[0].PointSize);

    private LineSegment Line(PdfPoint start, PdfPoint end) => new(_toUserSpace(start), _toUserSpace(end));
}

public class ImageRenderInfo : IEventData
{
    private readonly PdfImageXObject? _image;
    private readonly Matrix _ctm;

    internal ImageRenderInfo(PdfImageXObject? image, Matrix ctm)
    {
        _image = image;
        _ctm = ctm;
    }

    /// <summary>Inline images (BI … EI) have no XObject.</summary>
    public bool IsInline() => _image == null;

    public PdfImageXObject? GetImage() => _image;

    public Matrix GetImageCtm() => _ctm;
}
