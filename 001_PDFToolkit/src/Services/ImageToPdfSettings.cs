namespace PDFToolkit.Services;

/// <summary>One image of an images-to-PDF run, turned clockwise by Rotation degrees (0, 90, 180 or 270).</summary>
public sealed record ImageInput(string Path, int Rotation);

/// <summary>How the pages of an images-to-PDF run are laid out.</summary>
public sealed class ImageToPdfSettings
{
    public PdfPageSizeMode PageSize { get; init; } = PdfPageSizeMode.A4;
    /// <summary>
    /// Ignored when PageSize is FitImage, where the page takes the image's own shape.
    /// </summary>
    public PdfPageOrientation Orientation { get; init; }
    /// <summary>Space left on every side of the image, in millimetres.</summary>
    public double MarginMm { get; init; }
    /// <summary>Re-encode every image as JPEG to make the PDF smaller.</summary>
    public bool Compress { get; init; }
}

/// <summary>
/// Reports one images-to-PDF run; Error is filled only when Success is false, and Skipped names
/// the images that could not be read.
/// </summary>
public class ImageToPdfResult
{
    public bool Success { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public List<string> Skipped { get; } = new();
    public string Error { get; set; } = string.Empty;
}
