/*
 * Backs a WPF screen that compresses PDFs: paths arrive by drag-drop or a file dialog, are
 * filtered into Files, and Compress sends them one at a time through PdfCompressorService before
 * BuildSummary totals the results. IsProcessing is the shared gate, so adding, removing and
 * clearing files do nothing while a run is active. Cancel sets _cancelRequested and stops the
 * service; the loop reads that flag between files and when labelling a failure. Computed
 * properties that depend on Files are refreshed by a CollectionChanged handler set up in the
 * constructor.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Utils;

namespace PDFToolkit.ViewModels;

public partial class CompressorViewModel : ObservableObject, IFileDropTarget
{
    private readonly PdfCompressorService _service = new();
    private readonly Logger _logger = Logger.Instance;
    /// <summary>
    /// Cleared at the start of each run. Because it is only checked before each file, the file in
    /// progress is stopped by _service.Cancel(), not by this flag. The flag also decides whether a
    /// failed item reads "Cancelled" and which status text BuildSummary shows.
    /// </summary>
    private bool _cancelRequested;

    public ObservableCollection<CompressFileItem> Files { get; } = new();

    /// <summary>
    /// Raising IsCustom on a level change lets the view show or hide the custom DPI and quality
    /// inputs.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsCustom))]
    private CompressionLevel _level = CompressionLevel.Recommended;
    [ObservableProperty] private int _customDpi = 150;
    [ObservableProperty] private int _customQuality = 72;
    [ObservableProperty] private bool _convertToGrayscale;
    [ObservableProperty] private bool _removeHiddenData = true;
    /// <summary>
    /// OutputToFolder is the inverse of this field, so both bindings must be notified together.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(OutputToFolder))]
    private bool _outputNextToOriginal = true;
    [ObservableProperty] private string _outputFolder = "";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCompress))]
    private bool _isProcessing;
    [ObservableProperty] private bool _hasResults;
    [ObservableProperty] private string _summaryTitle = "";
    [ObservableProperty] private string _summaryDetail = "";
    [ObservableProperty] private string _statusText = "Add PDF files to compress.";

    public bool OutputToFolder
    {
        get => !OutputNextToOriginal;
        set => OutputNextToOriginal = !value;
    }

    public bool IsCustom => Level == CompressionLevel.Custom;
    public bool HasFiles => Files.Count > 0;
    public bool CanCompress => HasFiles && !IsProcessing;
    /// <summary>
    /// Two files of 1,500,000 and 600,000 bytes sum to 2,100,000, which gives "2 files · 2.0 MB".
    /// </summary>
    public string FilesSummary => Files.Count == 0 ? "" : $"{Files.Count} file{(Files.Count == 1 ? "" : "s")} · {FormatSize(Files.Sum(f => f.OriginalSize))}";
    public string CompressButtonText => Files.Count > 1 ? $"Compress {Files.Count} PDFs" : "Compress PDF";

    public CompressorViewModel()
    {
        // The generated property code cannot see changes inside Files, so every add, remove or
        // clear re-raises each property derived from the collection.
        Files.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasFiles));
            OnPropertyChanged(nameof(CanCompress));
            OnPropertyChanged(nameof(FilesSummary));
            OnPropertyChanged(nameof(CompressButtonText));
        };
    }

    /// <summary>
    /// Below 1024 bytes the size is shown in plain bytes, KB has no decimals, MB has one and GB has
    /// two; for example 1,300 gives "1 KB" and 5,242,880 gives "5.0 MB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024 * 1024) return bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024.0:F0} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    void IFileDropTarget.LoadFile(string filePath) => AddFiles(new[] { filePath });

    /// <summary>
    /// Skips paths that don't exist, don't end in .pdf, or already appear in Files (compared
    /// case-insensitively). Items whose constructor throws are dropped silently. Clearing
    /// HasResults hides the summary of the previous run.
    /// </summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        if (IsProcessing) return;
        foreach (var p in paths)
        {
            if (!File.Exists(p) || !p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
            if (Files.Any(f => string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))) continue;
            try { Files.Add(new CompressFileItem(p)); } catch { /* ignore unreadable */ }
        }
        HasResults = false;
        StatusText = HasFiles ? "Choose a compression level, then press Compress." : "Add PDF files to compress.";
    }

    [RelayCommand]
    private void BrowseFiles()
    {
        var dlg = new OpenFileDialog { Filter = Loc.T("PDF Files (*.pdf)|*.pdf"), Multiselect = true, Title = Loc.T("Choose PDFs to compress") };
        if (dlg.ShowDialog() == true) AddFiles(dlg.FileNames);
    }

    [RelayCommand]
    private void RemoveFile(CompressFileItem? item)
    {
        if (item != null && !IsProcessing) Files.Remove(item);
        // The summary stays visible after single removals and is hidden only once the list is
        // empty.
        if (!HasFiles) HasResults = false;
    }

    [RelayCommand]
    private void ClearFiles()
    {
        if (IsProcessing) return;
        Files.Clear();
        HasResults = false;
        StatusText = "Add PDF files to compress.";
    }

    [RelayCommand]
    private void ChooseFolder()
    {
        var dlg = new VistaFolderBrowserDialog { Description = Loc.T("Save compressed PDFs to") };
        if (dlg.ShowDialog() == true)
        {
            OutputFolder = dlg.SelectedPath;
            OutputNextToOriginal = false;
        }
    }

    [RelayCommand]
    private void SetLevel(CompressionLevel level) => Level = level;

    /// <summary>
    /// A preset supplies DPI, quality and downsample threshold. The custom path takes only DPI and
    /// quality, leaving the threshold at the type's own default. The grayscale and hidden-data
    /// toggles are layered on in both cases.
    /// </summary>
    private CompressionSettings CurrentSettings()
    {
        var baseSettings = Level != CompressionLevel.Custom
            ? CompressionSettings.For(Level)
            : new CompressionSettings { TargetDpi = CustomDpi, JpegQuality = CustomQuality };
        return new CompressionSettings
        {
            TargetDpi = baseSettings.TargetDpi,
            JpegQuality = baseSettings.JpegQuality,
            DownsampleThreshold = baseSettings.DownsampleThreshold,
            ConvertToGrayscale = ConvertToGrayscale,
            RemoveExtras = RemoveHiddenData
        };
    }

    /// <summary>
    /// If folder output is chosen but OutputFolder is blank, this falls back to the source file's
    /// directory. Names never overwrite: report.pdf becomes report_compressed.pdf, then
    /// "report_compressed (2).pdf", "(3)" and so on. Because it runs just before each file is
    /// compressed, outputs written earlier in the same run also count as taken.
    /// </summary>
    private string OutputFor(CompressFileItem item)
    {
        var dir = OutputNextToOriginal || string.IsNullOrWhiteSpace(OutputFolder)
            ? Path.GetDirectoryName(item.Path)
            : OutputFolder;
        var @base = Path.GetFileNameWithoutExtension(item.Path) + "_compressed";
        var candidate = Path.Combine(dir, @base + ".pdf");
        int n = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(dir, $"{@base} ({n}).pdf");
            n++;
        }
        return candidate;
    }

    [RelayCommand]
    private async Task Compress()
    {
        if (!CanCompress) return;

        // ChooseFolder changes OutputFolder only when the dialog is confirmed, so a dismissed
        // dialog that leaves it blank aborts the run.
        if (OutputToFolder && (string.IsNullOrWhiteSpace(OutputFolder) || !Directory.Exists(OutputFolder)))
        {
            ChooseFolder();
            if (string.IsNullOrWhiteSpace(OutputFolder)) return;
        }

        IsProcessing = true;
        HasResults = false;
        _cancelRequested = false;
        // Settings are captured once, so changing options mid-run does not affect files still
        // waiting.
        var settings = CurrentSettings();

        // Resetting every item first keeps results from an earlier run from mixing with this one.
        foreach (var item in Files)
        {
            item.Status = CompressFileStatus.Waiting;
            item.Progress = 0;
            item.ResultText = "";
            item.DetailText = "";
        }

        try
        {
            // Looping over a copy keeps a change to Files from invalidating the enumeration.
            foreach (var item in Files.ToList())
            {
                if (_cancelRequested) break;
                item.Status = CompressFileStatus.Compressing;
                StatusText = "Compressing " + item.Name + "…";

                // Progress<T> created here posts its callbacks through the UI synchronization
                // context, so item.Progress is updated on the dispatcher thread.
                var progress = new Progress<int>(p => item.Progress = p);
                var r = await _service.CompressAsync(item.Path, OutputFor(item), settings, progress);

                // A cancel during a file comes back as a failed result. It is labelled
                // "Cancelled", and the loop then breaks at the next check.
                if (!r.Success)
                {
                    item.Status = CompressFileStatus.Failed;
                    item.ResultText = _cancelRequested ? "Cancelled" : "Failed";
                    item.DetailText = r.Error;
                    continue;
                }

                item.OutputPath = r.OutputPath;
                item.CompressedSize = r.CompressedSize;

                // Already optimized: best-effort output, but nothing meaningful to celebrate.
                if (r.AlreadyOptimized)
                {
                    item.Status = CompressFileStatus.AlreadyOptimized;
                    item.ResultText = "Already optimized";
                    item.DetailText = "This file can't get smaller at this level — a copy of the original was saved.";
                    continue;
                }

                item.Status = CompressFileStatus.Done;
                item.ResultText = $"−{r.ReductionPercent}%";

                var notes = new List<string>();
                if (r.ImagesDownsampled > 0) notes.Add($"{r.ImagesDownsampled} image{(r.ImagesDownsampled == 1 ? "" : "s")} resized");
                if (r.ImagesRecompressed > 0) notes.Add($"{r.ImagesRecompressed} re-encoded");
                // With 3 images downsampled and 1 recompressed, the detail reads "3 images resized
                // · 1 re-encoded".
                if (notes.Count == 0) notes.Add("structure optimized");
                item.DetailText = string.Join(" · ", notes);
            }

            // This runs only if the loop finishes without throwing. The finally block clears
            // IsProcessing either way, which makes CanCompress true again.
            BuildSummary();
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private void BuildSummary()
    {
        // Already-optimized files count toward the totals because a copy was written and
        // CompressedSize is set. For example, 10 MB before and 4 MB after saves 6 MB, shown as 60%
        // smaller.
        var done = Files.Where(f => f.Status is CompressFileStatus.Done or CompressFileStatus.AlreadyOptimized).ToList();
        if (done.Count == 0)
        {
            // The failure message appears only when the run was not cancelled and at least one
            // item failed; otherwise the text is "Cancelled.".
            StatusText = !_cancelRequested && Files.Any(f => f.Status == CompressFileStatus.Failed) ? "Compression failed — see the file list." : "Cancelled.";
            return;
        }

        long before = done.Sum(f => f.OriginalSize);
        long after = done.Sum(f => f.CompressedSize);
        long saved = before - after;
        int pct = before > 0 ? (int)Math.Round(saved * 100.0 / before) : 0;

        SummaryTitle = saved > 0 ? "You saved " + FormatSize(saved) : "Already as small as it gets";
        SummaryDetail = saved > 0
            ? $"{FormatSize(before)} → {FormatSize(after)}  ·  {pct}% smaller"
            : "These files were already well optimized.";
        HasResults = true;
        StatusText = $"Done — {done.Count} of {Files.Count} file{(Files.Count == 1 ? "" : "s")} compressed.";
    }

    [RelayCommand]
    private void Cancel()
    {
        // The flag stops the loop from starting further files, while the service call targets the
        // file currently being compressed.
        _cancelRequested = true;
        _service.Cancel();
        StatusText = "Cancelling…";
    }

    [RelayCommand]
    private void OpenOutputFolder()
    {
        // Explorer opens with the first item that has an output path selected. Errors from
        // starting the process are ignored.
        var firstOutput = Files.FirstOrDefault(f => !string.IsNullOrEmpty(f.OutputPath))?.OutputPath;
        if (firstOutput == null) return;
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + firstOutput + "\""); } catch { }
    }

    [RelayCommand]
    private void OpenFile(CompressFileItem? item)
    {
        // Unlike ShowInFolder, this checks that the output still exists before passing it to the
        // shell.
        if (item == null || string.IsNullOrEmpty(item.OutputPath) || !System.IO.File.Exists(item.OutputPath)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.OutputPath) { UseShellExecute = true }); } catch { }
    }

    [RelayCommand]
    private void ShowInFolder(CompressFileItem? item)
    {
        if (item == null || string.IsNullOrEmpty(item.OutputPath)) return;
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + item.OutputPath + "\""); } catch { }
    }
}
