/*
 * Declares a renderer class whose constructor takes an optional website string.
 */
namespace PDFToolkit.Services.Splitter;

public class WatermarkRenderer
{
    public WatermarkRenderer(string websiteUrl = "www.product-site.example")
    {
    }
}
