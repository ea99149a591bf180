using System;
using System.IO;
using System.Linq;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using iText.Kernel.Pdf.Action;
using iText.Kernel.Pdf.Canvas;

namespace PDFToolkit.Utils;

/// <summary>
/// Visible trial marking for free-trial outputs: a small red-bordered sticker
/// in a page corner, covered by a link annotation to the product site.
/// </summary>
public static class TrialWatermark
{
    public const string Text = "Made with PDF Toolkit (free trial) — get a license at pdf.garrono.example to remove this mark";
    public const string TargetUrl = "https://pdf.garrono.example";

    public static void Add(string pdfPath)
    {
        // Stamping writes to a temp file because the source is still open for reading; it is
        // copied over the original only after the document is closed.
        var temp = System.IO.Path.GetTempFileName();
        try
        {
            // StampingProperties.preserveEncryption keeps the user passwords, so
            // this can run after sign (and before/after any encryption pass).
            using (var reader = new PdfReader(pdfPath))
            using (var writer = new PdfWriter(temp))
            using (var doc = new PdfDocument(reader, writer, new StampingProperties().PreserveEncryption()))
            {
                var font = PdfFontFactory.CreateFont(iText.IO.Font.Constants.StandardFonts.HELVETICA);
                for (int p = 1; p <= doc.GetNumberOfPages(); p++)
                    Stamp(doc.GetPage(p), font);
            }
            // Reached only when stamping finished without an exception, so a partly stamped file
            // never replaces the original.
            File.Copy(temp, pdfPath, overwrite: true);
        }
        catch
        {
            /* leave the output unmarked rather than fail the whole operation */
        }
        finally
        {
            try { File.Delete(temp); } catch { /* best effort */ }
        }
    }

    private static void Stamp(PdfPage page, PdfFont font)
    {
        // Geometry in the rendered (rotated) view: view width/height and rotation.
        var crop = page.GetCropBox();
        // Normalises any rotation, including negative values, into 0..359; e.g. -90 becomes 270.
        int rot = ((page.GetRotation() % 360) + 360) % 360;
        bool swap = rot == 90 || rot == 270;
        float viewW = swap ? crop.GetHeight() : crop.GetWidth();
        float viewH = swap ? crop.GetWidth() : crop.GetHeight();

        // 7 pt text, shrunk (not below 3.5 pt) when it would not fit the page width.
        float margin = Math.Max(6f, viewW * 0.02f);
        float fontSize = 7f;
        float textW = font.GetWidth(Text, fontSize);
        // Available width leaves the margins on both sides plus 8 pt of padding inside the box.
        float avail = viewW - 2f * margin - 8f;
        if (textW > avail)
        {
            // Scales the size in proportion to the overflow; at the 3.5 pt floor the text may
            // still overrun the box on narrow pages.
            fontSize = Math.Max(3.5f, fontSize * avail / textW);
            textW = font.GetWidth(Text, fontSize);
        }

        float tabW = textW + 8f;
        float tabH = fontSize + 7f;
        float tabLeft = margin;
        // Places the box at the top-left of the view as it is seen, not of the unrotated page.
        float tabBottom = viewH - margin - tabH;

        // White box with a thin red border and red text, drawn above the page content.
        float[] m = ViewToUser(rot, crop);
        // The content stream is added after the existing ones so the sticker paints above the page
        // content.
        var canvas = new PdfCanvas(page.NewContentStreamAfter(), page.GetResources(), page.GetDocument());
        canvas.SaveState();
        // From here on, drawing uses view coordinates, which the matrix maps into user space.
        canvas.ConcatMatrix(m[0], m[1], m[2], m[3], m[4], m[5]);
        canvas.SetFillColor(new DeviceRgb(255, 255, 255))
              .Rectangle(tabLeft, tabBottom, tabW, tabH).Fill();
        canvas.SetStrokeColor(new DeviceRgb(200, 40, 40)).SetLineWidth(0.5f)
              .Rectangle(tabLeft, tabBottom, tabW, tabH).Stroke();
        canvas.BeginText()
              .SetFontAndSize(font, fontSize)
              .SetFillColor(new DeviceRgb(200, 30, 30))
              .SetTextMatrix(tabLeft + 4f, tabBottom + 3.5f + fontSize * 0.12f)
              .ShowText(Text)
              .EndText();
        canvas.RestoreState();
        canvas.Release();

        // Link annotation over the sticker's bounding box in user space.
        var corners = new[]
        {
            Map(m, tabLeft, tabBottom),
            Map(m, tabLeft + tabW, tabBottom),
            Map(m, tabLeft, tabBottom + tabH),
            Map(m, tabLeft + tabW, tabBottom + tabH)
        };
        // Annotations take an axis-aligned user-space rectangle, so the box is the bounds of the
        // four mapped corners.
        float minX = corners.Min(c => c.X);
        float minY = corners.Min(c => c.Y);
        float maxX = corners.Max(c => c.X);
        float maxY = corners.Max(c => c.Y);

        var link = new PdfLinkAnnotation(new Rectangle(minX, minY, maxX - minX, maxY - minY))
            .SetAction(PdfAction.CreateURI(TargetUrl));
        // Three zeros give a border width of 0, so the link draws no visible frame.
        link.SetBorder(new PdfArray(new float[3]));
        page.AddAnnotation(link);
    }

    /// <summary>Affine matrix (a,b,c,d,e,f) mapping coordinates of the rotated
    /// view to the CropBox's user space.</summary>
    private static float[] ViewToUser(int rot, Rectangle crop)
    {
        float x = crop.GetLeft(), y = crop.GetBottom();
        float w = crop.GetWidth(), h = crop.GetHeight();
        return rot switch
        {
            90 => new[] { 0f, 1f, -1f, 0f, x + w, y },
            180 => new[] { -1f, 0f, 0f, -1f, x + w, y + h },
            270 => new[] { 0f, -1f, 1f, 0f, x, y + h },
            _ => new[] { 1f, 0f, 0f, 1f, x, y }
        };
    }

    private static (float X, float Y) Map(float[] m, float x, float y)
        => (m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]);
}
