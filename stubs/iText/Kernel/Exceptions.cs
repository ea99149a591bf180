// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Exceptions.
namespace iText.Kernel.Exceptions;

/// <summary>Any failure the shim reports itself.</summary>
public class PdfException : Exception
{
    public PdfException(string message) : base(message) { }
}

/// <summary>The file needs a password (user password, or the owner password for stamping).</summary>
public class BadPasswordException : PdfException
{
    public BadPasswordException(string message) : base(message) { }
}
