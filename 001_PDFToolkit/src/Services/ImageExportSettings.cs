using System.IO;

namespace PDFToolkit.Services;

/// <summary>Everything that controls how a PDF page is rasterised and encoded. <see cref="Quality"/>
/// is 1-100 for JPEG/WebP and ignored for PNG and TIFF (both lossless).</summary>
public sealed record ImageExportSettings
{
    /// <summary>
    /// Defaults give a 150 DPI PNG at quality 90 with colour and an opaque background.
    /// </summary>
    public ImageExportFormat Format { get; init; } = ImageExportFormat.Png;
    public int Dpi { get; init; } = 150;
    public int Quality { get; init; } = 90;
    public bool Grayscale { get; init; }
    public bool TransparentBackground { get; init; }
    /// <summary>
    /// Honoured only when Format is Tiff; other formats ignore it.
    /// </summary>
    public bool MultiPageTiff { get; init; }
    /// <summary>
    /// When set, the output goes into a new .zip next to the base path instead of a folder.
    /// </summary>
    public bool Zip { get; init; }

    /// <summary>JPEG is the only format with no alpha channel — everything else can carry
    /// a transparent background.</summary>
    public bool SupportsTransparency => Format is ImageExportFormat.Png or ImageExportFormat.WebP
        or ImageExportFormat.Tiff;

    /// <summary>File extension for a single-page output, not counting any <c>_page_NNN</c>
    /// infix the caller may add when exporting a whole document.</summary>
    public string Extension => Format switch
    {
        ImageExportFormat.Jpeg => "jpg",
        ImageExportFormat.WebP => "webp",
        ImageExportFormat.Tiff => "tif",
        _ => "png",
    };
}
