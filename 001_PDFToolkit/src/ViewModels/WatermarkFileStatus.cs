namespace PDFToolkit.ViewModels;

public enum WatermarkFileStatus
{
    /// <summary>
    /// The state of a single file in a watermark batch.
    /// </summary>
    Waiting,
    Working,
    Done,
    Failed
}
