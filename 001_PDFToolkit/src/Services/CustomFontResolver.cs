/*
 * Supplies TrueType font bytes to PDFsharp. Initialize installs one resolver as the global font
 * resolver. ResolveTypeface folds a requested family into one of six face names, and GetFont turns
 * that face name into a file in the system Fonts folder. Both steps fall back to Arial instead of
 * failing, and GetFont returns null only when neither the mapped file nor any listed fallback
 * exists.
 */
using PdfSharp.Fonts;

namespace PDFToolkit.Services;

public class CustomFontResolver : IFontResolver
{
    private static bool _initialized;

    public static void Initialize()
    {
        // The static flag makes repeat calls a no-op, so the global resolver is set once per
        // process.
        if (!_initialized)
        {
            GlobalFontSettings.FontResolver = new CustomFontResolver();
            _initialized = true;
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Matching ignores case, and isItalic has no effect; for example "Times New Roman" with
        // isBold gives "TimesBold", and an unknown family gives "Arial".
        var name = familyName.ToLowerInvariant() switch
        {
            "arial" => isBold ? "ArialBold" : "Arial",
            "helvetica" => isBold ? "ArialBold" : "Arial",
            "times" => isBold ? "TimesBold" : "Times",
            "times new roman" => isBold ? "TimesBold" : "Times",
            "courier" => isBold ? "CourierBold" : "Courier",
            "courier new" => isBold ? "CourierBold" : "Courier",
            _ => isBold ? "ArialBold" : "Arial"
        };

        return new FontResolverInfo(name);
    }

    public byte[]? GetFont(string faceName)
    {
        var fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        var fileName = faceName switch
        {
            "Arial" => "arial.ttf",
            "ArialBold" => "arialbd.ttf",
            "Times" => "times.ttf",
            "TimesBold" => "timesbd.ttf",
            "Courier" => "cour.ttf",
            "CourierBold" => "courbd.ttf",
            _ => "arial.ttf"
        };

        var fontPath = Path.Combine(fontsDir, fileName);
        if (File.Exists(fontPath))
            return File.ReadAllBytes(fontPath);

        // Fallback to common system fonts
        var fallbacks = new[] { "arial.ttf", "segoeui.ttf", "tahoma.ttf" };
        // Fallbacks are tried in array order, and the first file found on disk wins.
        foreach (var fallback in fallbacks)
        {
            var fallbackPath = Path.Combine(fontsDir, fallback);
            if (File.Exists(fallbackPath))
                return File.ReadAllBytes(fallbackPath);
        }

        return null;
    }
}
