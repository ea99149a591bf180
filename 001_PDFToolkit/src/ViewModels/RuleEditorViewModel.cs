/*
 * Backs the editor for one split rule, which it edits in place. It shows a rendered page of a
 * sample PDF and lets the user build tags and macros, by hand or by clicking text blocks detected
 * on that page. It also reads grouping values from the sample through RuleExecutionService and
 * GroupingEngine and previews the output groups. The constructor subscribes to the rule's
 * collections and grouping settings, so later edits refresh the Split-by picker, the move commands
 * and the group preview. _lastSplits carries the last sample analysis into UpdateGroupPreview.
 * _refreshingFields stops picker rebuilds from counting as user choices, and _textBlocksVersion
 * drops overlapping text-block refreshes. Revert restores the snapshot taken at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Utils;

namespace PDFToolkit.ViewModels
{
    public partial class RuleEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Created once in the constructor and shared by page counting, rendering, text-block
        /// detection and selection text extraction.
        /// </summary>
        private readonly PdfRenderService _pdfRenderer;
        private readonly RuleExecutionService _ruleExecutor;
        private readonly Logger _logger = Logger.Instance;

        /// <summary>
        /// The caller's own RuleDefinition, not a copy, so every edit here is visible to the caller
        /// at once; Revert exists to undo them.
        /// </summary>
        [ObservableProperty]
        private RuleDefinition _rule;

        /// <summary>
        /// Changing the selection re-runs the can-execute checks of the remove, move and duplicate
        /// commands, so their buttons enable and disable with it.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RemoveTagCommand))]
        [NotifyCanExecuteChangedFor(nameof(MoveTagUpCommand))]
        [NotifyCanExecuteChangedFor(nameof(MoveTagDownCommand))]
        [NotifyCanExecuteChangedFor(nameof(DuplicateTagCommand))]
        private SplitTag? _selectedTag;

        /// <summary>
        /// Set from the rule at construction or by the browse dialog; a change also raises
        /// SampleFileName.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SampleFileName))]
        private string? _samplePdfPath;

        /// <summary>
        /// For example, a path ending in "\scans\batch.pdf" shows "batch.pdf"; a null, empty or
        /// whitespace path shows the fallback text.
        /// </summary>
        public string SampleFileName => !string.IsNullOrWhiteSpace(SamplePdfPath) ? System.IO.Path.GetFileName(SamplePdfPath) : "No sample PDF";

        /// <summary>
        /// Changing the page re-checks all four navigation commands and runs
        /// OnCurrentPageNumberChanged, which renders the page when it lies within 1..TotalPages.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GoToFirstPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(GoToPreviousPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(GoToNextPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(GoToLastPageCommand))]
        private int _currentPageNumber = 1;

        /// <summary>
        /// Zero means no sample is loaded or the load failed; rendering is then skipped, and
        /// next/last stay disabled.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GoToNextPageCommand))]
        [NotifyCanExecuteChangedFor(nameof(GoToLastPageCommand))]
        private int _totalPages = 0;

        [ObservableProperty]
        private ImageSource? _previewImage;

        [ObservableProperty]
        private bool _isLoadingPreview;

        /// <summary>
        /// Setting this runs OnAutoDetectEnabledChanged, which fills or clears TextBlocks.
        /// </summary>
        [ObservableProperty]
        private bool _autoDetectEnabled = false;

        /// <summary>
        /// Filled only by RefreshTextBlocksAsync for the current page, with each block's text
        /// already sanitized.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TextBlock> _textBlocks = new();

        [ObservableProperty]
        private bool _hasTextBlocks = false;

        /// <summary>
        /// Once this list holds errors, OnRulePropertyChanged re-validates on every rule property
        /// change and keeps it current.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _validationErrors = new();

        [ObservableProperty]
        private bool _hasValidationErrors = false;

        public ObservableCollection<TagPosition> AvailableTagPositions { get; } =
            new(Enum.GetValues<TagPosition>());

        public ObservableCollection<PageRegion> AvailablePageRegions { get; } =
            new(Enum.GetValues<PageRegion>());

        /// <summary>
        /// Only these four conditions are offered in the condition picker.
        /// </summary>
        public ObservableCollection<SplitCondition> AvailableConditions { get; } =
            new(new[] { SplitCondition.TriggerForFindDifferentText, SplitCondition.EveryOccurrence,
                       SplitCondition.TagValueChanged, SplitCondition.BlankPage });

        public ObservableCollection<SeparatorPageMode> AvailableSeparatorModes { get; } =
            new(new[] { SeparatorPageMode.FirstPageOfRange, SeparatorPageMode.LastPageOfRange,
                       SeparatorPageMode.PageBeforeTag });


        /// <summary>An entry in the Split-by picker — a tag or a text macro —
        /// addressed as the "Value:" recipe uses it ("TagName" or "macro:MacroName").</summary>
        public sealed class FieldOption
        {
            /// <summary>
            /// The tag name as is, or "macro:" plus the macro name; compared with
            /// Rule.Grouping.Field to find the selected entry.
            /// </summary>
            public string Key { get; init; } = "";      // Grouping.Field value
            public string Name { get; init; } = "";
            public string Kind { get; init; } = "";     // "Tag" / "Macro"
            /// <summary>
            /// Returning Name lets a picker with no item template show the plain display name.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// Rebuilt from scratch by RefreshGroupFields each time the tag or macro list changes.
        /// </summary>
        public ObservableCollection<FieldOption> GroupFields { get; } = new();

        [ObservableProperty]
        private FieldOption? _selectedGroupField;

        /// <summary>
        /// The only feedback channel of ReadGroupValuesAsync; it never opens a message box.
        /// </summary>
        [ObservableProperty]
        private string _groupStatus = "Read the values from the sample PDF to see the groups.";

        /// <summary>
        /// Number of documents in the last read whose value normalises, through GroupingEngine.Key,
        /// to an empty key.
        /// </summary>
        [ObservableProperty]
        private int _unknownCount;

        [ObservableProperty]
        private string _groupSummary = "";

        /// <summary>
        /// Split points from the last sample analysis, whether from reading group values or a
        /// grouped test run. Null until then and reset to null when the grouping field changes,
        /// which blanks the preview.
        /// </summary>
        private List<SplitPoint>? _lastSplits;
        /// <summary>
        /// True while RefreshGroupFields rebuilds the picker, so the selection changes caused by
        /// Clear and re-adding are not taken as the user picking a new field, which would wipe the
        /// stored values.
        /// </summary>
        private bool _refreshingFields;
        /// <summary>
        /// Bumped by every text-block refresh; a refresh whose number is no longer current discards
        /// its results.
        /// </summary>
        private int _textBlocksVersion;

        /// <summary>
        /// One row of the group preview: the output name the grouping would produce, how many
        /// documents it holds, and whether it collects documents without a value.
        /// </summary>
        public sealed class GroupPreviewItem
        {
            public string Name { get; init; } = "";
            public int Count { get; init; }
            public bool IsUnknown { get; init; }
        }

        public ObservableCollection<GroupPreviewItem> GroupPreview { get; } = new();

        // The rule as it was when the editor opened, for Revert.
        private readonly RuleDefinition _original;

        /// <summary>
        /// Throws on a null rule. The snapshot gets Name and ModifiedDate set explicitly after
        /// Clone, so Revert can restore exactly the values the rule had on entry.
        /// </summary>
        public RuleEditorViewModel(RuleDefinition rule)
        {
            _rule = rule ?? throw new ArgumentNullException(nameof(rule));
            _original = rule.Clone();
            _original.Name = rule.Name;
            _original.ModifiedDate = rule.ModifiedDate;
            // Each editor instance has its own render and execution services.
            _pdfRenderer = new PdfRenderService();
            _ruleExecutor = new RuleExecutionService();

            // Make sure the rule always has grouping settings to bind to.
            Rule.Grouping ??= new GroupingOptions();

            // Keep the Split-by picker in sync with the tags and macros
            Rule.Tags.CollectionChanged += (s, e) => RefreshGroupFields();
            // Tags and macros are both listed in the picker, so either collection changing
            // triggers a rebuild.
            Rule.Macros.CollectionChanged += (s, e) => RefreshGroupFields();
            // Initial fill, so the picker shows the rule's stored field before any edit.
            RefreshGroupFields();

            // A move, add or removal changes whether the selected tag can move up or down.
            Rule.Tags.CollectionChanged += (s, e) =>
            {
                MoveTagUpCommand.NotifyCanExecuteChanged();
                MoveTagDownCommand.NotifyCanExecuteChanged();
            };

            // Editing the group count or filtering should redraw the preview live
            Rule.Grouping.PropertyChanged += (_, _) => UpdateGroupPreview();
            // Settings added later get their own change handler here; those already present are
            // hooked by the loop below. HasGroupValues is computed, so it has to be raised by
            // hand.
            Rule.Grouping.Values.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (GroupValueSetting gv in e.NewItems)
                        gv.PropertyChanged += (_, _) => UpdateGroupPreview();
                OnPropertyChanged(nameof(HasGroupValues));
            };
            foreach (var gv in Rule.Grouping.Values)
                gv.PropertyChanged += (_, _) => UpdateGroupPreview();

            // A stored sample is reopened only if the file still exists; the preview load is
            // started without awaiting, so the constructor returns at once.
            if (!string.IsNullOrWhiteSpace(rule.SamplePdfPath) && System.IO.File.Exists(rule.SamplePdfPath))
            {
                SamplePdfPath = rule.SamplePdfPath;
                _ = LoadPdfPreviewAsync();
            }

            // Subscribed last, so the setup above does not trigger re-validation.
            Rule.PropertyChanged += OnRulePropertyChanged;
        }

        // ----------------------------------------------------------
        // Grouping — the "Split by" field + reading its values off the sample
        // ----------------------------------------------------------

        /// <summary>True once the tab has group values to work with.</summary>
        public bool HasGroupValues => Rule.Grouping.Values.Count > 0;

        /// <summary>Rebuilds the picker: tags first, then macros — that's the
        /// order the "Value:" recipe components are tried in. Keeps the chosen
        /// field selected across rebuilds.</summary>
        private void RefreshGroupFields()
        {
            // Raised for the whole rebuild; see OnSelectedGroupFieldChanged.
            _refreshingFields = true;
            // Saved before Clear, because clearing the list drops the current selection.
            var keep = Rule.Grouping.Field;
            GroupFields.Clear();
            foreach (var t in Rule.Tags)
                GroupFields.Add(new FieldOption { Key = t.Name, Name = t.Name, Kind = "Tag" });
            foreach (var m in Rule.Macros)
                GroupFields.Add(new FieldOption { Key = "macro:" + m.Name, Name = m.Name, Kind = "Macro" });
            // When the saved field no longer matches any tag or macro, the selection becomes null.
            // Because of the flag, Rule.Grouping.Field still keeps the old key.
            SelectedGroupField = GroupFields.FirstOrDefault(f => f.Key == keep);
            _refreshingFields = false;
        }

        // Writes Rule.Grouping.Field from the picker (creating a fresh values
        // list when the field actually changes — stale values belong to the
        // previous field).
        partial void OnSelectedGroupFieldChanged(FieldOption? value)
        {
            // Ignores the selection churn caused by RefreshGroupFields.
            if (_refreshingFields) return;
            // Clearing the picker stores an empty field.
            var field = value?.Key ?? string.Empty;
            // Re-picking the same field keeps its values, counts and preview.
            if (field == Rule.Grouping.Field) return;
            Rule.Grouping.Field = field;
            // Values, counts, the last splits and the preview all belonged to the old field, so
            // they are reset together and the status asks for a new read.
            Rule.Grouping.Values.Clear();
            _lastSplits = null;
            UnknownCount = 0;
            GroupPreview.Clear();
            GroupSummary = "";
            GroupStatus = value == null
                ? "Choose the field to group by."
                : $"Now read the values of “{value.Name}” from the sample PDF.";
        }

        /// <summary>
        /// Puts the caller's rule back as it was when the editor opened; the window calls it when
        /// it closes without OK.
        /// </summary>
        public void Revert()
        {
            // Scalar settings are copied back from the snapshot. Grouping and Metadata take the
            // snapshot's own objects.
            Rule.Name = _original.Name;
            Rule.Description = _original.Description;
            Rule.Condition = _original.Condition;
            Rule.SeparatorMode = _original.SeparatorMode;
            Rule.SeparatorPageOffset = _original.SeparatorPageOffset;
            Rule.IsEnabled = _original.IsEnabled;
            Rule.SamplePdfPath = _original.SamplePdfPath;
            Rule.FilenamePattern = _original.FilenamePattern;
            Rule.Grouping = _original.Grouping;
            Rule.Metadata = _original.Metadata;
            // Tags and macros are refilled rather than replaced. That keeps the same collection
            // instances, so the constructor's CollectionChanged handlers stay attached and the
            // picker and move commands refresh.
            Rule.Tags.Clear();
            foreach (var tag in _original.Tags) Rule.Tags.Add(tag);
            Rule.Macros.Clear();
            foreach (var macro in _original.Macros) Rule.Macros.Add(macro);
            // Last, since the setters above move it forward.
            Rule.ModifiedDate = _original.ModifiedDate;
        }

        /// <summary>
        /// Checks in order: the sample exists, a field is chosen, and the rule validates. The first
        /// failure is reported in GroupStatus, and nothing is analysed.
        /// </summary>
        [RelayCommand]
        private async Task ReadGroupValuesAsync()
        {
            if (string.IsNullOrWhiteSpace(SamplePdfPath) || !System.IO.File.Exists(SamplePdfPath))
            {
                GroupStatus = "Open a sample PDF first (left side, “Open sample”).";
                return;
            }
            if (string.IsNullOrWhiteSpace(Rule.Grouping.Field))
            {
                GroupStatus = "Choose the field to group by first.";
                return;
            }
            var (valid, errors) = Rule.Validate();
            if (!valid)
            {
                // Joins the validation errors with " · ". When the rule has no tags at all, it
                // adds a hint about which tag to create.
                GroupStatus = "The rule can't split the sample yet: " + string.Join(" · ", errors)
                              + (Rule.Tags.Count == 0
                                  ? ". Add the tag that starts each document (e.g. the ID number) in the Split tab."
                                  : ".");
                return;
            }

            try
            {
                // Set for the whole run and cleared in finally, even when the run fails.
                IsReadingValues = true;
                GroupStatus = "Reading the sample…";
                var splits = await _ruleExecutor.AnalyzePdfAsync(SamplePdfPath, Rule);
                // Stored before the empty check, so the preview sees the latest result even when
                // nothing was found.
                _lastSplits = splits;
                if (splits.Count == 0)
                {
                    GroupStatus = "The rule found no documents in the sample. Check the Split tab first.";
                    return;
                }
                // DistinctValues yields (value, count) pairs. For example, three documents with
                // "A" and two whose value normalises to an empty key give UnknownCount 2.
                var found = GroupingEngine.DistinctValues(splits, Rule.Grouping.Field);
                UnknownCount = found.Where(v => string.IsNullOrEmpty(GroupingEngine.Key(v.Value))).Sum(v => v.Count);

                // Reset this field's counts, keeping the chosen names/choices
                foreach (var gv in Rule.Grouping.Values) gv.Count = 0;
                // Keyed by the normalised key; settings that share a key collapse to the first, so
                // ToDictionary never sees a duplicate key.
                var existing = Rule.Grouping.Values
                    .GroupBy(v => GroupingEngine.Key(v.Value))
                    .ToDictionary(g => g.Key, g => g.First());

                // A value matching an existing setting only updates its count, and an unseen one
                // is appended. Values with an empty key are skipped here, because UnknownCount
                // already counts them.
                foreach (var (value, count) in found)
                {
                    var key = GroupingEngine.Key(value);
                    if (string.IsNullOrEmpty(key)) continue;
                    if (existing.TryGetValue(key, out var setting)) setting.Count = count;
                    else Rule.Grouping.Values.Add(new GroupValueSetting { Value = value, Count = count });
                }

                // For example, 5 documents, values "A" and "B", and 1 without a value give "5
                // documents in the sample · 2 different values · 1 without a value".
                var groupCount = found.Count(v => !string.IsNullOrEmpty(GroupingEngine.Key(v.Value)));
                GroupStatus = $"{splits.Count} document{(splits.Count != 1 ? "s" : "")} in the sample · {groupCount} different value{(groupCount != 1 ? "s" : "")}"
                              + (UnknownCount > 0 ? $" · {UnknownCount} without a value" : "");
                UpdateGroupPreview();
            }
            catch (Exception ex)
            {
                // Logged with the exception, and the message is shown in the status line instead
                // of a dialog.
                _logger.Error($"Reading group values failed: {ex.Message}", ex);
                GroupStatus = "Could not read the sample: " + ex.Message;
            }
            finally
            {
                IsReadingValues = false;
            }
        }

        /// <summary>
        /// Set for the duration of ReadGroupValuesAsync.
        /// </summary>
        [ObservableProperty]
        private bool _isReadingValues;

        /// <summary>Draws a preview of the actual output from the last sample run.</summary>
        private void UpdateGroupPreview()
        {
            // Runs on every grouping or value-setting change, so it starts from an empty list each
            // time. With no splits or no field, the summary is blanked too.
            GroupPreview.Clear();
            if (_lastSplits == null || _lastSplits.Count == 0 || string.IsNullOrWhiteSpace(Rule.Grouping.Field))
            {
                GroupSummary = "";
                return;
            }
            // GroupingEngine.Plan applies the current filters and options to the stored splits, so
            // toggling a value updates the preview without re-reading the PDF.
            var plan = GroupingEngine.Plan(_lastSplits, Rule.Grouping);
            // Output names are built from the sample's file name without its extension; "document"
            // is used when no path is set.
            var baseName = System.IO.Path.GetFileNameWithoutExtension(SamplePdfPath ?? "document");
            foreach (var g in plan.Groups)
                GroupPreview.Add(new GroupPreviewItem
                {
                    Name = GroupingEngine.OutputName(Rule.Grouping, g, baseName),
                    Count = g.Items.Count,
                    IsUnknown = g.IsUnknown
                });
            // FilePerValue writes files; every other output mode is summarised as folders.
            var kind = Rule.Grouping.Output == GroupingOutput.FilePerValue ? "file" : "folder";
            // Documents dropped by the value filter plus those skipped for having no value. For
            // example, 4 groups with 3 such documents read "4 folders · 3 document(s) left out".
            var left = plan.Excluded + plan.UnknownSkipped;
            GroupSummary = $"{plan.Groups.Count} {kind}{(plan.Groups.Count != 1 ? "s" : "")}"
                           + (left > 0 ? $" · {left} document(s) left out" : "");
        }

        /// <summary>
        /// The parameter comes as a string; only the exact text "false" clears Include, and
        /// anything else, including null, sets it on every value.
        /// </summary>
        [RelayCommand]
        private void IncludeAllValues(string? on)
        {
            var state = on != "false";
            foreach (var gv in Rule.Grouping.Values) gv.Include = state;
        }

        /// <summary>
        /// Appends at the end of the name pattern; a null or empty placeholder changes nothing.
        /// </summary>
        [RelayCommand]
        private void InsertGroupPlaceholder(string? placeholder)
        {
            if (string.IsNullOrEmpty(placeholder)) return;
            Rule.Grouping.NamePattern = Rule.Grouping.NamePattern + placeholder;
        }

        /// <summary>
        /// New tags get the number count + 1 in their name, search on any page and look at the
        /// whole page region.
        /// </summary>
        [RelayCommand]
        private void AddTag()
        {
            var newTag = new SplitTag
            {
                Name = $"Tag{Rule.Tags.Count + 1}",
                SearchText = "Enter search text",
                Position = TagPosition.AnyPage,
                Region = PageRegion.Entire
            };

            Rule.Tags.Add(newTag);
            // Selecting the new tag enables the remove, move and duplicate commands for it.
            SelectedTag = newTag;
            _logger.Info($"Added new tag: {newTag.Name}");
        }

        /// <summary>
        /// After removal, the selection moves to the first remaining tag, or to null when none are
        /// left, which disables the tag commands.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditTag))]
        private void RemoveTag()
        {
            if (SelectedTag == null)
                return;

            var tagName = SelectedTag.Name;
            Rule.Tags.Remove(SelectedTag);
            SelectedTag = Rule.Tags.FirstOrDefault();
            _logger.Info($"Removed tag: {tagName}");
        }

        /// <summary>
        /// Move raises CollectionChanged, and the constructor's handlers then re-check both move
        /// commands and rebuild the picker.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanMoveTagUp))]
        private void MoveTagUp()
        {
            if (SelectedTag == null)
                return;

            var index = Rule.Tags.IndexOf(SelectedTag);
            if (index > 0)
            {
                Rule.Tags.Move(index, index - 1);
            }
        }

        /// <summary>
        /// The last tag cannot move down; the index check mirrors CanMoveTagDown.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanMoveTagDown))]
        private void MoveTagDown()
        {
            if (SelectedTag == null)
                return;

            var index = Rule.Tags.IndexOf(SelectedTag);
            if (index < Rule.Tags.Count - 1)
            {
                Rule.Tags.Move(index, index + 1);
            }
        }

        /// <summary>
        /// The clone is appended at the end of the list, not next to the original, and becomes the
        /// selection.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditTag))]
        private void DuplicateTag()
        {
            if (SelectedTag == null)
                return;

            var duplicate = SelectedTag.Clone();
            Rule.Tags.Add(duplicate);
            SelectedTag = duplicate;
            _logger.Info($"Duplicated tag: {SelectedTag.Name}");
        }

        /// <summary>
        /// The path is stored on both the view model and the rule, so the chosen sample is saved
        /// with the rule. Any failure is logged and shown in a message box.
        /// </summary>
        [RelayCommand]
        private async Task BrowseSamplePdfAsync()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = Loc.T("PDF files (*.pdf)|*.pdf|All files (*.*)|*.*"),
                    Title = Loc.T("Select Sample PDF")
                };

                if (dialog.ShowDialog() == true)
                {
                    SamplePdfPath = dialog.FileName;
                    Rule.SamplePdfPath = dialog.FileName;
                    await LoadPdfPreviewAsync();
                    _logger.Success($"Loaded sample PDF: {dialog.FileName}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to load sample PDF: {ex.Message}", ex);
                AppMessage.Show($"Failed to load sample PDF: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A missing file resets the preview and sets TotalPages to 0, which disables next and
        /// last.
        /// </summary>
        private async Task LoadPdfPreviewAsync()
        {
            if (string.IsNullOrWhiteSpace(SamplePdfPath) || !System.IO.File.Exists(SamplePdfPath))
            {
                PreviewImage = null;
                TotalPages = 0;
                return;
            }

            try
            {
                IsLoadingPreview = true;
                // Page count is set before rendering, because the page range checks and the
                // next/last commands depend on it; a new sample starts at its first page.
                TotalPages = _pdfRenderer.GetPageCount(SamplePdfPath);
                // When the page was not already 1, this setter also starts a render through
                // OnCurrentPageNumberChanged. When it was already 1, no change event fires, which
                // is why the render below is awaited explicitly.
                CurrentPageNumber = 1;
                await UpdatePreviewImageAsync();
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to load PDF preview: {ex.Message}", ex);
                // An 800×1000 placeholder image replaces the preview, and TotalPages returns to 0.
                PreviewImage = _pdfRenderer.CreateErrorPlaceholder("Failed to load PDF", 800, 1000);
                TotalPages = 0;
            }
            finally
            {
                IsLoadingPreview = false;
            }
        }

        /// <summary>
        /// Nothing is rendered before a page count is known.
        /// </summary>
        private async Task UpdatePreviewImageAsync()
        {
            if (string.IsNullOrWhiteSpace(SamplePdfPath) || TotalPages == 0)
                return;

            try
            {
                IsLoadingPreview = true;

                // Render at the screen's actual DPI so a HiDPI monitor gets a
                // pixel-crisp page (otherwise the bitmap would be stretched
                // and look blurry).
                double dpiScale = 1;
                // Uses the active window, or the main window when none is active, to find the
                // monitor scale.
                var window = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
                             ?? Application.Current?.MainWindow;
                if (window != null)
                    dpiScale = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
                // For example, a scale of 1.5 gives Math.Round(150 × 1.5) = 225 DPI.
                var renderDpi = (int)Math.Round(150 * dpiScale); // 150 = good targeting quality

                // Render the current page
                var bitmapSource = await _pdfRenderer.RenderPageAsync(SamplePdfPath, CurrentPageNumber, renderDpi);
                // Only a scale noticeably above 1 passes through WithDpiScale; at 100% scaling the
                // rendered image is used as is.
                PreviewImage = dpiScale > 1.01 && bitmapSource is BitmapSource bs
                    ? PdfRenderService.WithDpiScale(bs, dpiScale)
                    : bitmapSource;
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to render page {CurrentPageNumber}: {ex.Message}", ex);
                PreviewImage = _pdfRenderer.CreateErrorPlaceholder($"Error rendering page {CurrentPageNumber}", 800, 1000);
            }
            finally
            {
                IsLoadingPreview = false;
            }
        }

        /// <summary>
        /// Shares the previous-page check, so it is enabled only when not already on page 1.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
        private async Task GoToFirstPageAsync()
        {
            // The setter already starts a render through OnCurrentPageNumberChanged when the page
            // actually changes; the awaited call renders again.
            CurrentPageNumber = 1;
            await UpdatePreviewImageAsync();
        }

        [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
        private async Task GoToPreviousPageAsync()
        {
            if (CurrentPageNumber > 1)
            {
                CurrentPageNumber--;
                await UpdatePreviewImageAsync();
            }
        }

        [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
        private async Task GoToNextPageAsync()
        {
            if (CurrentPageNumber < TotalPages)
            {
                CurrentPageNumber++;
                await UpdatePreviewImageAsync();
            }
        }

        /// <summary>
        /// Shares the next-page check, so it is enabled only when not already on the last page.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
        private async Task GoToLastPageAsync()
        {
            CurrentPageNumber = TotalPages;
            await UpdatePreviewImageAsync();
        }

        /// <summary>
        /// Runs the full analysis on the sample and reports the result in a message box. A missing
        /// sample or an invalid rule is reported as a warning instead.
        /// </summary>
        [RelayCommand]
        private async Task TestRuleAsync()
        {
            if (string.IsNullOrWhiteSpace(SamplePdfPath) || !System.IO.File.Exists(SamplePdfPath))
            {
                AppMessage.Show("Please select a sample PDF file first.", "No Sample PDF",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var (valid, errors) = Rule.Validate();
            if (!valid)
            {
                AppMessage.Show("The rule can't run yet:\n\n• " + string.Join("\n• ", errors),
                    "Rule not complete", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IsLoadingPreview = true;
                var splits = await _ruleExecutor.AnalyzePdfAsync(SamplePdfPath, Rule);

                if (splits.Any())
                {
                    // Lists at most the first 10 split points.
                    var message = $"Rule analysis complete!\n\n" +
                                  $"Found {splits.Count} split points:\n" +
                                  string.Join("\n", splits.Take(10).Select(sp =>
                                      $"- Pages {sp.StartPage}-{sp.EndPage}: {sp.SuggestedFilename}"));

                    // For example, 14 split points end the message with "... and 4 more".
                    if (splits.Count > 10)
                        message += $"\n... and {splits.Count - 10} more";

                    // Grouping is reported only when it is enabled and has a field. The test's
                    // splits then also become the source of the group preview.
                    if (Rule.Grouping.Enabled && !string.IsNullOrWhiteSpace(Rule.Grouping.Field))
                    {
                        _lastSplits = splits;
                        UpdateGroupPreview();
                        var plan = GroupingEngine.Plan(splits, Rule.Grouping);
                        // Uses the picker's display name, falling back to the raw field key when
                        // nothing is selected; at most 10 groups are listed.
                        message += $"\n\nGrouped by {SelectedGroupField?.Name ?? Rule.Grouping.Field} into {plan.Groups.Count}:\n" +
                                   string.Join("\n", plan.Groups.Take(10).Select(g => $"- {g.Name}: {g.Items.Count} document(s)"));
                        if (plan.Excluded > 0) message += $"\n({plan.Excluded} left out by the filter)";
                    }

                    AppMessage.Show(message, "Test Results", MessageBoxButton.OK, MessageBoxImage.Information);
                    _logger.Success($"Rule test completed: {splits.Count} split points found");
                }
                else
                {
                    AppMessage.Show("No split points found with current rule configuration.", "Test Results",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    _logger.Info("Rule test completed: No split points found");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to test rule: {ex.Message}", ex);
                AppMessage.Show($"Failed to test rule: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoadingPreview = false;
            }
        }

        /// <summary>
        /// Fills the visible error list and reports the outcome in a message box; a non-empty list
        /// then switches on live re-validation.
        /// </summary>
        [RelayCommand]
        private void ValidateRule()
        {
            var (isValid, errors) = Rule.Validate();

            ValidationErrors.Clear();
            foreach (var error in errors)
            {
                ValidationErrors.Add(error);
            }

            HasValidationErrors = !isValid;

            if (isValid)
            {
                AppMessage.Show("Rule validation passed!", "Validation Success",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                AppMessage.Show($"Rule validation failed:\n\n{string.Join("\n", errors)}", "Validation Failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Remove and duplicate only need a selection.
        /// </summary>
        private bool CanEditTag() => SelectedTag != null;

        /// <summary>
        /// Up requires the selected tag to sit after index 0; down requires it to sit before the
        /// last index.
        /// </summary>
        private bool CanMoveTagUp() =>
            SelectedTag != null && Rule.Tags.IndexOf(SelectedTag) > 0;

        private bool CanMoveTagDown() =>
            SelectedTag != null && Rule.Tags.IndexOf(SelectedTag) < Rule.Tags.Count - 1;

        /// <summary>
        /// Used by both the first-page and previous-page commands.
        /// </summary>
        private bool CanGoToPreviousPage() => CurrentPageNumber > 1;

        private bool CanGoToNextPage() => CurrentPageNumber < TotalPages;

        /// <summary>
        /// Re-validates only while errors are showing. Once the rule validates, the list empties
        /// and later changes are no longer checked until ValidateRule runs again.
        /// </summary>
        private void OnRulePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Re-validate when rule changes
            if (ValidationErrors.Any())
            {
                var (isValid, errors) = Rule.Validate();
                ValidationErrors.Clear();
                foreach (var error in errors)
                {
                    ValidationErrors.Add(error);
                }
                HasValidationErrors = !isValid;
            }
        }

        /// <summary>
        /// Extracts text from a selected region and returns it
        /// </summary>
        public async Task<string> ExtractTextFromSelectionAsync(double x1, double y1, double x2, double y2)
        {
            if (string.IsNullOrWhiteSpace(SamplePdfPath) || CurrentPageNumber < 1)
                return string.Empty;

            try
            {
                // The overlay hands over full-page normalized coords — query
                // the page directly.
                string text = await _pdfRenderer.GetTextFromRectangleNormalizedAsync(
                    SamplePdfPath, CurrentPageNumber, x1, y1, x2, y2, useOcr: false);

                // Fall back to region-based extraction if nothing found directly
                if (string.IsNullOrWhiteSpace(text))
                {
                    // Picks a third of the page from the selection's vertical centre. For example,
                    // y 0.1 to 0.3 gives centre 0.2, so Top; 0.5 gives Middle; 0.7 gives Bottom.
                    double centerY = (y1 + y2) / 2.0;
                    var region = centerY < 0.33 ? PageRegion.Top :
                                 centerY < 0.66 ? PageRegion.Middle : PageRegion.Bottom;
                    text = _pdfRenderer.GetTextFromRegion(SamplePdfPath, CurrentPageNumber, region);
                }

                // Never returns null to the overlay.
                return text ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to extract text from selection: {ex.Message}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds a new tag from a selection
        /// </summary>
        public void AddTagFromSelection(string tagName, string searchText, PageRegion region,
                                       double x1, double y1, double x2, double y2)
        {
            // A bare number (e.g. an ID) is matched by pattern: the search text
            // stays empty and the tag uses the \d+ regex, so the number is found
            // in the box whatever its digits are. Any other text is matched
            // case-insensitively as it was selected.
            bool numeric = System.Text.RegularExpressions.Regex.IsMatch(searchText ?? "", @"^\d+$");
            // For example, "12345" yields an empty SearchText with UseRegex on and the pattern
            // \d+, while "12A45" fails ^\d+$ and is kept as plain search text. The box coordinates
            // are stored, and MustExist is set.
            var tag = new SplitTag
            {
                Name = tagName,
                SearchText = numeric ? string.Empty : searchText,
                Position = TagPosition.AnyPage,
                Region = region,
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                CaseSensitive = false,
                UseRegex = numeric,
                RegexPattern = numeric ? @"\d+" : string.Empty,
                MustExist = true
            };

            // The new tag becomes the selection, so the tag commands act on it.
            Rule.Tags.Add(tag);
            SelectedTag = tag;
            _logger.Success($"Created tag '{tagName}' from selection");
        }

        /// <summary>Toggles auto-detect and loads text blocks for the current page</summary>
        [RelayCommand]
        private async Task ToggleAutoDetectAsync()
        {
            AutoDetectEnabled = !AutoDetectEnabled;
            if (AutoDetectEnabled)
            {
                await RefreshTextBlocksAsync();
                _logger.Info($"Auto-detect enabled: {TextBlocks.Count} blocks found");
            }
            else
            {
                TextBlocks.Clear();
                HasTextBlocks = false;
                _logger.Info("Auto-detect disabled");
            }
        }

        /// <summary>
        /// Pages outside 1..TotalPages are ignored. Both the render and the text-block refresh
        /// start without being awaited.
        /// </summary>
        partial void OnCurrentPageNumberChanged(int value)
        {
            if (value >= 1 && value <= TotalPages)
            {
                _ = UpdatePreviewImageAsync();
                if (AutoDetectEnabled) _ = RefreshTextBlocksAsync();
            }
        }

        /// <summary>
        /// Renders the page first only when no preview exists yet, then loads the blocks for the
        /// overlay.
        /// </summary>
        private async Task RefreshTextBlocksAndRenderAsync()
        {
            // Ensure the preview image is rendered first, then refresh the
            // auto-detect overlay.
            if (PreviewImage == null) await UpdatePreviewImageAsync();
            await RefreshTextBlocksAsync();
        }

        /// <summary>
        /// Turning it on refreshes blocks, and renders first if needed; turning it off empties the
        /// overlay.
        /// </summary>
        partial void OnAutoDetectEnabledChanged(bool value)
        {
            if (value)
            {
                _ = RefreshTextBlocksAndRenderAsync();
            }
            else
            {
                TextBlocks.Clear();
                HasTextBlocks = false;
                _logger.Info("Auto-detect disabled");
            }
        }

        /// <summary>
        /// For example, if refresh A takes version 3 and refresh B then takes 4, A returns after
        /// its await because 4 ≠ 3, and only B's blocks are added.
        /// </summary>
        public async Task RefreshTextBlocksAsync()
        {
            // Old blocks are cleared before the early return, so switching to a page or sample
            // with no text never leaves the previous page's boxes showing. Only the latest of
            // overlapping refreshes fills the list.
            int version = ++_textBlocksVersion;
            TextBlocks.Clear();
            HasTextBlocks = false;
            if (string.IsNullOrWhiteSpace(SamplePdfPath) || CurrentPageNumber < 1) return;
            try
            {
                // Detection runs on a worker thread. The code after the await then fills
                // TextBlocks, which is bound to the view.
                var blocks = await Task.Run(() => _pdfRenderer.GetTextBlocks(SamplePdfPath, CurrentPageNumber));
                if (version != _textBlocksVersion) return;
                // Each block's Text is replaced with its sanitized form before it is shown or used
                // for a tag.
                foreach (var b in blocks) { b.Text = b.SanitizedText(); TextBlocks.Add(b); }
                HasTextBlocks = TextBlocks.Count > 0;
                _logger.Info($"Auto-detect: {TextBlocks.Count} blocks found on page {CurrentPageNumber}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Auto-detect failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A plain click proposes a tag, and a shift-click proposes a macro; a null block is
        /// ignored.
        /// </summary>
        public void OnTextBlockClicked(TextBlock block)
        {
            if (block == null) return;
            AddTagOrMacro(block, isMacro: false);
        }

        public void OnTextBlockShiftClicked(TextBlock block)
        {
            if (block == null) return;
            AddTagOrMacro(block, isMacro: true);
        }

        /// <summary>
        /// Opens the selection dialog pre-filled with the block's text and box, with the proposed
        /// name pre-selected so typing replaces it. With two macros, the proposed name is
        /// "Macro_3". Macros are added directly, so they skip the numeric-to-regex handling of
        /// AddTagFromSelection and ignore the region choice.
        /// </summary>
        private void AddTagOrMacro(TextBlock block, bool isMacro)
        {
            var dlg = new PDFToolkit.Views.TextSelectionDialog(block.Text, block.X1, block.Y1, block.X2, block.Y2);
            dlg.TagNameTextBox.Text = isMacro ? "Macro_" + (Rule.Macros.Count + 1) : GenerateTagName(block.Text);
            dlg.TagNameTextBox.SelectAll();
            dlg.Title = isMacro ? "Add Macro" : "Create Tag";

            if (dlg.ShowDialog() == true)
            {
                if (isMacro)
                {
                    Rule.Macros.Add(new TextMacro
                    {
                        Name = dlg.TagName, X1 = dlg.X1, Y1 = dlg.Y1, X2 = dlg.X2, Y2 = dlg.Y2,
                        SearchText = dlg.SearchText
                    });
                    _logger.Success($"Added macro '{dlg.TagName}'");
                }
                else
                {
                    AddTagFromSelection(dlg.TagName, dlg.SearchText, dlg.SelectedRegion,
                                        dlg.X1, dlg.Y1, dlg.X2, dlg.Y2);
                }
            }
        }

        /// <summary>
        /// The name depends only on the tag count; for example, three existing tags give "Tag_4".
        /// </summary>
        private string GenerateTagName(string text)
        {
            return $"Tag_{Rule.Tags.Count + 1}";
        }
    }
}
