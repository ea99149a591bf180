/*
 * Collects one PdfToImageService conversion. ConvertAsync sets Success or Error, and Convert fills
 * in the paths, the page count, the byte total and the file list as it writes.
 */
namespace PDFToolkit.Services;

public class PdfToImageResult
{
    public bool Success { get; set; }
    /// <summary>
    /// With zip output this is the .zip's parent folder; otherwise it matches OutputPath.
    /// </summary>
    public string OutputDir { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public long TotalBytes { get; set; }
    public List<string> GeneratedFiles { get; set; } = new();
    public string Error { get; set; } = string.Empty;
}
