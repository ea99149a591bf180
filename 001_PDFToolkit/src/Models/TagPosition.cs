/*
 * Where a tag may appear: any, first or last page, or a region.
 */
namespace PDFToolkit.Models;

public enum TagPosition
{
    AnyPage,
    FirstPage,
    LastPage,
    SpecificRegion
}
