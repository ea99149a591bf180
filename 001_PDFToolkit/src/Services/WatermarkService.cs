using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PDFToolkit.Utils;
using SkiaSharp;

namespace PDFToolkit.Services;

/// <summary>
/// Stamps text or an image on the selected pages of a PDF through PDFsharp. The preview stamps
/// one page in memory with the same code and renders it.
/// </summary>
public class WatermarkService
{
    private readonly Logger _logger = Logger.Instance;

    /// <summary>The 1-based pages a range selects; a blank range selects every page.</summary>
    public static IReadOnlyList<int> SelectPages(string range, int pageCount, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(range))
            return Enumerable.Range(1, pageCount).ToList();
        var (pages, parseError) = PageRangeParser.Parse(range, pageCount);
        // The parser reports success as an empty string; callers here get null.
        if (!string.IsNullOrEmpty(parseError))
            error = parseError;
        return pages;
    }

    /// <summary>
    /// Page <paramref name="page"/> stamped as ApplyAsync would stamp it, rendered to fit within
    /// maxWidth × maxHeight pixels and frozen. Settings the stamp cannot be made from throw an
    /// ArgumentException whose message is meant for the user.
    /// </summary>
    public BitmapSource RenderPreview(byte[] pdf, int page, WatermarkSettings s, int maxWidth, int maxHeight)
    {
        using var source = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        var pages = SelectPages(s.PageRange, source.PageCount, out var error);
        if (error != null)
            throw new ArgumentException(error);

        // Only the one page is copied out, so a long document is not saved again for every preview.
        using var doc = new PdfDocument();
        var copy = doc.AddPage(source.Pages[page - 1]);
        if (pages.Contains(page))
        {
            var (aspect, draw) = Prepare(s);
            Stamp(copy, s, aspect, draw);
        }
        using var ms = new MemoryStream();
        doc.Save(ms);

        var (w, h) = VisibleSize(copy);
        var scale = Math.Min(maxWidth / w, maxHeight / h);
        return new PdfRenderService().RenderPage(ms.ToArray(), 1, (int)Math.Round(72 * scale),
            Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale)));
    }

    /// <summary>Stamps the selected pages of sourcePath into outputPath, which may be the same file.</summary>
    public async Task<WatermarkResult> ApplyAsync(string sourcePath, string outputPath, WatermarkSettings s,
        IProgress<int> progress)
    {
        var result = new WatermarkResult();
        try
        {
            result.PagesMarked = await Task.Run(() =>
            {
                // The whole file is read before anything is written, so the output can replace it.
                using var doc = PdfReader.Open(new MemoryStream(File.ReadAllBytes(sourcePath)),
                    PdfDocumentOpenMode.Modify);
                var pages = SelectPages(s.PageRange, doc.PageCount, out var error);
                if (error != null)
                    throw new ArgumentException(error);

                var (aspect, draw) = Prepare(s);
                for (var i = 0; i < pages.Count; i++)
                {
                    Stamp(doc.Pages[pages[i] - 1], s, aspect, draw);
                    progress.Report((i + 1) * 100 / pages.Count);
                }

                // Written beside the target first, so a failed save leaves the target untouched.
                var temp = outputPath + ".tmp";
                doc.Save(temp);
                File.Move(temp, outputPath, overwrite: true);
                return pages.Count;
            });

            LicenseGuard.MarkIfUnlicensed(outputPath);
            result.OutputPath = outputPath;
            result.Success = true;
        }
        catch (ArgumentException ex)
        {
            result.Error = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.Error("Watermark failed: " + sourcePath, ex);
            result.Error = "Could not watermark: " + ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Draws a stamp on one page. Its longer side is <paramref name="sizeOfPage"/> times the
    /// shorter side of the page as the reader sees it (crop box, page rotation applied);
    /// <paramref name="aspect"/> is its width over its height. It is turned
    /// <paramref name="rotation"/> degrees anticlockwise and placed at the anchor, or repeated
    /// across the page with gaps of tileSpacing times the stamp's size, under or over the content.
    /// <paramref name="draw"/> paints the stamp centred on the origin at the size it is given.
    /// </summary>
    public static void StampPage(PdfPage page, double aspect, double sizeOfPage, double rotation,
        WatermarkAnchor anchor, bool tile, double tileSpacing, bool behind, Action<XGraphics, XSize> draw)
    {
        var (w, h) = VisibleSize(page);

        var side = Math.Min(w, h) * sizeOfPage;
        var stamp = aspect >= 1 ? new XSize(side, side / aspect) : new XSize(side * aspect, side);
        var rad = rotation * Math.PI / 180;
        var boundsW = Math.Abs(stamp.Width * Math.Cos(rad)) + Math.Abs(stamp.Height * Math.Sin(rad));
        var boundsH = Math.Abs(stamp.Width * Math.Sin(rad)) + Math.Abs(stamp.Height * Math.Cos(rad));

        using var g = XGraphics.FromPdfPage(page,
            behind ? XGraphicsPdfPageOptions.Prepend : XGraphicsPdfPageOptions.Append);
        TurnToDisplayed(g, page);

        foreach (var centre in Centres(w, h, boundsW, boundsH, anchor, tile, tileSpacing))
        {
            var state = g.Save();
            g.TranslateTransform(centre.X, centre.Y);
            // XGraphics turns clockwise for positive angles (y points down).
            g.RotateTransform(-rotation);
            draw(g, stamp);
            g.Restore(state);
        }
    }

    /// <summary>
    /// Sets g to draw on the page as displayed (crop box, page rotation applied), x to the right
    /// and y down from its top-left corner; returns its displayed width and height.
    /// </summary>
    public static (double W, double H) TurnToDisplayed(XGraphics g, PdfPage page)
    {
        var box = page.EffectiveCropBoxReadOnly;
        var turn = (page.Rotate % 360 + 360) % 360;
        // PDFsharp draws on the unturned page, x from the left and y down from the page height.
        // Move the origin to the crop box corner that the reader sees top left, and turn with the
        // page, so drawing lands in the page as displayed.
        var left = box.X1;
        var top = page.Height.Point - box.Y2;
        var (cornerX, cornerY) = turn switch
        {
            90 => (left, top + box.Height),
            180 => (left + box.Width, top + box.Height),
            270 => (left + box.Width, top),
            _ => (left, top),
        };
        g.TranslateTransform(cornerX, cornerY);
        g.RotateTransform(-turn);
        return VisibleSize(page);
    }

    private static void Stamp(PdfPage page, WatermarkSettings s, double aspect, Action<XGraphics, XSize> draw) =>
        StampPage(page, aspect, s.SizeOfPage, s.Rotation, s.Anchor, s.Tile, s.TileSpacing, s.BehindContent, draw);

    /// <summary>Width and height of the crop box as displayed, with the page rotation applied.</summary>
    private static (double W, double H) VisibleSize(PdfPage page)
    {
        var box = page.EffectiveCropBoxReadOnly;
        return page.Rotate % 180 != 0 ? (box.Height, box.Width) : (box.Width, box.Height);
    }

    /// <summary>
    /// Centres of the stamps on a w × h page for a stamp whose turned bounds are boundsW × boundsH.
    /// An anchored stamp keeps a margin of 5 % of the shorter page side from the edges it is
    /// anchored to; tiles spread from the page centre until they pass the edges.
    /// </summary>
    private static IEnumerable<XPoint> Centres(double w, double h, double boundsW, double boundsH,
        WatermarkAnchor anchor, bool tile, double tileSpacing)
    {
        if (tile)
        {
            // The gap is a share of the stamp's own size, so tiles fit at every spacing.
            var stepX = boundsW * (1 + tileSpacing);
            var stepY = boundsH * (1 + tileSpacing);
            var nx = (int)((w + boundsW) / 2 / stepX);
            var ny = (int)((h + boundsH) / 2 / stepY);
            for (var iy = -ny; iy <= ny; iy++)
                for (var ix = -nx; ix <= nx; ix++)
                    yield return new XPoint(w / 2 + ix * stepX, h / 2 + iy * stepY);
            yield break;
        }

        var margin = Math.Min(w, h) * 0.05;
        var name = anchor.ToString();
        var x = name.EndsWith("Left") ? margin + boundsW / 2
            : name.EndsWith("Right") ? w - margin - boundsW / 2
            : w / 2;
        var y = name.StartsWith("Top") ? margin + boundsH / 2
            : name.StartsWith("Bottom") ? h - margin - boundsH / 2
            : h / 2;
        yield return new XPoint(x, y);
    }

    /// <summary>
    /// The stamp's width-over-height and the code that paints it centred on the origin. Missing
    /// text or image throws an ArgumentException for the user.
    /// </summary>
    private static (double Aspect, Action<XGraphics, XSize> Draw) Prepare(WatermarkSettings s)
    {
        if (s.Kind == WatermarkKind.Image)
        {
            if (s.ImageBytes == null)
                throw new ArgumentException("Choose an image for the watermark.");
            var image = XImage.FromStream(new MemoryStream(Faded(s.ImageBytes, s.Opacity)));
            return ((double)image.PixelWidth / image.PixelHeight,
                (g, size) => g.DrawImage(image, -size.Width / 2, -size.Height / 2, size.Width, size.Height));
        }

        if (string.IsNullOrWhiteSpace(s.Text))
            throw new ArgumentException("Type the watermark text.");
        CustomFontResolver.Initialize();
        var text = Visual(s.Text.Trim());
        var style = s.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular;
        var brush = new XSolidBrush(XColor.FromArgb((int)Math.Round(s.Opacity * 255), s.Color.R, s.Color.G, s.Color.B));
        // Measured once at 100 pt; the font is then scaled so the text fills the stamp's width.
        var measured = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards)
            .MeasureString(text, new XFont(s.FontFamily, 100, style));
        return (measured.Width / measured.Height, (g, size) =>
            g.DrawString(text, new XFont(s.FontFamily, 100 * size.Width / measured.Width, style), brush,
                new XRect(-size.Width / 2, -size.Height / 2, size.Width, size.Height), XStringFormats.Center));
    }

    /// <summary>The image with its opacity baked into the alpha channel, as PNG.</summary>
    private static byte[] Faded(byte[] image, double opacity)
    {
        using var source = SKBitmap.Decode(image);
        using var faded = new SKBitmap(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(faded))
        using (var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(opacity * 255)) })
            canvas.DrawBitmap(source, 0, 0, new SKSamplingOptions(), paint);
        return faded.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    // Arabic letters U+0621..U+064A in order, with the number of their shapes in Arabic
    // Presentation Forms-B, which lists them in the same order from U+FE80: 1 joins nothing
    // (hamza), 2 = isolated and final (joins only the letter before), 4 = isolated, final,
    // initial and medial. 0 has no shapes there; T is the tatweel, which joins both sides.
    private const string ShapeCounts = "12222424244444222244444444" + "00000" + "T" + "4444444224";

    /// <summary>
    /// PDFsharp draws each character's own glyph from left to right, so Arabic would come out as
    /// separate letters in reverse order. This puts each letter in its joined shape (with the
    /// lam-alef ligatures) and the text in the order it is seen, keeping runs of other characters
    /// (Latin, digits) left to right. Text without Arabic letters is returned as it is.
    /// </summary>
    private static string Visual(string text)
    {
        if (!text.Any(c => c >= '\u0621' && c <= '\u064A'))
            return text;

        static int Count(char c) => c >= '\u0621' && c <= '\u064A' && ShapeCounts[c - 0x621] != 'T'
            ? ShapeCounts[c - 0x621] - '0' : 0;
        static bool JoinsBefore(char c) => c == '\u0640' || Count(c) >= 2;
        static bool JoinsAfter(char c) => c == '\u0640' || Count(c) == 4;
        // Vowel marks sit between letters without breaking their joins.
        static bool IsMark(char c) => c >= '\u064B' && c <= '\u065F' || c == '\u0670';
        char? Near(int i, int step)
        {
            for (i += step; i >= 0 && i < text.Length; i += step)
                if (!IsMark(text[i])) return text[i];
            return null;
        }

        var shaped = new System.Text.StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            var joinPrev = Near(i, -1) is { } p && JoinsAfter(p) && JoinsBefore(c);
            var alefs = "\u0622\u0623\u0625\u0627";
            if (c == '\u0644' && i + 1 < text.Length && alefs.IndexOf(text[i + 1]) is var a and >= 0)
            {
                // Lam followed by alef becomes one glyph: U+FEF5, FEF7, FEF9, FEFB, each +1 when joined before.
                shaped.Append((char)(0xFEF5 + 2 * a + (joinPrev ? 1 : 0)));
                i++;
                continue;
            }
            if (Count(c) == 0)
            {
                shaped.Append(c);
                continue;
            }
            var joinNext = Near(i, 1) is { } n && JoinsAfter(c) && JoinsBefore(n);
            var first = 0xFE80 + ShapeCounts[..(c - 0x621)].Sum(k => k is >= '1' and <= '4' ? k - '0' : 0);
            shaped.Append((char)(first + (joinPrev && joinNext ? 3 : joinNext ? 2 : joinPrev ? 1 : 0)));
        }

        // Reversed character by character: a vowel mark then comes just before its letter, which
        // is where the font draws it over that letter.
        return Regex.Replace(new string(shaped.ToString().Reverse().ToArray()),
            @"[^\s\u0600-\u06FF\uFB50-\uFDFF\uFE70-\uFEFF]+(?:\s+[^\s\u0600-\u06FF\uFB50-\uFDFF\uFE70-\uFEFF]+)*",
            m => new string(m.Value.Reverse().ToArray()));
    }
}
