namespace PDFToolkit.ViewModels;

/// <summary>Which direction the Security / Protect tool is being used for.</summary>
public enum SecurityMode
{
    Protect,
    Unlock
}
