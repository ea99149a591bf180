/*
 * Choices for grouped output: a single file or one per employee.
 */
namespace PDFToolkit.Models;

public enum GroupOutputMode
{
    SingleFile,
    FilePerEmployee
}
