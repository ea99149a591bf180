/*
 * Choices for grouping output: one file or one folder per value.
 */
namespace PDFToolkit.Models;

public enum GroupingOutput
{
    FilePerValue,
    FolderPerValue
}
