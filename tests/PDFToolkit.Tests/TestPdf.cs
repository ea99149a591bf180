/*
 * Builds test PDFs by hand and reads them back. Pages adds one Helvetica font object and gives
 * each page a raw content stream of text operators, so PdfPig finds real text. Staff saves the
 * five-page payslip file used across tests into a folder of its own. Texts returns each page's
 * text, and Bounds finds the box of matching pixels on a rendered page. SyncProgress runs progress
 * callbacks inline on the calling thread.
 */
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using SkiaSharp;

namespace PDFToolkit.Tests;

/// <summary>Made PDFs with real text: 600 x 800 pt pages, Helvetica 12 pt at user-space baselines.</summary>
internal static class TestPdf
{
    /// <summary>
    /// Every page carries the same texts.
    /// </summary>
    public static PdfDocument New(int rotate, int pages, params (string Text, int X, int Y)[] texts) =>
        Pages(rotate, Enumerable.Repeat(texts, pages).ToArray());

    /// <summary>One page per entry, carrying that entry's texts.</summary>
    public static PdfDocument Pages(int rotate, params (string Text, int X, int Y)[][] pages)
    {
        var doc = new PdfDocument();
        var font = new PdfDictionary(doc);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Helvetica");
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        // The font is added once as an indirect object and referenced as /F1 from each page's
        // resources.
        doc.Internals.AddObject(font);
        foreach (var texts in pages)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(600);
            page.Height = XUnit.FromPoint(800);
            page.Rotate = rotate;
            var fonts = new PdfDictionary(doc);
            fonts.Elements["/F1"] = font.Reference;
            page.Resources.Elements["/Font"] = fonts;
            // Each text sits at its baseline (X, Y) in user space and goes into a PDF literal
            // string as it is, so it must be plain ASCII without parentheses or backslashes.
            var ops = string.Concat(texts.Select(t => $"BT /F1 12 Tf {t.X} {t.Y} Td ({t.Text}) Tj ET\n"));
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(ops));
        }
        return doc;
    }

    /// <summary>staff.pdf in a new folder: Alice (100101, Riyadh) on pages 1-2, Bob (100202, Jeddah) on 3,
    /// Carol (100303, Riyadh) on 4-5.</summary>
    public static string Staff()
    {
        (string, int, int)[] Slip(string name, string number, string office) =>
            [($"Employee: {name}", 50, 700), ($"Emp No: {number}", 50, 680), ($"Office: {office}", 50, 660)];
        // A fresh temp folder per call keeps the output folders that tests create next to the file
        // ("out", "a", "b") apart from other tests.
        var path = Path.Combine(Directory.CreateTempSubdirectory("pdft-staff").FullName, "staff.pdf");
        using var doc = Pages(0, Slip("Alice", "100101", "Riyadh"), Slip("Alice", "100101", "Riyadh"), Slip("Bob", "100202", "Jeddah"),
            Slip("Carol", "100303", "Riyadh"), Slip("Carol", "100303", "Riyadh"));
        doc.Save(path);
        return path;
    }

    /// <summary>The text of each page of a PDF.</summary>
    public static string[] Texts(string path, string password = "")
    {
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path, new UglyToad.PdfPig.ParsingOptions { Password = password });
        return pdf.GetPages().Select(p => p.Text).ToArray();
    }

    /// <summary>The smallest box holding every pixel that matches.</summary>
    public static (int MinX, int MinY, int MaxX, int MaxY) Bounds(SKBitmap bitmap, Func<SKColor, bool> match)
    {
        // When no pixel matches, the result stays (int.MaxValue, int.MaxValue, -1, -1).
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
            {
                if (!match(bitmap.GetPixel(x, y))) continue;
                minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
            }
        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Text expected on every page of an output when the run is not licensed.
    /// </summary>
    public const string TrialMark = "Made with PDF Toolkit (free trial)";
}

/// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
internal sealed class SyncProgress(Action<int> report) : IProgress<int>
{
    /// <summary>
    /// The callback runs synchronously inside Report, so it takes effect before the caller moves
    /// on.
    /// </summary>
    public void Report(int value) => report(value);
}
