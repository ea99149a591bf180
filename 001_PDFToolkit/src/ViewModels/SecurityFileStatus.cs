/*
 * Per-file states for a security run: ready, working, done, failed.
 */
namespace PDFToolkit.ViewModels;

public enum SecurityFileStatus
{
    Ready,
    Working,
    Done,
    Failed
}
