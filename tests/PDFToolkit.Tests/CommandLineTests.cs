using PDFToolkit.Models;
using PDFToolkit.Services;

namespace PDFToolkit.Tests;

public class CommandLineTests
{
    [Theory]
    [InlineData("--Action=Compress", ToolType.Compress)]
    [InlineData("--action=convert-to-images", ToolType.ConvertToImages)]
    [InlineData("--action=pdf-viewer", ToolType.PdfViewer)]
    [InlineData("--action=unknown", ToolType.None)]
    public void ActionAndFileAreParsed(string action, ToolType expected)
    {
        var args = CommandLineService.Parse(new[] { action, "--File=\"C:\\Docs\\Payroll March.pdf\"" });

        Assert.Equal(expected, args.Action);
        Assert.Equal(expected != ToolType.None, args.IsValid);
        Assert.Equal(@"C:\Docs\Payroll March.pdf", args.FilePath);
    }
}
