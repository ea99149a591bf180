using System.IO;
using iText.Kernel.Exceptions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PDFToolkit.Services;

/// <summary>
/// Reads page sizes for the Organizer and writes its output: source pages in the chosen order
/// (duplicates allowed), with added rotation and blank pages.
/// </summary>
public class PdfOrganizerService
{
    private CancellationTokenSource? _cts;

    public void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Display size of each page in points: the CropBox (the MediaBox when there is none), swapped
    /// for /Rotate 90 or 270, as the page is rendered.
    /// </summary>
    public static List<(double W, double H)> ReadPageSizes(byte[] pdf)
    {
        using var doc = Open(pdf);
        var sizes = new List<(double W, double H)>();
        foreach (var page in doc.Pages)
        {
            var box = page.EffectiveCropBoxReadOnly;
            sizes.Add(page.Rotate % 180 == 0 ? (box.Width, box.Height) : (box.Height, box.Width));
        }
        return sizes;
    }

    public async Task<OrganizerResult> SaveAsync(IReadOnlyList<OrganizerEntry> entries, string outputPath, IProgress<int> progress)
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var result = new OrganizerResult();
        // The temp file sits next to the output so the final move stays on one volume.
        var temp = Path.Combine(Path.GetDirectoryName(outputPath) ?? Path.GetTempPath(),
            $".{Path.GetFileNameWithoutExtension(outputPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            result.PageCount = await Task.Run(() => Build(entries, temp, progress, token), token);
            token.ThrowIfCancellationRequested();
            // Every source was read into memory before writing, so the output may replace one of
            // them.
            File.Move(temp, outputPath, true);
            LicenseGuard.MarkIfUnlicensed(outputPath);
            result.Success = true;
            result.OutputPath = outputPath;
            progress.Report(100);
        }
        catch (OperationCanceledException) { result.Error = "Cancelled."; }
        catch (Exception ex) { result.Error = "Couldn't save: " + ex.Message; }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
        return result;
    }

    private static int Build(IReadOnlyList<OrganizerEntry> entries, string dst, IProgress<int> progress, CancellationToken token)
    {
        var sources = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var path in entries.Select(e => e.SourcePath).OfType<string>())
                if (!sources.ContainsKey(path))
                    sources[path] = Open(File.ReadAllBytes(path));

            using var output = new PdfDocument();
            for (int i = 0; i < entries.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var e = entries[i];
                PdfPage page;
                if (e.SourcePath == null)
                {
                    page = output.AddPage();
                    page.Width = XUnit.FromPoint(e.WidthPts);
                    page.Height = XUnit.FromPoint(e.HeightPts);
                }
                else
                {
                    // Each call imports a fresh copy, so the same source page can be added twice.
                    page = output.AddPage(sources[e.SourcePath].Pages[e.SourcePage - 1]);
                }
                page.Rotate = ((page.Rotate + e.Rotation) % 360 + 360) % 360;
                // Building fills 0–90%; the last step is reported after the file is in place.
                progress.Report((i + 1) * 90 / entries.Count);
            }
            // PDFsharp allows no access to the document once it is saved.
            int count = output.PageCount;
            output.Save(dst);
            return count;
        }
        finally
        {
            foreach (var doc in sources.Values) doc.Dispose();
        }
    }

    /// <summary>Opens for page import; a file that needs a password throws BadPasswordException.</summary>
    private static PdfDocument Open(byte[] pdf) =>
        PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import,
            _ => throw new BadPasswordException("This PDF needs a password to open."));
}
