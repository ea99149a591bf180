// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Pdf.Canvas.PdfCanvas. Writes
// content-stream operators into a stream of the page; the bytes are stored when the document closes.
using System.Globalization;
using System.Text;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Pdf.Canvas;

public class PdfCanvas
{
    private readonly PdfResources _resources;
    private readonly MemoryStream _output;

    public PdfCanvas(PdfStream contentStream, PdfResources resources, PdfDocument pdfDocument)
    {
        _resources = resources;
        _output = contentStream.Output ??= new MemoryStream();
        pdfDocument.Touch(contentStream);
    }

    public PdfCanvas SaveState() => Write("q");

    public PdfCanvas RestoreState() => Write("Q");

    public PdfCanvas ConcatMatrix(double a, double b, double c, double d, double e, double f)
        => Write($"{N(a)} {N(b)} {N(c)} {N(d)} {N(e)} {N(f)} cm");

    public PdfCanvas AddXObjectWithTransformationMatrix(PdfXObject xObject, float a, float b, float c, float d, float e, float f)
        => Write($"q {N(a)} {N(b)} {N(c)} {N(d)} {N(e)} {N(f)} cm {xObject.NameIn(_resources)} Do Q");

    public PdfCanvas SetFillColor(Color color) => Write($"{Rgb(color)} rg");

    public PdfCanvas SetStrokeColor(Color color) => Write($"{Rgb(color)} RG");

    public PdfCanvas SetLineWidth(float lineWidth) => Write($"{N(lineWidth)} w");

    public PdfCanvas Rectangle(double x, double y, double width, double height)
        => Write($"{N(x)} {N(y)} {N(width)} {N(height)} re");

    public PdfCanvas Fill() => Write("f");

    public PdfCanvas Stroke() => Write("S");

    public PdfCanvas BeginText() => Write("BT");

    public PdfCanvas EndText() => Write("ET");

    public PdfCanvas SetFontAndSize(PdfFont font, float size)
    {
        var document = _resources.Document.Native;
        return Write($"{_resources.NameOf("Font", font.DictionaryFor(document), "F")} {N(size)} Tf");
    }

    public PdfCanvas SetTextMatrix(float x, float y) => Write($"1 0 0 1 {N(x)} {N(y)} Tm");

    /// <summary>The text in WinAnsi bytes, as a literal string.</summary>
    public PdfCanvas ShowText(string text)
    {
        var literal = new StringBuilder("(");
        // The bytes are always WinAnsi, whatever the font, while iText encodes through the font's
        // own encoding.
        foreach (var b in WinAnsi.Encoding.GetBytes(text))
        {
            if (b is (byte)'(' or (byte)')' or (byte)'\\') literal.Append('\\');
            literal.Append((char)b);
        }
        return Write(literal.Append(") Tj").ToString());
    }

    /// <summary>Bytes are already in the stream's buffer; nothing is left to flush.</summary>
    public void Release() { }

    private PdfCanvas Write(string op)
    {
        var bytes = Encoding.Latin1.GetBytes(op + "\n");
        _output.Write(bytes);
        return this;
    }

    private static string Rgb(Color color) => string.Join(" ", color.Components.Select(c => N(c)));

    private static string N(double value)
        => Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);
}
