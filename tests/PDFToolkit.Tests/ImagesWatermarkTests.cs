using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PDFToolkit.Services;
using PDFToolkit.ViewModels;
using SkiaSharp;

namespace PDFToolkit.Tests;

public class ImagesWatermarkTests
{
    [Fact]
    public void SelectPagesTakesEveryPageForABlankRangeAndTheListedOnesOtherwise()
    {
        Assert.Equal(new[] { 1, 2, 3, 4 }, WatermarkService.SelectPages(" ", 4, out var blankError));
        Assert.Null(blankError);

        Assert.Equal(new[] { 1, 3, 4 }, WatermarkService.SelectPages("3-4, 1", 4, out var error));
        Assert.Null(error);
    }

    [Fact]
    public void SelectPagesReportsAPageBeyondTheDocument()
    {
        WatermarkService.SelectPages("2-7", 4, out var error);

        Assert.Equal("Page 7 exceeds document (4 pages).", error);
    }

    [Fact]
    public void TypedRangeWithSpacesAroundTheDashSelectsThatRange()
    {
        Assert.Equal(new[] { 2, 3, 4, 7 }, PdfToImageViewModel.ParseRange("2 - 4, 7", 9)!.Order());
    }

    [Theory]
    // The page takes the image's size plus a 10 mm margin on each side.
    [InlineData(PdfPageSizeMode.FitImage, PdfPageOrientation.Auto, 10, 456.69, 356.69)]
    // A wide image turns an A4 page to landscape.
    [InlineData(PdfPageSizeMode.A4, PdfPageOrientation.Auto, 0, 841.89, 595.28)]
    // Portrait is kept whatever the image's shape.
    [InlineData(PdfPageSizeMode.Letter, PdfPageOrientation.Portrait, 20, 612, 792)]
    public void ImagePagesAreSizedAndTheImageFittedInsideTheMargins(PdfPageSizeMode size,
        PdfPageOrientation orientation, double marginMm, double pageW, double pageH)
    {
        var s = new ImageToPdfSettings { PageSize = size, Orientation = orientation, MarginMm = marginMm };

        var (page, image) = ImageToPdfService.Layout(400, 300, s);

        Assert.Equal(pageW, page.Width, 2);
        Assert.Equal(pageH, page.Height, 2);
        var margin = marginMm * 72 / 25.4;
        // Fitted: it touches the margins on one axis and keeps its 4:3 shape, centred on the page.
        Assert.Equal(4.0 / 3, image.Width / image.Height, 6);
        Assert.True(Math.Abs(image.X - margin) < 0.01 || Math.Abs(image.Y - margin) < 0.01);
        Assert.Equal(page.Width / 2, image.X + image.Width / 2, 6);
        Assert.Equal(page.Height / 2, image.Y + image.Height / 2, 6);
    }

    [Fact]
    public async Task ImagesBecomeOneMarkedPageEachInOrder()
    {
        var dir = Directory.CreateTempSubdirectory("pdft-img").FullName;
        string Png(string name, int w, int h)
        {
            using var bitmap = new SKBitmap(w, h);
            bitmap.Erase(SKColors.Green);
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            return path;
        }
        var images = new List<ImageInput> { new(Png("wide.png", 400, 300), 0), new(Png("tall.png", 200, 400), 90) };
        var output = Path.Combine(dir, "images.pdf");

        var result = await new ImageToPdfService().ConvertAsync(images, output,
            new ImageToPdfSettings { PageSize = PdfPageSizeMode.FitImage }, new Progress<int>());

        Assert.True(result.Success, result.Error);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(output);
        Assert.Equal(new[] { (400.0, 300.0), (400.0, 200.0) }, pdf.GetPages().Select(p => (p.Width, p.Height)));
        Assert.All(pdf.GetPages(), p => Assert.Single(p.GetImages()));
        Assert.All(pdf.GetPages(), p => Assert.Contains(TestPdf.TrialMark, p.Text));
    }

    [Fact]
    public void AnchoredStampLandsInThatCornerOfTheTurnedPage()
    {
        // A 600 × 400 page shown turned a quarter clockwise: the reader sees 400 wide, 600 high.
        var bitmap = StampAndRender(rotate: 90, WatermarkAnchor.TopRight, tile: false);

        // The stamp is 80 × 40 (20 % of the shorter side), 20 pt (5 %) in from the top and right edges.
        var (minX, minY, maxX, maxY) = TestPdf.Bounds(bitmap, c => c.Red > 200 && c.Green < 60);
        Assert.Equal((400, 600), (bitmap.Width, bitmap.Height));
        Assert.InRange(minX, 299, 301);
        Assert.InRange(maxX, 378, 380);
        Assert.InRange(minY, 19, 21);
        Assert.InRange(maxY, 58, 60);
    }

    [Fact]
    public void TilesRepeatAtTheWindowsDefaultSizeAndSpacing()
    {
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        var centres = new List<(double, double)>();

        // WatermarkSettings' defaults: 60 % of the page, tiles 60 % apart.
        WatermarkService.StampPage(page, 2, 0.6, 0, WatermarkAnchor.Center, tile: true, 0.6, behind: false,
            (g, _) => centres.Add((g.Transform.OffsetX, g.Transform.OffsetY)));

        // A4, a 357 × 179 pt stamp: one column, rows 1.6 stamp heights apart.
        Assert.Equal(3, centres.Count);
        Assert.Equal(1.6 * 178.6, centres[1].Item2 - centres[0].Item2, 0);
    }

    [Fact]
    public void TiledStampsCoverThePage()
    {
        var bitmap = StampAndRender(rotate: 0, WatermarkAnchor.Center, tile: true);

        // Red within 100 px of every corner of the 600 × 400 page, far from a single centred stamp.
        foreach (var (cx, cy) in new[] { (0, 0), (500, 0), (0, 300), (500, 300) })
        {
            var found = false;
            for (var y = cy; y < cy + 100 && !found; y++)
                for (var x = cx; x < cx + 100 && !found; x++)
                    found = bitmap.GetPixel(x, y).Red > 200 && bitmap.GetPixel(x, y).Green < 60;
            Assert.True(found, $"no stamp near corner {cx},{cy}");
        }
    }

    /// <summary>Stamps a red 2:1 block (20 % of the page) on a made 600 × 400 pt page and renders it at 72 DPI.</summary>
    private static SKBitmap StampAndRender(int rotate, WatermarkAnchor anchor, bool tile)
    {
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(600);
        page.Height = XUnit.FromPoint(400);
        page.Rotate = rotate;

        WatermarkService.StampPage(page, 2, 0.2, 0, anchor, tile, 0.1, behind: false,
            (g, size) => g.DrawRectangle(XBrushes.Red, -size.Width / 2, -size.Height / 2, size.Width, size.Height));

        using var ms = new MemoryStream();
        doc.Save(ms);
        return PDFtoImage.Conversion.ToImage(ms.ToArray(), 0, options: new PDFtoImage.RenderOptions(Dpi: 72));
    }
}
