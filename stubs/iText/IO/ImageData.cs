// Replaces iText 7 (not served) for the PDF Toolkit app: iText.IO.Image (the image file is kept
// as bytes; PDFsharp decodes it when the image XObject is written into a document).
namespace iText.IO.Image;

public class ImageData
{
    internal byte[] Bytes { get; }

    internal ImageData(byte[] bytes) => Bytes = bytes;
}

public static class ImageDataFactory
{
    public static ImageData Create(byte[] bytes) => new(bytes);
}
