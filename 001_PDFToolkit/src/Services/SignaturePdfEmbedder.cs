/*
 * Bakes signature images into a copy of a PDF. EmbedSignaturesAsync checks its inputs, then on a
 * worker thread reads the source into memory and writes a temporary file. It draws each signature
 * through a new content stream placed after the page's content. The temporary file is moved onto
 * the output path only if every signature went in and no cancellation was requested.
 * PlacementMatrix turns each item's normalized, display-oriented box into the image's
 * transformation matrix. Cancel only sets a flag that is checked between signatures, so a
 * signature already being drawn is finished first.
 */
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using PDFToolkit.Utils;

namespace PDFToolkit.Services
{
    /// <summary>
    /// Draws the signature images into the PDF's own page content,
    /// through a PdfCanvas over newly added content streams of each page.
    /// </summary>
    public class SignaturePdfEmbedder
    {
        private readonly Logger _logger = Logger.Instance;
        /// <summary>
        /// Set by Cancel, and read before each signature and after the loop.
        /// </summary>
        private bool _isCancelled;

        public void Cancel() => _isCancelled = true;

        public async Task<SignatureEmbedResult> EmbedSignaturesAsync(
            string sourcePdfPath,
            string outputPdfPath,
            IReadOnlyList<SignatureEmbedItem> signatures)
        {
            // Reset for each run, so a Cancel from an earlier call doesn't stop this one; a Cancel
            // that arrives before this line has no effect.
            _isCancelled = false;
            var result = new SignatureEmbedResult();

            // These checks return before any work starts, with Success left false and no file
            // touched.
            if (!File.Exists(sourcePdfPath))
            {
                result.Error = "Source PDF not found: " + sourcePdfPath;
                return result;
            }
            if (signatures == null || signatures.Count == 0)
            {
                result.Error = "No signatures to embed.";
                return result;
            }

            return await Task.Run(() =>
            {
                try
                {
                    // Read the source into memory first, so the source file
                    // isn't held open while the output is written and can
                    // be replaced by it.
                    byte[] sourceBytes = File.ReadAllBytes(sourcePdfPath);
                    // Everything is written to this side file, and the output path is only
                    // replaced by the move at the end. A failed or cancelled run therefore leaves
                    // an existing output untouched, even when the output is the source itself.
                    string tempPath = outputPdfPath + ".tmp";

                    using (var reader = new PdfReader(new MemoryStream(sourceBytes)))
                    using (var writer = new PdfWriter(tempPath, new WriterProperties().SetCompressionLevel(9)))
                    using (var pdf = new PdfDocument(reader, writer))
                    {
                        // Keyed by array identity, not content. Items that share one PngBytes
                        // instance reuse a single image object in the file, while equal bytes in
                        // separate arrays each get their own.
                        var imageCache = new Dictionary<byte[], PdfImageXObject>(ReferenceEqualityComparer.Instance);
                        var wrappedPages = new HashSet<int>();  // pages that already got their own saveState/restoreState wrap
                        int embedded = 0;
                        var failures = new List<string>();

                        foreach (var sig in signatures)
                        {
                            if (_isCancelled) break;
                            try
                            {
                                // A page number outside 1..page count is skipped without a
                                // message: it counts neither as embedded nor as a failure.
                                if (sig.PageNumber < 1 || sig.PageNumber > pdf.GetNumberOfPages())
                                    continue;
                                var page = pdf.GetPage(sig.PageNumber);

                                // Wraps the page's original content in a
                                // save/restore pair, once per page, so a
                                // graphics state it leaves changed doesn't
                                // affect the signatures drawn after it.
                                if (wrappedPages.Add(sig.PageNumber))
                                {
                                    page.NewContentStreamBefore().SetData(
                                        System.Text.Encoding.ASCII.GetBytes("q\n"));
                                    // This after-stream is added before any signature stream of
                                    // the page, so its Q closes the original content and the
                                    // signatures drawn later sit outside the wrap.
                                    page.NewContentStreamAfter().SetData(
                                        System.Text.Encoding.ASCII.GetBytes("\nQ\n"));
                                }

                                if (!imageCache.TryGetValue(sig.PngBytes, out var imageXObj))
                                {
                                    imageXObj = new PdfImageXObject(ImageDataFactory.Create(sig.PngBytes));
                                    imageCache[sig.PngBytes] = imageXObj;
                                }

                                // Example: on an unrotated 612x792 crop at the origin, a box at
                                // left 0.1, top 0.2, width 0.2 and height 0.05 gives (122.4, 0, 0,
                                // 39.6, 61.2, 594).
                                var (a, b, c, d, e, f) = PlacementMatrix(page, sig);
                                // Each signature gets its own new stream after the page content.
                                // The page's resources are passed so the image is registered where
                                // that stream can name it.
                                var canvas = new PdfCanvas(page.NewContentStreamAfter(), page.GetResources(), pdf);
                                canvas.SaveState();
                                // The image fills the unit square, which the matrix maps onto the
                                // placed and rotated box.
                                canvas.AddXObjectWithTransformationMatrix(imageXObj, a, b, c, d, e, f);
                                canvas.RestoreState();
                                embedded++;
                            }
                            catch (Exception ex)
                            {
                                // One broken signature doesn't stop the rest;
                                // failures are collected and reported below.
                                _logger.Warning($"Failed to embed signature on page {sig.PageNumber}: {ex.Message}");
                                failures.Add($"page {sig.PageNumber}: {ex.Message}");
                            }
                        }

                        // Set before the failure check, so an error result still reports how many
                        // signatures were drawn into the discarded file.
                        result.EmbeddedCount = embedded;

                        // All-or-nothing: a partly signed file would mislead
                        // about what the saved document contains.
                        if (failures.Count > 0 && !_isCancelled)
                        {
                            // Closing first releases the temporary file so it can be deleted. When
                            // a run is cancelled, its failures are not reported, and the cancel
                            // branch below removes the file instead.
                            pdf.Close();
                            File.Delete(tempPath);
                            result.Error = $"{failures.Count} signature(s) could not be added " +
                                           $"({string.Join("; ", failures)}). Nothing was saved.";
                            return result;
                        }
                    }

                    // Reached after the using block has closed the document, so the temporary file
                    // can be removed.
                    if (_isCancelled)
                    {
                        File.Delete(tempPath);
                        result.Error = "Cancelled by user.";
                        return result;
                    }

                    // Replaces any existing output in one move, once the file is complete.
                    File.Move(tempPath, outputPdfPath, overwrite: true);
                    result.Success = true;
                    result.OutputPath = outputPdfPath;
                    _logger.Success($"Embedded {result.EmbeddedCount} signature(s) into PDF: {Path.GetFileName(outputPdfPath)}");
                }
                catch (Exception ex)
                {
                    _logger.Error("Signature PDF embedding failed", ex);
                    result.Error = "Embedding failed: " + ex.Message;
                    // Removes a half-written temporary file; a failed delete is ignored so that
                    // the original error stays in the result.
                    try { File.Delete(outputPdfPath + ".tmp"); } catch { }
                }
                return result;
            });
        }

        /// <summary>
        /// Maps a placement normalized to the page as displayed (after its
        /// own rotation) onto the image's transformation matrix for the
        /// given page, taking the crop box and both rotations into account.
        /// </summary>
        public static (float a, float b, float c, float d, float e, float f) PlacementMatrix(PdfPage page, SignatureEmbedItem sig)
        {
            // The normalized box is relative to the page as displayed, whose width and height swap
            // at 90 or 270 degrees.
            var crop = page.GetCropBox();
            double cw = crop.GetWidth(), ch = crop.GetHeight();
            // Folds any page rotation into 0..359, e.g. -90 becomes 270.
            int rotation = (page.GetRotation() % 360 + 360) % 360;
            bool rotated = rotation % 180 != 0;
            double vw = rotated ? ch : cw, vh = rotated ? cw : ch;

            // Works from the box's center, so turning the signature about that point keeps it
            // where it was placed.
            double w = sig.NormalizedWidth * vw, h = sig.NormalizedHeight * vh;
            double cx = (sig.NormalizedLeft + sig.NormalizedWidth / 2) * vw;
            double cy = (sig.NormalizedTop + sig.NormalizedHeight / 2) * vh;
            double baseX, baseY;
            // Maps the displayed center back to unrotated page space, with y measured upward. For
            // example, at 90 degrees the displayed left-to-right axis runs up the page, so the
            // displayed center (cx, cy) sits at (cy, cx).
            switch (rotation)
            {
                case 90:  (baseX, baseY) = (cy,      cx     ); break;
                case 180: (baseX, baseY) = (cw - cx, cy     ); break;
                case 270: (baseX, baseY) = (cw - cy, ch - cx); break;
                default: (baseX, baseY) = (cx,        ch - cy); break;
            }

            // Until here the base point is relative to the crop box's lower-left corner.
            baseX += crop.GetX();
            baseY += crop.GetY();

            // The page's rotation is added so the image reads upright on the displayed page.
            // sig.Rotation is subtracted, so a positive value turns the signature clockwise as
            // displayed.
            double net = (rotation - sig.Rotation) * Math.PI / 180;
            double c0 = Math.Cos(net), s0 = Math.Sin(net);
            // Scales the unit square to w by h and turns it by net. e and f place its corner so
            // that the square's center (0.5, 0.5) lands exactly on (baseX, baseY).
            return ((float)(w * c0), (float)(w * s0), (float)(-h * s0), (float)(h * c0),
                    (float)(baseX - w / 2 * c0 + h / 2 * s0), // bottom-left corner, unrotated signature
                    (float)(baseY - w / 2 * s0 - h / 2 * c0));
        }
    }

    /// <summary>
    /// One signature to bake into a PDF page.
    /// </summary>
    public class SignatureEmbedItem
    {
        /// <summary>
        /// 1-based, and checked against the page count when embedding.
        /// </summary>
        public int PageNumber { get; set; }
        /// <summary>
        /// Also serves as the identity key for image reuse during one embed.
        /// </summary>
        public byte[] PngBytes { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Fractions of the displayed page: left and width are shares of its width, top and height
        /// of its height, with top measured downward.
        /// </summary>
        public double NormalizedLeft { get; set; }
        public double NormalizedTop { get; set; }
        public double NormalizedWidth { get; set; }
        public double NormalizedHeight { get; set; }
        /// <summary>
        /// In degrees, and applied against the page's own rotation in PlacementMatrix.
        /// </summary>
        public float Rotation { get; set; }
    }

    /// <summary>
    /// Success is true only when the output file was written; otherwise Error says why and
    /// OutputPath stays empty.
    /// </summary>
    public class SignatureEmbedResult
    {
        public bool Success { get; set; }
        public string OutputPath { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public int EmbeddedCount { get; set; }
    }
}
