namespace PDFToolkit.ViewModels;

/// <summary>The canned permission bundles, plus "Custom" for when the checkboxes don't match any of them.</summary>
public enum SecurityPreset
{
    LockDown,
    ReadAndPrint,
    /// <summary>
    /// Custom means the checkboxes match neither bundle.
    /// </summary>
    Custom
}
