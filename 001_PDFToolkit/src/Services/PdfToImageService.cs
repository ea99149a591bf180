using System.IO;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using PDFtoImage;
using PDFToolkit.Utils;
using SkiaSharp;

namespace PDFToolkit.Services;

public class PdfToImageService
{
    private const long MaxPixels = 120000000L;

    private readonly Logger _logger = Logger.Instance;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// PDFtoImage's rasteriser is not documented as safe to run from two threads at once.
    /// Keep one render in flight at a time across every caller, so two runs can't overlap
    /// on the native library.
    /// </summary>
    public static readonly SemaphoreSlim RenderGate = new(1, 1);

    public void Cancel() => _cts?.Cancel();

    /// <summary>Renders <paramref name="pages"/> (or every page when null/empty) of
    /// <paramref name="sourcePath"/> into the folder <paramref name="outputBase"/>, or into
    /// one multi-page TIFF / one .zip when the corresponding setting is on. Pages are
    /// rasterised one at a time, in order, on a 120-MPixel ceiling per page.</summary>
    public async Task<PdfToImageResult> ConvertAsync(string sourcePath, string outputBase,
        ImageExportSettings s, IReadOnlyList<int>? pages = null, IProgress<int>? progress = null)
    {
        // Each call replaces the token source, so Cancel only reaches the most recent conversion;
        // an earlier run still in flight can no longer be cancelled.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var result = new PdfToImageResult();

        try
        {
            // The whole pipeline runs off the caller's thread; Success is set only if Convert
            // returns without throwing, so any exception leaves it false with Error filled in.
            await Task.Run(() => Convert(sourcePath, outputBase, s, pages, progress, token, result), token);
            result.Success = true;
            _logger.Success($"PDF → {result.PageCount} {s.Format} image(s): {result.OutputPath}");
        }
        catch (OperationCanceledException)
        {
            result.Error = "Cancelled.";
        }
        catch (iText.Kernel.Exceptions.BadPasswordException)
        {
            result.Error = "This PDF needs a password. Unlock it with the Security tool first.";
        }
        catch (Exception ex)
        {
            _logger.Error("PDF to image conversion failed", ex);
            result.Error = "Conversion failed: " + ex.Message;
        }
        return result;
    }

    private static void Convert(string src, string outputBase, ImageExportSettings s,
        IReadOnlyList<int>? pages, IProgress<int>? progress, CancellationToken token,
        PdfToImageResult result)
    {
        int pageCount;
        // Cheap first step: read the page box of every page so each page's pixel budget can be
        // computed up front, and any requested-page index can be validated before any
        // rasterisation happens.
        var boxes = new List<(double WidthPt, double HeightPt)>();
        // The file is read once into memory and the same bytes feed both iText and every per-page
        // render, so the source is never reopened per page.
        var bytes = File.ReadAllBytes(src);
        using (var doc = new PdfDocument(new PdfReader(new MemoryStream(bytes)).SetUnethicalReading(true)))
        {
            pageCount = doc.GetNumberOfPages();
            for (var pageNo = 1; pageNo <= pageCount; pageNo++)
            {
                var page = doc.GetPage(pageNo);
                var box = page.GetCropBox();
                // The rendered image's own width/height follow the page's /Rotate, not the raw
                // box order — account for it so each page's pixel budget matches what
                // ToImage will actually produce.
                var rotated = page.GetRotation() % 180 != 0;
                boxes.Add(rotated
                    ? ((double)box.GetHeight(), (double)box.GetWidth())
                    : ((double)box.GetWidth(), (double)box.GetHeight()));
            }
        }

        // 1-based, deduplicated, validated against the page count; empty/absent = all pages.
        var work = (pages == null || pages.Count == 0 ? Enumerable.Range(1, pageCount) : pages)
            .Distinct()
            .Where(p => p >= 1 && p <= pageCount)
            .OrderBy(p => p)
            .ToList();
        if (work.Count == 0)
            throw new ArgumentException("No pages selected.");

        var baseName = Path.GetFileNameWithoutExtension(src);
        var digits = Math.Max(2, pageCount.ToString().Length);

        using var sink = OutputSink.Create(outputBase, s.Zip);
        result.OutputPath = sink.Location;
        result.OutputDir = s.Zip ? Path.GetDirectoryName(sink.Location)! : sink.Location;
        var tiffEncoder = s.Format == ImageExportFormat.Tiff && s.MultiPageTiff
            ? new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw }
            : null;

        for (var i = 0; i < work.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var pageNo = work[i];

            var dpi = s.Dpi;
            var (wPt, hPt) = boxes[pageNo - 1];
            // Pixel count at the requested DPI: an A4 page (595 x 842 pt) at 150 DPI gives about
            // 1240 x 1754, roughly 2.2 million pixels.
            var mpx = wPt / 72.0 * dpi * (hPt / 72.0 * dpi);
            // Above the ceiling, DPI shrinks by the square root of the ratio so the area lands at
            // or just under MaxPixels; 4x the budget halves the DPI. The cast truncates.
            if (mpx > MaxPixels)
                dpi = (int)(dpi * Math.Sqrt(MaxPixels / mpx));

            // The gate is held only for the native render, not for stamping or encoding, so other
            // callers wait as briefly as possible.
            RenderGate.Wait(token);
            SKBitmap bmp;
            try
            {
                // Transparency is requested only for formats that can store alpha; JPEG always
                // renders on white.
                bmp = Render(bytes, pageNo, dpi, s.TransparentBackground && s.SupportsTransparency);
            }
            finally
            {
                RenderGate.Release();
            }

            using (bmp)
            {
                // The stamp is drawn before either output path so both single files and TIFF
                // frames carry it.
                if (!LicenseGuard.IsLicensed)
                    StampTrial(bmp, dpi);
                // Page numbers are zero-padded to at least two digits, or to the width of the page
                // count: page 7 of 120 becomes "_page_007", so names sort in page order.
                var fileName = $"{baseName}_page_{pageNo.ToString().PadLeft(digits, '0')}.{s.Extension}";

                // In multi-page TIFF mode frames accumulate in memory and nothing is written per
                // page; the file is only saved after the loop.
                if (tiffEncoder != null)
                {
                    tiffEncoder.Frames.Add(BitmapFrame.Create(ToBitmapSource(bmp, dpi, s)));
                }
                else
                {
                    var data = Encode(bmp, dpi, s);
                    sink.Add(fileName, data);
                    result.TotalBytes += data.Length;
                    result.GeneratedFiles.Add(Path.Combine(sink.Location, fileName));
                }
                result.PageCount++;

                // The multi-page TIFF path caps per-page progress at 90 and keeps the last stretch
                // for the final save; with 4 pages the reports are 22, 45, 67, 90, then 100.
                progress?.Report((i + 1) * (tiffEncoder != null ? 90 : 100) / work.Count);
            }
        }

        // Only one file is produced here, named after the source with no page infix.
        if (tiffEncoder != null)
        {
            using var ms = new MemoryStream();
            tiffEncoder.Save(ms);
            var data = ms.ToArray();
            var name = baseName + ".tif";
            sink.Add(name, data);
            result.TotalBytes += data.Length;
            result.GeneratedFiles.Add(Path.Combine(sink.Location, name));
        }
        progress?.Report(100);
    }

    /// <summary>
    /// Trial-build corner stamp: the trial notice in red on a near-opaque white box with a
    /// thin red border, sized in proportion to the render DPI so it stays readable.
    /// </summary>
    private static void StampTrial(SKBitmap bmp, int dpi)
    {
        const string trialMark =
            "Made with PDF Toolkit (free trial) — get a license at pdf.garrono.example to remove this mark";

        using var canvas = new SKCanvas(bmp);
        // All stamp sizes are given in points and converted to pixels (dpi / 72), so the stamp
        // covers the same share of the page at any resolution.
        var inset = 8f * dpi / 72f;
        using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI"), 7.5f * dpi / 72f);
        using var textPaint = new SKPaint { Color = new SKColor(200, 30, 30), IsAntialias = true };

        // Scale the whole stamp down if the page is too narrow for the text to fit otherwise.
        var maxTextWidth = bmp.Width - 2 * inset - 8f * dpi / 72f;
        var textWidth = font.MeasureText(trialMark, textPaint);
        if (textWidth > maxTextWidth)
        {
            // Font size scales linearly with width, so shrinking by the overflow ratio makes the
            // text fit; it is measured again because the box is built from the new width.
            font.Size *= (float)(maxTextWidth / textWidth);
            textWidth = font.MeasureText(trialMark, textPaint);
        }
        var textHeight = font.Size;
        var pad = 4f * dpi / 72f;
        var box = new SKRect(inset, inset, inset + textWidth + 2 * pad, inset + textHeight + 2 * pad);
        using (var fill = new SKPaint { Color = SKColors.White.WithAlpha(235) })
            canvas.DrawRect(box, fill);
        using (var border = new SKPaint
               {
                   Color = new SKColor(200, 40, 40),
                   Style = SKPaintStyle.Stroke,
                   StrokeWidth = Math.Max(1f, 0.5f * dpi / 72f),
                   IsAntialias = true,
               })
            canvas.DrawRect(box, border);
        canvas.DrawText(trialMark, box.Left + pad, box.Bottom - 4.5f * dpi / 72f - textHeight * 0.08f,
            SKTextAlign.Left, font, textPaint);
    }

    private static SKBitmap Render(byte[] pdf, int page, int dpi, bool transparent)
    {
        // A fresh read-only stream over the shared bytes for each render, so nothing is shared
        // between pages except the array.
        using var ms = new MemoryStream(pdf, writable: false);
        var options = new PDFtoImage.RenderOptions
        {
            Dpi = dpi,
            WithAnnotations = true,
            WithFormFill = true,
            BackgroundColor = transparent ? SKColors.Transparent : SKColors.White,
            AntiAliasing = PdfAntiAliasing.All,
        };
        // PDFtoImage takes a zero-based page index while this class uses one-based page numbers
        // throughout.
        return Conversion.ToImage(ms, page - 1, options: options)
               ?? throw new InvalidOperationException($"Page {page} could not be rendered.");
    }

    /// <summary>
    /// Converts the rasteriser's SkiaSharp surface into a WPF <see cref="BitmapSource"/> ready
    /// for <see cref="BitmapEncoder.Frames"/> — applies greyscale/colour-depth conversion
    /// uniformly so the multi-page TIFF path and the per-file path produce the same pixels.
    /// WebP has no WPF encoder — see <see cref="Encode"/>, which dispatches that format to
    /// SkiaSharp directly instead of going through this.
    /// </summary>
    private static BitmapSource ToBitmapSource(SKBitmap bmp, int dpi, ImageExportSettings s)
    {
        var w = bmp.Width;
        var h = bmp.Height;

        BitmapSource raw;
        // Bgra8888 pixels are wrapped directly without a copy; the premultiplied flag picks the
        // matching WPF format so colours aren't misread.
        if (bmp.ColorType == SKColorType.Bgra8888)
        {
            raw = BitmapSource.Create(w, h, dpi, dpi,
                bmp.AlphaType == SKAlphaType.Premul ? PixelFormats.Pbgra32 : PixelFormats.Bgra32,
                null, bmp.GetPixels(), bmp.RowBytes * h, bmp.RowBytes);
        }
        else
        {
            // Other colour types are copied to Bgra8888 first; the copy is disposed at the end of
            // this block, so the conversion below must not read its pixels lazily after that.
            using var converted = bmp.Copy(SKColorType.Bgra8888);
            raw = BitmapSource.Create(w, h, dpi, dpi, PixelFormats.Pbgra32, null,
                converted.GetPixels(), converted.RowBytes * h, converted.RowBytes);
        }

        var keepAlpha = s.TransparentBackground && s.SupportsTransparency;
        // Without alpha, colour becomes Bgr24 and greyscale Gray8, which drops the background
        // channel entirely.
        var format = s.Grayscale
            ? (keepAlpha ? PixelFormats.Bgra32 : PixelFormats.Gray8)
            : (keepAlpha ? PixelFormats.Bgra32 : PixelFormats.Bgr24);
        BitmapSource converted2 = new FormatConvertedBitmap(raw, format, null, 0);

        // FormatConvertedBitmap's straight Pbgra32 -> Gray8 path flattens the alpha channel
        // away. When greyscale is on *and* the background is supposed to stay transparent,
        // go through Bgra32 instead and compute luminance per-pixel by hand, leaving the alpha
        // channel completely untouched.
        if (s.Grayscale && keepAlpha)
        {
            var px = new byte[w * h * 4];
            converted2.CopyPixels(px, w * 4, 0);
            for (var i = 0; i < px.Length; i += 4)
            {
                // Bytes are in B, G, R order, so the weights apply as 0.114 blue, 0.587 green,
                // 0.299 red.
                var lum = (byte)(0.114 * px[i] + 0.587 * px[i + 1] + 0.299 * px[i + 2]);
                px[i] = px[i + 1] = px[i + 2] = lum;
            }
            converted2 = BitmapSource.Create(w, h, dpi, dpi, PixelFormats.Bgra32, null, px, w * 4);
        }

        // Freezing makes the bitmap usable from threads other than the one that built it, since
        // encoding may happen later.
        converted2.Freeze();
        return converted2;
    }

    private static byte[] Encode(SKBitmap bmp, int dpi, ImageExportSettings s)
    {
        // WebP goes straight through SkiaSharp's own encoder — WPF has no WebP encoder at all.
        if (s.Format == ImageExportFormat.WebP)
        {
            var webpSrc = bmp;
            SKBitmap? greyscaled = null;
            if (s.Grayscale)
            {
                // The greyscale copy keeps the source alpha type so transparent areas stay
                // transparent after the colour matrix.
                greyscaled = new SKBitmap(bmp.Width, bmp.Height, SKColorType.Bgra8888, bmp.AlphaType);
                using var c = new SKCanvas(greyscaled);
                using var paint = new SKPaint
                {
                    ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                    {
                        0.299f, 0.587f, 0.114f, 0, 0,
                        0.299f, 0.587f, 0.114f, 0, 0,
                        0.299f, 0.587f, 0.114f, 0, 0,
                        0,      0,      0,      1, 0,
                    }),
                };
                c.DrawBitmap(bmp, 0, 0, paint);
                webpSrc = greyscaled;
            }

            using var image = SKImage.FromBitmap(webpSrc);
            using var data = image.Encode(SKEncodedImageFormat.Webp, s.Quality);
            // The greyscale copy is disposed only after encoding has finished reading it.
            greyscaled?.Dispose();
            return data.ToArray();
        }

        BitmapEncoder encoder = s.Format switch
        {
            ImageExportFormat.Jpeg => new JpegBitmapEncoder { QualityLevel = Math.Clamp(s.Quality, 1, 100) },
            ImageExportFormat.Tiff => new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw },
            _ => new PngBitmapEncoder(),
        };
        // JPEG has no alpha channel regardless of what the caller asked for.
        var effective = s.Format == ImageExportFormat.Jpeg ? s with { TransparentBackground = false } : s;

        encoder.Frames.Add(BitmapFrame.Create(ToBitmapSource(bmp, dpi, effective)));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Renders one page to fit within <paramref name="maxWidth"/> x
    /// <paramref name="maxHeight"/> pixels — used for thumbnails, not the full export
    /// pipeline, so it doesn't go through the trial watermark or pixel-budget math above.</summary>
    public static BitmapSource RenderThumbnail(byte[] pdf, int page, int maxWidth, int maxHeight)
    {
        double wPt, hPt;
        using (var doc = new PdfDocument(new PdfReader(new MemoryStream(pdf)).SetUnethicalReading(true)))
        {
            var p = doc.GetPage(page);
            var box = p.GetCropBox();
            // Fit the page's *rotated* extent into the box, and render at that same rotated
            // aspect ratio — otherwise a /Rotate'd page gets squashed into a box shaped for
            // its raw orientation.
            var rotated = p.GetRotation() % 180 != 0;
            wPt = rotated ? box.GetHeight() : box.GetWidth();
            hPt = rotated ? box.GetWidth() : box.GetHeight();
        }

        // The smaller scale wins so the whole page fits inside both limits, keeping its aspect
        // ratio.
        var scale = Math.Min((double)maxWidth / wPt, (double)maxHeight / hPt);
        // Each side is at least one pixel, so very thin pages still give a valid size.
        var outW = Math.Max(1, (int)(wPt * scale));
        var outH = Math.Max(1, (int)(hPt * scale));

        // DPI is derived back from the fitted width and has a floor of 10, so tiny thumbnails
        // don't pass a near-zero DPI.
        var dpi = Math.Max(10, (int)(outW / (wPt / 72.0)));
        return new PdfRenderService().RenderPage(pdf, page, dpi, outW, outH);
    }

    /// <summary>Where the rasterised pages are written — a plain folder, or the inside of a
    /// freshly-created .zip.</summary>
    private abstract class OutputSink : IDisposable
    {
        public abstract string Location { get; }
        public abstract void Add(string name, byte[] data);
        public virtual void Dispose() { }

        /// <summary>
        /// In zip mode ".zip" is appended to the base path, while folder mode uses the path as the
        /// directory itself.
        /// </summary>
        public static OutputSink Create(string basePath, bool zip) => zip
            ? new ZipSink(basePath + ".zip")
            : new FolderSink(basePath);

        private sealed class FolderSink : OutputSink
        {
            private readonly string _dir;
            public FolderSink(string dir) { _dir = dir; Directory.CreateDirectory(dir); }
            public override string Location => _dir;
            public override void Add(string name, byte[] data) =>
                File.WriteAllBytes(Path.Combine(_dir, name), data);
        }

        private sealed class ZipSink : OutputSink
        {
            private readonly string _path;
            private readonly ZipArchive _zip;
            public ZipSink(string path)
            {
                _path = path;
                // An existing archive of the same name is replaced, not appended to.
                if (File.Exists(path)) File.Delete(path);
                _zip = ZipFile.Open(path, ZipArchiveMode.Create);
            }
            public override string Location => _path;
            public override void Add(string name, byte[] data)
            {
                // Entries are stored without compression, since the PNG, JPEG, WebP and LZW TIFF
                // data is already compressed.
                using var s = _zip.CreateEntry(name, System.IO.Compression.CompressionLevel.NoCompression).Open();
                s.Write(data, 0, data.Length);
            }
            /// <summary>
            /// Disposing the archive writes its central directory; the zip isn't complete until the
            /// sink is disposed.
            /// </summary>
            public override void Dispose() => _zip.Dispose();
        }
    }
}
