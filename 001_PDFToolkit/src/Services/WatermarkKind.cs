namespace PDFToolkit.Services;

/// <summary>Which kind of watermark a stamp run draws.</summary>
public enum WatermarkKind
{
    /// <summary>
    /// Text stamps a string; Image stamps a picture.
    /// </summary>
    Text,
    Image
}
