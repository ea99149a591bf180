/*
 * Parsed startup arguments: ToolType.None makes them invalid, and a blank or whitespace-only path
 * counts as no file.
 */
namespace PDFToolkit.Models;

public class CommandLineArguments
{
    public ToolType Action { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public bool IsAfterUpdate { get; set; }

    public bool IsValid => Action != ToolType.None;
    public bool HasFile => !string.IsNullOrWhiteSpace(FilePath);
}
