/*
 * Per-file compression states, with AlreadyOptimized alongside Done and Failed.
 */
namespace PDFToolkit.ViewModels;

public enum CompressFileStatus
{
    Waiting,
    Compressing,
    Done,
    AlreadyOptimized,
    Failed
}
