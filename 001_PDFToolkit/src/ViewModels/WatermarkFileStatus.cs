/*
 * Per-file watermark states: waiting, working, done, or failed.
 */
namespace PDFToolkit.ViewModels;

public enum WatermarkFileStatus
{
    Waiting,
    Working,
    Done,
    Failed
}
