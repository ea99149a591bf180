using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PDFToolkit.Utils;
using SkiaSharp;

namespace PDFToolkit.Services;

/// <summary>
/// Builds one PDF from a list of images: a page per image, or per frame of a multi-frame file.
/// SkiaSharp decodes every format it knows (PNG, JPEG, BMP, GIF, WebP); WPF decodes the rest
/// (TIFF).
/// </summary>
public class ImageToPdfService
{
    /// <summary>JPEG quality used when the run asks to compress the images.</summary>
    private const int JpegQuality = 80;

    private readonly Logger _logger = Logger.Instance;
    private CancellationTokenSource? _cts;

    public void Cancel() => _cts?.Cancel();

    /// <summary>A frozen thumbnail whose longer side is at most <paramref name="maxSize"/> pixels.</summary>
    public static BitmapSource? LoadThumbnail(string path, int maxSize)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null)
            return WpfThumbnail(path, maxSize);

        using var full = SKBitmap.Decode(codec);
        var scale = Math.Min(1.0, (double)maxSize / Math.Max(full.Width, full.Height));
        var info = new SKImageInfo(Math.Max(1, (int)(full.Width * scale)), Math.Max(1, (int)(full.Height * scale)),
            SKColorType.Bgra8888, SKAlphaType.Premul);
        using var small = full.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        var thumb = BitmapSource.Create(small.Width, small.Height, 96, 96, PixelFormats.Pbgra32, null,
            small.GetPixels(), small.RowBytes * small.Height, small.RowBytes);
        thumb.Freeze();
        return thumb;
    }

    /// <summary>Pixel size of the first frame and the number of frames.</summary>
    public static (int Width, int Height, int Frames) ReadInfo(string path)
    {
        using var codec = SKCodec.Create(path);
        if (codec is null)
            return WpfInfo(path);
        // Still images report one frame (or none); animated GIF and WebP report each frame.
        return (codec.Info.Width, codec.Info.Height, Math.Max(1, codec.FrameCount));
    }

    /// <summary>Writes <paramref name="images"/> in order into one PDF at <paramref name="outputPath"/>.</summary>
    public async Task<ImageToPdfResult> ConvertAsync(IReadOnlyList<ImageInput> images, string outputPath,
        ImageToPdfSettings s, IProgress<int> progress)
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var result = new ImageToPdfResult { OutputPath = outputPath };

        try
        {
            var pages = await Task.Run(() =>
            {
                using var doc = new PdfDocument();
                for (var i = 0; i < images.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    List<XImage> frames;
                    try
                    {
                        frames = Frames(images[i].Path, s.Compress);
                    }
                    catch (Exception ex)
                    {
                        // An unreadable image is left out and named in the result; the rest go on.
                        _logger.Warning($"Could not read {images[i].Path}: {ex.Message}");
                        result.Skipped.Add(Path.GetFileName(images[i].Path));
                        continue;
                    }

                    foreach (var frame in frames)
                        AddPage(doc, frame, images[i].Rotation, s);
                    progress.Report((i + 1) * 100 / images.Count);
                }

                // PDFsharp cannot save a document without pages, nor read it once saved.
                var count = doc.PageCount;
                if (count > 0)
                    doc.Save(outputPath);
                return count;
            }, token);

            if (pages == 0)
            {
                result.Error = "None of the images could be read.";
                return result;
            }

            LicenseGuard.MarkIfUnlicensed(outputPath);
            result.PageCount = pages;
            result.Success = true;
            _logger.Success($"{pages} image page(s) → {outputPath}");
        }
        catch (OperationCanceledException)
        {
            result.Error = "Cancelled.";
        }
        catch (Exception ex)
        {
            _logger.Error("Images to PDF failed", ex);
            result.Error = "Could not create the PDF: " + ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Page size and the place of the image on it, in points, for an image whose upright size
    /// (after rotation) is <paramref name="width"/> × <paramref name="height"/> pixels. FitImage
    /// makes the page the image's size (a pixel per point) plus the margins; A4 and Letter fit the
    /// image inside the margins and centre it.
    /// </summary>
    public static (XSize Page, XRect Image) Layout(double width, double height, ImageToPdfSettings s)
    {
        var margin = s.MarginMm * 72 / 25.4;
        if (s.PageSize == PdfPageSizeMode.FitImage)
            return (new XSize(width + 2 * margin, height + 2 * margin), new XRect(margin, margin, width, height));

        var (pageW, pageH) = s.PageSize == PdfPageSizeMode.Letter ? (612.0, 792.0) : (595.28, 841.89);
        // Auto follows the image's shape: a wide image gets a landscape page.
        if (s.Orientation == PdfPageOrientation.Landscape || s.Orientation == PdfPageOrientation.Auto && width > height)
            (pageW, pageH) = (pageH, pageW);

        var scale = Math.Min((pageW - 2 * margin) / width, (pageH - 2 * margin) / height);
        var w = width * scale;
        var h = height * scale;
        return (new XSize(pageW, pageH), new XRect((pageW - w) / 2, (pageH - h) / 2, w, h));
    }

    private static void AddPage(PdfDocument doc, XImage image, int rotation, ImageToPdfSettings s)
    {
        var turned = rotation % 180 != 0;
        var (w, h) = turned
            ? (image.PixelHeight, image.PixelWidth)
            : (image.PixelWidth, image.PixelHeight);
        var (size, rect) = Layout(w, h, s);

        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(size.Width);
        page.Height = XUnit.FromPoint(size.Height);
        using var g = XGraphics.FromPdfPage(page);
        // Turn around the centre of the image's place; a quarter turn draws the image with its
        // sides swapped so that, once turned, it fills the place.
        g.TranslateTransform(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        g.RotateTransform(rotation);
        var (dw, dh) = turned ? (rect.Height, rect.Width) : (rect.Width, rect.Height);
        g.DrawImage(image, -dw / 2, -dh / 2, dw, dh);
    }

    /// <summary>
    /// The frames of one image file, ready for PDFsharp. A single-frame PNG or JPEG goes in as it
    /// is unless compressing; anything else is decoded and re-encoded (PNG, or JPEG to compress).
    /// </summary>
    private static List<XImage> Frames(string path, bool compress)
    {
        List<byte[]> data;
        using (var codec = SKCodec.Create(path))
        {
            if (codec is null)
                data = WpfFrames(path, compress);
            else if (!compress && codec.FrameCount <= 1
                     && codec.EncodedFormat is SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg)
                data = new List<byte[]> { File.ReadAllBytes(path) };
            else
                data = SkiaFrames(codec, compress);
        }
        return data.Select(d => XImage.FromStream(new MemoryStream(d))).ToList();
    }

    private static List<byte[]> SkiaFrames(SKCodec codec, bool compress)
    {
        var list = new List<byte[]>();
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        for (var f = 0; f < Math.Max(1, codec.FrameCount); f++)
        {
            using var bmp = new SKBitmap(info);
            // With no prior frame given, the codec decodes whatever earlier frames this one builds on.
            var r = codec.GetPixels(info, bmp.GetPixels(), new SKCodecOptions(f));
            if (r != SKCodecResult.Success && r != SKCodecResult.IncompleteInput)
                throw new InvalidDataException($"Frame {f + 1}: {r}");

            if (!compress)
            {
                list.Add(bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray());
                continue;
            }
            // JPEG has no alpha: transparent parts become white, not black.
            using var flat = new SKBitmap(info);
            using (var canvas = new SKCanvas(flat))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(bmp, 0, 0, new SKSamplingOptions(), null);
            }
            list.Add(flat.Encode(SKEncodedImageFormat.Jpeg, JpegQuality).ToArray());
        }
        return list;
    }

    // WPF decoding for the formats SkiaSharp cannot read (TIFF). Kept in their own methods so that
    // callers touch WPF only when such a file comes along.

    private static BitmapDecoder WpfDecode(string path) =>
        BitmapDecoder.Create(new MemoryStream(File.ReadAllBytes(path)),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

    private static (int Width, int Height, int Frames) WpfInfo(string path)
    {
        var decoder = WpfDecode(path);
        return (decoder.Frames[0].PixelWidth, decoder.Frames[0].PixelHeight, decoder.Frames.Count);
    }

    private static BitmapSource WpfThumbnail(string path, int maxSize)
    {
        var frame = WpfDecode(path).Frames[0];
        var scale = Math.Min(1.0, (double)maxSize / Math.Max(frame.PixelWidth, frame.PixelHeight));
        var thumb = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
        thumb.Freeze();
        return thumb;
    }

    private static List<byte[]> WpfFrames(string path, bool compress) =>
        WpfDecode(path).Frames.Select(frame =>
        {
            BitmapEncoder encoder = compress
                ? new JpegBitmapEncoder { QualityLevel = JpegQuality }
                : new PngBitmapEncoder();
            encoder.Frames.Add(frame);
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }).ToList();
}
