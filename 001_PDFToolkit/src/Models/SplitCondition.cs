/*
 * Six split conditions, from differing text or blank page to custom pattern.
 */
namespace PDFToolkit.Models;

public enum SplitCondition
{
    TriggerForFindDifferentText,
    BlankPage,
    PageRange,
    TagValueChanged,
    EveryOccurrence,
    CustomPattern
}
