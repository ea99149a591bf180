// Replaces iText 7 (not served) for the PDF Toolkit app: PdfWriter and its options; PDFsharp saves the
// document to the writer's target when the PdfDocument closes.
namespace iText.Kernel.Pdf;

public class PdfWriter : IDisposable
{
    private readonly string? _path;
    private readonly Stream? _stream;

    internal WriterProperties Properties { get; }

    public PdfWriter(string filename) : this(filename, new WriterProperties()) { }

    public PdfWriter(string filename, WriterProperties properties)
    {
        _path = filename;
        Properties = properties;
    }

    public PdfWriter(Stream os, WriterProperties properties)
    {
        _stream = os;
        Properties = properties;
    }

    // PDFsharp cannot merge identical objects, so smart mode is ignored (L2).
    public PdfWriter SetSmartMode(bool smartMode) => this;

    internal void Save(PdfSharp.Pdf.PdfDocument document)
    {
        if (_path != null) document.Save(_path);
        else document.Save(_stream!, true);
    }

    public void Close() => _stream?.Close();

    public void Dispose() => Close();
}

public class WriterProperties
{
    /// <summary>null = the default level (flate).</summary>
    internal int? CompressionLevel { get; private set; }

    internal PdfVersion? Version { get; private set; }

    // PDFsharp writes only a classic xref table, no object or xref streams, so this is ignored (L1).
    public WriterProperties SetFullCompressionMode(bool fullCompressionMode) => this;

    public WriterProperties SetCompressionLevel(int compressionLevel)
    {
        CompressionLevel = compressionLevel;
        return this;
    }

    public WriterProperties SetPdfVersion(PdfVersion version)
    {
        Version = version;
        return this;
    }
}

public class PdfVersion
{
    public static readonly PdfVersion PDF_1_4 = new(14);

    /// <summary>As PDFsharp counts it: 14 = 1.4.</summary>
    internal int Value { get; }

    private PdfVersion(int value) => Value = value;
}

public class StampingProperties
{
    // PDFsharp re-saves a document unencrypted, so encryption cannot be kept; stamping refuses
    // encrypted files with BadPasswordException instead (L3).
    public StampingProperties PreserveEncryption() => this;
}
