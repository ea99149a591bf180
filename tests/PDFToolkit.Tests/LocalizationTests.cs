using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using PDFToolkit.Licensing.Client.Services;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Tests;

public class LocalizationTests
{
    // Loc keeps its tables and cache in statics, so Arabic is loaded once for the class.
    private static readonly Dictionary<string, string> Table = LoadTable();

    private static Dictionary<string, string> LoadTable()
    {
        Loc.Init("ar");
        using var s = typeof(Loc).Assembly.GetManifestResourceStream("PDFToolkit.Localization.ar.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(s)!;
    }

    [Fact]
    public void ArabicTableTranslatesExactTemplateAndPluralStrings()
    {
        Assert.Equal(Table["Cancel"], Loc.T("Cancel"));
        Assert.Equal(Table["Failed to save: {0}"].Replace("{0}", "disk full"), Loc.T("Failed to save: disk full"));
        Assert.Contains("5 تواقيع", Loc.T("Remove all 5 placed signatures?"));
        Assert.Equal("Nothing like this is in the table", Loc.T("Nothing like this is in the table"));
    }

    [Fact]
    public void TextTheCodeSetsIsTranslated()
    {
        // The licence badge's label on a trial install.
        using var licence = new LicensingService(null, Directory.CreateTempSubdirectory("pdft-loc").FullName, @"Software\PDFToolkitTests");
        Assert.Equal(Table["Free trial"], Loc.T(LicensePresenter.Describe(licence).Label));

        // A line with a count, as the compressor builds it.
        var compressor = new CompressorViewModel();
        compressor.AddFiles([TestPdf.Staff(), TestPdf.Staff(), TestPdf.Staff()]);
        Assert.Equal("ضغط 3 ملفات PDF", Loc.T(compressor.CompressButtonText));
    }

    [Fact]
    public void EveryKeyIsTextTheProgramShows()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "PDFToolkit.sln")))
            dir = dir.Parent!;
        var sep = Path.DirectorySeparatorChar;
        var files = Directory.EnumerateFiles(Path.Combine(dir.FullName, "001_PDFToolkit", "src"), "*", SearchOption.AllDirectories)
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains($"{sep}obj{sep}") && !f.Contains($"{sep}bin{sep}"));
        // XAML entities decoded, C# \" unescaped, whitespace collapsed as Loc does.
        var source = Regex.Replace(WebUtility.HtmlDecode(string.Join("\n", files.Select(File.ReadAllText))).Replace("\\\"", "\""), @"\s+", " ");

        // A key's literal pieces, split at {n} placeholders and line breaks, each appear in the sources.
        foreach (var key in Table.Keys)
            foreach (var piece in Regex.Split(key, @"\{\d\}|\n").Select(p => Regex.Replace(p.Trim(), @"\s+", " ")).Where(p => p.Length > 0))
                Assert.True(source.Contains(piece), $"\"{piece}\" of \"{key}\" is in no source file");
    }
}
