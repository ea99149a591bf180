/*
 * Holds the options for protecting a PDF (ProtectSettings), a description of the protection a PDF
 * already has (ProtectionInfo), and the outcome of a security operation (SecurityResult),
 * including the permissions password written to the output.
 */
using System.Collections.Generic;

namespace PDFToolkit.Services;

/// <summary>
/// Options for Protect PDF.
/// </summary>
public sealed record ProtectSettings
{
    /// <summary>Password required to open the document.</summary>
    public string OpenPassword { get; init; } = "";

    /// <summary>Password for permission-related access.</summary>
    public string PermissionsPassword { get; init; } = "";

    /// <summary>
    /// With the four Allow flags below, this decides HasRestrictions. Only
    /// PrintPermission.HighQuality counts as unrestricted printing.
    /// </summary>
    public PrintPermission Print { get; init; }
    public bool AllowCopy { get; init; }
    public bool AllowEditing { get; init; }
    public bool AllowCommentsAndForms { get; init; }
    public bool AllowAssembly { get; init; }
    /// <summary>
    /// Default off, and ImageDpi defaults to 200.
    /// </summary>
    public bool ConvertToImages { get; init; } = false;
    public int ImageDpi { get; init; } = 200;
    public string TraceText { get; init; } = "";

    /// <summary>
    /// True unless printing is HighQuality and all four Allow flags are set. The flags default to
    /// false, so settings that leave them unset report restrictions.
    /// </summary>
    public bool HasRestrictions =>
        Print != PrintPermission.HighQuality ||
        !AllowCopy ||
        !AllowEditing ||
        !AllowCommentsAndForms ||
        !AllowAssembly;
}

public sealed class ProtectionInfo
{
    public bool IsEncrypted { get; init; }
    public bool NeedsOpenPassword { get; init; }
    public int PageCount { get; init; }
    public List<string> Restrictions { get; init; } = new();

    public string Summary
    {
        get
        {
            // The checks run in order, so an open password wins over every other state, even when
            // IsEncrypted is false. Restrictions are listed only for encrypted files that have no
            // open password.
            if (NeedsOpenPassword)
                return "Password to open";
            if (!IsEncrypted)
                return "Not protected";
            if (Restrictions.Count > 0)
                return "Restricted: " + string.Join(", ", Restrictions);
            return "Encrypted";
        }
    }
}

public class SecurityResult
{
    public bool Success { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;

    /// <summary>Permissions password of the output file.</summary>
    public string PermissionsPassword { get; set; } = string.Empty;
}
