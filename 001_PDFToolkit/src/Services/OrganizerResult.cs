namespace PDFToolkit.Services;

/// <summary>
/// Reports one Organizer save; Error is filled only when Success is false, and is "Cancelled."
/// for a cancelled save.
/// </summary>
public class OrganizerResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public int PageCount { get; set; }
}
