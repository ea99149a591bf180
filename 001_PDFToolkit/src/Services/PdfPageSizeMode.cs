namespace PDFToolkit.Services;

/// <summary>
/// How each page of an image-to-PDF conversion is sized: each image on its own page,
/// or the page sized to A4 or Letter.
/// </summary>
public enum PdfPageSizeMode
{
    /// <summary>Each image gets a page of its own size.</summary>
    FitImage,
    /// <summary>ISO A4 (210 × 297 mm).</summary>
    A4,
    /// <summary>US Letter (8.5 × 11 in).</summary>
    Letter
}

/// <summary>Page orientation — <see cref="Auto"/> keeps the image's own (or the fixed size's natural) orientation.</summary>
public enum PdfPageOrientation
{
    /// <summary>
    /// Portrait or Landscape forces that orientation, whatever the image's own shape.
    /// </summary>
    Auto,
    Portrait,
    Landscape
}
