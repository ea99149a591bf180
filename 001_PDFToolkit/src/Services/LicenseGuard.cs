namespace PDFToolkit.Services;

/// <summary>
/// The trial watermark rule, for tools that build output bytes directly.
/// </summary>
public static class LicenseGuard
{
    /// <summary>
    /// True when the install is licensed and activated.
    /// </summary>
    public static bool IsLicensed => App.License?.IsActivated ?? false;

    /// <summary>Watermarks the file in place unless the install is licensed.</summary>
    public static void MarkIfUnlicensed(string pdfPath)
    {
        // Writes into the file at pdfPath, so call it only after the output file is fully written
        // and closed.
        if (!IsLicensed)
            Utils.TrialWatermark.Add(pdfPath);
    }
}
