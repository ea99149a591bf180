// Replaces iText 7 (not served) for the PDF Toolkit app: iText.IO.Font.Constants.
namespace iText.IO.Font.Constants;

public static class StandardFonts
{
    public const string HELVETICA = "Helvetica";
}
