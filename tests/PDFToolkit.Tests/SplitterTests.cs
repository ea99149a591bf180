/*
 * Tests the splitting side: GroupingEngine plans, FilenamePattern, PageRangeParser, and reading
 * rules JSON through RuleStorageService. It also covers PdfSplitterService splitting by rule, by
 * page count, by extraction and by employee group, along with cancellation, the grouping CSV
 * report, FileNamingService uniqueness, RuleExecutionService suggested names, and the rule editor
 * and main view models. Most tests split the five pages of TestPdf.Staff with EmployeeRule: Alice
 * on 1-2, Bob on 3, Carol on 4-5. Outputs then reduces each result file to its name, page count
 * and whether every page carries the trial mark, so the checks compare plain tuples.
 */
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.Utils;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Tests;

public class SplitterTests
{
    /// <summary>
    /// One split document over a page range, tagged only with a Branch value.
    /// </summary>
    private static SplitPoint Doc(int from, int to, string branch) =>
        new() { StartPage = from, EndPage = to, TagValues = new() { ["Branch"] = branch } };

    [Fact]
    public void GroupingPlansGroupsAndNamesTheirOutputs()
    {
        var splits = new List<SplitPoint>
        {
            Doc(1, 2, "Riyadh"), Doc(3, 3, "JEDDAH"), Doc(4, 4, "Riyadh"), Doc(5, 5, ""), Doc(6, 6, "Dammam")
        };
        var options = new GroupingOptions
        {
            Enabled = true, Field = "Branch", UnknownName = "Check", NamePattern = "{group} - {count} - {original}"
        };
        options.Values.Add(new GroupValueSetting { Value = "Jeddah", RenameTo = "West" });
        options.Values.Add(new GroupValueSetting { Value = "Dammam", Include = false });

        // Riyadh holds two documents (pages 1-2 and 4), so 3 pages. "JEDDAH" matches the "Jeddah"
        // setting despite the case and is renamed West. The empty branch falls to UnknownName
        // "Check". Dammam is not included, so Excluded is 1. Groups come out in order of first
        // appearance.
        var plan = GroupingEngine.Plan(splits, options);

        Assert.Equal(1, plan.Excluded);
        Assert.Equal(new[] { "Riyadh - 2 - payslips", "West - 1 - payslips", "Check - 1 - payslips" },
            plan.Groups.Select(g => GroupingEngine.OutputName(options, g, "payslips")));
        Assert.Equal(3, plan.Groups[0].Pages);
        Assert.True(plan.Groups[2].IsUnknown);
    }

    [Fact]
    public void FilenamePatternFillsTagMacroPageAndPartPlaceholders()
    {
        var pattern = new FilenamePattern
        {
            Pattern = "{part}_{EmpNo}_{macro:Office}-{macro_Office}_p{pagebegin}", Prefix = "Pay_", CounterPadding = 3
        };

        // Counter 7 padded to 3 digits fills {part} as 007, Prefix goes in front and ".pdf" at the
        // end. The "macro:Office" value fills both {macro:Office} and {macro_Office}.
        var name = pattern.Generate(new() { ["EmpNo"] = "1520", ["macro:Office"] = "Riyadh", ["pagebegin"] = "4" }, 7);

        Assert.Equal("Pay_007_1520_Riyadh-Riyadh_p4.pdf", name);
    }

    [Fact]
    public void PageRangeGivesSortedDistinctPages()
    {
        // On 6 pages, empty pieces are skipped, the repeated 2 is dropped and the rest are sorted,
        // giving 1,2,3,5. The error is "" on success.
        var (pages, error) = PageRangeParser.Parse("5, 1-3,2,,", 6);

        Assert.Equal("", error);
        Assert.Equal(new[] { 1, 2, 3, 5 }, pages);
    }

    /// <summary>
    /// Page 0 and a page past the end get the same "exceeds" message; a reversed range and a
    /// non-number each get their own.
    /// </summary>
    [Theory]
    [InlineData("", "Page range is empty.")]
    [InlineData("0-3", "Page 0 exceeds document (6 pages).")]
    [InlineData("2-9", "Page 9 exceeds document (6 pages).")]
    [InlineData("4-2", "Invalid range: '4-2' — start > end.")]
    [InlineData("7", "Page 7 exceeds document (6 pages).")]
    [InlineData("x", "Invalid page number: 'x'.")]
    public void PageRangeErrorsNameTheFault(string input, string expected)
    {
        Assert.Equal(expected, PageRangeParser.Parse(input, 6).Error);
    }

    [Fact]
    public async Task RulesFileWithMacrosAndGroupingIsReadBack()
    {
        var dir = Directory.CreateTempSubdirectory("pdft-rules").FullName;
        // In the raw string, "\\d+" is JSON for the regex \d+, and enum values are given by name.
        File.WriteAllText(Path.Combine(dir, "rules.json"), """
            [{
              "Id": "r1", "Name": "Payslips", "Condition": "TagValueChanged", "SeparatorMode": "PageWithTag",
              "Tags": [{ "Name": "EmpNo", "Position": "AnyPage", "Region": "Top", "UseRegex": true, "RegexPattern": "\\d+" }],
              "Macros": [{ "Name": "Office", "X1": 0.1, "Y1": 0.05, "X2": 0.6, "Y2": 0.12, "SearchText": "Office:" }],
              "Grouping": { "Enabled": true, "Field": "macro:Office", "Output": "FolderPerValue", "Sort": "BySplitValue" }
            }]
            """);

        var rule = Assert.Single(await new RuleStorageService(dir).LoadRulesAsync());

        Assert.Equal(SplitCondition.TagValueChanged, rule.Condition);
        Assert.Equal(PageRegion.Top, rule.Tags[0].Region);
        var macro = Assert.Single(rule.Macros);
        Assert.Equal(("Office", 0.1, 0.05, 0.6, 0.12, "Office:"),
            (macro.Name, macro.X1, macro.Y1, macro.X2, macro.Y2, macro.SearchText));
        Assert.Equal(GroupingOutput.FolderPerValue, rule.Grouping.Output);
        Assert.Equal(GroupingSort.BySplitValue, rule.Grouping.Sort);
        // Validate returns a tuple; only its isValid member is checked.
        Assert.True(rule.Validate().isValid);
    }

    /// <summary>
    /// The regex captures the word after "Employee: ", and the pattern names parts like
    /// 001_Alice_p1-2.
    /// </summary>
    private static RuleDefinition EmployeeRule() => new()
    {
        Name = "Payslips", Condition = SplitCondition.TagValueChanged,
        Tags = { new SplitTag { Name = "Employee", UseRegex = true, RegexPattern = @"Employee: (\w+)" } },
        FilenamePattern = { Pattern = "{part}_{Employee}_p{pagebegin}-{pageend}" }
    };

    /// <summary>
    /// Sorting by file name makes the checks independent of the order in OutputFiles.
    /// </summary>
    private static (string Name, int Pages, bool Marked)[] Outputs(IEnumerable<string> files) =>
        files.Select(f => (Path.GetFileName(f), TestPdf.Texts(f).Length, TestPdf.Texts(f).All(t => t.Contains(TestPdf.TrialMark))))
            .OrderBy(o => o.Item1).ToArray();

    [Fact]
    public async Task RuleSplitGivesOneMarkedFilePerEmployee()
    {
        var staff = TestPdf.Staff();
        var output = Path.Combine(Path.GetDirectoryName(staff)!, "out");

        var result = await new PdfSplitterService().SplitPdfAsync(staff, output, null, null, false, null, EmployeeRule());

        Assert.True(result.Success, result.ErrorMessage);
        // Five pages give three parts, one per employee run, numbered 001 to 003 in page order.
        Assert.Equal([("001_Alice_p1-2.pdf", 2, true), ("002_Bob_p3-3.pdf", 1, true), ("003_Carol_p4-5.pdf", 2, true)],
            Outputs(result.OutputFiles));
    }

    [Fact]
    public void PagesPerFileAndExtractWriteTheChosenPages()
    {
        var staff = TestPdf.Staff();
        var output = Path.Combine(Path.GetDirectoryName(staff)!, "out");
        var splitter = new PdfSplitterService();

        // Two pages per file over 5 pages gives p1-p2, p3-p4 and p5-p5, named after the source;
        // the extraction writes pages 3 and 5 to picked.pdf.
        var parts = splitter.SplitPdfByPageCount(staff, output, 2);
        var extracted = splitter.ExtractPages(staff, [3, 5], output, "picked");

        Assert.Equal([("staff_p1-p2.pdf", 2, true), ("staff_p3-p4.pdf", 2, true), ("staff_p5-p5.pdf", 1, true)], Outputs(parts));
        Assert.Equal([("picked.pdf", 2, true)], Outputs([extracted]));
        // Each page's text is cut where "Emp No" starts, which leaves its employee line and shows
        // pages 3 and 5 in that order.
        Assert.Equal(["Employee: Bob", "Employee: Carol"], TestPdf.Texts(extracted).Select(t => t[..t.IndexOf("Emp No")]).ToArray());
    }

    [Fact]
    public async Task GroupRunExtractsTheGroupsEmployeesByNumber()
    {
        var staff = TestPdf.Staff();
        var output = Path.Combine(Path.GetDirectoryName(staff)!, "out");
        // Members are matched by employee number; Dan's 100909 is not in the file, so he ends up
        // in MissingMembers.
        var group = new EmployeeGroup
        {
            Name = "Sales",
            Members = { new GroupMember { Name = "Alice", EmployeeNumber = "100101" }, new GroupMember { Name = "Dan", EmployeeNumber = "100909" },
                        new GroupMember { Name = "Carol", EmployeeNumber = "100303" } }
        };

        // Files are named "Name - Group", and createGroupSubfolder puts them under output/Sales.
        var result = await new PdfSplitterService().SplitPdfByGroupAsync(staff, output, EmployeeRule(), group,
            GroupOutputMode.FilePerEmployee, createGroupSubfolder: true);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal([("Alice - Sales.pdf", 2, true), ("Carol - Sales.pdf", 2, true)], Outputs(result.OutputFiles));
        Assert.All(result.OutputFiles, f => Assert.Equal(Path.Combine(output, "Sales"), Path.GetDirectoryName(f)));
        Assert.Equal(["Alice", "Carol"], result.GroupReport!.FoundMembers);
        Assert.Single(result.GroupReport.MissingMembers);
    }

    [Fact]
    public async Task SecondRunIntoANewFolderGivesTheSameNames()
    {
        var staff = TestPdf.Staff();
        var dir = Path.GetDirectoryName(staff)!;
        var splitter = new PdfSplitterService();

        var first = await splitter.SplitPdfAsync(staff, Path.Combine(dir, "a"), null, null, false, null, EmployeeRule());
        var second = await splitter.SplitPdfAsync(staff, Path.Combine(dir, "b"), null, null, false, null, EmployeeRule());
        // One part of 5 pages covers the whole file, so both runs name it staff_p1-p5.
        var parts = splitter.SplitPdfByPageCount(staff, Path.Combine(dir, "c"), 5);
        var partsAgain = splitter.SplitPdfByPageCount(staff, Path.Combine(dir, "d"), 5);

        Assert.Equal(first.OutputFiles.Select(Path.GetFileName).Order(), second.OutputFiles.Select(Path.GetFileName).Order());
        Assert.Equal(["staff_p1-p5.pdf", "staff_p1-p5.pdf"], parts.Concat(partsAgain).Select(Path.GetFileName));
    }

    [Fact]
    public void StopEndsPagesPerFile()
    {
        var staff = TestPdf.Staff();
        var splitter = new PdfSplitterService();

        // SyncProgress calls Cancel on the splitting thread at the first report, so only the first
        // one-page part is written.
        var parts = splitter.SplitPdfByPageCount(staff, Path.Combine(Path.GetDirectoryName(staff)!, "out"), 1,
            new SyncProgress(_ => splitter.Cancel()));

        Assert.Single(parts);
        Assert.True(splitter.IsCancelled);
    }

    [Fact]
    public async Task GroupingReportShowsEachDocumentsValueAfterAFilter()
    {
        var staff = TestPdf.Staff();
        var output = Path.Combine(Path.GetDirectoryName(staff)!, "out");
        var rule = EmployeeRule();
        // A second tag supplies the grouping value; with Jeddah excluded, Bob's document is
        // dropped from the plan.
        rule.Tags.Add(new SplitTag { Name = "Office", UseRegex = true, RegexPattern = @"Office: \w+" });
        rule.Grouping = new GroupingOptions { Enabled = true, Field = "Office", Output = GroupingOutput.FilePerValue };
        rule.Grouping.Values.Add(new GroupValueSetting { Value = "Jeddah", Include = false });

        var result = await new PdfSplitterService().SplitPdfAsync(staff, output, null, null, false, null, rule);

        Assert.True(result.Success, result.ErrorMessage);
        // The rows start one line after the first blank line; only Alice (pages 1-2) and Carol
        // (4-5) remain, both under Riyadh.
        var rows = File.ReadAllLines(result.Grouping!.ReportFile!).SkipWhile(l => l != "").Skip(2).ToArray();
        Assert.Equal(["\"Riyadh\",\"Alice\",\"Riyadh\",1,2", "\"Riyadh\",\"Carol\",\"Riyadh\",4,5"], rows);
    }

    [Fact]
    public void NamesStayUniqueWhenTheBaseNameIsLeftOnDiskFromAnEarlierRun()
    {
        var dir = Directory.CreateTempSubdirectory("pdft-names").FullName;
        // A leftover Ali.pdf makes both names take a two-digit counter suffix instead of the bare
        // base name.
        File.WriteAllText(Path.Combine(dir, "Ali.pdf"), "");
        var naming = new FileNamingService();

        Assert.Equal(["Ali_01", "Ali_02"], new[] { naming.GenerateUniqueFileName(dir, "Ali", 1), naming.GenerateUniqueFileName(dir, "Ali", 2) });
    }

    [Fact]
    public async Task PerPageSplitNamesTheTagItFound()
    {
        var rule = EmployeeRule();
        // With EveryOccurrence, each page that carries the tag gets its own split, so the
        // suggested names repeat for Alice's and Carol's second pages.
        rule.Condition = SplitCondition.EveryOccurrence;
        rule.FilenamePattern.Pattern = "{tagname}-{splittag}";

        var splits = await new RuleExecutionService().AnalyzePdfAsync(TestPdf.Staff(), rule);

        Assert.Equal(["Employee-Alice.pdf", "Employee-Alice.pdf", "Employee-Bob.pdf", "Employee-Carol.pdf", "Employee-Carol.pdf"],
            splits.Select(s => s.SuggestedFilename));
    }

    [Fact]
    public async Task OverlappingTextBlockRefreshesListEachBlockOnce()
    {
        var vm = new RuleEditorViewModel(EmployeeRule()) { SamplePdfPath = TestPdf.Staff() };

        // Two refreshes run over each other, yet the list must end up with the three blocks of the
        // sample's first page, with none doubled.
        await Task.WhenAll(vm.RefreshTextBlocksAsync(), vm.RefreshTextBlocksAsync());

        Assert.Equal(["Employee: Alice", "Emp No: 100101", "Office: Riyadh"], vm.TextBlocks.Select(b => b.Text));
    }

    [Fact]
    public void SavingAGroupWhileGroupsFileCannotBeReadKeepsTheSavedGroups()
    {
        // On Linux, .NET takes the application-data folder from this variable, so the groups file
        // lands in a fresh temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("pdft-config").FullName);
        var storage = new EmployeeGroupStorageService();
        storage.SaveGroup(new EmployeeGroup { Name = "Sales" });
        storage.SaveGroup(new EmployeeGroup { Name = "Finance" });
        var file = Path.Combine(storage.GetGroupsDirectory(), "groups.json");

        // While an exclusive handle holds groups.json, the save must throw, and the file must keep
        // Sales and Finance instead of being rewritten.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => storage.SaveGroup(new EmployeeGroup { Name = "New" }));

        Assert.Equal(["Sales", "Finance"], storage.LoadGroups().Select(g => g.Name));
    }

    [Fact]
    public void PagesPerFileStaysAtOneOrMore()
    {
        // The setter raises any value below 1, zero and negatives alike, to 1.
        var vm = new MainViewModel { PagesPerFile = 0 };
        Assert.Equal(1, vm.PagesPerFile);

        vm.PagesPerFile = -3;
        Assert.Equal(1, vm.PagesPerFile);
    }

    [Fact]
    public void CancelledRuleEditorLeavesTheRuleAsItWas()
    {
        var rule = EmployeeRule();
        rule.Grouping.Field = "Employee";
        var vm = new RuleEditorViewModel(rule);

        rule.Name = "Edited";
        rule.Tags[0].RegexPattern = "changed";
        vm.AddTagCommand.Execute(null);
        rule.Grouping.Field = "Tag 2";
        // The tag added by the command and the direct edits to the rule must all be undone, back
        // to the values the rule had when the view model was built.
        vm.Revert();

        Assert.Equal("Payslips", rule.Name);
        Assert.Equal(@"Employee: (\w+)", Assert.Single(rule.Tags).RegexPattern);
        Assert.Equal("Employee", rule.Grouping.Field);
    }
}
