/*
 * Grouping order: keep original order or sort by the split value.
 */
namespace PDFToolkit.Models;

public enum GroupingSort
{
    OriginalOrder,
    BySplitValue
}
