namespace PDFToolkit.ViewModels;

/// <summary>Which side of the PDF &lt;-&gt; images conversion a Convert-tool batch is on.</summary>
public enum ConvertDirection
{
    /// <summary>
    /// PDF pages to image files, or image files to one PDF.
    /// </summary>
    PdfToImages,
    ImagesToPdf
}
