/*
 * Page areas: top, middle, bottom, or Entire for the whole page.
 */
namespace PDFToolkit.Models;

public enum PageRegion
{
    Top,
    Middle,
    Bottom,
    Entire
}
