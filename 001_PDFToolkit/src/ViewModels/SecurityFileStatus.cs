namespace PDFToolkit.ViewModels;

public enum SecurityFileStatus
{
    /// <summary>
    /// The state of a single file in a protect or unlock batch.
    /// </summary>
    Ready,
    Working,
    Done,
    Failed
}
