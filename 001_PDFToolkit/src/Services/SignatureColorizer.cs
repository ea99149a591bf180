/*
 * Recolours a signature image while keeping its alpha. Each pixel with any opacity gets the target
 * RGB, and fully transparent pixels are copied unchanged. The result is returned as PNG bytes.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using PDFToolkit.Models;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace PDFToolkit.Services;

public class SignatureColorizer
{
    public byte[] Colorize(byte[] transparentPng, SignatureColor targetColor)
    {
        var tColor = targetColor.ToColor();
        var r = tColor.R;
        var g = tColor.G;
        var b = tColor.B;

        using var ms = new MemoryStream(transparentPng);
        using var bmp = new Bitmap(ms);

        int w = bmp.Width;
        int h = bmp.Height;
        using var colorized = new Bitmap(w, h, PixelFormat.Format32bppArgb);

        // Both bitmaps are locked as 32-bit ARGB, so any source format is converted, and each
        // pixel is four bytes in memory order blue, green, red, alpha.
        var srcData = bmp.LockBits(
            new Rectangle(0, 0, w, h),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        var dstData = colorized.LockBits(
            new Rectangle(0, 0, w, h),
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);

        try
        {
            // Stride is the row length in bytes; for this format a 100×50 image gives 400 × 50 =
            // 20000 bytes.
            int byteCount = srcData.Stride * h;
            var pixels = new byte[byteCount];
            Marshal.Copy(srcData.Scan0, pixels, 0, byteCount);

            // For example, a pixel (B=80, G=80, R=80, A=128) with a target of R=255, G=0, B=0
            // becomes (B=0, G=0, R=255, A=128).
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte a = pixels[i + 3];
                if (a > 0)
                {
                    // Preserve alpha, set RGB to target color
                    pixels[i]     = b;  // Blue
                    pixels[i + 1] = g;  // Green
                    pixels[i + 2] = r;  // Red
                }
            }

            Marshal.Copy(pixels, 0, dstData.Scan0, byteCount);
        }
        finally
        {
            // Both locks are released before Save, which needs the bitmap unlocked.
            bmp.UnlockBits(srcData);
            colorized.UnlockBits(dstData);
        }

        using var output = new MemoryStream();
        colorized.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}
