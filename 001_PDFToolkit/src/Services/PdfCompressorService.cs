using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using iText.Kernel.Exceptions;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using PDFToolkit.Utils;

namespace PDFToolkit.Services;

/// <summary>
/// Reduces a PDF's size by re-encoding its images.
///
/// This service works out how large each image is actually drawn on its pages, throws away any
/// pixels beyond what the target DPI can show, and re-encodes the rest at a chosen JPEG
/// quality. The page structure, text and vector graphics are left untouched, so text stays
/// selectable and searchable.
///
/// Images it cannot reproduce faithfully — JBIG2, JPEG2000, CCITT or run-length data,
/// `ImageMask` stencils, colour-key masked images, images with a decode array, CMYK images and
/// inline images — are copied through unchanged. An image is only replaced by a JPEG when that
/// genuinely saves space.
/// </summary>
public class PdfCompressorService
{
    private readonly Logger _logger = Logger.Instance;
    private CancellationTokenSource? _cts;

    public void Cancel() => _cts?.Cancel();

    public async Task<CompressResult> CompressAsync(string sourcePath, string outputPath,
                                                    CompressionSettings settings,
                                                    IProgress<int>? progress = null)
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var result = new CompressResult();
        try
        {
            if (!File.Exists(sourcePath))
            {
                result.Error = "File not found: " + Path.GetFileName(sourcePath);
                return result;
            }

            result.OriginalSize = new FileInfo(sourcePath).Length;
            var tempOut = Path.Combine(Path.GetDirectoryName(outputPath) ?? Path.GetTempPath(),
                $".{Path.GetFileNameWithoutExtension(outputPath)}.{Guid.NewGuid():N}.tmp");
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");

            try
            {
                await Task.Run(() => Compress(sourcePath, tempOut, settings, progress, token, result), token);

                token.ThrowIfCancellationRequested();
                int check;
                // The temp file is reopened and its pages counted, so a damaged write is never
                // moved over the output.
                using (var v = new PdfDocument(new PdfReader(tempOut).SetUnethicalReading(true))) check = v.GetNumberOfPages();
                if (check != result.PageCount) throw new InvalidOperationException("The compressed file failed verification.");

                // Equal size counts as no gain too, which covers PDFs with no images or with
                // images already optimised.
                if (new FileInfo(tempOut).Length >= result.OriginalSize)
                {
                    // Nothing to win (already-small or image-free PDFs): keep the original.
                    File.Delete(tempOut);
                    // When source and output are the same path, the untouched original already
                    // sits there, and copying it onto itself would fail.
                    if (!string.Equals(sourcePath, outputPath, StringComparison.OrdinalIgnoreCase))
                        File.Copy(sourcePath, outputPath, true);
                    result.AlreadyOptimized = true;
                    result.CompressedSize = result.OriginalSize;
                }
                else
                {
                    // The file is only moved into place after it passes verification, so a failed
                    // run never leaves a partial output file.
                    File.Move(tempOut, outputPath, true);
                    if (!LicenseGuard.IsLicensed)
                        PDFToolkit.Utils.TrialWatermark.Add(outputPath);
                    result.CompressedSize = new FileInfo(outputPath).Length;
                }
            }
            finally
            {
                // This clean-up runs on every path, including cancellation and failure. Errors
                // from the delete are swallowed so they cannot replace the real outcome.
                try { if (File.Exists(tempOut)) File.Delete(tempOut); } catch { }
            }

            result.Success = true;
            result.OutputPath = outputPath;
            // When the original length is zero, the reduction is reported as 0 and no division
            // happens.
            result.ReductionPercent = result.OriginalSize > 0
                ? (int)Math.Round((1 - (double)result.CompressedSize / result.OriginalSize) * 100) : 0;
            progress?.Report(100);
            _logger.Success($"Compressed {Path.GetFileName(sourcePath)}: {result.ReductionPercent}% smaller " +
                            $"({result.ImagesDownsampled} images downsampled, {result.ImagesRecompressed} re-encoded)");
        }
        catch (OperationCanceledException) { result.Error = "Cancelled."; }
        catch (BadPasswordException) { result.Error = "This PDF needs a password to open. Remove it with the Security tool first."; }
        catch (Exception ex)
        {
            _logger.Error("Compression failed for " + Path.GetFileName(sourcePath), ex);
            result.Error = "Compression failed: " + ex.Message;
        }
        return result;
    }

    /// <summary>How big an image is actually drawn: the largest on-page width/height in points.</summary>
    private sealed class ImageUse
    {
        public double MaxWidthPts;
        public double MaxHeightPts;
    }

    private void Compress(string src, string dst, CompressionSettings s,
                          IProgress<int>? progress, CancellationToken token, CompressResult result)
    {
        // Reader and writer are disposed on their own too, so a source the document cannot open
        // leaves no handle on either file.
        using var reader = new PdfReader(src).SetUnethicalReading(true);
        var props = new WriterProperties()
            .SetFullCompressionMode(true) // object and xref streams
            .SetCompressionLevel(9);
        using var writer = new PdfWriter(dst, props);
        writer.SetSmartMode(true);
        using var doc = new PdfDocument(reader, writer, new StampingProperties().PreserveEncryption());

        int pages = doc.GetNumberOfPages();
        result.PageCount = pages;

        // ---- Pass 1: find every image XObject and the largest space it occupies on a page. -----
        var images = new Dictionary<PdfStream, ImageUse>();
        for (int p = 1; p <= pages; p++)
        {
            token.ThrowIfCancellationRequested();
            var listener = new ImageUsageListener(images);
            try
            {
                new PdfCanvasProcessor(listener).ProcessPageContent(doc.GetPage(p));
            }
            catch (Exception ex)
            {
                _logger.Warning($"Page {p}: could not analyse images ({ex.Message})");
            }
            // Page analysis fills the 5–30% band of progress, and pass 2 fills 30–85%.
            progress?.Report(5 + p * 25 / pages);
        }

        // ---- Pass 2: re-encode each image. -----------------------------------------------------
        int done = 0;
        foreach (var (stream, use) in images)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var outcome = OptimizeImage(stream, use, s);
                if (outcome == ImageOutcome.Downsampled) result.ImagesDownsampled++;
                else if (outcome == ImageOutcome.Recompressed) result.ImagesRecompressed++;
            }
            catch (Exception ex)
            {
                _logger.Warning($"Image kept as is: {ex.Message}");
            }
            done++;
            // Math.Max keeps the division safe when no images were found.
            progress?.Report(30 + done * 55 / Math.Max(1, images.Count));
        }

        OptimizeStreams(doc, images, s, token);
        if (s.RemoveExtras) RemoveExtras(doc);
        progress?.Report(92);
    }

    private enum ImageOutcome { Unchanged, Recompressed, Downsampled }

    /// <summary>
    /// Re-encodes one image XObject as a (smaller) JPEG. Only JPEG-able pictures are touched:
    /// 1/3-channel, non-mask, non-CMYK, filters we can decode, enough pixels to matter.
    /// </summary>
    private ImageOutcome OptimizeImage(PdfStream stream, ImageUse use, CompressionSettings s)
    {
        if (!IsSupportedImage(stream)) return ImageOutcome.Unchanged;

        int w = stream.GetAsNumber(PdfName.Width)?.IntValue() ?? 0;
        int h = stream.GetAsNumber(PdfName.Height)?.IntValue() ?? 0;
        if (w < 16 || h < 16 || use.MaxWidthPts <= 0 || use.MaxHeightPts <= 0) return ImageOutcome.Unchanged;

        long before = stream.GetBytes(false).Length;

        // Size on page -> effective DPI of the source data.
        double dpiX = w / (use.MaxWidthPts / 72.0);
        double dpiY = h / (use.MaxHeightPts / 72.0);
        // The smaller of the two axes decides, so neither direction is pushed below the target
        // DPI.
        double srcDpi = Math.Min(dpiX, dpiY);

        // Scaling only starts above TargetDpi × DownsampleThreshold. Example: at a target of 150
        // and a threshold of 1.5, a 600 DPI image scales by 0.25 and a 200 DPI image is left at
        // full size.
        double scale = srcDpi > s.TargetDpi * s.DownsampleThreshold ? s.TargetDpi / srcDpi : 1.0;
        int outW = Math.Max(1, (int)Math.Round(w * scale));
        int outH = Math.Max(1, (int)Math.Round(h * scale));

        // Nothing to do: already at/below target and under the size floor.
        if (scale >= 1.0 && before < 12_000) return ImageOutcome.Unchanged;

        var decoded = Decode(stream);
        if (decoded == null) return ImageOutcome.Unchanged;
        var (pixels, isGray) = decoded.Value;
        int comps = isGray ? 1 : 3;

        if (scale < 1.0)
            pixels = AreaResample(pixels, w, h, comps, outW, outH);
        else
        {
            // No resampling happened, so the written size must stay the stored size.
            outW = w; outH = h;
        }

        // Near-grey content gains a lot from a grey JPEG (one channel instead of three).
        if (!isGray && (s.ConvertToGrayscale || LooksGray(pixels)))
        {
            pixels = ToGray(pixels);
            isGray = true;
            comps = 1;
        }

        var jpeg = EncodeJpeg(pixels, outW, outH, isGray, s.JpegQuality);
        // The JPEG must be at least 10% smaller than the original encoded bytes, otherwise the
        // original stream is kept with its exact filters.
        if (jpeg.Length > before * .9) return ImageOutcome.Unchanged; // not worth the swap

        stream.SetData(jpeg);
        stream.Put(PdfName.Filter, PdfName.DCTDecode);
        // Old decode parameters belong to the previous filter chain and would corrupt the DCT data
        // if left in place.
        stream.Remove(PdfName.DecodeParms);
        stream.Remove(PdfName.Decode);
        stream.Put(PdfName.Width, new PdfNumber(outW));
        stream.Put(PdfName.Height, new PdfNumber(outH));
        stream.Put(PdfName.BitsPerComponent, new PdfNumber(8));
        stream.Put(PdfName.ColorSpace, isGray ? (PdfObject)PdfName.DeviceGray : PdfName.DeviceRGB);
        // DCT data is already compressed, and Flate over it would only add overhead.
        stream.SetCompressionLevel(0); // never double-compress JPEG data
        return scale < 1.0 ? ImageOutcome.Downsampled : ImageOutcome.Recompressed;
    }

    private static bool IsSupportedImage(PdfStream stream)
    {
        if (stream.GetAsBool(PdfName.ImageMask) == true) return false;            // a stencil, not a photo
        if (stream.Get(PdfName.Mask) is PdfArray) return false;                   // colour-key transparency
        if (stream.Get(PdfName.Decode) != null) return false;                     // decode array (inverted masks etc.)

        // Filter: only plain DCT (already JPEG) or a stack we can fully decode.
        var filters = new List<string>();
        var f = stream.Get(PdfName.Filter);
        if (f is PdfName one) filters.Add(one.GetValue());
        else if (f is PdfArray many)
            foreach (var item in many)
                if (item is PdfName fn) filters.Add(fn.GetValue());

        if (filters.Any(x => x is "JBIG2Decode" or "JPXDecode" or "CCITTFaxDecode" or "RunLengthDecode"))
            return false;

        int bpc = stream.GetAsNumber(PdfName.BitsPerComponent)?.IntValue() ?? 8;
        // Non-DCT data must be 8 bits per component. DCT data is allowed through because its bit
        // depth comes from the JPEG itself.
        if (!filters.Contains("DCTDecode") && bpc != 8) return false; // odd bit depths -> risky

        int comps = ComponentsOf(stream.Get(PdfName.ColorSpace));
        return comps == 1 || comps == 3;
    }

    /// <summary>Component count of a colour space: 1 = gray, 3 = RGB, 0 = unsupported (CMYK, Lab, …).</summary>
    private static int ComponentsOf(PdfObject? cs)
    {
        if (cs is PdfName name)
        {
            return name.GetValue() switch
            {
                "DeviceGray" or "CalGray" or "G" => 1,
                "DeviceRGB" or "CalRGB" or "RGB" => 3,
                _ => 0,
            };
        }
        if (cs is PdfArray arr && arr.Size() > 0 && arr.Get(0) is PdfName head)
        {
            switch (head.GetValue())
            {
                case "ICCBased":
                    return (arr.Get(1) as PdfStream)?.GetAsNumber(PdfName.N)?.IntValue() switch
                    {
                        1 => 1,
                        3 => 3,
                        _ => 0,
                    };
                case "CalRGB": return 3;
                case "CalGray": return 1;
                case "Indexed" or "I":
                    // Indexed palettes decode to full colour, so they are counted as RGB when the
                    // base space has 1 or 3 components.
                    return ComponentsOf(arr.Get(1)) is 1 or 3 ? 3 : 0; // palettes come out as RGB
                default: return 0; // Separation/DeviceN/Lab/Pattern: leave alone
            }
        }
        return 0;
    }

    // ---------------------------------------------------------------------------------------------
    //  Pixel work
    // ---------------------------------------------------------------------------------------------

    /// <summary>
    /// Decodes an image XObject to a tightly packed top-down buffer: 3-channel BGR or 1-channel gray.
    /// CMYK-encoded images are refused (an inverted CMYK JPEG would come out photo-negative in some
    /// viewers) and simply copied through unchanged.
    /// </summary>
    private static (byte[] Pixels, bool IsGray)? Decode(PdfStream stream)
    {
        var bytes = new iText.Kernel.Pdf.Xobject.PdfImageXObject(stream).GetImageBytes(true);
        if (bytes == null || bytes.Length == 0) return null;

        BitmapSource src;
        using (var mem = new MemoryStream(bytes))
            src = BitmapDecoder.Create(mem, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                                       BitmapCacheOption.OnLoad).Frames[0];

        int w = src.PixelWidth, h = src.PixelHeight;
        // If the decoder's pixel width differs from /Width, the buffer layout used below would be
        // wrong, so the image is skipped.
        if (w != (stream.GetAsNumber(PdfName.Width)?.IntValue() ?? w)) return null; // decoded size differs — don't gamble

        if (src.Format == PixelFormats.Cmyk32) return null;

        bool isGray = src.Format == PixelFormats.Gray8 || src.Format == PixelFormats.Gray16
                   || src.Format == PixelFormats.Gray4 || src.Format == PixelFormats.Gray2;
        var converted = new FormatConvertedBitmap(src, isGray ? PixelFormats.Gray8 : PixelFormats.Bgr24, null, 0);

        int stride = w * (isGray ? 1 : 3);
        var pixels = new byte[stride * h];
        converted.CopyPixels(pixels, stride, 0);
        return (pixels, isGray);
    }

    /// <summary>
    /// Separable area-weighted resampling: every output pixel averages all the source pixels it
    /// covers, which avoids aliasing when shrinking by large factors.
    /// </summary>
    private static byte[] AreaResample(byte[] src, int sw, int sh, int ch, int dw, int dh)
    {
        // Horizontal pass to a float intermediate, then a vertical pass down to the output.
        var tmp = new float[dw * sh * ch];
        double xr = (double)sw / dw;
        for (int x = 0; x < dw; x++)
        {
            double x0 = x * xr, x1 = x0 + xr;
            int xs = (int)x0, xe = Math.Min(sw - 1, (int)Math.Ceiling(x1) - 1);
            for (int y = 0; y < sh; y++)
            {
                int srcRow = y * sw * ch;
                int dstIdx = (y * dw + x) * ch;
                for (int c = 0; c < ch; c++)
                {
                    double acc = 0;
                    for (int sx = xs; sx <= xe; sx++)
                    {
                        // Weight is the overlap of source pixel [sx, sx+1) with the span [x0, x1),
                        // so edge pixels count only partly and the weights sum to xr.
                        double wgt = Math.Min(sx + 1, x1) - Math.Max(sx, x0);
                        if (wgt > 0) acc += src[srcRow + sx * ch + c] * wgt;
                    }
                    // Dividing by the span width turns the weighted sum back into an average in
                    // the 0..255 range.
                    tmp[dstIdx + c] = (float)(acc / xr);
                }
            }
        }

        var dst = new byte[dw * dh * ch];
        double yr = (double)sh / dh;
        for (int y = 0; y < dh; y++)
        {
            double y0 = y * yr, y1 = y0 + yr;
            int ys = (int)y0, ye = Math.Min(sh - 1, (int)Math.Ceiling(y1) - 1);
            for (int x = 0; x < dw * ch; x++)
            {
                double acc = 0;
                for (int sy = ys; sy <= ye; sy++)
                {
                    double wgt = Math.Min(sy + 1, y1) - Math.Max(sy, y0);
                    if (wgt > 0) acc += tmp[sy * dw * ch + x] * wgt;
                }
                // Rounding can land just outside 0..255 on float error, so the value is clamped
                // before the byte cast.
                dst[y * dw * ch + x] = (byte)Math.Clamp(Math.Round(acc / yr), 0, 255);
            }
        }
        return dst;
    }

    /// <summary>True when a BGR buffer is effectively monochrome (scans coloured by accident).</summary>
    private static bool LooksGray(byte[] bgr)
    {
        int pixels = bgr.Length / 3;
        int saturated = 0;
        // No more than about 200,000 pixels are sampled, spread evenly through the buffer, which
        // bounds the time taken on large scans.
        int step = Math.Max(1, pixels / 200_000); // sample evenly
        int sampled = 0;
        for (int i = 0; i < pixels; i += step, sampled++)
        {
            int b = bgr[i * 3], g = bgr[i * 3 + 1], r = bgr[i * 3 + 2];
            int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            // A channel spread above 18 counts as real colour, while smaller differences are
            // treated as scanner tint.
            if (max - min > 18) saturated++;
        }
        return saturated <= sampled * 0.003; // <0.3% clearly coloured pixels
    }

    private static byte[] ToGray(byte[] bgr)
    {
        var gray = new byte[bgr.Length / 3];
        for (int i = 0; i < gray.Length; i++)
        {
            double b = bgr[i * 3], g = bgr[i * 3 + 1], r = bgr[i * 3 + 2];
            // Rec. 601 luma weights, applied to BGR byte order.
            gray[i] = (byte)Math.Round(0.114 * b + 0.587 * g + 0.299 * r);
        }
        return gray;
    }

    private static byte[] EncodeJpeg(byte[] px, int w, int h, bool gray, int quality)
    {
        var fmt = gray ? PixelFormats.Gray8 : PixelFormats.Bgr24;
        // The 72 DPI value is only metadata inside the JPEG. The PDF's placement matrix decides
        // the drawn size.
        var bmp = BitmapSource.Create(w, h, 72, 72, fmt, null, px, w * (gray ? 1 : 3));
        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var mem = new MemoryStream();
        encoder.Save(mem);
        return mem.ToArray();
    }

    // ---------------------------------------------------------------------------------------------
    //  Stream and document cleanup
    // ---------------------------------------------------------------------------------------------

    /// <summary>
    /// Re-flates unfiltered and plain-Flate streams at the highest level. Leaves the images handled
    /// above, filtered images, XRef streams, object-stream containers and metadata alone.
    /// </summary>
    private void OptimizeStreams(PdfDocument doc, Dictionary<PdfStream, ImageUse> images,
                                 CompressionSettings s, CancellationToken token)
    {
        int count = doc.GetNumberOfPdfObjects();
        // The loop starts at 1 because object 0 is the free-list head.
        for (int i = 1; i < count; i++)
        {
            token.ThrowIfCancellationRequested();
            PdfObject? obj;
            try { obj = doc.GetPdfObject(i); } catch { continue; }
            if (obj is not PdfStream ps) continue;
            // Images already handled above are skipped, so their DCT data is never run through
            // Flate.
            if (images.ContainsKey(ps)) continue; // already handled above
            var type = ps.GetAsName(PdfName.Type);
            var sub = ps.GetAsName(PdfName.Subtype);
            // Cross-reference and object streams are rebuilt by the writer, and metadata streams
            // are kept as they are.
            if (PdfName.XRef.Equals(type) || PdfName.ObjStm.Equals(type) || PdfName.Metadata.Equals(type)) continue;
            // Filtered images are kept exactly as they are.
            if (PdfName.Image.Equals(sub) && ps.Get(PdfName.Filter) != null) continue;

            var filter = ps.Get(PdfName.Filter);
            bool noFilter = filter == null;
            bool plainFlate = filter is PdfName fn && fn.Equals(PdfName.FlateDecode)
                              && ps.Get(PdfName.DecodeParms) == null;
            // Flate with DecodeParms uses predictors, and the same predictors could not be applied
            // again on rewrite, so those streams and other filters are kept.
            if (!plainFlate && !noFilter) continue; // unknown filters: leave untouched
            try
            {
                var data = ps.GetBytes(true); // decodes the stream
                ps.SetData(data);             // re-applies all filters
                ps.SetCompressionLevel(9);    // flate harder than the writer's default
            }
            catch { /* a stream we cannot rewrite is simply kept as-is */ }
        }
    }

    private static void RemoveExtras(PdfDocument doc)
    {
        var cat = doc.GetCatalog().GetPdfObject();
        cat.Remove(PdfName.Metadata);
        cat.Remove(PdfName.PieceInfo);

        int pages = doc.GetNumberOfPages();
        for (int p = 1; p <= pages; p++)
        {
            var pd = doc.GetPage(p).GetPdfObject();
            pd.Remove(PdfName.Thumb);
            pd.Remove(PdfName.PieceInfo);
            pd.Remove(PdfName.Metadata);
        }

        // Metadata attached to XObject streams.
        int count = doc.GetNumberOfPdfObjects();
        for (int i = 1; i < count; i++)
        {
            try
            {
                if (doc.GetPdfObject(i) is PdfStream ps && ps.ContainsKey(PdfName.Metadata)
                    && PdfName.XObject.Equals(ps.GetAsName(PdfName.Type) ?? PdfName.XObject))
                    ps.Remove(PdfName.Metadata);
            }
            catch { }
        }

        // The Creator tag is noise once the tool has rewritten the file.
        doc.GetTrailer().GetAsDictionary(PdfName.Info)?.Remove(PdfName.Creator);
    }

    /// <summary>Collects the largest on-page size of every image XObject in page content streams.</summary>
    private sealed class ImageUsageListener : IEventListener
    {
        private readonly Dictionary<PdfStream, ImageUse> _usage;
        public ImageUsageListener(Dictionary<PdfStream, ImageUse> usage) => _usage = usage;

        public void EventOccurred(IEventData data, EventType type)
        {
            // Inline images have no shared stream to rewrite, so they are not recorded.
            if (type != EventType.RENDER_IMAGE || data is not ImageRenderInfo info || info.IsInline()) return;
            var xobj = info.GetImage()?.GetPdfObject();
            if (xobj == null) return;
            iText.Kernel.Geom.Matrix m = info.GetImageCtm();
            // The drawn size is the length of each transformed unit vector, so rotated or skewed
            // placements still give the true width and height in points.
            double w = Math.Sqrt(m.Get(0) * m.Get(0) + m.Get(1) * m.Get(1));
            double h = Math.Sqrt(m.Get(3) * m.Get(3) + m.Get(4) * m.Get(4));
            // The same XObject can be drawn many times. Keeping the largest size means no
            // placement is downsampled below the target DPI.
            if (!_usage.TryGetValue(xobj, out var u)) _usage[xobj] = u = new ImageUse();
            u.MaxWidthPts = Math.Max(u.MaxWidthPts, w);
            u.MaxHeightPts = Math.Max(u.MaxHeightPts, h);
        }

        public ICollection<EventType> GetSupportedEvents() => new[] { EventType.RENDER_IMAGE };
    }
}
