namespace PDFToolkit.Services;

/// <summary>The tri-state printing tier — matches the dialog's radio group.</summary>
public enum PrintPermission
{
    /// <summary>
    /// Three levels: no printing, low-quality printing, or full-quality printing.
    /// </summary>
    None,
    LowQuality,
    HighQuality
}
