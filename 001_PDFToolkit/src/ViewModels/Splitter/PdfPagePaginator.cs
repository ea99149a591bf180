/*
 * Prints an inclusive page range through a render callback, one rasterized page per printed sheet,
 * scaled to fit and centred.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PDFToolkit.ViewModels.Splitter;

/// <summary>Prints a page range by rasterizing each page and fitting it, centred,
/// onto the printed page (turned a quarter when its orientation differs from the paper's).</summary>
public class PdfPagePaginator : DocumentPaginator
{
    private const int PrintDpi = 200;
    private readonly Func<int, int, BitmapSource> _render;
    private readonly int _from;
    private readonly int _to;

    public PdfPagePaginator(Func<int, int, BitmapSource> render, int from, int to, Size pageSize)
    {
        _render = render;
        _from = from;
        _to = to;
        PageSize = pageSize;
    }

    public override DocumentPage GetPage(int pageNumber)
    {
        // pageNumber counts from zero, so with _from 3, printed page 0 renders page 3.
        var image = _render(_from + pageNumber, PrintDpi);
        double imageW = image.PixelWidth;
        double imageH = image.PixelHeight;
        // Rotates when the image and paper orientations differ: a 2200×1700 image on 816×1056
        // paper gets fit sizes 1700×2200 and scale 0.48, drawn 1056×816 and turned to fill the
        // sheet.
        bool rotate = (imageW > imageH) != (PageSize.Width > PageSize.Height);
        double fitW = rotate ? imageH : imageW;
        double fitH = rotate ? imageW : imageH;
        double scale = Math.Min(PageSize.Width / fitW, PageSize.Height / fitH);
        double drawW = imageW * scale;
        double drawH = imageH * scale;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Moving the origin to the sheet centre makes the rotation pivot there, and the image
            // is drawn centred on it.
            dc.PushTransform(new TranslateTransform(PageSize.Width / 2, PageSize.Height / 2));
            if (rotate)
            {
                dc.PushTransform(new RotateTransform(90));
            }
            dc.DrawImage(image, new Rect(-drawW / 2, -drawH / 2, drawW, drawH));
        }
        return new DocumentPage(visual, PageSize, new Rect(PageSize), new Rect(PageSize));
    }

    public override bool IsPageCountValid => true;

    /// <summary>
    /// Both ends count: _from 3 and _to 5 give three pages.
    /// </summary>
    public override int PageCount => _to - _from + 1;

    public override Size PageSize { get; set; }

    public override IDocumentPaginatorSource? Source => null;
}
