namespace PDFToolkit.Services;

/// <summary>One verified release from the update manifest.</summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public Version Parsed { get; init; } = new(0, 0);
    public string FileName { get; init; } = "";
    public long Size { get; init; }
    /// <summary>Lower-case hex SHA-256 of the setup file.</summary>
    public string Sha256 { get; init; } = "";
    public string MinVersion { get; init; } = "";
    public string[] NotesEn { get; init; } = Array.Empty<string>();
    public string[] NotesAr { get; init; } = Array.Empty<string>();
    public DateTime? PublishedAt { get; init; }
    public bool IsMandatory { get; init; }

    /// <summary>The download size for display, e.g. "48.2 MB".</summary>
    public string SizeText => $"{Size / 1048576.0:0.0} MB";
}
