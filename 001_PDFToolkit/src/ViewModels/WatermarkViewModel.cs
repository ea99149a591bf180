/*
 * Runs the watermark screen: the list of PDFs, the text or image settings, a live preview of the
 * first file, and the batch run that writes results. A setting change reaches SchedulePreview
 * through the PropertyChanged switch. SchedulePreview restarts a 160 ms timer, so a burst of edits
 * leads to one RefreshPreviewAsync call. A change to Files reloads the preview source off the UI
 * thread. A shared _previewVersion counter lets each async load or render drop its result once a
 * newer one has started. Apply snapshots the settings, asks where to save, then passes each file
 * to WatermarkService in list order.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Views;

namespace PDFToolkit.ViewModels
{
    public partial class WatermarkViewModel : ObservableObject, IFileDropTarget
    {
        /// <summary>
        /// The same service renders previews inside Task.Run and writes files in Apply. Its static
        /// SelectPages also checks the page range.
        /// </summary>
        private readonly WatermarkService _service = new WatermarkService();

        public ObservableCollection<WatermarkFileItem> Files { get; } =
            new ObservableCollection<WatermarkFileItem>();

        /// <summary>
        /// IsText and IsImage act as a pair. Setting one to true switches Kind, and setting false
        /// is ignored, so unchecking one option never leaves Kind unset. Kind's change notifies
        /// both properties.
        /// </summary>
        public bool IsText
        {
            get => Kind == WatermarkKind.Text;
            set { if (value) Kind = WatermarkKind.Text; }
        }
        public bool IsImage
        {
            get => Kind == WatermarkKind.Image;
            set { if (value) Kind = WatermarkKind.Image; }
        }
        /// <summary>
        /// Becomes true once LoadImage has set a preview; ImagePreview's change notifies this
        /// property.
        /// </summary>
        public bool HasImage => ImagePreview != null;

        // Text tab
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsText), nameof(IsImage))]
        private WatermarkKind _kind = WatermarkKind.Text;

        [ObservableProperty]
        private string _text = "CONFIDENTIAL";

        [ObservableProperty]
        private string _fontFamily = "Segoe UI";

        [ObservableProperty]
        private bool _bold = true;

        /// <summary>
        /// Assigned through the field in the constructor, so no change handler runs there.
        /// CurrentSettings reads its Color, so it must hold a value whenever a preview or Apply
        /// runs.
        /// </summary>
        [ObservableProperty]
        private ColorChoice _selectedColor;

        // Image tab
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasImage))]
        private ImageSource _imagePreview;

        [ObservableProperty]
        private string _imageName = "";

        /// <summary>
        /// Bytes handed to the service. They are the file as read for PNG and JPEG, or a PNG
        /// re-encoded by LoadImage for other formats. The field is null until an image loads, and
        /// Apply checks for that before an image run.
        /// </summary>
        private byte[] _imageBytes;

        // Shared
        [ObservableProperty]
        private double _sizePercent = 60;

        /// <summary>
        /// Size, opacity and tile spacing are kept as percents and divided by 100 in
        /// CurrentSettings, so 25 here becomes Opacity 0.25.
        /// </summary>
        [ObservableProperty]
        private double _opacityPercent = 25;

        [ObservableProperty]
        private double _rotation = 45;

        [ObservableProperty]
        private WatermarkAnchor _anchor = WatermarkAnchor.Center;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSingle))]
        private bool _tile;

        [ObservableProperty]
        private double _tileSpacingPercent = 60;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(OverContent))]
        private bool _behindContent;

        // Pages
        [ObservableProperty, NotifyPropertyChangedFor(nameof(UsePageRange))]
        private bool _allPages = true;

        [ObservableProperty]
        private string _pageRange = "";

        /// <summary>
        /// Set by RefreshPreviewAsync from WatermarkService.SelectPages, so range mistakes show
        /// before Apply. It stays empty while AllPages is on or before a page count is known.
        /// </summary>
        [ObservableProperty]
        private string _pageRangeError = "";

        /// <summary>
        /// IsSingle, OverContent and UsePageRange are inverted views of Tile, BehindContent and
        /// AllPages, so each of two exclusive options can bind to a bool. They store nothing; their
        /// notifications come from the backing flags' NotifyPropertyChangedFor.
        /// </summary>
        public bool IsSingle
        {
            get => !Tile;
            set => Tile = !value;
        }
        public bool OverContent
        {
            get => !BehindContent;
            set => BehindContent = !value;
        }
        public bool UsePageRange
        {
            get => !AllPages;
            set => AllPages = !value;
        }

        // Preview
        [ObservableProperty]
        private ImageSource _previewImage;

        [ObservableProperty]
        private string _previewError = "";

        [ObservableProperty]
        private bool _isPreviewBusy;

        /// <summary>
        /// One-based page shown in the preview. Reset to 1 when a new source loads, and kept within
        /// 1..PreviewPageCount by the paging commands.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewPageText))]
        private int _previewPage = 1;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(PreviewPageText))]
        private int _previewPageCount;

        /// <summary>
        /// Rendered pixel size converted back to device-independent units: a 1400-pixel-wide bitmap
        /// at DpiScale 2 displays 700 wide.
        /// </summary>
        [ObservableProperty]
        private double _previewDisplayWidth;

        [ObservableProperty]
        private double _previewDisplayHeight;

        /// <summary>
        /// Size of the area the preview must fit. RefreshPreviewAsync multiplies it by DpiScale for
        /// the pixel budget, for example 700 × 1.5 = 1050 pixels.
        /// </summary>
        public double PreviewAreaWidth { get; set; } = 700;
        public double PreviewAreaHeight { get; set; } = 700;
        public double DpiScale { get; set; } = 1.0;

        /// <summary>
        /// Empty while no source is loaded (count 0), otherwise for example "Page 2 of 5".
        /// </summary>
        public string PreviewPageText =>
            PreviewPageCount == 0 ? "" : $"Page {PreviewPage} of {PreviewPageCount}";

        // Processing
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanApply))]
        private bool _isProcessing;

        /// <summary>
        /// Shows the results summary. Set true only when Apply marks at least one file; cleared
        /// when a run starts or files are added.
        /// </summary>
        [ObservableProperty]
        private bool _hasResults;

        [ObservableProperty]
        private string _summaryTitle = "";

        [ObservableProperty]
        private string _summaryDetail = "";

        [ObservableProperty]
        private string _statusText = "Add PDF files to watermark.";

        /// <summary>
        /// Fixed palette; the constructor selects the first entry as the starting colour.
        /// </summary>
        public ColorChoice[] Colors { get; } =
        {
            new ColorChoice("Red", Color.FromRgb(220, 38, 38)),
            new ColorChoice("Gray", Color.FromRgb(107, 114, 128)),
            new ColorChoice("Black", Color.FromRgb(17, 24, 39)),
            new ColorChoice("Blue", Color.FromRgb(37, 99, 235)),
            new ColorChoice("Green", Color.FromRgb(22, 163, 74)),
            new ColorChoice("Orange", Color.FromRgb(234, 88, 12))
        };

        /// <summary>
        /// Quick-pick texts for SetPresetCommand.
        /// </summary>
        public string[] TextPresets { get; } =
            { "CONFIDENTIAL", "DRAFT", "COPY", "سري", "نسخة", "مسودة", "سري للغاية" };

        /// <summary>
        /// Installed font family names, de-duplicated and sorted once when the view model is
        /// created.
        /// </summary>
        public string[] FontFamilies { get; } = Fonts.SystemFontFamilies
            .Select(f => f.Source).Distinct().OrderBy(n => n).ToArray();

        public bool HasFiles => Files.Count > 0;
        /// <summary>
        /// Re-raised on every collection change and IsProcessing change. Apply checks it again, so
        /// invoking Apply during a run returns at once.
        /// </summary>
        public bool CanApply => HasFiles && !IsProcessing;
        /// <summary>
        /// With three files this reads "Watermark 3 PDFs"; with one or none it reads "Add
        /// watermark".
        /// </summary>
        public string ApplyButtonText => Files.Count > 1
            ? $"Watermark {Files.Count} PDFs"
            : "Add watermark";
        public string FilesSummary =>
            $"{Files.Count} file{(Files.Count == 1 ? "" : "s")}";

        // ---------------- Preview generation ----------------

        private readonly DispatcherTimer _previewTimer;
        private byte[] _previewPdf; // bytes of the file the preview is built from
        /// <summary>
        /// Path of the file the preview source was last loaded for. LoadPreviewSourceAsync compares
        /// against it to skip repeat loads and to drop stale reads. Apply clears it to force a
        /// reload.
        /// </summary>
        private string _previewPdfPath;
        /// <summary>
        /// Bumped when a render starts and when a new source loads. A render whose captured value
        /// no longer matches discards its bitmap, its error and its busy-flag reset.
        /// </summary>
        private int _previewVersion;

        public WatermarkViewModel()
        {
            _selectedColor = Colors[0];

            // Debounce delay: renders start only after 160 ms with no further setting change.
            _previewTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(160)
            };
            _previewTimer.Tick += async (_, _) =>
            {
                // A DispatcherTimer repeats until stopped. Stopping first makes each schedule
                // produce exactly one render.
                _previewTimer.Stop();
                await RefreshPreviewAsync();
            };

            // Re-raises the properties that depend on Files.Count, then starts the preview source
            // load without awaiting it. That load returns early when the first file is unchanged,
            // so adding a second file does not reload.
            Files.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasFiles));
                OnPropertyChanged(nameof(CanApply));
                OnPropertyChanged(nameof(ApplyButtonText));
                OnPropertyChanged(nameof(FilesSummary));
                _ = LoadPreviewSourceAsync();
            };

            // The listed properties all change the rendered output or the page shown. ImagePreview
            // is included so that loading an image re-renders.
            PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(Kind):
                    case nameof(Text):
                    case nameof(Tile):
                    case nameof(Bold):
                    case nameof(FontFamily):
                    case nameof(SelectedColor):
                    case nameof(BehindContent):
                    case nameof(SizePercent):
                    case nameof(PreviewPage):
                    case nameof(OpacityPercent):
                    case nameof(Rotation):
                    case nameof(AllPages):
                    case nameof(Anchor):
                    case nameof(TileSpacingPercent):
                    case nameof(PageRange):
                    case nameof(ImagePreview):
                        SchedulePreview();
                        break;
                }
            };
        }

        /// <summary>
        /// Restarting the timer pushes the render 160 ms past the latest call. A slider firing
        /// every 50 ms therefore renders only once it pauses.
        /// </summary>
        public void SchedulePreview()
        {
            _previewTimer.Stop();
            _previewTimer.Start();
        }

        /// <summary>
        /// Snapshot passed to the service. Percents become fractions (SizePercent 60 gives
        /// SizeOfPage 0.6). An empty PageRange is sent whenever AllPages is set, whatever the text
        /// box holds. _imageBytes is passed as the same array.
        /// </summary>
        public WatermarkSettings CurrentSettings() => new WatermarkSettings
        {
            Kind = Kind,
            Text = Text,
            FontFamily = FontFamily,
            Bold = Bold,
            Color = SelectedColor.Color,
            ImageBytes = _imageBytes,
            SizeOfPage = SizePercent / 100,
            Opacity = OpacityPercent / 100,
            Rotation = Rotation,
            Anchor = Anchor,
            Tile = Tile,
            TileSpacing = TileSpacingPercent / 100,
            BehindContent = BehindContent,
            PageRange = AllPages ? "" : PageRange
        };

        // ---------------- Commands ----------------

        [RelayCommand]
        private void SetPreset(string text)
        {
            // Empty presets are ignored. Picking a preset also switches to a text watermark.
            if (!string.IsNullOrEmpty(text))
            {
                Kind = WatermarkKind.Text;
                Text = text;
            }
        }

        [RelayCommand]
        private void SetColor(ColorChoice c)
        {
            if (c != null) SelectedColor = c;
        }

        [RelayCommand]
        private void SetAnchor(WatermarkAnchor a)
        {
            // Choosing a position also turns tiling off, so a single placement is always active
            // afterwards.
            Anchor = a;
            Tile = false;
        }

        [RelayCommand]
        private void SetRotation(string deg)
        {
            // The parameter arrives as a string and is parsed with the current culture; "-45"
            // gives -45, and text that fails to parse leaves Rotation unchanged.
            if (double.TryParse(deg, out var value)) Rotation = value;
        }

        [RelayCommand]
        private void ChooseImage()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|" +
                         "*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff",
                Title = Loc.T("Choose a logo or stamp")
            };
            if (dlg.ShowDialog() == true) LoadImage(dlg.FileName);
        }

        /// <summary>
        /// Reads the file once. The same bytes feed a scaled-down on-screen bitmap and the bytes
        /// stored for the service. Every step that can throw runs before any field is assigned, so
        /// a failure leaves the previous image in place and only shows a warning.
        /// </summary>
        public void LoadImage(string path)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(bytes);
                // OnLoad decodes during EndInit, so the memory stream is not needed afterwards.
                // The 400-pixel decode width limits preview memory. Freeze makes the bitmap
                // immutable and usable from other threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 400;
                bitmap.EndInit();
                bitmap.Freeze();

                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
                {
                    // Re-encode other formats (bmp/gif/tif) to PNG so the PDF can embed them.
                    var frame = BitmapDecoder.Create(
                        new MemoryStream(bytes), BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad).Frames[0];
                    // Only Frames[0] is kept, so an animated GIF or a multi-page TIFF becomes a
                    // single still PNG.
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(frame));
                    using var ms = new MemoryStream();
                    encoder.Save(ms);
                    bytes = ms.ToArray();
                }

                _imageBytes = bytes;
                ImageName = Path.GetFileName(path);
                ImagePreview = bitmap;
                Kind = WatermarkKind.Image;

                // Sensible defaults for an image overlay.
                if (SizePercent > 40) SizePercent = 30;
                if (Rotation != 0) Rotation = 0;
            }
            catch (Exception ex)
            {
                AppMessage.Show("This image could not be opened: " + ex.Message,
                    "Watermark", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Dropped files go through AddFiles, so they pass the same extension and duplicate checks.
        /// </summary>
        void IFileDropTarget.LoadFile(string filePath) => AddFiles(new[] { filePath });

        /// <summary>
        /// Ignored while a run is in progress, so the list stays as Apply found it. A path is kept
        /// only if it exists, ends in .pdf in any case, and is not already listed; C:\A.pdf and
        /// c:\a.pdf count once. Each added item raises its own CollectionChanged. HasResults is
        /// cleared even when nothing was added.
        /// </summary>
        public void AddFiles(System.Collections.Generic.IEnumerable<string> paths)
        {
            if (IsProcessing) return;
            foreach (var p in paths)
            {
                if (!File.Exists(p) || !p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (Files.Any(f => string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase)))
                    continue;
                Files.Add(new WatermarkFileItem(p));
            }
            HasResults = false;
            StatusText = HasFiles
                ? "Adjust the watermark — the preview shows exactly what will be saved."
                : "Add PDF files to watermark.";
        }

        [RelayCommand]
        private void BrowseFiles()
        {
            var dlg = new OpenFileDialog
            {
                Filter = Loc.T("PDF Files (*.pdf)|*.pdf"),
                Multiselect = true,
                Title = Loc.T("Choose PDFs to watermark")
            };
            if (dlg.ShowDialog() == true) AddFiles(dlg.FileNames);
        }

        [RelayCommand]
        private void RemoveFile(WatermarkFileItem item)
        {
            // Removing the first file makes the next one the preview source through the
            // CollectionChanged handler.
            if (item != null && !IsProcessing) Files.Remove(item);
        }

        private async Task LoadPreviewSourceAsync()
        {
            // The preview always follows the first listed file; this is null when the list is
            // empty.
            var first = Files.FirstOrDefault()?.Path;
            // An unchanged first file needs no reload. For this reason, Apply nulls
            // _previewPdfPath after overwriting that file.
            if (first == _previewPdfPath) return;
            _previewPdfPath = first;
            // Clearing the old state before the read means a failed load shows no preview from the
            // previous first file; a render of it still running is dropped.
            _previewVersion++;
            IsPreviewBusy = false;
            _previewPdf = null;
            PreviewImage = null;
            PreviewPageCount = 0;
            // With an empty list, the state stays cleared and no render is scheduled.
            if (first == null) return;
            try
            {
                // Reading and parsing run on a pool thread. Only the page count is taken from the
                // parsed document, which is disposed at once; the raw bytes are kept for renders.
                var read = await Task.Run(() =>
                {
                    var bytes = File.ReadAllBytes(first);
                    using var doc = new iText.Kernel.Pdf.PdfDocument(
                        new iText.Kernel.Pdf.PdfReader(new MemoryStream(bytes))
                            .SetUnethicalReading(true));
                    return (bytes, doc.GetNumberOfPages());
                });
                // A read of a file that is no longer first is dropped; the newer load shows its own.
                if (first != _previewPdfPath) return;
                _previewPdf = read.bytes;
                // Item2 is the page count returned by the background read.
                PreviewPageCount = read.Item2;
                // Assigning 1 schedules a render only if the page actually changed. The explicit
                // call covers a page that was already 1.
                PreviewPage = 1;
                SchedulePreview();
            }
            catch (Exception ex)
            {
                // The error is shown only while this file is still first, so an old failure cannot
                // overwrite a newer load's state.
                if (first == _previewPdfPath) PreviewError = "Preview unavailable: " + ex.Message;
            }
        }

        private async Task RefreshPreviewAsync()
        {
            PageRangeError = "";
            // Only the error from SelectPages is used; the selected pages are discarded. This runs
            // before the null check, so range messages update even without a loaded source.
            if (!AllPages && PreviewPageCount > 0)
            {
                WatermarkService.SelectPages(PageRange, PreviewPageCount, out var rangeError);
                PageRangeError = rangeError ?? "";
            }
            if (_previewPdf == null) return;

            // Settings, bytes and page are captured now, so the background render uses the values
            // of this request even if the user keeps editing.
            var version = ++_previewVersion;
            var settings = CurrentSettings();
            var pdf = _previewPdf;
            var page = PreviewPage;
            // Pixel budget with a floor of 200: an area of 700 at scale 1.25 gives 875, and an
            // area of 100 at scale 1 gives 200.
            int maxW = (int)Math.Max(200, PreviewAreaWidth * DpiScale);
            int maxH = (int)Math.Max(200, PreviewAreaHeight * DpiScale);
            IsPreviewBusy = true;
            try
            {
                var bitmap = await Task.Run(() =>
                    _service.RenderPreview(pdf, page, settings, maxW, maxH));
                if (version != _previewVersion) return; // a newer request is in flight
                PreviewDisplayWidth = bitmap.PixelWidth / DpiScale;
                PreviewDisplayHeight = bitmap.PixelHeight / DpiScale;
                PreviewImage = bitmap;
                PreviewError = "";
            }
            catch (Exception ex)
            {
                // ArgumentException messages are shown as they are; other failures get a "Preview
                // failed" prefix.
                if (version == _previewVersion)
                    PreviewError = ex is System.ArgumentException
                        ? ex.Message
                        : "Preview failed: " + ex.Message;
            }
            finally
            {
                // Only the latest request clears the busy flag, so an older render finishing late
                // cannot hide the indicator of a newer one.
                if (version == _previewVersion) IsPreviewBusy = false;
            }
        }

        [RelayCommand]
        private void PreviousPreviewPage()
        {
            if (PreviewPage > 1) PreviewPage--;
        }

        [RelayCommand]
        private void NextPreviewPage()
        {
            // With no pages loaded (count 0) this does nothing.
            if (PreviewPage < PreviewPageCount) PreviewPage++;
        }

        /// <summary>
        /// For C:\docs\report.pdf this returns report_watermarked.pdf in the same folder. If that
        /// exists, it tries "report_watermarked (2).pdf", then (3), and so on, until a name is free
        /// when checked.
        /// </summary>
        private static string NewCopyPath(WatermarkFileItem item)
        {
            var dir = Path.GetDirectoryName(item.Path);
            var stem = Path.GetFileNameWithoutExtension(item.Path) + "_watermarked";
            var path = Path.Combine(dir, stem + ".pdf");
            int n = 2;
            while (File.Exists(path)) path = Path.Combine(dir, $"{stem} ({n++}).pdf");
            return path;
        }

        [RelayCommand]
        private async Task Apply()
        {
            if (!CanApply) return;
            // Validated before any dialog, so the user is not asked where to save a run that
            // cannot start.
            if (Kind == WatermarkKind.Image && _imageBytes == null)
            {
                AppMessage.Show("Choose an image first.", "Watermark");
                return;
            }
            if (Kind == WatermarkKind.Text && string.IsNullOrWhiteSpace(Text))
            {
                AppMessage.Show("Type the watermark text first.", "Watermark");
                return;
            }

            // A null result means a dialog was cancelled, and nothing is written.
            var targets = AskWhereToSave();
            if (targets == null) return;

            IsProcessing = true;
            HasResults = false;
            // One snapshot for the whole batch, so every file gets the same settings even if
            // controls change mid-run.
            var settings = CurrentSettings();
            int ok = 0;
            int pages = 0;
            try
            {
                // Every item is reset first, so results from an earlier run don't stay on files
                // not yet reached.
                foreach (var i in Files)
                {
                    i.Status = WatermarkFileStatus.Waiting;
                    i.ResultText = "";
                    i.Progress = 0;
                }
                // ToList iterates a copy of the list; targets is keyed by these same items.
                foreach (var item in Files.ToList())
                {
                    item.Status = WatermarkFileStatus.Working;
                    StatusText = "Watermarking " + item.Name + "…";
                    // Progress<int> is created on the UI thread, so its callbacks post
                    // item.Progress updates back to that thread.
                    var result = await _service.ApplyAsync(
                        item.Path, targets[item], settings,
                        new System.Progress<int>(p => item.Progress = p));
                    if (result.Success)
                    {
                        item.Status = WatermarkFileStatus.Done;
                        item.OutputPath = result.OutputPath;
                        // For example "1 page" or "12 pages".
                        item.ResultText = $"{result.PagesMarked} page{(result.PagesMarked == 1 ? "" : "s")}";
                        ok++;
                        pages += result.PagesMarked;
                    }
                    else
                    {
                        item.Status = WatermarkFileStatus.Failed;
                        item.ResultText = result.Error;
                    }
                }

                if (ok > 0)
                {
                    SummaryTitle = ok == 1 ? "Watermark added" : $"{ok} PDFs watermarked";
                    // Looks only at finished files. The summary says the original was updated only
                    // if every one wrote to its own path. That includes a single file saved under
                    // its original name through the Save As dialog.
                    var overwroteAll = Files.Where(f => f.IsDone)
                        .All(f => string.Equals(f.OutputPath, f.Path,
                            StringComparison.OrdinalIgnoreCase));
                    SummaryDetail = $"{pages} page{(pages == 1 ? "" : "s")} marked · " +
                        (overwroteAll ? "original file updated" : "saved as a new file");
                    HasResults = true;
                }
                StatusText = $"Done — {ok} of {Files.Count} file{(Files.Count == 1 ? "" : "s")} watermarked.";

                var first = Files.FirstOrDefault();
                // After the first file was overwritten, its bytes on disk changed. Clearing the
                // cached path defeats the same-path check, so the preview reloads from the
                // watermarked file.
                if (first != null && string.Equals(first.OutputPath, first.Path,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _previewPdfPath = null;
                    await LoadPreviewSourceAsync();
                }
            }
            finally
            {
                // Runs even if ApplyAsync throws, so the screen never stays locked in processing
                // mode.
                IsProcessing = false;
            }
        }

        /// <summary>Ask how to save; returns target output path per file, or null if cancelled.</summary>
        private System.Collections.Generic.Dictionary<WatermarkFileItem, string> AskWhereToSave()
        {
            bool single = Files.Count == 1;
            // The dialog is owned by the active window, or by the main window when none is active.
            var owner = System.Windows.Application.Current.Windows.OfType<Window>()
                            .FirstOrDefault(w => w.IsActive)
                        ?? System.Windows.Application.Current.MainWindow;
            var dialog = new SaveOptionsDialog
            {
                Owner = owner,
                Title = Loc.T("Save watermarked PDF"),
                Heading = single ? "Save watermarked PDF" : $"Save {Files.Count} watermarked PDFs",
                Subtitle = "How do you want to save the result?",
                NewFileLabel = single ? "Save as a new file" : "Save as new files",
                NewFileDescription = single
                    ? "Keep the original and choose a name for the watermarked copy"
                    : "Keep the originals — copies are saved next to them as …_watermarked.pdf",
                OverwriteLabel = single ? "Overwrite the original" : "Overwrite the originals",
                OverwriteDescription = single
                    ? "Replace " + Files[0].Name + " — this can't be undone"
                    : $"Replace the {Files.Count} original files — this can't be undone",
                ConfirmText = "Add watermark",
                PreferNewFile = true
            };
            if (dialog.ShowDialog() != true) return null;

            var result = new System.Collections.Generic.Dictionary<WatermarkFileItem, string>();
            // Overwriting maps every file to its own path, with no further prompt.
            if (dialog.OverwriteOriginal)
            {
                foreach (var f in Files) result[f] = f.Path;
                return result;
            }
            // One file gets a Save As dialog in its folder, prefilled with the NewCopyPath name.
            // Cancelling it returns null and aborts the whole Apply.
            if (single)
            {
                var item = Files[0];
                var save = new SaveFileDialog
                {
                    Filter = Loc.T("PDF Files (*.pdf)|*.pdf"),
                    Title = Loc.T("Save watermarked PDF as"),
                    InitialDirectory = Path.GetDirectoryName(item.Path),
                    FileName = Path.GetFileName(NewCopyPath(item))
                };
                if (save.ShowDialog() != true) return null;
                result[item] = save.FileName;
            }
            else
            {
                // Several files get automatic copy names next to their sources, with no extra
                // prompts.
                foreach (var f in Files) result[f] = NewCopyPath(f);
            }
            return result;
        }

        [RelayCommand]
        private void OpenFile(WatermarkFileItem item)
        {
            // Opens an existing output with the shell's default handler; launch errors are
            // ignored.
            var path = item?.OutputPath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                catch { }
            }
        }

        [RelayCommand]
        private void ShowFiles()
        {
            // Opens Explorer with the first finished output selected. The path is quoted so spaces
            // survive, and only this one file is selected, even after a batch.
            var first = Files.FirstOrDefault(f => f.IsDone)?.OutputPath;
            if (first == null) return;
            try { Process.Start("explorer.exe", "/select,\"" + first + "\""); }
            catch { }
        }
    }
}
