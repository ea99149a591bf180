namespace PDFToolkit.Services;

/// <summary>
/// Image caps for one compression run. Custom builds its own with TargetDpi and JpegQuality and
/// keeps the default DownsampleThreshold.
/// </summary>
public class CompressionSettings
{
    public int TargetDpi { get; init; }
    public int JpegQuality { get; init; }
    /// <summary>Images are scaled only above TargetDpi × this factor.</summary>
    public double DownsampleThreshold { get; init; } = 1.5;
    public bool ConvertToGrayscale { get; init; }
    public bool RemoveExtras { get; init; }

    /// <summary>The preset of a level; Custom is never passed here.</summary>
    public static CompressionSettings For(CompressionLevel level) => level switch
    {
        CompressionLevel.Maximum => new CompressionSettings { TargetDpi = 100, JpegQuality = 55 },
        CompressionLevel.HighQuality => new CompressionSettings { TargetDpi = 220, JpegQuality = 85 },
        _ => new CompressionSettings { TargetDpi = 150, JpegQuality = 72 }
    };
}
