/*
 * Runs the main PDF-splitting window. It holds the source (one PDF or a folder of PDFs), the
 * output folder and one of three mutually exclusive modes (rule or employee group, page split,
 * page extract), and turns a Start click into calls on a single shared PdfSplitterService. Picking
 * or dropping a source updates the two path properties, whose change handlers rebuild the source
 * card on a background task. StartProcessing validates input, picks a branch, collects SplitResult
 * objects and reports them in a TaskCompleteDialog. Settings are loaded in the constructor,
 * reloaded after the settings dialog and written back by SaveSettings, while LoadRulesAsync
 * rebuilds the combined rule and group picker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Utils;
using PDFToolkit.Views;
using Ookii.Dialogs.Wpf;

namespace PDFToolkit.ViewModels
{
    public partial class MainViewModel : ObservableObject, IFileDropTarget
    {
        /// <summary>
        /// Used by LoadRulesAsync to list groups and by RunGroupExtractionAsync to save changed
        /// group defaults.
        /// </summary>
        private readonly EmployeeGroupStorageService _groupStorage = new();
        /// <summary>
        /// One splitter serves every run: StopProcessing calls Cancel on it, and each processing
        /// loop polls its IsCancelled between files or pages, so a run must use this same instance
        /// from start to end.
        /// </summary>
        private readonly PdfSplitterService _pdfSplitter;
        /// <summary>
        /// The constructor binds LogMessages to this logger's own collection object, so entries the
        /// logger adds show up without any copying.
        /// </summary>
        private readonly Logger _logger = Logger.Instance;
        private readonly RuleStorageService _ruleStorage;
        /// <summary>
        /// Not readonly because OpenSettings swaps in a freshly loaded instance. Some fields, such
        /// as MultiGroupOutputSingleFile, are changed here in memory and only reach storage at the
        /// next Save.
        /// </summary>
        private AppSettings _settings;

        // ---------- Source: a single PDF or a folder ----------

        [ObservableProperty]
        private string _selectedPdfPath = string.Empty;

        /// <summary>
        /// SelectedPdfPath and SelectedFolderPath are kept apart by the dialog and drop handlers,
        /// which set one and clear the other. Wherever both are read, a non-blank PDF path wins.
        /// </summary>
        [ObservableProperty]
        private string _selectedFolderPath = string.Empty;

        /// <summary>
        /// Restored from DefaultOutputPath. Its change handler raises HasOutputFolder and CanStart.
        /// </summary>
        [ObservableProperty]
        private string _outputFolderPath = string.Empty;

        /// <summary>
        /// Keyword and RegexPattern only take effect in keyword mode, where all three mode flags
        /// are false. There validation needs at least one of them non-blank. In rule mode both go
        /// to the splitter as null.
        /// </summary>
        [ObservableProperty]
        private string _keyword = string.Empty;

        /// <summary>
        /// This default only holds until the constructor overwrites it with LastRegexPattern from
        /// settings.
        /// </summary>
        [ObservableProperty]
        private string _regexPattern = @"Invoice\s+#(\d+)";

        /// <summary>
        /// Passed only to SplitPdfAsync and SplitMultiplePdfsAsync. The page and group branches do
        /// not take it.
        /// </summary>
        [ObservableProperty]
        private bool _enableOCR;

        /// <summary>
        /// Set before the try in StartProcessing and cleared in its finally. It drives CanStart and
        /// IsNotProcessing, and ClearSource does nothing while it is true.
        /// </summary>
        [ObservableProperty]
        private bool _isProcessing;

        /// <summary>
        /// Runs from 0 to 100. It is written from Progress&lt;int&gt; callbacks during a run and
        /// forced to 100 when a branch finishes.
        /// </summary>
        [ObservableProperty]
        private int _progressValue;

        [ObservableProperty]
        private string _statusText = "Ready";

        // ---------- Licensing ----------

        [ObservableProperty]
        private bool _isActivated;

        /// <summary>
        /// IsActivated, IsTrial and TrialRemaining are a snapshot of App.License taken at the start
        /// of each run. TrialRemaining is read again after a successful run when LicenseGuard
        /// reports the app is unlicensed.
        /// </summary>
        [ObservableProperty]
        private bool _isTrial;

        [ObservableProperty]
        private int _trialRemaining;

        // ---------- Log ----------

        [ObservableProperty]
        private ObservableCollection<string> _logMessages;

        /// <summary>
        /// True only when the stored Theme is exactly "Dark". Any other value reads as light.
        /// </summary>
        [ObservableProperty]
        private bool _isDarkTheme;

        // ---------- Rules ----------

        [ObservableProperty]
        private ObservableCollection<RuleDefinition> _rules = new();

        /// <summary>
        /// The picker never sets this directly. OnSelectedRuleChoiceChanged derives it from
        /// SelectedRuleChoice, and the attribute re-queries CanEditRule, so editing is enabled only
        /// while a plain rule is chosen.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditSelectedRuleCommand))]
        private RuleDefinition? _selectedRule;

        /// <summary>
        /// One of three mode flags. Turning one on turns the other two off, but turning one off
        /// turns nothing on, so all three can be false, which StartProcessing treats as keyword
        /// mode.
        /// </summary>
        [ObservableProperty]
        private bool _useRules = true;

        // ---------- Page split / extract ----------
        // Switching one mode on switches the other two off.

        [ObservableProperty]
        private bool _usePageSplit;

        /// <summary>
        /// Kept at 1 or more both by ChangePagesPerFile and by OnPagesPerFileChanged.
        /// </summary>
        [ObservableProperty]
        private int _pagesPerFile = 1;

        /// <summary>
        /// PageRangeInput is parsed once for each PDF against that file's own page count, so one
        /// range can fit one file and not another.
        /// </summary>
        [ObservableProperty]
        private bool _usePageExtract;

        [ObservableProperty]
        private string _pageRangeInput = string.Empty;

        [ObservableProperty]
        private string _pageRangeError = string.Empty;

        /// <summary>
        /// When blank, merge mode passes null to ExtractPages, and per-page mode names each file
        /// "page_{p}". A name like "inv" with page 3 gives "inv_p3".
        /// </summary>
        [ObservableProperty]
        private string _extractOutputName = string.Empty;

        /// <summary>
        /// ExtractSeparateFiles is its inverse view, raised from OnExtractMergeToOneFileChanged.
        /// </summary>
        [ObservableProperty]
        private bool _extractMergeToOneFile = true;

        // ---------- Employee groups ----------

        [ObservableProperty]
        private ObservableCollection<object> _ruleChoices = new();

        /// <summary>
        /// Typed as object because it mixes RuleDefinition entries, at most one MultiGroupChoice
        /// and EmployeeGroup entries. LoadRulesAsync replaces the whole collection on every load.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsGroupSelected))]
        [NotifyPropertyChangedFor(nameof(IsMultiGroupSelected))]
        [NotifyPropertyChangedFor(nameof(MultiGroups))]
        private object? _selectedRuleChoice;

        /// <summary>
        /// Set only through OnSelectedRuleChoiceChanged, and null unless the choice is a single
        /// EmployeeGroup.
        /// </summary>
        [ObservableProperty]
        private EmployeeGroup? _selectedEmployeeGroup;

        /// <summary>Fixed Id we store in settings when the multi-group choice is active.</summary>
        private const string MultiGroupChoiceId = "multi-departments";

        /// <summary>
        /// IsGroupSelected, IsMultiGroupSelected and MultiGroups are all computed from
        /// SelectedRuleChoice and re-raised through the NotifyPropertyChangedFor attributes on it.
        /// </summary>
        public bool IsGroupSelected => SelectedRuleChoice is EmployeeGroup;
        public bool IsMultiGroupSelected => SelectedRuleChoice is MultiGroupChoice;

        /// <summary>The departments the multi-group checkboxes are bound to.</summary>
        public MultiGroupChoice? MultiGroups => SelectedRuleChoice as MultiGroupChoice;

        /// <summary>
        /// Loaded from a group's OutputMode when that group is chosen, or from settings for the
        /// multi-group choice. The run maps it to SingleFile or FilePerEmployee.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(GroupOutputPerEmployee))]
        private bool _groupOutputSingleFile = true;

        /// <summary>
        /// An inverse pair for two radio buttons: setting this to true sets GroupOutputSingleFile
        /// to false, and the reverse.
        /// </summary>
        public bool GroupOutputPerEmployee
        {
            get => !GroupOutputSingleFile;
            set => GroupOutputSingleFile = !value;
        }

        /// <summary>
        /// Used only in single-group runs. The multi-group run always passes true for subfolders.
        /// </summary>
        [ObservableProperty]
        private bool _groupCreateSubfolder = true;

        /// <summary>
        /// SourceName and SourceDetail are written only by RefreshSource. SourceDetail arrives
        /// later from a background read.
        /// </summary>
        [ObservableProperty]
        private string _sourceName = "";

        [ObservableProperty]
        private string _sourceDetail = "";

        // ---------- Mode switches ----------

        public bool IsRules => UseRules;
        /// <summary>
        /// Plain pass-through getters. The On...Changed handlers raise their change notifications.
        /// </summary>
        public bool IsPageSplit => UsePageSplit;
        public bool IsPageExtract => UsePageExtract;

        /// <summary>
        /// Settings are loaded first so the restored fields and the last choice Id come from them.
        /// The rule load is started but not awaited, so the picker can fill after construction
        /// ends.
        /// </summary>
        public MainViewModel()
        {
            _pdfSplitter = new PdfSplitterService();
            _ruleStorage = new RuleStorageService();

            // Every restored value below comes from this one loaded instance.
            _settings = AppSettings.Load();

            // Restore last session
            OutputFolderPath = _settings.DefaultOutputPath;
            RegexPattern = _settings.LastRegexPattern;
            Keyword = _settings.LastKeyword;
            EnableOCR = _settings.EnableOCR;
            IsDarkTheme = _settings.Theme == "Dark";
            // A reference to the logger's collection, not a copy, so ClearLog and CopyLog act on
            // the same entries the view shows.
            LogMessages = _logger.LogMessages;
            _logger.Info("Services initialized.");

            // Passing LastRuleId reselects the last used rule or group. The fixed
            // MultiGroupChoiceId reselects the multi-department entry.
            LoadRulesAsync(_settings.LastRuleId);

            // Refresh the button label and hint when the mode or the choice changes.
            PropertyChanged += (_, e) =>
            {
                // Any mode flag or picker change can alter the Start button label and hint, so
                // both are recomputed.
                if (e.PropertyName is nameof(UseRules) or nameof(UsePageSplit)
                    or nameof(UsePageExtract) or nameof(SelectedRuleChoice))
                    RefreshModeTexts();
            };

            _logger.Info("PDF Content Splitter initialized.");
        }

        [RelayCommand]
        private void SelectPdfFile()
        {
            // Filter and title go through Loc.T for localisation.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Loc.T("PDF Files (*.pdf)|*.pdf"),
                Title = Loc.T("Select PDF File")
            };

            // ShowDialog returns bool?, so Cancel or closing the dialog (false or null) leaves the
            // current source untouched.
            if (dialog.ShowDialog() == true)
            {
                SelectedPdfPath = dialog.FileName;
                _logger.Info($"Selected PDF: {Path.GetFileName(SelectedPdfPath)}");

                // Each assignment fires RefreshSource. The second call supersedes the first
                // through _sourceVersion, and since the PDF path wins the card still shows the
                // file.
                SelectedFolderPath = string.Empty;
            }
        }

        [RelayCommand]
        private void SelectFolder()
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Select folder containing PDF files"
            };

            if (dialog.ShowDialog() == true)
            {
                // The folder replaces any single PDF. Only PDFs at its top level are processed
                // later.
                SelectedFolderPath = dialog.SelectedPath;
                _logger.Info($"Selected folder: {SelectedFolderPath}");

                SelectedPdfPath = string.Empty;
            }
        }

        [RelayCommand]
        private void SelectOutputFolder()
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = Loc.T("Select output folder for split PDF files")
            };

            if (dialog.ShowDialog() == true)
            {
                // Only the path is set here. It is written to settings by SaveSettings, not now.
                OutputFolderPath = dialog.SelectedPath;
                _logger.Info($"Output folder: {OutputFolderPath}");
            }
        }

        [RelayCommand]
        private async Task StartProcessing()
        {
            // License state is read again on every click so the trial counter shown matches
            // App.License before work starts.
            var license = App.License;
            IsActivated = license.IsActivated;
            IsTrial = license.IsTrial;
            TrialRemaining = license.TrialRemaining;

            // Checks run in order: a source, then an output folder, then mode-specific checks.
            // Each failure shows a warning and returns before IsProcessing is set.
            if (string.IsNullOrWhiteSpace(SelectedPdfPath) && string.IsNullOrWhiteSpace(SelectedFolderPath))
            {
                AppMessage.Show(
                    "Please select a PDF file or folder.",
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(OutputFolderPath))
            {
                AppMessage.Show(
                    "Please select an output folder.",
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The multi-group choice is checked first because it leaves SelectedEmployeeGroup and
            // SelectedRule both null.
            if (UseRules && SelectedRuleChoice is MultiGroupChoice multiChoice)
            {
                if (multiChoice.SelectedCount == 0)
                {
                    AppMessage.Show(
                        "Select at least one department.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The run is refused only when every ticked department is empty. With a mix, the
                // empty ones are skipped later with a logged warning.
                if (multiChoice.SelectedGroups.All(g => g.Members.Count == 0))
                {
                    AppMessage.Show(
                        "The selected departments have no employees yet.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else if (UseRules && SelectedEmployeeGroup != null)
            {
                // A single group with no members would match nothing, so it is refused up front.
                if (SelectedEmployeeGroup.Members.Count == 0)
                {
                    AppMessage.Show(
                        $"The group \"{SelectedEmployeeGroup.Name}\" has no employees yet.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else if (UseRules)
            {
                // In plain rule mode a rule must be chosen. Rule mode skips the keyword and regex
                // check.
                if (SelectedRule == null)
                {
                    AppMessage.Show(
                        "Please select a rule.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else if (!UsePageSplit)
            {
                if (UsePageExtract)
                {
                    // Page split needs no extra check here because PagesPerFile never drops below
                    // 1. Only extract needs a non-blank range.
                    if (string.IsNullOrWhiteSpace(PageRangeInput))
                    {
                        AppMessage.Show(
                            "Please enter page numbers to extract.",
                            "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                else if (string.IsNullOrWhiteSpace(Keyword) && string.IsNullOrWhiteSpace(RegexPattern))
                {
                    // Keyword mode goes ahead when either field is filled.
                    AppMessage.Show(
                        "Please provide either a keyword or a regex pattern.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Everything after this runs inside the try, so the finally always clears
            // IsProcessing, including on the early returns of the group branches.
            IsProcessing = true;
            ProgressValue = 0;
            StatusText = "Processing...";

            try
            {
                // Progress<int> captures the UI synchronization context when it is created here,
                // so reports made from Task.Run work still update bound properties on the UI
                // thread.
                var progress = new Progress<int>(value =>
                {
                    ProgressValue = value;
                    StatusText = UseRules
                        ? $"Splitting by rule... {value}%"
                        : $"Processing... {value}%";
                });

                List<SplitResult> results;

                // Branch order: ticked departments, then a single group, then page modes or a
                // single PDF handled file by file, and last a folder handled as one batch by the
                // splitter.
                if (UseRules && SelectedRuleChoice is MultiGroupChoice multi)
                {
                    // Empty departments are dropped so the splitter only gets groups that can
                    // match. Each dropped one is logged.
                    var groups = multi.SelectedGroups
                        .Where(g => g.Members.Count > 0)
                        .ToList();
                    foreach (var skipped in multi.SelectedGroups.Where(g => g.Members.Count == 0))
                        _logger.Warning($"Skipped '{skipped.Name}': no employees in this group");

                    // Group branches show their own dialog and return, skipping the shared summary
                    // below.
                    var perGroup = await RunMultiGroupExtractionAsync(groups, progress);
                    ShowMultiGroupCompletion(perGroup);
                    return;
                }

                if (UseRules && SelectedEmployeeGroup != null)
                {
                    results = await RunGroupExtractionAsync(SelectedEmployeeGroup, progress);
                    ShowGroupCompletion(SelectedEmployeeGroup, results);
                    return;
                }
                else if (UsePageSplit || UsePageExtract || !string.IsNullOrWhiteSpace(SelectedPdfPath))
                {
                    // With a folder, the page modes run on each PDF of its top level, as the rule
                    // and keyword modes do in the batch below.
                    var pdfFiles = string.IsNullOrWhiteSpace(SelectedPdfPath)
                        ? Directory.GetFiles(SelectedFolderPath, "*.pdf", SearchOption.TopDirectoryOnly).ToList()
                        : new List<string> { SelectedPdfPath };
                    // Used for page modes in either source type and for rule or keyword mode with
                    // a single PDF.
                    results = new List<SplitResult>();
                    foreach (var pdfPath in pdfFiles)
                    {
                        // Page split marks each file successful whatever number of parts it
                        // produced.
                        if (UsePageSplit)
                        {
                            // The split call is synchronous, so Task.Run keeps the UI thread free.
                            var files = await Task.Run(() =>
                                _pdfSplitter.SplitPdfByPageCount(pdfPath, OutputFolderPath, PagesPerFile, progress));
                            results.Add(new SplitResult
                            {
                                SourceFile = pdfPath, OutputFiles = files,
                                OutputFileCount = files.Count, Success = true
                            });
                        }
                        else if (UsePageExtract)
                        {
                            // An unreadable file gives 0 pages, which is then parsed as a
                            // zero-page document.
                            int pageCount = GetPdfPageCount(pdfPath);
                            var (pages, error) = PageRangeParser.Parse(PageRangeInput, pageCount);
                            // With two or more PDFs a range that does not fit fails only that
                            // file, which is recorded with its error, and the loop moves on. With
                            // one PDF, including a folder holding just one, it shows a message and
                            // stops the run.
                            if (!string.IsNullOrEmpty(error) && pdfFiles.Count > 1)
                            {
                                // In a folder, a PDF the range doesn't fit fails on its own.
                                results.Add(new SplitResult { SourceFile = pdfPath, ErrorMessage = error });
                                continue;
                            }
                            if (!string.IsNullOrEmpty(error))
                            {
                                AppMessage.Show(error, "Invalid Page Range", MessageBoxButton.OK, MessageBoxImage.Warning);
                                IsProcessing = false;
                                return;
                            }

                            List<string> files;
                            // Merge mode makes one call with every listed page. A blank name
                            // becomes null for the splitter.
                            if (ExtractMergeToOneFile)
                            {
                                string merged = await Task.Run(() =>
                                    _pdfSplitter.ExtractPages(pdfPath, pages, OutputFolderPath,
                                        string.IsNullOrWhiteSpace(ExtractOutputName) ? null : ExtractOutputName));
                                files = new List<string> { merged };
                            }
                            else
                            {
                                // Separate mode makes one call per page. Empty returned paths are
                                // left out, and a stop request ends the page loop early.
                                files = new List<string>();
                                foreach (int p in pages)
                                {
                                    string name = !string.IsNullOrWhiteSpace(ExtractOutputName)
                                        ? $"{ExtractOutputName}_p{p}" : $"page_{p}";
                                    string f = await Task.Run(() =>
                                        _pdfSplitter.ExtractPages(pdfPath, new List<int> { p }, OutputFolderPath, name));
                                    if (!string.IsNullOrEmpty(f)) files.Add(f);
                                    if (_pdfSplitter.IsCancelled) break;
                                }
                            }
                            // Extraction counts as a success only when at least one file came out.
                            results.Add(new SplitResult
                            {
                                SourceFile = pdfPath, OutputFiles = files,
                                OutputFileCount = files.Count, Success = files.Count > 0
                            });
                        }
                        else
                        {
                            // Rule mode passes the rule and nulls for keyword and regex, and
                            // keyword mode does the opposite, so the splitter never gets both.
                            var r = await _pdfSplitter.SplitPdfAsync(
                                pdfPath, OutputFolderPath,
                                UseRules ? null : Keyword,
                                UseRules ? null : RegexPattern,
                                EnableOCR, progress,
                                rule: UseRules ? SelectedRule : null);
                            results.Add(r);
                        }
                        // Stop ends the whole run, not only the file in hand.
                        if (_pdfSplitter.IsCancelled) break;
                    }
                }
                else
                {
                    // Only the folder's top level is searched. Subfolders are ignored.
                    var pdfFiles = Directory.GetFiles(SelectedFolderPath, "*.pdf", SearchOption.TopDirectoryOnly).ToList();
                    _logger.Info($"Found {pdfFiles.Count} PDF files in folder.");

                    results = await _pdfSplitter.SplitMultiplePdfsAsync(
                        pdfFiles, OutputFolderPath,
                        UseRules ? null : Keyword,
                        UseRules ? null : RegexPattern,
                        EnableOCR, progress,
                        UseRules ? SelectedRule : null);
                }

                // A file counts as failed whenever Success is false, which includes PDFs a page
                // range did not fit.
                int successCount = results.Count(r => r.Success);
                int failCount = results.Count(r => !r.Success);
                int totalOutputFiles = results.Sum(r => r.OutputFileCount);

                StatusText = $"Complete: {successCount} succeeded, {failCount} failed, {totalOutputFiles} files created";
                ProgressValue = 100;

                // Update trial counter in UI memory after successful split
                if (successCount > 0 && !LicenseGuard.IsLicensed)
                {
                    // Only the counter is read again. Any other trial effect happens outside this
                    // view model.
                    TrialRemaining = App.License.TrialRemaining;
                }

                _logger.Success($"Batch processing complete: {successCount}/{results.Count} files processed successfully.");

                // Show in-app completion — outcome first, details on demand.
                var outputFiles = results
                    .Where(r => r.Success)
                    .SelectMany(r => r.OutputFiles)
                    .Select(Path.GetFileName)
                    .ToList();

                // ----- Grouped split -----
                var grouped = results.Where(r => r.Success && r.Grouping != null).ToList();
                // If any successful result carries Grouping data, the grouped dialog replaces the
                // normal one.
                if (grouped.Count > 0)
                {
                    // Groups with the same name from different PDFs are merged and sorted by
                    // document count. "North" with 3 documents and 6 pages in one file and 2 and 4
                    // in another gives "North — 5 documents, 10 pages".
                    var groups = grouped.SelectMany(r => r.Grouping!.Groups)
                        .GroupBy(g => g.Name)
                        .Select(g => (g.Key, docs: g.Sum(x => x.Documents), pages: g.Sum(x => x.Pages)))
                        .OrderByDescending(g => g.docs)
                        .ToList();
                    int docs = grouped.Sum(r => r.DocumentCount);
                    // Documents left out are the filtered-out ones plus those with an unknown
                    // value, summed over all grouped results.
                    int left = grouped.Sum(r => r.Grouping!.Excluded + r.Grouping.UnknownSkipped);
                    bool folders = grouped.Any(r => r.Grouping!.FolderPerValue);
                    // At most 12 groups are listed. With 15, the tail line reads "… and 3 more
                    // groups".
                    string lines = string.Join("\n",
                        groups.Take(12).Select(g => $"•  {g.Key}  —  {g.docs} document{(g.docs != 1 ? "s" : "")}, {g.pages} page{(g.pages != 1 ? "s" : "")}"));
                    if (groups.Count > 12) lines += $"\n…  and {groups.Count - 12} more groups";
                    if (left > 0) lines += $"\n\n{left} document{(left != 1 ? "s" : "")} left out by the filter.";
                    // Only the first report file found is named, even when several files produced
                    // one.
                    var report = grouped.Select(r => r.Grouping!.ReportFile).FirstOrDefault(f => f != null);
                    if (report != null) lines += "\n\nSummary for Excel: " + Path.GetFileName(report);

                    // Dispatcher.Invoke puts the modal dialog on the UI thread. The headline takes
                    // its field name from the first grouped result.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var dialog = new TaskCompleteDialog(
                            "Grouped",
                            $"{docs} document{(docs != 1 ? "s" : "")} sorted into {groups.Count} {(folders ? "folder" : "file")}{(groups.Count != 1 ? "s" : "")} by {grouped[0].Grouping!.Field}.",
                            lines,
                            OutputFolderPath, true);
                        dialog.ShowDialog();
                    });
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Every count is pluralised on its own: 1 processed and 3 created reads "1
                    // file processed · 3 files created".
                    string stats = $"{successCount} file{(successCount != 1 ? "s" : "")} processed  ·  {totalOutputFiles} file{(totalOutputFiles != 1 ? "s" : "")} created";
                    if (failCount > 0) stats += $"  ·  {failCount} failed";
                    var dialog = new TaskCompleteDialog(
                        "Split Complete",
                        $"Successfully split into {totalOutputFiles} file{(totalOutputFiles != 1 ? "s" : "")}.",
                        stats,
                        OutputFolderPath, true);
                    dialog.ShowDialog();
                });
            }
            catch (Exception ex)
            {
                // Errors from any branch land here, such as Directory.GetFiles on a missing
                // folder. The status then shows the error instead of a summary.
                _logger.Error("Processing failed", ex);
                AppMessage.Show(
                    $"Processing failed: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText = "Error occurred";
            }
            finally
            {
                IsProcessing = false;
            }
        }

        private async Task<List<SplitResult>> RunGroupExtractionAsync(
            EmployeeGroup group, IProgress<int> progress)
        {
            // The current toggle, not the group's stored OutputMode, decides the output shape for
            // this run.
            var mode = GroupOutputSingleFile
                ? GroupOutputMode.SingleFile
                : GroupOutputMode.FilePerEmployee;

            var results = new List<SplitResult>();

            // Resolve the detection rule from the group.
            RuleDefinition? detectionRule = null;
            // With no DetectionRuleId, null is passed to the splitter. With an Id that no longer
            // resolves, null is passed as well, after a warning.
            if (!string.IsNullOrWhiteSpace(group.DetectionRuleId))
            {
                detectionRule = await _ruleStorage.GetRuleByIdAsync(group.DetectionRuleId);
                if (detectionRule == null)
                    _logger.Warning($"Detection rule of '{group.Name}' no longer exists — treating every page as one payslip.");
            }

            // Remember the chosen options as the next-time defaults.
            if (group.OutputMode != mode || group.CreateSubfolder != GroupCreateSubfolder)
            {
                // The chosen options are written onto the group and saved so they come back as
                // defaults when it is next chosen. A failed save is only logged and the run goes
                // on.
                group.OutputMode = mode;
                group.CreateSubfolder = GroupCreateSubfolder;
                try { _groupStorage.SaveGroup(group); }
                catch (Exception ex) { _logger.Warning($"Could not save group defaults: {ex.Message}"); }
            }

            var pdfFiles = string.IsNullOrWhiteSpace(SelectedPdfPath)
                ? Directory.GetFiles(SelectedFolderPath, "*.pdf", SearchOption.TopDirectoryOnly).ToList()
                : new List<string> { SelectedPdfPath };

            // Files run one after another, each through SplitPdfByGroupAsync with the same rule,
            // group and mode.
            for (int i = 0; i < pdfFiles.Count; i++)
            {
                // A fresh copy per pass, so each progress callback, which may run later, keeps its
                // own file index instead of the loop variable.
                int fileIndex = i;
                // Per-file progress is scaled into the whole run: with 4 files, file index 1 at
                // 50% reports (1 + 0.5) / 4 × 100 = 37.5, cast to 37.
                var fileProgress = new Progress<int>(p =>
                    progress.Report((int)(((fileIndex + (p / 100.0)) / pdfFiles.Count) * 100)));

                var result = await _pdfSplitter.SplitPdfByGroupAsync(
                    pdfFiles[i], OutputFolderPath, detectionRule, group, mode,
                    GroupCreateSubfolder, fileProgress);

                results.Add(result);
                // A stop ends the run after the current file, and the results gathered so far are
                // still reported.
                if (_pdfSplitter.IsCancelled) break;
            }

            int totalOutput = results.Sum(r => r.OutputFileCount);
            StatusText = $"Group \"{group.Name}\": {totalOutput} file{(totalOutput != 1 ? "s" : "")} created";
            ProgressValue = 100;

            // The trial counter is read again only if some file succeeded and the app is
            // unlicensed.
            if (results.Any(r => r.Success) && !LicenseGuard.IsLicensed)
                TrialRemaining = App.License.TrialRemaining;

            return results;
        }

        private async Task<List<(EmployeeGroup Group, List<SplitResult> Results)>>
            RunMultiGroupExtractionAsync(List<EmployeeGroup> groups, IProgress<int> progress)
        {
            var mode = GroupOutputSingleFile
                ? GroupOutputMode.SingleFile
                : GroupOutputMode.FilePerEmployee;

            // One result list per department, in the same order as groups. The loop below fills
            // them by position.
            var perGroup = groups.Select(g => (Group: g, Results: new List<SplitResult>())).ToList();

            // Detection rules are cached per Id so a rule shared by several
            // departments is only loaded once.
            var ruleCache = new Dictionary<string, RuleDefinition?>();
            var jobs = new List<(EmployeeGroup Group, RuleDefinition? Detection)>();
            foreach (var group in groups)
            {
                RuleDefinition? detection = null;
                if (!string.IsNullOrWhiteSpace(group.DetectionRuleId))
                {
                    if (!ruleCache.TryGetValue(group.DetectionRuleId, out detection))
                    {
                        detection = await _ruleStorage.GetRuleByIdAsync(group.DetectionRuleId);
                        ruleCache[group.DetectionRuleId] = detection;
                    }
                    if (detection == null)
                        _logger.Warning($"Detection rule of '{group.Name}' no longer exists — treating every page as one payslip.");
                }
                // A department with no detection rule still gets a job, with a null rule.
                jobs.Add((group, detection));
            }

            var pdfFiles = string.IsNullOrWhiteSpace(SelectedPdfPath)
                ? Directory.GetFiles(SelectedFolderPath, "*.pdf", SearchOption.TopDirectoryOnly).ToList()
                : new List<string> { SelectedPdfPath };

            for (int i = 0; i < pdfFiles.Count; i++)
            {
                int fileIndex = i;
                var fileProgress = new Progress<int>(p =>
                    progress.Report((int)(((fileIndex + (p / 100.0)) / pdfFiles.Count) * 100)));

                // One splitter call per PDF handles every department together. Subfolders are
                // forced on, matching the "each in its own folder" message.
                var results = await _pdfSplitter.SplitPdfByGroupsAsync(
                    pdfFiles[i], OutputFolderPath, jobs, mode, true, fileProgress);

                // Results are paired with departments by position, so the splitter must return
                // them in the order of jobs. A shorter list leaves the last departments without a
                // result for that file.
                for (int gi = 0; gi < results.Count; gi++)
                    perGroup[gi].Results.Add(results[gi]);
                if (_pdfSplitter.IsCancelled) break;
            }

            int totalOutput = perGroup.Sum(pg => pg.Results.Sum(r => r.OutputFileCount));
            StatusText = $"{groups.Count} departments: {totalOutput} file{(totalOutput != 1 ? "s" : "")} created";
            ProgressValue = 100;

            // Held in memory only until the next SaveSettings.
            _settings.MultiGroupOutputSingleFile = GroupOutputSingleFile;

            if (perGroup.Any(pg => pg.Results.Any(r => r.Success)) && !LicenseGuard.IsLicensed)
                TrialRemaining = App.License.TrialRemaining;

            return perGroup;
        }

        private void ShowMultiGroupCompletion(
            List<(EmployeeGroup Group, List<SplitResult> Results)> perGroup)
        {
            int totalOutput = perGroup.Sum(pg => pg.Results.Sum(r => r.OutputFileCount));
            var lines = new List<string>();
            int groupsExtracted = 0;

            foreach (var (group, results) in perGroup)
            {
                // Reports from every source PDF are pooled per department.
                var reports = results.Where(r => r.GroupReport != null).Select(r => r.GroupReport!).ToList();
                // A member found in several PDFs counts once.
                int found = reports.SelectMany(r => r.FoundMembers).Distinct().Count();
                // A member counts as missing only if every report lists them: {A, B} and {B, C}
                // intersect to {B}, giving 1. With no reports at all, the whole member list counts
                // as missing.
                int missing = reports.Count == 0
                    ? group.Members.Count
                    : reports.Select(r => r.MissingMembers.AsEnumerable())
                             .Aggregate((a, b) => a.Intersect(b)).Count();
                int outputs = results.Sum(r => r.OutputFileCount);

                // A department counts as extracted when it produced at least one file.
                if (outputs > 0) groupsExtracted++;
                string line = $"{(outputs > 0 ? "✓" : "✗")} {group.Name}: {found} of {group.Members.Count} employees · {outputs} file{(outputs != 1 ? "s" : "")}";
                if (missing > 0) line += $" · {missing} not found";
                lines.Add(line);
            }

            string detail = string.Join("\n", lines);
            // The hint appears if any single report listed a missing member, even one another PDF
            // then found.
            if (perGroup.Any(pg => pg.Results.Any(r => r.GroupReport?.MissingMembers.Count > 0)))
                detail += "\n\nNames of employees not found are listed in the log.";

            // Title and message depend only on whether any file was produced across all
            // departments.
            string title = totalOutput > 0 ? "Departments Extracted" : "Nothing Found";
            string message = totalOutput > 0
                ? $"{groupsExtracted} of {perGroup.Count} departments extracted — each in its own folder."
                : "None of the selected departments' employees were found. Check the detection rules, or that the numbers match the payslips.";

            Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new TaskCompleteDialog(title, message, detail, OutputFolderPath, true);
                dialog.ShowDialog();
            });
        }

        private void ShowGroupCompletion(EmployeeGroup group, List<SplitResult> results)
        {
            int totalOutput = results.Sum(r => r.OutputFileCount);

            var reports = results.Where(r => r.GroupReport != null).Select(r => r.GroupReport!).ToList();
            int found = reports.SelectMany(r => r.FoundMembers).Distinct().Count();
            // Same intersection as in the multi-group summary, but with no reports the list is
            // empty here rather than every member.
            var missing = reports.Count == 0
                ? new List<string>()
                : reports.Select(r => r.MissingMembers.AsEnumerable())
                         .Aggregate((a, b) => a.Intersect(b))
                         .ToList();

            string detail = $"Found {found} of {group.Members.Count} employees  ·  {totalOutput} file{(totalOutput != 1 ? "s" : "")} created";
            if (missing.Count > 0)
            {
                // At most 10 names are listed. With 13 missing, the tail reads "… and 3 more (see
                // log)".
                detail += $"\n\nNot found in the PDF ({missing.Count}):\n• " +
                          string.Join("\n• ", missing.Take(10));
                if (missing.Count > 10) detail += $"\n… and {missing.Count - 10} more (see log)";
            }

            // Per-file errors are shown only when nothing at all was produced, so partial
            // successes hide them.
            var errors = results.Where(r => !r.Success && !string.IsNullOrEmpty(r.ErrorMessage)).ToList();
            if (totalOutput == 0 && errors.Count > 0)
                detail += "\n\n" + string.Join("\n", errors.Select(e => $"{Path.GetFileName(e.SourceFile)}: {e.ErrorMessage}"));

            // The dialog opens the folder of the first output file, which may be a subfolder, and
            // falls back to the output folder when there is none.
            var outputPath = results.SelectMany(r => r.OutputFiles)
                .Select(Path.GetDirectoryName)
                .FirstOrDefault() ?? OutputFolderPath;

            string title = totalOutput > 0 ? $"{group.Name} — Extracted" : $"{group.Name} — Nothing Found";
            // The wording follows the toggle as it stands now, which the run itself also used.
            string message = totalOutput > 0
                ? (GroupOutputSingleFile
                    ? $"{found} payslip{(found != 1 ? "s" : "")} merged into {totalOutput} file{(totalOutput != 1 ? "s" : "")}."
                    : $"Created {totalOutput} payslip file{(totalOutput != 1 ? "s" : "")}.")
                : "None of this group's employees were found. Check the rule, or that the numbers match the payslips.";

            Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new TaskCompleteDialog(title, message, detail, outputPath, true);
                dialog.ShowDialog();
            });
        }

        [RelayCommand]
        private void StopProcessing()
        {
            // This only signals the splitter. The loops stop at their next IsCancelled check, and
            // the finished run then overwrites this status.
            _pdfSplitter.Cancel();
            _logger.Warning("Stop requested by user.");
            StatusText = "Stopping...";
        }

        [RelayCommand]
        private void ClearLog()
        {
            _logger.Clear();
        }

        [RelayCommand]
        private void CopyLog()
        {
            try
            {
                // An empty log is reported as a warning and the clipboard is left untouched.
                // Clipboard failures are caught and shown.
                var text = string.Join(Environment.NewLine, LogMessages);
                if (!string.IsNullOrEmpty(text))
                {
                    System.Windows.Clipboard.SetText(text);
                    _logger.Info("Log copied to clipboard.");
                }
                else
                {
                    _logger.Warning("Log is empty.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to copy log to clipboard", ex);
                AppMessage.Show(
                    $"Failed to copy log: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void OpenSettings()
        {
            // The dialog works on the current settings object. Only on OK are settings reloaded
            // from storage and the same fields as in the constructor applied again. The rule
            // picker is not reloaded.
            var vm = new SettingsViewModel(_settings);
            var dialog = new SettingsWindow { DataContext = vm };
            if (dialog.ShowDialog() == true)
            {
                _settings = AppSettings.Load();
                OutputFolderPath = _settings.DefaultOutputPath;
                RegexPattern = _settings.LastRegexPattern;
                Keyword = _settings.LastKeyword;
                EnableOCR = _settings.EnableOCR;
                IsDarkTheme = _settings.Theme == "Dark";
                _logger.Info("Settings updated.");
            }
        }

        [RelayCommand]
        private void ToggleTheme()
        {
            // Unlike the other fields, the theme is saved at once, and App.ApplyTheme switches the
            // look straight away.
            IsDarkTheme = !IsDarkTheme;
            _settings.Theme = IsDarkTheme ? "Dark" : "Light";
            _settings.Save();
            App.ApplyTheme(IsDarkTheme);
            _logger.Info($"Theme changed to: {_settings.Theme}");
        }

        // ---------- Rules ----------

        /// <summary>Id of whatever rule or group is currently selected in the picker, if any.</summary>
        private string? CurrentChoiceId() => SelectedRuleChoice switch
        {
            RuleDefinition r => r.Id,
            EmployeeGroup g => g.Id,
            MultiGroupChoice => MultiGroupChoiceId,
            _ => null,
        };

        /// <summary>
        /// Without an argument the current choice's Id is kept, so a reload keeps the selection
        /// when that entry still exists.
        /// </summary>
        private async Task LoadRulesAsync(string? selectId = null)
        {
            selectId ??= CurrentChoiceId();
            try
            {
                var rules = await _ruleStorage.LoadRulesAsync();
                // Rules holds only the enabled rules sorted by name. It is separate from
                // RuleChoices, which the picker uses.
                Rules.Clear();

                var enabledRules = rules.Where(r => r.IsEnabled).OrderBy(r => r.Name).ToList();
                foreach (var rule in enabledRules)
                    Rules.Add(rule);

                // Employee groups present as normal rules too.
                var enabledGroups = (await _groupStorage.LoadGroupsAsync())
                                   .Where(g => g.IsEnabled).OrderBy(g => g.Name).ToList();

                // Departments are ticked, not picked — default to what was ticked last time.
                var groupIds = MultiGroups?.SelectedGroups.Select(g => g.Id).ToList()
                               ?? _settings.LastMultiGroupIds;

                // Order in the picker: rules, then the multi-department entry (only with two or
                // more enabled groups), then each group. Ticks come from the current multi choice
                // if one exists, otherwise from LastMultiGroupIds.
                var choices = enabledRules.Cast<object>().ToList();
                if (enabledGroups.Count >= 2)
                    choices.Add(new MultiGroupChoice(enabledGroups, groupIds));
                choices.AddRange(enabledGroups);
                // A new collection replaces the old one, so the binding picks up the whole new
                // list at once.
                RuleChoices = new ObservableCollection<object>(choices);

                // An Id matching nothing gives no selection. With a null Id, every entry has a
                // null Id on its other type and so compares equal, which selects the first entry.
                SelectedRuleChoice = selectId == MultiGroupChoiceId
                    ? RuleChoices.OfType<MultiGroupChoice>().FirstOrDefault()
                    : RuleChoices.FirstOrDefault(c => (c as RuleDefinition)?.Id == selectId || (c as EmployeeGroup)?.Id == selectId);

                _logger.Info($"Loaded {Rules.Count} enabled rules and {enabledGroups.Count} group rules");
            }
            catch (Exception ex)
            {
                // Load errors are only logged. The picker keeps whatever it last held.
                _logger.Error($"Failed to load rules: {ex.Message}", ex);
            }
        }

        [RelayCommand]
        private void OpenRuleManager()
        {
            try
            {
                var dialog = new RuleManagerWindow();
                // The rule manager gets the current PDF as its default only when that file exists.
                if (dialog.DataContext is RuleManagerViewModel vm && !string.IsNullOrWhiteSpace(SelectedPdfPath) && File.Exists(SelectedPdfPath))
                {
                    vm.DefaultPdfPath = SelectedPdfPath;
                }
                dialog.ShowDialog();
                // Reloads after the manager closes, whatever the dialog result, keeping the
                // current choice by Id. The task is not awaited.
                _ = LoadRulesAsync();
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to open rule manager: {ex.Message}", ex);
                AppMessage.Show(
                    $"Failed to open rule manager: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand(CanExecute = nameof(CanEditRule))]
        private async Task EditSelectedRuleAsync()
        {
            // A guard in case the command runs while no plain rule is selected.
            if (SelectedRule == null) return;
            
            try
            {
                // The same rule object handed to the editor is the one saved after OK. Cancel
                // saves nothing.
                var dialog = new RuleEditorWindow(SelectedRule);
                if (dialog.ShowDialog() == true)
                {
                    await _ruleStorage.SaveRuleAsync(SelectedRule);
                    _logger.Success($"Updated rule: {SelectedRule.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to edit rule: {ex.Message}", ex);
                AppMessage.Show(
                    $"Failed to edit rule: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Re-queried whenever SelectedRule changes, through NotifyCanExecuteChangedFor.
        /// </summary>
        private bool CanEditRule() => SelectedRule != null;

        /// <summary>
        /// Handle dropped files.
        /// </summary>
        public void HandleDroppedFiles(string[] files)
        {
            // Only the first dropped path counts. A file is taken only if it exists with a .pdf
            // extension in any case (e.g. "SCAN.PDF"), and any other file is ignored.
            if (files.Length == 0) return;

            string path = files[0];
            if (File.Exists(path) && Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                SelectedPdfPath = path;
                SelectedFolderPath = string.Empty;
                _logger.Info($"Dropped file: {Path.GetFileName(path)}");
            }
            else if (Directory.Exists(path))
            {
                SelectedFolderPath = path;
                SelectedPdfPath = string.Empty;
                _logger.Info($"Dropped folder: {path}");
            }
        }

        /// <summary>Use the given file as the source PDF.</summary>
        void IFileDropTarget.LoadFile(string filePath) => SelectedPdfPath = filePath;

        /// <summary>
        /// Returns 0 on any failure, such as a locked, encrypted or malformed file. RefreshSource
        /// reads 0 as unreadable, and page extraction parses its range against 0.
        /// </summary>
        private int GetPdfPageCount(string path)
        {
            try
            {
                using var reader = new iText.Kernel.Pdf.PdfReader(path);
                using var doc = new iText.Kernel.Pdf.PdfDocument(reader);
                return doc.GetNumberOfPages();
            }
            catch { return 0; }
        }

        /// <summary>
        /// LastRuleId is saved as empty when nothing is selected. LastMultiGroupIds is replaced
        /// only while the multi choice is selected, so earlier ticks survive otherwise.
        /// </summary>
        public void SaveSettings()
        {
            _settings.LastRegexPattern = RegexPattern;
            _settings.LastKeyword = Keyword;
            _settings.DefaultOutputPath = OutputFolderPath;
            _settings.EnableOCR = EnableOCR;
            _settings.Theme = IsDarkTheme ? "Dark" : "Light";
            _settings.LastRuleId = CurrentChoiceId() ?? string.Empty;
            if (MultiGroups != null)
                _settings.LastMultiGroupIds = MultiGroups.SelectedGroups.Select(g => g.Id).ToList();
            _settings.Save();
        }

        // ---------- Source card (single file or folder) ----------

        public bool HasSource => !string.IsNullOrWhiteSpace(SelectedPdfPath) || !string.IsNullOrWhiteSpace(SelectedFolderPath);
        public bool IsFolderSource => string.IsNullOrWhiteSpace(SelectedPdfPath) && !string.IsNullOrWhiteSpace(SelectedFolderPath);
        public string SourcePath => !string.IsNullOrWhiteSpace(SelectedPdfPath) ? SelectedPdfPath : SelectedFolderPath;
        public bool HasOutputFolder => !string.IsNullOrWhiteSpace(OutputFolderPath);
        /// <summary>
        /// CanStart has no backing field, so the path and IsProcessing handlers raise it by hand.
        /// </summary>
        public bool CanStart => !IsProcessing && HasSource && HasOutputFolder;

        // ---------- Mode cards (Split / Extract) ----------

        public string StartButtonText => UsePageExtract ? "Extract pages"
                                        : UsePageSplit   ? "Split into files"
                                        : SelectedRuleChoice is MultiGroupChoice multi ? $"Split {multi.SelectedCount} department{(multi.SelectedCount == 1 ? "" : "s")}"
                                        : SelectedRuleChoice is EmployeeGroup ? "Extract employees"
                                        : "Split by rule";

        /// <summary>
        /// ModeHint and StartButtonText are re-raised by RefreshModeTexts.
        /// </summary>
        public string ModeHint => UsePageExtract ? "Pull out the pages you list into a new PDF (or one file per page)."
                                 : UsePageSplit   ? "Cut the PDF into equal parts — e.g. every 2 pages becomes its own file."
                                 : "Find where each document starts using a saved rule — invoices, payslips, employees…";

        public bool IsNotProcessing => !IsProcessing;

        /// <summary>
        /// Raised by each RefreshSource call. A background read may only publish its text if no
        /// newer call has started since.
        /// </summary>
        private int _sourceVersion;

        /// <summary>
        /// Raises the source-card properties, then fills SourceDetail in the background. Selecting
        /// file A then file B quickly gives versions 1 and 2, so A's late result is dropped.
        /// </summary>
        private void RefreshSource()
        {
            OnPropertyChanged(nameof(HasSource));
            OnPropertyChanged(nameof(IsFolderSource));
            OnPropertyChanged(nameof(SourcePath));
            OnPropertyChanged(nameof(CanStart));

            var path = SourcePath;
            int version = ++_sourceVersion;
            // With no source both texts are cleared, and the version bump also voids any read
            // still running.
            if (string.IsNullOrWhiteSpace(path)) { SourceName = SourceDetail = ""; return; }

            SourceName = IsFolderSource ? new DirectoryInfo(path).Name : Path.GetFileName(path);
            SourceDetail = "Reading…";
            // The folder flag and path are captured before the background read, so later property
            // changes cannot alter it.
            bool folder = IsFolderSource;
            Task.Run(() =>
            {
                try
                {
                    if (folder)
                    {
                        // Without a search option only the folder's top level is counted, the same
                        // set processing uses.
                        var pdfs = Directory.GetFiles(path, "*.pdf");
                        long bytes = pdfs.Sum(f => new FileInfo(f).Length);
                        return pdfs.Length == 0 ? "No PDF files in this folder"
                            : $"{pdfs.Length} PDF file{(pdfs.Length == 1 ? "" : "s")}  ·  {CompressorViewModel.FormatSize(bytes)}";
                    }
                    var size = new FileInfo(path).Length;
                    int pages = GetPdfPageCount(path);
                    // A page count of 0 or less shows the size with an unreadable note instead of
                    // failing.
                    return pages <= 0
                        ? $"{CompressorViewModel.FormatSize(size)}  ·  password protected or unreadable"
                        : $"{pages} page{(pages == 1 ? "" : "s")}  ·  {CompressorViewModel.FormatSize(size)}";
                }
                catch (Exception ex) { return ex.Message; }
            }).ContinueWith(t => { if (version == _sourceVersion) SourceDetail = t.Result; },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Remembers which MultiGroupChoice already has a handler, so each instance is subscribed
        /// once. Each reload builds a new instance, which gets its own handler.
        /// </summary>
        private MultiGroupChoice? _watchedMulti;

        private void RefreshModeTexts()
        {
            // The departments are bound from a different object, so they need
            // their own subscription to update the button label.
            if (SelectedRuleChoice is MultiGroupChoice multi && multi != _watchedMulti)
            {
                _watchedMulti = multi;
                multi.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(MultiGroupChoice.SelectedCount))
                        OnPropertyChanged(nameof(StartButtonText));
                };
            }
            // Raised on every call, even when no subscription was added.
            OnPropertyChanged(nameof(StartButtonText));
            OnPropertyChanged(nameof(ModeHint));
        }

        [RelayCommand]
        private void ClearSource()
        {
            // The source cannot be cleared mid-run. Otherwise both paths clear and RefreshSource
            // empties the card.
            if (IsProcessing) return;
            SelectedPdfPath = string.Empty;
            SelectedFolderPath = string.Empty;
        }

        [RelayCommand]
        private void OpenOutputFolder()
        {
            // Does nothing without an existing output folder. The path is quoted so spaces
            // survive, and launch failures are ignored.
            if (!HasOutputFolder || !Directory.Exists(OutputFolderPath)) return;
            try { System.Diagnostics.Process.Start("explorer.exe", "\"" + OutputFolderPath + "\""); }
            catch { }
        }

        [RelayCommand]
        private void ChangePagesPerFile(string? delta)
        {
            // The command parameter is a signed step such as "1" or "-1". From 1, a step of -1
            // stays at 1. Text that does not parse is ignored.
            if (int.TryParse(delta, out var d))
                PagesPerFile = Math.Max(1, PagesPerFile + d);
        }

        /// <summary>
        /// Only "one" selects a single merged file. Any other parameter, null included, selects one
        /// file per page.
        /// </summary>
        [RelayCommand]
        private void SetExtractMode(string? oneFile) => ExtractMergeToOneFile = oneFile == "one";

        /// <summary>
        /// The setter acts only on true, so the false that comes from unchecking a radio button is
        /// ignored and cannot flip the mode back.
        /// </summary>
        public bool ExtractSeparateFiles { get => !ExtractMergeToOneFile; set { if (value) ExtractMergeToOneFile = false; } }

        /// <summary>
        /// Either source path change rebuilds the source card and CanStart.
        /// </summary>
        partial void OnSelectedPdfPathChanged(string value) => RefreshSource();
        partial void OnSelectedFolderPathChanged(string value) => RefreshSource();
        /// <summary>
        /// Both derived properties depend on the output path, so both are raised.
        /// </summary>
        partial void OnOutputFolderPathChanged(string value) { OnPropertyChanged(nameof(HasOutputFolder)); OnPropertyChanged(nameof(CanStart)); }
        /// <summary>
        /// IsProcessing feeds CanStart and IsNotProcessing, so both are raised.
        /// </summary>
        partial void OnIsProcessingChanged(bool value) { OnPropertyChanged(nameof(CanStart)); OnPropertyChanged(nameof(IsNotProcessing)); }

        /// <summary>
        /// Turning rules on turns both page modes off. Turning it off leaves them as they are.
        /// </summary>
        partial void OnUseRulesChanged(bool value)
        {
            if (value) { UsePageSplit = false; UsePageExtract = false; }
            OnPropertyChanged(nameof(IsRules));
        }

        /// <summary>
        /// Same exclusion as for rules: page split on turns rules and extract off.
        /// </summary>
        partial void OnUsePageSplitChanged(bool value)
        {
            if (value) { UseRules = false; UsePageExtract = false; }
            OnPropertyChanged(nameof(IsPageSplit));
        }

        /// <summary>
        /// Extract on turns rules and page split off.
        /// </summary>
        partial void OnUsePageExtractChanged(bool value)
        {
            if (value) { UseRules = false; UsePageSplit = false; }
            OnPropertyChanged(nameof(IsPageExtract));
        }

        /// <summary>
        /// Keeps the inverse radio binding in step.
        /// </summary>
        partial void OnExtractMergeToOneFileChanged(bool value) => OnPropertyChanged(nameof(ExtractSeparateFiles));
        // Typed into the box as well as stepped: never fewer than 1 page per file.
        partial void OnPagesPerFileChanged(int value) { if (value < 1) PagesPerFile = 1; }

        /// <summary>
        /// Fans the choice out: a rule sets SelectedRule, a group sets SelectedEmployeeGroup, and
        /// the multi choice or null clears both.
        /// </summary>
        partial void OnSelectedRuleChoiceChanged(object? value)
        {
            SelectedRule = value as RuleDefinition;
            SelectedEmployeeGroup = value as EmployeeGroup;

            // A single group brings back the output shape and subfolder option it was last run
            // with.
            if (SelectedEmployeeGroup != null)
            {
                GroupOutputSingleFile = SelectedEmployeeGroup.OutputMode == GroupOutputMode.SingleFile;
                GroupCreateSubfolder = SelectedEmployeeGroup.CreateSubfolder;
            }
            else if (value is MultiGroupChoice)
            {
                // Only the output shape is restored for departments, since that run always uses
                // subfolders.
                GroupOutputSingleFile = _settings.MultiGroupOutputSingleFile;
            }
        }
    }
}
