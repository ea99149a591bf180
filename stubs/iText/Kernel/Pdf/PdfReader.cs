// Replaces iText 7 (not served) for the PDF Toolkit app: PdfReader holds the file's bytes; PdfPig and
// PDFsharp open them when a PdfDocument needs them.
using UglyToad.PdfPig.Exceptions;

namespace iText.Kernel.Pdf;

public class PdfReader : IDisposable
{
    /// <summary>The whole file, read at construction, so the file itself is released at once.</summary>
    internal byte[] Bytes { get; }

    public PdfReader(string filename) => Bytes = File.ReadAllBytes(filename);

    public PdfReader(Stream inputStream)
    {
        using var copy = new MemoryStream();
        inputStream.CopyTo(copy);
        Bytes = copy.ToArray();
    }

    /// <summary>
    /// Reading opens owner-password-only files anyway (PdfPig and PDFsharp's import need no
    /// password for them); stamping such a file cannot be done and throws BadPasswordException.
    /// </summary>
    public PdfReader SetUnethicalReading(bool unethicalReading) => this;

    /// <summary>Answers on a fresh reader: true for any encrypted file, with or without a user password.</summary>
    public bool IsEncrypted()
    {
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(Bytes);
            return document.IsEncrypted;
        }
        catch (PdfDocumentEncryptedException)
        {
            return true;
        }
    }

    public void Dispose() { }
}
