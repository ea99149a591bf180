namespace PDFToolkit.Services;

/// <summary>
/// Reports one compression run; Error is filled only when Success is false.
/// </summary>
public class CompressResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public long OriginalSize { get; set; }
    public long CompressedSize { get; set; }
    public int PageCount { get; set; }
    public int ImagesDownsampled { get; set; }
    public int ImagesRecompressed { get; set; }
    /// <summary>The output is a copy of the original because compressing gained nothing.</summary>
    public bool AlreadyOptimized { get; set; }
    public int ReductionPercent { get; set; }
}
