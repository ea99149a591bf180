using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PDFToolkit.Utils;

namespace PDFToolkit.Services
{
    /// <summary>
    /// Turns a photo of a signature into a transparent PNG.
    /// </summary>
    public class SignatureImageProcessor
    {
        /// <summary>
        /// Shared logger instance; only ProcessAsync writes to it, and every other public entry
        /// point lets exceptions reach the caller.
        /// </summary>
        private readonly Logger _logger = Logger.Instance;

        // === Pipeline shape ===
        //
        // Decode → grayscale → darkness-above-local-background (removes
        // shadows and uneven paper brightness) → adaptive threshold →
        // connected components → keep every component tied to the main
        // cluster → anti-aliased alpha.

        private const int MaxWorkingSide = 2400;
        /// <summary>
        /// Label treats pixels at or above this alpha as ink, so the ramp's faint edge pixels never
        /// start or join a component on their own.
        /// </summary>
        private const byte SolidAlpha = 90;     // 0–255: components above this are real ink

        /// <summary>
        /// Full convenience path: analyse the raw photo, then render the
        /// strokes. The app uses <see cref="Analyze"/> + <see cref="Extract"/>
        /// so the sliders re-render from the cached analysis instantly.
        /// </summary>
        public async Task<SignatureProcessingResult> ProcessAsync(byte[] imageBytes)
        {
            try
            {
                // Analysis and extraction each run off the calling thread; decoding and filtering
                // a 2400-pixel image is too slow for the UI thread.
                var analysis = await Task.Run(() => Analyze(imageBytes));
                return await Task.Run(() => Extract(analysis, new SignatureExtractOptions()));
            }
            catch (Exception ex)
            {
                _logger.Error("Signature processing failed", ex);
                // Any failure, including the empty-input ArgumentException, comes back as a result
                // with Success left false rather than as a thrown exception.
                return new SignatureProcessingResult { Error = ex.Message };
            }
        }

        // === Analysis: image → darkness map (level-independent) ===

        public SignatureAnalysis Analyze(byte[] imageBytes)
        {
            // An empty array is rejected here, before the decoder gets to report a less readable
            // error.
            if (imageBytes == null || imageBytes.Length == 0)
                throw new ArgumentException("No image data.");

            // Decode caps the longer side at MaxWorkingSide, so every later map has at most 2400
            // by 2400 entries.
            var (pixels, w, h) = Decode(imageBytes);
            int count = w * h;

            // Luminance of each pixel, composited over white where the
            // photo carries transparency.
            var luma = new float[count];
            // q steps through the BGRA bytes four at a time, so index 0 is blue and index 2 is
            // red.
            for (int i = 0, q = 0; i < count; i++, q += 4)
            {
                float a = pixels[q + 3] / 255f;
                float lum = 0.299f * pixels[q + 2] + 0.587f * pixels[q + 1] + 0.114f * pixels[q];
                // A fully transparent pixel reads as 255, the same as white paper, so it can never
                // become ink.
                luma[i] = a * lum + (1f - a) * 255f;      // what the photo recorded
            }

            // 1. Local background = a wide maximum filter, then smoothed:
            // each pixel's paper brightness is the brightest pixel visible
            // through a large window. Ink is thin and never fills the window,
            // so every stroke stays dark; on shadowed paper the window spans
            // the shading, so a flat shadow region comes out as near-zero ink.
            int block = Math.Clamp((int)Math.Round(Math.Min(w, h) * 0.025), 6, 48);
            // Paper brightness must be taken from the max filter first: blurring luma directly
            // would let the ink itself pull the background estimate down.
            float[] background = MaxFilter(luma, w, h, block);
            // The blur uses the same radius and smooths the block edges the max filter leaves, so
            // darkness does not show a staircase pattern.
            background = BoxBlur(background, w, h, block);

            var darkness = new float[count];              // 0 = paper, 1 = ink
            for (int i = 0; i < count; i++)
            {
                // The floor of 1 avoids dividing by zero on a black background; darkness is
                // clamped to 0–1 either way.
                float bg = Math.Max(background[i], 1f);
                darkness[i] = Math.Clamp(1f - luma[i] / bg, 0f, 1f);
            }

            var th = Thresholds(darkness);
            // Analysis always thresholds at cleanup 0.5, the default slider level, so the stored
            // region matches what default settings would show.
            var (labels, comps) = Label(Threshold(darkness, w * h, th.level, th.noise, 0.5f), w, h);
            var keepComp = ClassifyComponents(comps, w, h);
            var region = FindSignatureRegion(comps, keepComp, w, h);
            // The stroke width is measured on this analysis labelling and is reused by every later
            // Extract call.
            double strokeWidth = EstimateStrokeWidth(labels, comps, keepComp, region, w, h);
            return new SignatureAnalysis(w, h, darkness, th.level, th.noise, region, strokeWidth);
        }

        // === Extraction: darkness map → level-dependent alpha ===

        public SignatureProcessingResult Extract(SignatureAnalysis an, SignatureExtractOptions opt)
        {
            int w = an.Width, h = an.Height, count = w * h;
            var region = an.Region;
            // An empty region means no ink cluster was found; no slider setting can recover from
            // that, so this returns early.
            if (region.IsEmpty)
                return new SignatureProcessingResult { Error = "No signature strokes were found. Try a clearer photo." };

            // Thickness works along the pen's own scale (the analysis stroke
            // width), not as a fixed pixel radius: a photo taken a few steps
            // back carries a much thinner stroke than a close one. Growing
            // reaches 45% of the stroke width, thinning only 22%, so a
            // stroke never vanishes.
            double strokeWidth = an.StrokeWidth;
            double growPx = Math.Clamp(strokeWidth * 0.45, 1, 4);
            double erodePx = Math.Clamp(strokeWidth * 0.22, 0.4, 1.6);  // conservative — preserves real strokes
            // Maps Thickness 0–1 to −1…+1; for example Thickness 0.75 gives amount 0.5, and with a
            // 4 px stroke growPx is 1.8, so the radius is 0.9 px.
            double amount = (Math.Clamp(opt.Thickness, 0, 1) - 0.5) * 2.0;
            double radius = amount >= 0 ? amount * growPx : amount * erodePx;

            // 2. Crop box: the detected signature plus a generous margin
            // (plus the grow reach), so thick pen joins near the box edges
            // are never clipped.
            int margin = Math.Max(6, (int)(Math.Max(region.Width, region.Height) * 0.025)) + (int)Math.Ceiling(growPx);
            // The crop is clamped to the image, so near a border rw and rh can be smaller than the
            // region plus two margins.
            int x0 = Math.Max(0, region.X - margin), y0 = Math.Max(0, region.Y - margin);
            int x1 = Math.Min(w - 1, region.X + region.Width - 1 + margin);
            int y1 = Math.Min(h - 1, region.Y + region.Height - 1 + margin);
            int rw = x1 - x0 + 1, rh = y1 - y0 + 1;

            var alpha = new byte[count];                  // working grid (w×h)
            // Only the clean-up level changes these cuts; Otsu and noise stay fixed from the
            // analysis.
            byte[] thresholdZone = Threshold(an.Darkness, count, an.Otsu, an.NoiseLevel, (float)Math.Clamp(opt.Cleanup, 0, 1));
            // Copy the signature region (with a small safety ring) — nothing
            // outside belongs to it (desk edges, the photo's bright surround).
            const int ring = 3;
            // Pixels outside the region plus ring stay 0, so later labelling can never pick up ink
            // from outside the box.
            for (int y = Math.Max(0, region.Y - ring); y <= Math.Min(h - 1, region.Y + region.Height - 1 + ring); y++)
            {
                int row = y * w;
                for (int x = Math.Max(0, region.X - ring); x <= Math.Min(w - 1, region.X + region.Width - 1 + ring); x++)
                    alpha[row + x] = thresholdZone[row + x];
            }

            // 3. Label, then drop tiny fragments and components that hug
            // the frame edge.
            var (labels, comps) = Label(alpha, w, h);
            // Classification is recomputed here because thresholds at other clean-up levels split
            // or merge the components differently from the analysis pass.
            var keepComp = ClassifyComponents(comps, w, h);

            // 3b. Straggler sweep: a real separate stroke (a dash, or the
            // dot of "i"/"j") that the classification dropped but that
            // is clearly drawn ink gets kept. Everything that landed in the
            // threshold zone but outside the main signature still has to
            // pass this test, so desk marks and grain stay excluded.
            double strayMinArea = Math.Max(4, 0.8 * strokeWidth * strokeWidth);
            for (int i = 0; i < comps.Count; i++)
            {
                // keepComp is indexed by 1-based label, which is why it uses i + 1.
                if (keepComp[i + 1]) continue;
                var c = comps[i];
                if (c.Area < strayMinArea || IsEdge(c, w, h)) continue;
                keepComp[i + 1] = true;
            }

            // The mask extends 2 px beyond each kept component, so ramp pixels below SolidAlpha
            // around a stroke keep their soft edge.
            var keep = GrowKeepMask(labels, keepComp, w, h);

            // 4. Copy the kept pixels — INTENSITIES untouched — into the crop.
            var crop = new byte[rw * rh];
            for (int y = 0; y < rh; y++)
            {
                // Rows are read from the full w-wide grid at the crop offset; the crop's own
                // stride is rw.
                int srow = (y + y0) * w + x0;
                int drow = y * rw;
                for (int x = 0; x < rw; x++)
                    crop[drow + x] = keep[srow + x] ? alpha[srow + x] : (byte)0;
            }

            // 5. Stroke weight = morphological resize of the ALPHA mask.
            crop = Morph(crop, rw, rh, radius);

            // 6. Black ink whose opacity comes from the thresholded darkness,
            // so a faint line stays visible in proportion to how much ink it
            // actually holds.
            bool any = false;
            // Any value above 10 counts as visible; a fainter crop is treated as empty.
            for (int i = 0; i < crop.Length && !any; i++)
                any = crop[i] > 10;
            if (!any)
                return new SignatureProcessingResult { Error = "The strokes disappeared at this setting — lower the clean-up level." };

            var bgra = new byte[rw * rh * 4];
            // BGR stays 0, so the ink is black; Recolor can change the color afterwards without
            // touching alpha.
            for (int i = 0; i < crop.Length; i++)
                bgra[i * 4 + 3] = crop[i];

            return new SignatureProcessingResult { Success = true, PngBytes = EncodePng(bgra, rw, rh), Width = rw, Height = rh };
        }

        /// <summary>
        /// Maps the darkness map to alpha at a clean-up level: below the
        /// lower cut is paper, above the upper cut is solid ink, with a
        /// smooth ramp between. Low keeps even faint strokes, high drops
        /// the shading glow.
        /// </summary>
        private static byte[] Threshold(float[] dark, int n, float otsu, float noise, float cleanup)
        {
            // Both cuts scale with the clean-up level; the lower one never
            // drops below the paper noise, the upper one stays above it and
            // below near-black.
            float f = 0.65f + cleanup * 0.9f;
            // For example, with otsu 0.3, noise 0.05 and cleanup 0.5, f is 1.1, arc is max(0.065,
            // 0.1485) = 0.1485 and full is 0.3795.
            float arc = Math.Max(noise * (0.8f + cleanup), otsu * 0.45f * f);
            float full = Math.Max(arc + 0.04f, otsu * 1.15f * f);
            full = Math.Min(full, 0.95f);
            // full is capped first and arc then pulled below it, so the ramp width full − arc is
            // always at least 0.02 and the division never hits zero.
            arc = Math.Min(arc, full - 0.02f);

            var alpha = new byte[n];
            for (int i = 0; i < n; i++)
            {
                float d = dark[i];
                // Pixels at or below the lower cut stay 0 because the array starts zeroed.
                if (d <= arc) continue;
                double t = d >= full ? 1 : SmoothStep((d - arc) / (full - arc));
                alpha[i] = (byte)Math.Round(t * 255d);
            }
            return alpha;
        }

        // === Stroke weight — morphological max/min filter on the alpha mask ===

        /// <summary>
        /// Fractional radius: whole radii run that many exact 1px max/min
        /// passes; the fractional part morphs once more and blends by that
        /// weight, so the Thickness slider is continuous instead of
        /// stepping ±1px each click.
        /// </summary>
        private static byte[] Morph(byte[] a, int w, int h, double radius)
        {
            // Radii below 0.05 px return the same array, not a copy.
            if (Math.Abs(radius) < 0.05)
                return a;
            bool grow = radius > 0;
            double r = Math.Abs(radius);
            int whole = (int)Math.Floor(r);
            double frac = r - whole;

            byte[] cur = a;
            for (int pass = 0; pass < whole; pass++)
                cur = MorphPass(cur, w, h, grow);
            if (frac > 0.01)
            {
                byte[] bumped = MorphPass(cur, w, h, grow);
                var blended = new byte[cur.Length];
                for (int i = 0; i < blended.Length; i++)
                    blended[i] = (byte)Math.Round(cur[i] + (bumped[i] - cur[i]) * frac);
                cur = blended;
            }
            return cur;
        }

        /// <summary>
        /// One pass uses the 4-neighbour cross, so repeated passes grow or shrink a diamond shape;
        /// neighbours past the border are ignored.
        /// </summary>
        private static byte[] MorphPass(byte[] a, int w, int h, bool grow)
        {
            var r = new byte[a.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    byte m = a[i];
                    if (grow)
                    {
                        if (x > 0 && a[i - 1] > m) m = a[i - 1];
                        if (x < w - 1 && a[i + 1] > m) m = a[i + 1];
                        if (y > 0 && a[i - w] > m) m = a[i - w];
                        if (y < h - 1 && a[i + w] > m) m = a[i + w];
                    }
                    else
                    {
                        if (x > 0 && a[i - 1] < m) m = a[i - 1];
                        if (x < w - 1 && a[i + 1] < m) m = a[i + 1];
                        if (y > 0 && a[i - w] < m) m = a[i - w];
                        if (y < h - 1 && a[i + w] < m) m = a[i + w];
                    }
                    r[i] = m;
                }
            return r;
        }

        // === Region from kept components ===

        /// <summary>
        /// Main-cluster rule: the signature is wherever the kept ink is.
        /// Seed = the large kept components; everything within a
        /// stroke-reach of the cluster joins it (growing), and other junk
        /// elsewhere is ignored entirely. A clean photo yields the
        /// signature's own bounding box; a messy one still excludes the
        /// far-away marks instead of cropping around them.
        /// </summary>
        private static Int32Rect FindSignatureRegion(List<Component> comps, bool[] keepComp, int w, int h)
        {
            var strokes = new List<Component>();
            var ignored = new List<Component>();
            for (int i = 0; i < comps.Count; i++)
            {
                if (keepComp[i + 1])
                    strokes.Add(comps[i]);
                else if (comps[i].Area >= 3 && !IsEdge(comps[i], w, h))
                    ignored.Add(comps[i]);
            }
            if (strokes.Count == 0)
                strokes = ignored;          // nothing passed classification: use everything meaningful
            if (strokes.Count == 0)
                return Int32Rect.Empty;

            // Seed cluster: components of comparable size to the biggest,
            // then grown within stroke reach. A small detached mark beyond
            // maxGap is not swallowed into the box; within the gap it only
            // EXTENDS the box.
            int maxArea = strokes.Max(c => c.Area);
            var inCluster = new bool[strokes.Count];
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            void Add(int i)
            {
                inCluster[i] = true;
                var c = strokes[i];
                x0 = Math.Min(x0, c.MinX); y0 = Math.Min(y0, c.MinY);
                x1 = Math.Max(x1, c.MaxX); y1 = Math.Max(y1, c.MaxY);
            }
            // Every component at least a quarter the size of the largest seeds the cluster; the
            // largest always qualifies, so the box below is never left at its int.MaxValue
            // starting value.
            for (int i = 0; i < strokes.Count; i++)
                if (strokes[i].Area >= maxArea * 0.25)
                    Add(i);

            // For example, a 600 px wide cluster gives grow 90 and maxGap 15.
            int span = Math.Max(x1 - x0 + 1, y1 - y0 + 1);
            // Seed growth: strokes within `grow` of the cluster join it (so
            // an "i" slightly above the baseline of its word comes along).
            double grow = Math.Max(12, 0.15 * span);
            // Ignored marks extend the box only when the gap is small.
            double maxGap = Math.Max(5, 0.025 * span);

            // Gap between a component and the box edge; 0 when they overlap.
            double Dist(Component c, int xa0, int ya0, int xa1, int ya1)
            {
                double dx = Math.Max(0, Math.Max(xa0 - c.MaxX, c.MinX - xa1));
                double dy = Math.Max(0, Math.Max(ya0 - c.MaxY, c.MinY - ya1));
                return Math.Sqrt(dx * dx + dy * dy);
            }

            bool grewSeed = true;
            // The loop repeats until nothing joins, because each addition enlarges the box and can
            // bring further strokes within reach.
            while (grewSeed)
            {
                grewSeed = false;
                for (int i = 0; i < strokes.Count; i++)
                {
                    if (inCluster[i]) continue;
                    if (Dist(strokes[i], x0, y0, x1, y1) <= grow)
                    {
                        Add(i);
                        grewSeed = true;
                    }
                }
            }

            // Box grows over ignored marks close to the seed cluster.
            int bx0 = x0, by0 = y0, bx1 = x1, by1 = y1;
            // Ignored marks are measured against the final seed box, not against each other, so
            // they cannot chain outward.
            foreach (var c in ignored)
            {
                if (Dist(c, x0, y0, x1, y1) > maxGap) continue;
                bx0 = Math.Min(bx0, c.MinX); by0 = Math.Min(by0, c.MinY);
                bx1 = Math.Max(bx1, c.MaxX); by1 = Math.Max(by1, c.MaxY);
            }
            return new Int32Rect(bx0, by0, bx1 - bx0 + 1, by1 - by0 + 1);
        }

        /// <summary>Mean stroke width (px) of kept strokes inside the detected region — the signature's own pen scale.</summary>
        private static double EstimateStrokeWidth(int[] labels, List<Component> comps, bool[] keepComp, Int32Rect region, int w, int h)
        {
            if (region.IsEmpty) return 3;
            // Mean stroke width ≈ 2·area/perimeter over the kept strokes' own
            // pixels.
            long area = 0, perim = 0;
            // Only kept labels inside the region are counted, so stray marks outside it do not
            // affect the pen width.
            for (int y = region.Y; y < region.Y + region.Height; y++)
                for (int x = region.X; x < region.X + region.Width; x++)
                {
                    int lab = labels[y * w + x];
                    if (lab == 0 || !keepComp[lab]) continue;
                    area++;
                    // A pixel on the image border counts as perimeter, which also keeps the
                    // neighbour reads below inside the array.
                    if (x == 0 || y == 0 || x == w - 1 || y == h - 1
                        || labels[y * w + x - 1] != lab || labels[y * w + x + 1] != lab
                        || labels[(y - 1) * w + x] != lab || labels[(y + 1) * w + x] != lab)
                        perim++;
                }
            if (perim == 0) return 3;
            // For a straight stroke of width s and length L, area is sL and the perimeter pixels
            // are about 2L, so 2·area/perimeter comes out close to s; 3 is the fallback when
            // nothing was measured.
            return Math.Clamp(2.0 * area / perim, 1, 40);
        }

        // === Component machinery ===

        private sealed class Component
        {
            public int Area;
            public int MinX, MinY, MaxX, MaxY;
        }

        private static double SmoothStep(double t) => t * t * (3 - 2 * t);

        private static (int[] labels, List<Component> comps) Label(byte[] alpha, int w, int h)
        {
            int count = w * h;
            var labels = new int[count];                  // 0 = background, else ≥ 1
            var comps = new List<Component>();
            var stack = new Stack<int>();

            // Flood fill uses 8-connectivity with an explicit stack, so a long stroke cannot
            // overflow the call stack.
            for (int start = 0; start < count; start++)
            {
                if (alpha[start] < SolidAlpha || labels[start] != 0) continue;
                var c = new Component { MinX = w, MinY = h, MaxX = -1, MaxY = -1 };
                comps.Add(c);
                // The label equals the list position plus one; 0 stays reserved for background.
                int label = comps.Count;               // 1-based
                labels[start] = label;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int p = stack.Pop();
                    int x = p % w, y = p / w;
                    c.Area++;
                    if (x < c.MinX) c.MinX = x;
                    if (x > c.MaxX) c.MaxX = x;
                    if (y < c.MinY) c.MinY = y;
                    if (y > c.MaxY) c.MaxY = y;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= h) continue;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= w) continue;
                            int np = ny * w + nx;
                            if (alpha[np] >= SolidAlpha && labels[np] == 0) { labels[np] = label; stack.Push(np); }
                        }
                    }
                }
            }
            return (labels, comps);
        }

        private static bool IsEdge(Component c, int w, int h)
        {
            int cw = c.MaxX - c.MinX + 1, ch = c.MaxY - c.MinY + 1;
            bool touchesEdge = c.MinX == 0 || c.MinY == 0 || c.MaxX == w - 1 || c.MaxY == h - 1;
            double fill = (double)c.Area / (cw * ch);
            // A component counts as frame edge only when it touches the border, spans more than
            // 55% of a side, and is either solid (fill above 30%) or a thin line along the border.
            if (touchesEdge && (cw > w * 0.55 || ch > h * 0.55) && (fill > 0.30 || Math.Min(cw, ch) < Math.Min(w, h) * 0.03))
                return true;
            return false;
        }

        private static bool[] ClassifyComponents(List<Component> comps, int w, int h)
        {
            long sum = 0;
            int maxArea = 0;
            foreach (var c in comps) { sum += c.Area; maxArea = Math.Max(maxArea, c.Area); }
            int scale = Math.Min(w, h);
            // The minimum size grows with resolution and total ink; for example, a 1600 px short
            // side gives 16·6 = 96 pixels when the 0.08% ink term is smaller.
            int minimum = Math.Max(6, (int)Math.Max(Math.Pow(scale / 400.0, 2) * 6, sum * 0.0008));

            var keep = new bool[comps.Count + 1];
            for (int i = 0; i < comps.Count; i++)
            {
                var c = comps[i];
                // Drop tiny fragments and components that hug the frame
                // edge (desk, table or page borders).
                bool tiny = c.Area < minimum && c.Area < maxArea * 0.25;
                bool edge = IsEdge(c, w, h);
                keep[i + 1] = !tiny && !edge;
            }
            return keep;
        }

        private static bool[] GrowKeepMask(int[] label, bool[] keepComp, int w, int h)
        {
            // Inflate only around kept components (grid positions) —
            // marks and edges outside the kept set stay excluded.
            var keep = new bool[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int l = label[y * w + x];
                    if (l == 0 || !keepComp[l]) continue;
                    for (int dy = -2; dy <= 2; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= h) continue;
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= w) continue;
                            keep[ny * w + nx] = true;
                        }
                    }
                }
            return keep;
        }

        /// <summary>Darkness thresholds.
        /// Returns (level, noise): `level` separates ink from paper (Otsu's
        /// optimal split); `noise` is a robust estimate of paper-side noise
        /// (median + 3 spreads of the lower cluster) — comfortably above
        /// single-pixel grain but below the faintest legitimate ink.</summary>
        private static (float level, float noise) Thresholds(float[] dark)
        {
            // Otsu on the 256-bin histogram of darkness
            var hist = new long[256];
            // Darkness 1.0 would map to 255 when scaled, so it is clamped into the last bin.
            foreach (var d in dark) hist[Math.Min(255, (int)(d * 255))]++;
            long n = dark.Length;
            double sum = 0;
            for (int i = 0; i < 256; i++) sum += (double)i * hist[i];
            double sumB = 0;
            double best = -1;
            int thresh = 0;
            long wB = 0;
            for (int i = 0; i < 256; i++)
            {
                wB += hist[i];
                if (wB == 0) continue;
                long wF = n - wB;
                // Stops once every pixel is on the background side, because the foreground mean is
                // undefined there.
                if (wF == 0) break;
                sumB += (double)i * hist[i];
                double mB = sumB / wB;
                double mF = (sum - sumB) / wF;
                double btw = wB * (double)wF * (mB - mF) * (mB - mF);
                if (btw > best) { best = btw; thresh = i; }
            }
            // Clamping keeps a near-blank or nearly all-ink photo from producing an extreme split.
            float level = Math.Clamp((float)thresh / 255f, 0.08f, 0.6f);

            // Paper-side noise: median + 3 spreads of the lower (paper) cluster
            long paperCount = 0;
            for (int i = 0; i <= thresh; i++) paperCount += hist[i];
            float Percentile(double p)
            {
                // With paperCount 0 the target is 0, so the first bin returns immediately.
                long target = (long)(paperCount * p);
                long acc = 0;
                for (int i = 0; i <= thresh; i++)
                {
                    acc += hist[i];
                    if (acc >= target) return i / 255f;
                }
                return thresh / 255f;
            }
            float median = Percentile(0.5);
            float p75 = Percentile(0.75);
            // The upper quartile minus the median, times 1.48, estimates a normal spread; the
            // result is kept between 0.02 and 90% of the level.
            float noise = Math.Clamp(median + 3 * (p75 - median) * 1.48f, 0.02f, level * 0.9f);
            return (level, noise);
        }

        // === image helpers ===

        /// <summary>
        /// Decode the photo to top-down BGRA at a working size capped by
        /// MaxWorkingSide, so a 20 MP original doesn't stall the pipeline
        /// while staying far above the signature's own resolution.
        /// </summary>
        private static (byte[] pixels, int w, int h) Decode(byte[] bytes)
        {
            using var ms = new MemoryStream(bytes);
            // OnLoad reads all pixels while the stream is still open, because the using statement
            // disposes it at the end of the method.
            BitmapSource decoded = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            // Respect EXIF orientation (phone photos often store sideways) before doing anything else
            decoded = ApplyExifOrientation(decoded);
            int maxSide = Math.Max(decoded.PixelWidth, decoded.PixelHeight);
            if (maxSide > MaxWorkingSide)
            {
                double k = (double)MaxWorkingSide / maxSide;
                // Scaling happens after rotation, so MaxWorkingSide limits the longer side as the
                // photo is actually displayed.
                decoded = new TransformedBitmap(decoded, new ScaleTransform(k, k));
            }
            var frame = new FormatConvertedBitmap(decoded, PixelFormats.Bgra32, null, 0);
            int w = frame.PixelWidth, h = frame.PixelHeight;
            var pixels = new byte[w * h * 4];
            frame.CopyPixels(pixels, w * 4, 0);
            return (pixels, w, h);
        }

        /// <summary>
        /// Rotates an image by its EXIF orientation tag (Photo.Orientation) — phone cameras save rotated
        /// pixels with this tag instead of actually rotating the bitmap. Falls back to the original frame
        /// when the tag is missing or unrenderable.
        /// </summary>
        private static BitmapSource ApplyExifOrientation(BitmapSource frame)
        {
            try
            {
                var meta = frame.Metadata as BitmapMetadata;
                if (meta == null || !meta.ContainsQuery("System.Photo.Orientation"))
                    return frame;
                var orientation = meta.GetQuery("System.Photo.Orientation");
                ushort tag;
                // A tag of any other stored type leaves the frame unrotated.
                if (orientation is ushort t) tag = t;
                else return frame;
                // Only the pure rotations are handled; mirrored tags (2, 4, 5, 7) fall to null and
                // stay as stored.
                Transform transform = tag switch
                {
                    3 => new RotateTransform(180),
                    6 => new RotateTransform(90),
                    8 => new RotateTransform(270),
                    _ => null
                };
                return transform == null ? frame : new TransformedBitmap(frame, transform);
            }
            catch
            {
                return frame;
            }
        }

        private static byte[] EncodePng(byte[] bgra, int w, int h)
        {
            var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bgra, w * 4);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Recolors the ink to `color`, keeping the existing alpha mask (weight/edge shape).
        /// </summary>
        public static byte[] Recolor(byte[] png, Color color)
        {
            using var ms = new MemoryStream(png);
            // The existing alpha bytes are kept as they are; only B, G and R are overwritten.
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
            int w = frame.PixelWidth, h = frame.PixelHeight;
            var bgra = new byte[w * h * 4];
            frame.CopyPixels(bgra, w * 4, 0);
            for (int i = 0; i < bgra.Length; i += 4)
            {
                bgra[i] = color.B;
                bgra[i + 1] = color.G;
                bgra[i + 2] = color.R;
            }
            return EncodePng(bgra, w, h);
        }

        // === separable filters ===

        /// <summary>Maximum filter with a (2r+1)² window, in amortized O(1) per pixel via
        /// sliding-window maximum along rows then columns.</summary>
        private static float[] MaxFilter(float[] src, int w, int h, int r)
        {
            var rows = new float[src.Length];
            var outT = new float[src.Length];
            // One buffer serves both passes, so it must hold the longer of a row or a column.
            var buf = new float[Math.Max(w, h)];
            var res = new float[Math.Max(w, h)];

            // Pass 1: along rows (each row contiguous).
            for (int y = 0; y < h; y++)
            {
                Array.Copy(src, y * w, buf, 0, w);
                SlidingMax(buf, res, w, r);
                Array.Copy(res, 0, rows, y * w, w);
            }

            // Pass 2: along columns (transpose-free — gather/scatter).
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                    buf[y] = rows[y * w + x];
                SlidingMax(buf, res, h, r);
                for (int y = 0; y < h; y++)
                    outT[y * w + x] = res[y];
            }
            return outT;
        }

        /// <summary>Monotonic-deque sliding-window maximum over a window of
        /// 2r+1 samples, clamping at the borders.
        /// Result[i] = max(a[max(0,i−r)..min(len−1,i+r)]).</summary>
        private static void SlidingMax(float[] a, float[] result, int len, int r)
        {
            int[] dq = new int[len];
            int front = 0, back = 0;
            int rPtr = 0;               // index of next value to enter the window
            for (int i = 0; i < len; i++)
            {
                int hi = Math.Min(len - 1, i + r);
                // Each index enters the deque once and leaves at most once, so a row costs O(len)
                // whatever r is.
                while (rPtr <= hi)
                {
                    while (back > front && a[dq[back - 1]] <= a[rPtr]) back--;
                    dq[back++] = rPtr++;
                }
                while (dq[front] < i - r) front++;
                result[i] = a[dq[front]];
            }
        }

        /// <summary>
        /// Separable box blur with a (2r+1)² window and O(1) update per pixel
        /// via running sums. Samples past the borders are clamped to the
        /// nearest edge pixel: sample i+r+1 becomes min(n−1, i+r+1) and
        /// sample i−r becomes max(0, i−r).
        /// </summary>
        private static float[] BoxBlur(float[] src, int w, int h, int r)
        {
            var tmp = new float[src.Length];
            var outA = new float[src.Length];
            // pass 1: along rows (each row contiguous)
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                double colSum = 0;
                // Indices before the start clamp to the first pixel; a radius wider than the row
                // clamps at both ends.
                for (int dx = -r; dx <= r; dx++)
                    colSum += src[row + System.Math.Clamp(dx, 0, w - 1)];
                for (int x = 0; x < w; x++)
                {
                    tmp[row + x] = (float)(colSum / (2 * r + 1));
                    // The divisor is always 2r+1 because clamped samples count again instead of
                    // shrinking the window.
                    colSum += src[row + Math.Min(w - 1, x + r + 1)] - src[row + Math.Max(0, x - r)];
                }
            }
            // pass 2: along columns (stride walk, one pass per pixel)
            for (int x = 0; x < w; x++)
            {
                double rowSum = 0;
                for (int dy = -r; dy <= r; dy++)
                    rowSum += tmp[Math.Clamp(dy, 0, h - 1) * w + x];
                for (int y = 0; y < h; y++)
                {
                    outA[y * w + x] = (float)(rowSum / (2 * r + 1));
                    rowSum += tmp[Math.Min(h - 1, y + r + 1) * w + x] - tmp[Math.Max(0, y - r) * w + x];
                }
            }
            return outA;
        }
    }
}
