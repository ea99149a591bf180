using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using PDFToolkit.Models;
using SkiaSharp;

namespace PDFToolkit.Services;

/// <summary>
/// Renders pages and reads their text by region, for the splitter and the page tools.
/// Regions are 0..1 fractions of the page as it is shown (its CropBox turned by /Rotate), with a
/// top-left origin; the rule editor's picker and the detected text blocks both use this form.
/// </summary>
public class PdfRenderService
{
    public int GetPageCount(string pdfPath)
    {
        using var reader = new PdfReader(pdfPath);
        using var doc = new PdfDocument(reader);
        return doc.GetNumberOfPages();
    }

    /// <summary>
    /// Text inside the region (x1, y1)-(x2, y2). There is no OCR engine, so <paramref name="useOcr"/>
    /// changes nothing; every caller passes false.
    /// </summary>
    public string GetTextFromRectangleNormalized(string pdfPath, int pageNumber, double x1, double y1, double x2, double y2, bool useOcr)
    {
        using var reader = new PdfReader(pdfPath);
        using var doc = new PdfDocument(reader);
        var page = doc.GetPage(pageNumber);
        var crop = page.GetCropBox();
        int rot = Rotation(page);

        // Two opposite corners in user space are enough: the mapping only turns by multiples of
        // 90 degrees, so the region stays an axis-aligned rectangle.
        var a = ToUser(crop, rot, x1, y1);
        var b = ToUser(crop, rot, x2, y2);
        var rect = new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        return ArabicTextExtractor.ExtractFromRectangle(page, rect, crop.GetWidth(), crop.GetHeight());
    }

    public Task<string> GetTextFromRectangleNormalizedAsync(string pdfPath, int pageNumber, double x1, double y1, double x2, double y2, bool useOcr)
        => Task.Run(() => GetTextFromRectangleNormalized(pdfPath, pageNumber, x1, y1, x2, y2, useOcr));

    /// <summary>Text of the top, middle or bottom third of the page, or of all of it.</summary>
    public string GetTextFromRegion(string pdfPath, int pageNumber, PageRegion region)
    {
        var (top, bottom) = region switch
        {
            PageRegion.Top => (0.0, 1.0 / 3),
            PageRegion.Middle => (1.0 / 3, 2.0 / 3),
            PageRegion.Bottom => (2.0 / 3, 1.0),
            _ => (0.0, 1.0)
        };
        return GetTextFromRectangleNormalized(pdfPath, pageNumber, 0, top, 1, bottom, false);
    }

    /// <summary>
    /// True when the page's text has fewer than <paramref name="threshold"/> visible characters,
    /// so a stray mark or page number still counts as blank. Images and drawings are not looked at.
    /// </summary>
    public bool IsPageBlank(string pdfPath, int pageNumber, int threshold)
    {
        using var reader = new PdfReader(pdfPath);
        using var doc = new PdfDocument(reader);
        var text = PdfTextExtractor.GetTextFromPage(doc.GetPage(pageNumber),
            new LigatureAwareStrategy(new SimpleTextExtractionStrategy()));
        return text.Count(c => !char.IsWhiteSpace(c)) < threshold;
    }

    /// <summary>Words and runs of text on the page, as fractions of the page as shown.</summary>
    public List<TextBlock> GetTextBlocks(string pdfPath, int pageNumber)
    {
        using var reader = new PdfReader(pdfPath);
        using var doc = new PdfDocument(reader);
        var page = doc.GetPage(pageNumber);
        var crop = page.GetCropBox();
        int rot = Rotation(page);

        var detector = new TextBlockDetector();
        PdfTextExtractor.GetTextFromPage(page, detector);

        // The detector collects boxes in user space; they are turned into the shown page's
        // Y-up space first, so lines are grouped as they are read and the block fractions match
        // the rendered image.
        foreach (var c in detector.Chunks)
        {
            var a = ToView(crop, rot, c.MinX, c.MinY);
            var b = ToView(crop, rot, c.MaxX, c.MaxY);
            c.MinX = Math.Min(a.X, b.X); c.MaxX = Math.Max(a.X, b.X);
            c.MinY = Math.Min(a.Y, b.Y); c.MaxY = Math.Max(a.Y, b.Y);
            c.CenterY = (c.MinY + c.MaxY) / 2;
        }
        bool swap = rot == 90 || rot == 270;
        return detector.MergeChunksAdaptive(swap ? crop.GetHeight() : crop.GetWidth(), swap ? crop.GetWidth() : crop.GetHeight());
    }

    public Task<ImageSource> RenderPageAsync(string pdfPath, int pageNumber, int dpi)
        => Task.Run(() => (ImageSource)RenderPage(File.ReadAllBytes(pdfPath), pageNumber, dpi));

    /// <summary>
    /// Renders a 1-based page with its /Rotate applied, at <paramref name="dpi"/>, or at exactly
    /// <paramref name="pixelWidth"/> x <paramref name="pixelHeight"/> when those are given. The
    /// bitmap is tagged 96 DPI (one pixel per DIP) and frozen, so any thread may use it.
    /// </summary>
    public BitmapSource RenderPage(byte[] pdf, int pageNumber, int dpi, int? pixelWidth = null, int? pixelHeight = null)
    {
        // This takes no PdfToImageService.RenderGate: the organizer and PDF-to-image callers
        // already hold it, and it is not re-entrant. PDFtoImage locks its own PDFium calls.
        var options = new PDFtoImage.RenderOptions
        {
            Dpi = dpi,
            Width = pixelWidth,
            Height = pixelHeight,
            WithAnnotations = true,
            WithFormFill = true,
        };
        using var bmp = PDFtoImage.Conversion.ToImage(pdf, pageNumber - 1, options: options);
        using var bgra = bmp.ColorType == SKColorType.Bgra8888 ? null : bmp.Copy(SKColorType.Bgra8888);
        var src = bgra ?? bmp;
        var format = src.AlphaType == SKAlphaType.Premul ? PixelFormats.Pbgra32 : PixelFormats.Bgra32;
        var result = BitmapSource.Create(src.Width, src.Height, 96, 96, format, null,
            src.GetPixels(), src.RowBytes * src.Height, src.RowBytes);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// The same pixels tagged with 96 x <paramref name="scale"/> DPI, so a bitmap rendered for a
    /// scaled screen shows at its logical size.
    /// </summary>
    public static BitmapSource WithDpiScale(BitmapSource source, double scale)
    {
        int stride = (source.PixelWidth * source.Format.BitsPerPixel + 7) / 8;
        var pixels = new byte[stride * source.PixelHeight];
        source.CopyPixels(pixels, stride, 0);
        var result = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96 * scale, 96 * scale,
            source.Format, source.Palette, pixels, stride);
        result.Freeze();
        return result;
    }

    /// <summary>A grey page of the given size with the message in its middle.</summary>
    public ImageSource CreateErrorPlaceholder(string message, int width, int height)
    {
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            dc.DrawRectangle(Brushes.WhiteSmoke, new Pen(Brushes.LightGray, 1), new Rect(0, 0, width, height));
            var text = new FormattedText(message, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 24, Brushes.DimGray, 1.0)
            {
                MaxTextWidth = Math.Max(1, width - 40),
                TextAlignment = TextAlignment.Center
            };
            dc.DrawText(text, new Point(20, (height - text.Height) / 2));
        }
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private static int Rotation(PdfPage page) => ((page.GetRotation() % 360) + 360) % 360;

    /// <summary>
    /// A point given as fractions of the shown page (top-left origin) in PDF user space. /Rotate
    /// turns the page clockwise, so with 90 the shown top-left corner is the CropBox's
    /// bottom-left one.
    /// </summary>
    private static (float X, float Y) ToUser(Rectangle crop, int rot, double fx, double fy)
    {
        float x = crop.GetLeft(), y = crop.GetBottom(), w = crop.GetWidth(), h = crop.GetHeight();
        bool swap = rot == 90 || rot == 270;
        // Shown-page coordinates with a bottom-left origin.
        float vx = (float)fx * (swap ? h : w);
        float vy = (float)(1 - fy) * (swap ? w : h);
        return rot switch
        {
            90 => (x + w - vy, y + vx),
            180 => (x + w - vx, y + h - vy),
            270 => (x + vy, y + h - vx),
            _ => (x + vx, y + vy)
        };
    }

    /// <summary>The reverse of <see cref="ToUser"/>: a user-space point in shown-page
    /// coordinates with a bottom-left origin, in PDF units.</summary>
    private static (float X, float Y) ToView(Rectangle crop, int rot, float ux, float uy)
    {
        float x = crop.GetLeft(), y = crop.GetBottom(), w = crop.GetWidth(), h = crop.GetHeight();
        return rot switch
        {
            90 => (uy - y, x + w - ux),
            180 => (x + w - ux, y + h - uy),
            270 => (y + h - uy, ux - x),
            _ => (ux - x, uy - y)
        };
    }
}
