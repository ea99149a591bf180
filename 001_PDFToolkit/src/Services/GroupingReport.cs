/*
 * Holds one grouping run's results: the field grouped on, per-group document and page counts,
 * exclusion and skip counts, and an optional report file path.
 */
namespace PDFToolkit.Services;

public class GroupingReport
{
    public string Field { get; set; } = string.Empty;
    /// <summary>
    /// Groups has no setter, so callers fill this list in place.
    /// </summary>
    public List<(string Name, int Documents, int Pages)> Groups { get; } = new();
    public int Excluded { get; set; }
    public int UnknownSkipped { get; set; }
    public string? ReportFile { get; set; }
    public bool FolderPerValue { get; set; }
}
