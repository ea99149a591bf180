using iText.Kernel.Exceptions;
using PdfSharp.Pdf;
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.Utils;
using UglyToad.PdfPig.Annotations;

namespace PDFToolkit.Tests;

public class FoundationTests : IDisposable
{
    private readonly List<string> _files = new();

    public void Dispose()
    {
        foreach (var f in _files) File.Delete(f);
    }

    [Fact]
    public void TrialWatermarkStampsEveryPage()
    {
        var path = Save(TestPdf.New(0, 2, ("Payslip", 50, 700)));

        TrialWatermark.Add(path);

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
        Assert.Equal(2, pdf.NumberOfPages);
        foreach (var page in pdf.GetPages())
        {
            Assert.Contains(TestPdf.TrialMark, page.Text);
            Assert.Contains(page.ExperimentalAccess.GetAnnotations(), a => a.Type == AnnotationType.Link);
        }
    }

    [Fact]
    public void TrialWatermarkLeavesPasswordProtectedFileAsItWas()
    {
        var doc = TestPdf.New(0, 1, ("Secret", 50, 700));
        doc.SecuritySettings.UserPassword = "pw";
        var path = Save(doc);
        var before = File.ReadAllBytes(path);

        TrialWatermark.Add(path);

        Assert.Equal(before, File.ReadAllBytes(path));
    }

    [Fact]
    public void UserPasswordRaisesBadPassword()
    {
        var doc = TestPdf.New(0, 1, ("Secret", 50, 700));
        doc.SecuritySettings.UserPassword = "pw";
        var path = Save(doc);

        Assert.Throws<BadPasswordException>(() => new PdfRenderService().GetPageCount(path));
    }

    // The region (0,0)-(0.5,0.2) is the shown page's top-left; with /Rotate 90 that is the
    // CropBox's bottom-left corner in user space.
    [Theory]
    [InlineData(0, 50, 750, 400, 100)]
    [InlineData(90, 50, 100, 400, 700)]
    public void RectangleReadsOnlyTextInsideTopLeftRegion(int rotate, int inX, int inY, int outX, int outY)
    {
        var path = Save(TestPdf.New(rotate, 1, ("INSIDE", inX, inY), ("OUTSIDE", outX, outY)));

        var text = new PdfRenderService().GetTextFromRectangleNormalized(path, 1, 0, 0, 0.5, 0.2, false);

        Assert.Contains("INSIDE", text);
        Assert.DoesNotContain("OUTSIDE", text);
    }

    [Fact]
    public void RegionPicksTheMiddleThird()
    {
        // "MID" and "TEXT" are two close runs that the extractor merges into one word; read a
        // second time they would come out as "MIDTEXTTEXT".
        var path = Save(TestPdf.New(0, 1, ("TOPTEXT", 50, 700), ("MID", 50, 400), ("TEXT", 74, 400), ("BOTTEXT", 50, 100)));

        var text = new PdfRenderService().GetTextFromRegion(path, 1, PageRegion.Middle);

        Assert.Equal("MIDTEXT", text);
    }

    [Fact]
    public void TextBlocksAreFoundSeparately()
    {
        var path = Save(TestPdf.New(0, 1, ("ALPHA", 60, 700), ("OMEGA", 400, 300)));

        var blocks = new PdfRenderService().GetTextBlocks(path, 1);

        Assert.Equal(new[] { "ALPHA", "OMEGA" }, blocks.Select(b => b.Text));
        // Top-left origin: ALPHA sits near the top-left, OMEGA right of centre and lower.
        Assert.InRange(blocks[0].X1, 0.09, 0.11);
        Assert.InRange(blocks[0].Y1, 0.1, 0.14);
        Assert.True(blocks[1].X1 > 0.6 && blocks[1].Y1 > 0.5);
    }

    [Fact]
    public void LatinWordsAndNumbersOnAnArabicLineKeepTheirOrder()
    {
        // F2 draws "AB" as the Arabic letters alef and lam, in the order a viewer shows them.
        var doc = TestPdf.New(0, 1, ("Ali 123", 100, 700));
        var arabic = new PdfDictionary(doc);
        arabic.Elements.SetName("/Type", "/Font");
        arabic.Elements.SetName("/Subtype", "/Type1");
        arabic.Elements.SetName("/BaseFont", "/Helvetica");
        var encoding = new PdfDictionary(doc);
        encoding.Elements["/Differences"] = new PdfArray(doc, new PdfInteger(65), new PdfName("/uni0627"), new PdfName("/uni0644"));
        arabic.Elements["/Encoding"] = encoding;
        doc.Internals.AddObject(arabic);
        ((PdfDictionary)doc.Pages[0].Resources.Elements.GetDictionary("/Font")!).Elements["/F2"] = arabic.Reference;
        doc.Pages[0].Contents.AppendContent().CreateStream("BT /F2 12 Tf 400 700 Td (AB) Tj ET\n"u8.ToArray());
        var path = Save(doc);

        var text = new PdfRenderService().GetTextFromRectangleNormalized(path, 1, 0, 0, 1, 0.2, false);
        using var pdf = new iText.Kernel.Pdf.PdfDocument(new iText.Kernel.Pdf.PdfReader(path));
        var blocks = ArabicTextExtractor.ExtractBlocks(pdf.GetPage(1));

        Assert.Equal("\u0644\u0627 Ali 123", text);
        Assert.Equal(["\u0644\u0627", "Ali 123"], blocks.Select(b => b.Text));
    }

    [Fact]
    public void BlankPageIsBlankAndTextPageIsNot()
    {
        var path = Save(TestPdf.New(0, 1));
        var textPath = Save(TestPdf.New(0, 1, ("Some content on this page", 50, 700)));
        var service = new PdfRenderService();

        Assert.True(service.IsPageBlank(path, 1, 10));
        Assert.False(service.IsPageBlank(textPath, 1, 10));
    }

    private string Save(PdfDocument doc)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        doc.Save(path);
        _files.Add(path);
        return path;
    }
}
