using System;
using System.Windows;

namespace PDFToolkit.Services
{
    /// <summary>Image → darkness map, computed once per photo. The map is
    /// level-independent: sliders just threshold it again without
    /// re-decoding or re-filtering.</summary>
    public sealed class SignatureAnalysis
    {
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// One value per pixel, row-major, w·h entries in the range 0–1, where 0 is paper and 1 is
        /// full ink.
        /// </summary>
        public float[] Darkness { get; }
        public float Otsu { get; }
        /// <summary>
        /// The paper-noise level, which sets the lowest possible lower cut at every clean-up level.
        /// </summary>
        public float NoiseLevel { get; }
        /// <summary>Detected signature box (pixels) — the only region Extract
        /// keeps; stored here so re-thresholds don't re-run the component
        /// analysis.</summary>
        public Int32Rect Region { get; }

        /// <summary>Mean stroke width (pixels) of the detected strokes at
        /// the pen's own scale. The Thickness slider is measured relative to
        /// this value, so a stroke photographed from a different distance
        /// never gets eaten or over-grown.</summary>
        public double StrokeWidth { get; }

        /// <summary>
        /// The darkness array is stored as given rather than copied, so it must not be changed
        /// after construction.
        /// </summary>
        public SignatureAnalysis(int width, int height, float[] darkness, float otsu, float noise, Int32Rect region, double strokeWidth)
        {
            Region = region;
            StrokeWidth = strokeWidth;
            Width = width;
            Height = height;
            Darkness = darkness;
            Otsu = otsu;
            NoiseLevel = noise;
        }
    }

    /// <summary>What the user can change after analysis — all cheap.</summary>
    public sealed class SignatureExtractOptions
    {
        /// <summary>Clean-up level 0–1: low keeps even faint strokes, high
        /// drops the shading glow.</summary>
        public double Cleanup { get; init; } = 0.5;
        /// <summary>Stroke weight 0–1: 0.5 leaves strokes as they are, lower
        /// thins them, higher thickens them.</summary>
        public double Thickness { get; init; } = 0.5;
    }

    /// <summary>
    /// Success is true only with a non-empty PNG; on failure Error holds the message and PngBytes
    /// stays empty.
    /// </summary>
    public class SignatureProcessingResult
    {
        public bool Success { get; set; }
        public byte[] PngBytes { get; set; } = Array.Empty<byte>();
        public int Width { get; set; }
        public int Height { get; set; }
        public string Error { get; set; } = string.Empty;
    }
}
