/*
 * Converts between on-screen canvas pixels and normalized page fractions, where 0..1 spans the
 * canvas width or height, and keeps placements inside the page. Each result uses CanvasWidth and
 * CanvasHeight as they are at call time, so the two have to match the current display size.
 */
namespace PDFToolkit.Services
{
    public class SignaturePlacementController
    {
        public float PageWidthPoints { get; set; } = 612f;
        public float PageHeightPoints { get; set; } = 792f;
        public double CanvasWidth { get; set; } = 612;
        public double CanvasHeight { get; set; } = 792;

        public const double MinSignatureSizeNorm = 0.03;
        public const double MaxSignatureSizeNorm = 0.8;
        public const double DefaultSignatureWidthNorm = 0.2;

        public double ScrollOffsetX { get; set; }
        public double ScrollOffsetY { get; set; }

        public (double x, double y) ScreenToNormalized(double screenX, double screenY)
        {
            return (screenX / CanvasWidth, screenY / CanvasHeight);
        }

        public (double x, double y) NormalizedToScreen(double normX, double normY)
        {
            return (normX * CanvasWidth, normY * CanvasHeight);
        }

        public double NormalizedWidthToPixels(double normW) => normW * CanvasWidth;
        public double NormalizedHeightToPixels(double normH) => normH * CanvasHeight;
        public double PixelsToNormalizedWidth(double pxW) => pxW / CanvasWidth;
        public double PixelsToNormalizedHeight(double pxH) => pxH / CanvasHeight;

        /// <summary>
        /// Keeps a box of size nw by nh fully on the page; e.g. nx 0.9 with nw 0.2 becomes 0.8.
        /// Math.Clamp throws if nw or nh is greater than 1.
        /// </summary>
        public (double nx, double ny) ClampNorm(double nx, double ny, double nw, double nh)
        {
            return (Math.Clamp(nx, 0, 1 - nw), Math.Clamp(ny, 0, 1 - nh));
        }

        /// <summary>
        /// Maps any angle into 0..360, e.g. -90 gives 270 and 450 gives 90.
        /// </summary>
        public float NormalizeRotation(float rotation)
        {
            rotation %= 360f;
            if (rotation < 0) rotation += 360;
            return rotation;
        }
    }
}
