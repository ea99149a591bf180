// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Pdf.Canvas.Parser.PdfCanvasProcessor
// and PdfTextExtractor. Text events come from PdfPig's letters; image events from a walk of the page
// content with PDFsharp's content reader. Text events all come before image events.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Xobject;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf.Canvas.Parser;

public class PdfCanvasProcessor
{
    private readonly IEventListener _listener;

    public PdfCanvasProcessor(IEventListener eventListener) => _listener = eventListener;

    public void ProcessPageContent(PdfPage page)
    {
        // Only text and image events are raised here, while iText also reports paths, clip changes
        // and the begin and end of text. A null set, which iText takes as every event, is not
        // handled.
        var events = _listener.GetSupportedEvents();
        // All text events come before any image event, while iText reports both in content-stream
        // order.
        if (events.Contains(EventType.RENDER_TEXT))
            foreach (var info in TextChunks(page.PigPage))
                _listener.EventOccurred(info, EventType.RENDER_TEXT);
        if (events.Contains(EventType.RENDER_IMAGE))
        {
            var native = page.NativePage;
            Walk(page.Document, PdfDocument.Resolve(native.Elements["/Resources"]) as Sharp.PdfDictionary,
                 ContentBytes(native), new Matrix(1, 0, 0, 1, 0, 0), new HashSet<Sharp.PdfItem>(ReferenceEqualityComparer.Instance));
        }
    }

    /// <summary>
    /// Runs of letters from one text-showing operator (same TextSequence), split where a letter does
    /// not start near where the previous one ended (a TJ gap or a new line).
    /// </summary>
    private static IEnumerable<TextRenderInfo> TextChunks(Page page)
    {
        var crop = page.CropBox.Bounds;
        double x = crop.Left, y = crop.Bottom, w = crop.Width, h = crop.Height;
        int rotation = ((page.Rotation.Value % 360) + 360) % 360;
        // PdfPig gives positions relative to the crop box and turned by /Rotate; this undoes both.
        Func<PdfPoint, Vector> toUserSpace = p => rotation switch
        {
            90 => new Vector((float)(x + w - p.Y), (float)(y + p.X)),
            180 => new Vector((float)(x + w - p.X), (float)(y + h - p.Y)),
            270 => new Vector((float)(x + p.Y), (float)(y + h - p.X)),
            _ => new Vector((float)(x + p.X), (float)(y + p.Y)),
        };

        var run = new List<Letter>();
        foreach (var letter in page.Letters)
        {
            if (run.Count > 0)
            {
                var previous = run[^1];
                double dx = letter.StartBaseLine.X - previous.EndBaseLine.X, dy = letter.StartBaseLine.Y - previous.EndBaseLine.Y;
                if (letter.TextSequence != previous.TextSequence
                    || Math.Sqrt(dx * dx + dy * dy) > 0.15 * Math.Max(letter.PointSize, previous.PointSize))
                {
                    yield return new TextRenderInfo(run, toUserSpace);
                    run = new List<Letter>();
                }
            }
            run.Add(letter);
        }
        if (run.Count > 0) yield return new TextRenderInfo(run, toUserSpace);
    }

    private static byte[] ContentBytes(Sharp.PdfDictionary owner)
    {
        var contents = PdfDocument.Resolve(owner.Elements["/Contents"]);
        var parts = contents is Sharp.PdfArray array ? array.Elements.Select(PdfDocument.Resolve) : new[] { contents };
        using var bytes = new MemoryStream();
        foreach (var part in parts)
        {
            if (part is not Sharp.PdfDictionary { Stream: not null } stream) continue;
            bytes.Write(stream.Stream.UnfilteredValue);
            bytes.WriteByte((byte)'\n');
        }
        return bytes.ToArray();
    }

    /// <summary>Follows q/Q/cm, reports image XObjects and inline images with their CTM, and enters form XObjects.</summary>
    private void Walk(PdfDocument document, Sharp.PdfDictionary? resources, byte[] content, Matrix ctm, HashSet<Sharp.PdfItem> forms)
    {
        var saved = new Stack<Matrix>();
        foreach (var op in Operators(ContentReader.ReadContent(WithoutInlineImageData(content))))
        {
            switch (op.OpCode.Name)
            {
                case "q":
                    saved.Push(ctm);
                    break;
                case "Q":
                    if (saved.Count > 0) ctm = saved.Pop();
                    break;
                case "cm" when op.Operands.Count == 6:
                    var m = op.Operands.Select(Number).ToArray();
                    ctm = new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]).Multiply(ctm);
                    break;
                case "BI":
                    // An inline image gives a null image here, while iText builds one from the
                    // inline data.
                    _listener.EventOccurred(new ImageRenderInfo(null, ctm), EventType.RENDER_IMAGE);
                    break;
                case "Do" when op.Operands.Count == 1 && op.Operands[0] is CName name:
                    var xObjects = PdfDocument.Resolve(resources?.Elements["/XObject"]) as Sharp.PdfDictionary;
                    if (PdfDocument.Resolve(xObjects?.Elements[name.Name]) is not Sharp.PdfDictionary { Stream: not null } xObject) break;
                    var subtype = xObject.Elements.GetName("/Subtype");
                    if (subtype == "/Image")
                    {
                        var image = new PdfImageXObject((PdfStream)document.Wrap(xObject)!);
                        _listener.EventOccurred(new ImageRenderInfo(image, ctm), EventType.RENDER_IMAGE);
                    }
                    else if (subtype == "/Form" && forms.Add(xObject))
                    {
                        var f = PdfDocument.Resolve(xObject.Elements["/Matrix"]) is Sharp.PdfArray { Elements.Count: 6 } fm
                            ? fm.Elements.Select(e => (float)Number(PdfDocument.Resolve(e))).ToArray()
                            : new float[] { 1, 0, 0, 1, 0, 0 };
                        var formResources = PdfDocument.Resolve(xObject.Elements["/Resources"]) as Sharp.PdfDictionary ?? resources;
                        Walk(document, formResources, xObject.Stream.UnfilteredValue,
                             new Matrix(f[0], f[1], f[2], f[3], f[4], f[5]).Multiply(ctm), forms);
                        forms.Remove(xObject);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// PDFsharp's content reader stops at binary inline-image data, so each BI … ID data EI keeps its
    /// header and loses its data.
    /// </summary>
    private static byte[] WithoutInlineImageData(byte[] content)
    {
        using var output = new MemoryStream();
        int copied = 0, at = 0;
        while ((at = Token(content, "BI", at)) >= 0)
        {
            int data = Token(content, "ID", at + 2);
            if (data < 0) break;
            int end = Token(content, "EI", data + 3);
            if (end < 0) break;
            output.Write(content, copied, data + 2 - copied);
            copied = at = end - 1;
        }
        output.Write(content, copied, content.Length - copied);
        return output.ToArray();
    }

    /// <summary>The next two-letter operator standing between whitespace (or the ends).</summary>
    private static int Token(byte[] content, string token, int from)
    {
        static bool White(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
        for (int i = Math.Max(from, 0); i + 1 < content.Length; i++)
            if (content[i] == token[0] && content[i + 1] == token[1] && (i == 0 || White(content[i - 1]))
                && (i + 2 == content.Length || White(content[i + 2]) || content[i + 2] == '/'))
                return i;
        return -1;
    }

    private static IEnumerable<COperator> Operators(CSequence sequence)
    {
        foreach (var item in sequence)
        {
            if (item is COperator op) yield return op;
            else if (item is CSequence inner)
                foreach (var nested in Operators(inner)) yield return nested;
        }
    }

    private static float Number(CObject operand) => operand switch
    {
        CInteger i => i.Value,
        CReal r => (float)r.Value,
        _ => 0,
    };

    private static double Number(Sharp.PdfItem? item) => item switch
    {
        Sharp.PdfInteger i => i.Value,
        Sharp.PdfReal r => r.Value,
        Sharp.PdfLongInteger l => l.Value,
        _ => 0,
    };
}

public static class PdfTextExtractor
{
    /// <summary>Lines top to bottom, joined by '\n'.</summary>
    public static string GetTextFromPage(PdfPage page) => GetTextFromPage(page, new LocationTextExtractionStrategy());

    /// <summary>Runs the strategy over the page and returns its GetResultantText, called once.</summary>
    public static string GetTextFromPage(PdfPage page, ITextExtractionStrategy strategy)
    {
        new PdfCanvasProcessor(strategy).ProcessPageContent(page);
        return strategy.GetResultantText();
    }
}
