/*
 * Carries a watermark run's outcome; OutputPath and Error start as empty strings, not null.
 */
namespace PDFToolkit.Services;

public class WatermarkResult
{
    public bool Success { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public int PagesMarked { get; set; }
    public string Error { get; set; } = string.Empty;
}
