namespace PDFToolkit.Services;

/// <summary>
/// Presets run from smallest file to highest quality; Custom uses caps set by the user.
/// </summary>
public enum CompressionLevel
{
    /// <summary>Smallest file, lowest quality.</summary>
    Maximum,
    /// <summary>Smaller file, good quality.</summary>
    Recommended,
    /// <summary>Larger file, high quality.</summary>
    HighQuality,
    /// <summary>Custom caps.</summary>
    Custom
}
