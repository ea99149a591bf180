/*
 * Five choices placing the separator page relative to a range or tag.
 */
namespace PDFToolkit.Models;

public enum SeparatorPageMode
{
    FirstPageOfRange,
    LastPageOfRange,
    PageBeforeTag,
    PageWithTag,
    PageAfterTag
}
