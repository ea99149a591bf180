/*
 * Covers the signature tool in three parts. UndoRedoManager folds the placements recorded between
 * BeginBatch and EndBatch into one undo step. SignaturePdfEmbedder.PlacementMatrix maps a
 * placement given as fractions of the page as shown to an image matrix, for unrotated and
 * quarter-turned pages. A full embed puts a PNG into the staff PDF and then adds the trial
 * watermark. Pages are made with PdfSharp, reopened with iText for the matrix, and the embedded
 * output is read with PdfPig.
 */
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.Utils;
using SkiaSharp;
using ITextDocument = iText.Kernel.Pdf.PdfDocument;
using ITextReader = iText.Kernel.Pdf.PdfReader;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace PDFToolkit.Tests;

public class SignatureTests
{
    /// <summary>
    /// The batch test reads its pages back through NewState.PageNumber, so the page is set on the
    /// new state as well as on the action.
    /// </summary>
    private static SignatureAction Placed(int page) => new()
    {
        Type = SignatureActionType.Place,
        PageNumber = page,
        NewState = new SignatureItem { PageNumber = page, NormalizedWidth = 0.2 }
    };

    [Fact]
    public void BatchOfPlacementsUndoesAndRedoesAsOneStep()
    {
        var history = new UndoRedoManager();
        // Recorded outside the batch, so it stays a step of its own, and CanUndo is still true
        // once the batch is undone.
        history.Record(Placed(1));
        history.BeginBatch("Add signature to all pages");
        history.Record(Placed(2));
        history.Record(Placed(3));
        history.EndBatch();

        // Undo returns the whole batch as one action that carries the batch description and its
        // children in recording order.
        var undone = history.Undo();
        Assert.Equal("Add signature to all pages", undone.Description);
        Assert.Equal(new[] { 2, 3 }, undone.Children!.Select(c => c.NewState!.PageNumber));
        Assert.True(history.CanUndo);

        Assert.Same(undone, history.Redo());
        Assert.False(history.CanRedo);
    }

    [Fact]
    public void BatchOfOneIsItsOwnStepAndEmptyBatchRecordsNothing()
    {
        var history = new UndoRedoManager();
        // A batch with nothing recorded adds no step.
        history.BeginBatch("Clear all signatures");
        history.EndBatch();
        Assert.False(history.CanUndo);

        var only = Placed(1);
        // A batch holding a single record stores that action itself, not a wrapper around it.
        history.BeginBatch("Add signature to all pages");
        history.Record(only);
        history.EndBatch();
        Assert.Same(only, history.Undo());
    }

    // Page 600 x 800 pt. The signature sits 10 % from the left and 20 % from the top of the page
    // as shown, 30 % of its width wide and 10 % of its height high. Expected: the image's
    // transformation matrix in unrotated page space (y up).
    [Theory]
    [InlineData(0, 180f, 0f, 0f, 80f, 60f, 560f)]
    // Shown 800 x 600: the image lies along the page's y axis, x 120..180, y 80..320.
    [InlineData(90, 0f, 240f, -60f, 0f, 180f, 80f)]
    public void PlacementMatrixPutsImageWhereItWasPlaced(int rotate, float a, float b, float c, float d, float e, float f)
    {
        var made = new SharpDocument();
        var page = made.AddPage();
        page.Width = PdfSharp.Drawing.XUnit.FromPoint(600);
        page.Height = PdfSharp.Drawing.XUnit.FromPoint(800);
        page.Rotate = rotate;
        // The page is saved to memory and rewound so that iText reads it from the start.
        using var stream = new MemoryStream();
        made.Save(stream);
        stream.Position = 0;

        using var pdf = new ITextDocument(new ITextReader(stream));
        var item = new SignatureEmbedItem
        {
            PageNumber = 1, NormalizedLeft = 0.1, NormalizedTop = 0.2, NormalizedWidth = 0.3, NormalizedHeight = 0.1
        };

        // Rotate 0: width 0.3*600=180, height 0.1*800=80, left 0.1*600=60, bottom
        // 800-0.2*800-80=560. Rotate 90, shown 800 x 600: 0.3*800=240 runs along page y from
        // 0.1*800=80, and 0.1*600=60 runs back along page x from 180.
        var m = SignaturePdfEmbedder.PlacementMatrix(pdf.GetPage(1), item);

        // Rounding to 3 places absorbs float error in the matrix.
        Assert.Equal(new[] { a, b, c, d, e, f },
            new[] { m.a, m.b, m.c, m.d, m.e, m.f }.Select(v => MathF.Round(v, 3)));
    }

    [Fact]
    public async Task SavedSignatureIsDrawnOnItsPageAndTheFileMarked()
    {
        var staff = TestPdf.Staff();
        var output = Path.Combine(Path.GetDirectoryName(staff)!, "staff_signed.pdf");
        using var bitmap = new SKBitmap(40, 20);
        bitmap.Erase(SKColors.Blue);
        var png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        var item = new SignatureEmbedItem
        {
            PageNumber = 2, PngBytes = png, NormalizedLeft = 0.5, NormalizedTop = 0.5, NormalizedWidth = 0.2, NormalizedHeight = 0.05
        };

        // As SignatureToolViewModel saves: embed, then mark unless licensed.
        var result = await new SignaturePdfEmbedder().EmbedSignaturesAsync(staff, output, [item]);
        if (!LicenseGuard.IsLicensed) TrialWatermark.Add(output);

        Assert.True(result.Success, result.Error);
        Assert.Equal(1, result.EmbeddedCount);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(output);
        // Only page 2 may hold an image, so the watermark is expected to add none.
        Assert.Equal(new[] { 0, 1, 0, 0, 0 }, pdf.GetPages().Select(p => p.GetImages().Count()));
        var image = pdf.GetPage(2).GetImages().Single().Bounds;
        // Expected box on page 2: left 0.5*600=300, top 0.5*800=400, width 0.2*600=120, height
        // 0.05*800=40.
        Assert.Equal((300, 400, 120, 40), ((int)Math.Round(image.Left), (int)Math.Round(image.Top), (int)Math.Round(image.Width), (int)Math.Round(image.Height)));
        Assert.All(pdf.GetPages(), p => Assert.Contains(TestPdf.TrialMark, p.Text));
    }
}
