using PDFToolkit.Models;
using PDFToolkit.Services;

namespace PDFToolkit.Tests;

public class CommandLineTests
{
    [Theory]
    [InlineData("--action=compress", ToolType.Compress)]
    [InlineData("--action=convert-to-images", ToolType.ConvertToImages)]
    [InlineData("--action=pdf-viewer", ToolType.PdfViewer)]
    [InlineData("--action=unknown", ToolType.None)]
    public void ActionAndFileAreParsed(string action, ToolType expected)
    {
        var args = CommandLineService.Parse(new[] { action, "--file=\"C:\\Docs\\a.pdf\"" });

        Assert.Equal(expected, args.Action);
        Assert.Equal(expected != ToolType.None, args.IsValid);
        Assert.Equal(@"c:\docs\a.pdf", args.FilePath);
    }
}
