using iText.Kernel.Exceptions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PDFToolkit.Services;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Tests;

public class CompressOrganizeTests
{
    [Fact]
    public void ReadPageSizesGivesDisplaySizes()
    {
        using var doc = new PdfDocument();
        var plain = doc.AddPage();
        plain.Width = XUnit.FromPoint(600); plain.Height = XUnit.FromPoint(800);
        var turned = doc.AddPage();
        turned.Width = XUnit.FromPoint(600); turned.Height = XUnit.FromPoint(800);
        turned.Rotate = 90;
        var cropped = doc.AddPage();
        cropped.Width = XUnit.FromPoint(600); cropped.Height = XUnit.FromPoint(800);
        cropped.CropBox = new PdfRectangle(new XPoint(50, 100), new XPoint(350, 500));
        using var ms = new MemoryStream();
        doc.Save(ms);

        var sizes = PdfOrganizerService.ReadPageSizes(ms.ToArray());

        Assert.Equal(new List<(double, double)> { (600, 800), (800, 600), (300, 400) }, sizes);
    }

    [Fact]
    public void ReadPageSizesRefusesAPasswordFile()
    {
        using var doc = new PdfDocument();
        doc.AddPage();
        doc.SecuritySettings.UserPassword = "user";
        doc.SecuritySettings.OwnerPassword = "owner";
        using var ms = new MemoryStream();
        doc.Save(ms);

        Assert.Throws<BadPasswordException>(() => PdfOrganizerService.ReadPageSizes(ms.ToArray()));
    }

    [Theory]
    [InlineData(CompressionLevel.Maximum, 100, 55)]
    [InlineData(CompressionLevel.Recommended, 150, 72)]
    [InlineData(CompressionLevel.HighQuality, 220, 85)]
    public void CompressionSettingsForMapsEachLevel(CompressionLevel level, int dpi, int quality)
    {
        var s = CompressionSettings.For(level);
        Assert.Equal(dpi, s.TargetDpi);
        Assert.Equal(quality, s.JpegQuality);
        Assert.Equal(1.5, s.DownsampleThreshold);
    }

    [Fact]
    public async Task CancelledSaveReportsCancelledAndWritesNothing()
    {
        var dir = Directory.CreateTempSubdirectory("pdft-org").FullName;
        var source = Path.Combine(dir, "a.pdf");
        using (var doc = new PdfDocument())
        {
            doc.AddPage();
            doc.AddPage();
            doc.Save(source);
        }
        var output = Path.Combine(dir, "out.pdf");
        var service = new PdfOrganizerService();
        var entries = new List<OrganizerEntry> { new(source, 1, 0, 0, 0), new(source, 2, 0, 0, 0) };

        // The first page's progress report cancels the save.
        var r = await service.SaveAsync(entries, output, new SyncProgress(_ => service.Cancel()));

        Assert.False(r.Success);
        Assert.Equal("Cancelled.", r.Error);
        Assert.Equal(new[] { source }, Directory.GetFiles(dir));
    }

    [Fact]
    public async Task CompressorWritesACompressedCopyBesideTheOriginal()
    {
        var staff = TestPdf.Staff();
        var vm = new CompressorViewModel();
        vm.AddFiles([staff]);

        await vm.CompressCommand.ExecuteAsync(null);

        var item = Assert.Single(vm.Files);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(staff)!, "staff_compressed.pdf"), item.OutputPath);
        Assert.Equal(CompressFileStatus.Done, item.Status);
        Assert.Equal("structure optimized", item.DetailText);
        var texts = TestPdf.Texts(item.OutputPath);
        Assert.Equal(5, texts.Length);
        Assert.All(texts, t => Assert.Contains(TestPdf.TrialMark, t));
        Assert.StartsWith("Done — 1 of 1 file compressed.", vm.StatusText);
    }

    [Fact]
    public async Task CancelledCompressionSaysCancelled()
    {
        var vm = new CompressorViewModel();
        vm.AddFiles([TestPdf.Staff()]);

        var run = vm.CompressCommand.ExecuteAsync(null);
        vm.CancelCommand.Execute(null);
        await run;

        Assert.Equal("Cancelled", Assert.Single(vm.Files).ResultText);
        Assert.Equal("Cancelled.", vm.StatusText);
    }

    [Fact]
    public async Task OrganizerSavesPagesInOrderTurnedWithABlankPage()
    {
        var staff = TestPdf.Staff();
        var output = Path.Combine(Path.GetDirectoryName(staff)!, "organized.pdf");
        var entries = new List<OrganizerEntry> { new(staff, 3, 0, 0, 0), new(null, 0, 0, 300, 400), new(staff, 1, 90, 0, 0) };

        var r = await new PdfOrganizerService().SaveAsync(entries, output, new SyncProgress(_ => { }));

        Assert.True(r.Success, r.Error);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(output);
        var pages = pdf.GetPages().ToList();
        Assert.Equal(3, pages.Count);
        Assert.StartsWith("Employee: Bob", pages[0].Text);
        Assert.Equal((300.0, 400.0), (pages[1].Width, pages[1].Height));
        Assert.StartsWith("Employee: Alice", pages[2].Text);
        Assert.Equal(90, pages[2].Rotation.Value);
        Assert.All(pages, p => Assert.Contains(TestPdf.TrialMark, p.Text));
    }
}
