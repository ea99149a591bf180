namespace PDFToolkit.Services;

/// <summary>Which image format a PDF page is rasterised to.</summary>
public enum ImageExportFormat
{
    /// <summary>
    /// The target format for each rasterised page.
    /// </summary>
    Png,
    Jpeg,
    WebP,
    Tiff
}
