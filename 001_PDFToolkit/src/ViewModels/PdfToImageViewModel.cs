/*
 * Backs a two-way conversion screen: PDFs are turned into images, and an ordered list of images is
 * turned into one PDF. Dropped or browsed paths enter through AddFiles, which sorts them by
 * extension into the Pdfs and Images collections and switches Direction to match. Each new item
 * then loads on a background task that fills in page sizes, a thumbnail or an error. Selections
 * and settings are observable properties, and each change raises the derived values the view binds
 * to, such as CanConvert and ConvertButtonText. Convert routes to ConvertPdfsAsync or
 * ConvertImagesAsync by Direction; both hold IsProcessing for the run, and on success they fill
 * the result card whose path OpenResult and ShowResultInFolder use. Thumbnail rendering shares one
 * cancellation source, which is cancelled while converting, when the viewed PDF is removed or
 * cleared, and whenever a new render pass starts.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Utils;

namespace PDFToolkit.ViewModels;

/// <summary>
/// Bi-directional converter.
///
///   PDFs → Images : each PDF's own picker picks WHICH pages to export and
///                   what differs per PDF (a PDF with 2,000 pages alongside a
///                   30-page one), while the image settings — format, DPI,
///                   quality, grayscale, transparency — are shared, because the
///                   whole batch lands in one folder.
///   Images → PDF  : an ordered, arrangeable image list → one PDF.
/// </summary>
public partial class PdfToImageViewModel : ObservableObject, IFileDropTarget
{
    /// <summary>
    /// Lower-case, dot-prefixed extensions; AddFiles lower-cases each file's extension before
    /// looking it up here, so ".JPG" matches too.
    /// </summary>
    public static readonly string[]
        ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".jfif" };

    public const double ThumbMaxW = 132;
    public const double ThumbMaxH = 170;

    /// <summary>
    /// One service of each kind lives as long as the view model, so Cancel can reach whichever
    /// conversion is running.
    /// </summary>
    private readonly PdfToImageService _pdfService = new();
    private readonly ImageToPdfService _imageService = new();
    /// <summary>
    /// Shared logger: read failures are logged as warnings and conversion failures as errors.
    /// </summary>
    private readonly Logger _logger = Logger.Instance;

    // ---------- mode ----------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPdfMode))]
    [NotifyPropertyChangedFor(nameof(IsImagesMode))]
    [NotifyPropertyChangedFor(nameof(ConvertButtonText))]
    [NotifyPropertyChangedFor(nameof(CanConvert))]
    [NotifyPropertyChangedFor(nameof(HasPdfs))]
    [NotifyPropertyChangedFor(nameof(HasImages))]
    private ConvertDirection _direction;

    /// <summary>
    /// Radio-button view of Direction. The setter ignores false, because unchecking one button must
    /// not change the mode; only the button being checked writes the new value.
    /// </summary>
    public bool IsPdfMode
    {
        get => Direction == ConvertDirection.PdfToImages;
        set
        {
            if (value) Direction = ConvertDirection.PdfToImages;
        }
    }

    public bool IsImagesMode
    {
        get => Direction == ConvertDirection.ImagesToPdf;
        set
        {
            if (value) Direction = ConvertDirection.ImagesToPdf;
        }
    }

    /// <summary>
    /// Turns CanConvert off for the length of a run; RemovePdf, RemoveImage and ClearAll also do
    /// nothing while it is true.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanConvert))]
    private bool _isProcessing;

    /// <summary>
    /// Runs 0–100; during a multi-PDF run it is scaled so the bar fills once across the whole
    /// batch, not once per PDF.
    /// </summary>
    [ObservableProperty]
    private int _progressValue;

    [ObservableProperty]
    private string _statusText = "Add PDFs, pick the pages, then choose the image format.";

    /// <summary>
    /// Result card state, filled only after a successful conversion and hidden again when the
    /// inputs, the mode or a new run change things.
    /// </summary>
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _resultTitle = "";
    [ObservableProperty] private string _resultDetail = "";
    [ObservableProperty] private string _resultButtonText = "Open folder";
    /// <summary>
    /// _resultPath is where OpenResult and ShowResultInFolder point, and _resultIsFile tells
    /// whether it names a file, to open or select, or a folder to open.
    /// </summary>
    private string? _resultPath;
    private bool _resultIsFile;

    // ============ PDFs → Images ============

    public ObservableCollection<PdfSourceItem> Pdfs { get; } = new();

    /// <summary>
    /// Shared by every PDF in the batch; it drives both the pixel-size preview and the hint text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PixelSizeText))]
    [NotifyPropertyChangedFor(nameof(DpiHint))]
    private int _dpi = 150;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QualityText))]
    private int _quality = 90;

    /// <summary>
    /// The PDF whose pages are shown in the page picker; page clicks, Select all/none and typed
    /// ranges act on this PDF alone.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActivePdf))]
    [NotifyPropertyChangedFor(nameof(PixelSizeText))]
    private PdfSourceItem? _activePdf;

    /// <summary>
    /// One format for the whole batch; each change refreshes the radio views, whether quality and
    /// transparency apply, the hint and the button label.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPng))]
    [NotifyPropertyChangedFor(nameof(IsJpeg))]
    [NotifyPropertyChangedFor(nameof(IsWebP))]
    [NotifyPropertyChangedFor(nameof(IsTiff))]
    [NotifyPropertyChangedFor(nameof(HasQuality))]
    [NotifyPropertyChangedFor(nameof(SupportsTransparency))]
    [NotifyPropertyChangedFor(nameof(FormatHint))]
    [NotifyPropertyChangedFor(nameof(ConvertButtonText))]
    private ImageExportFormat _format;

    /// <summary>
    /// Plain switches copied into the export settings when Convert starts; there, transparency and
    /// multi-page TIFF are also masked by the current format.
    /// </summary>
    [ObservableProperty] private bool _grayscale;
    [ObservableProperty] private bool _transparentBackground;
    [ObservableProperty] private bool _multiPageTiff;
    [ObservableProperty] private bool _saveAsZip;

    /// <summary>
    /// Radio-button views of Format, following the same rule as IsPdfMode: only a true value
    /// writes.
    /// </summary>
    public bool IsPng
    {
        get => Format == ImageExportFormat.Png;
        set { if (value) Format = ImageExportFormat.Png; }
    }
    public bool IsJpeg
    {
        get => Format == ImageExportFormat.Jpeg;
        set { if (value) Format = ImageExportFormat.Jpeg; }
    }
    public bool IsWebP
    {
        get => Format == ImageExportFormat.WebP;
        set { if (value) Format = ImageExportFormat.WebP; }
    }
    public bool IsTiff
    {
        get => Format == ImageExportFormat.Tiff;
        set { if (value) Format = ImageExportFormat.Tiff; }
    }

    /// <summary>Quality only matters for lossy formats — hide it elsewhere.</summary>
    public bool HasQuality => Format is ImageExportFormat.Jpeg or ImageExportFormat.WebP;

    /// <summary>JPEG has no alpha channel, so transparency can't be offered.</summary>
    public bool SupportsTransparency => Format != ImageExportFormat.Jpeg;

    public string FormatHint => Format switch
    {
        ImageExportFormat.Jpeg => "Small files — best for sharing, email and photos.",
        ImageExportFormat.WebP => "Smallest files at high quality — ideal for websites.",
        ImageExportFormat.Tiff => "Lossless, for printing, archiving and scanning workflows.",
        _ => "Lossless and razor-sharp — best for text, documents and screenshots.",
    };

    /// <summary>
    /// Arms are tested top to bottom, so each bucket includes its upper edge: 150 DPI gives the
    /// second hint, 200 gives "Print quality" and 301 the last one.
    /// </summary>
    public string DpiHint => Dpi switch
    {
        <= 72 => "Screen preview — small and fast",
        <= 150 => "Clear on screen and for documents",
        <= 300 => "Print quality",
        _ => "Very fine detail — large files",
    };

    /// <summary>
    /// Estimates output size from the active PDF's first selected page, or its first page when none
    /// is selected, converting points (1/72 inch) to pixels at the current DPI.
    /// </summary>
    public string PixelSizeText
    {
        get
        {
            var pdf = ActivePdf;
            if (pdf is null) return "";
            var page = pdf.Pages.FirstOrDefault(p => p.IsSelected) ?? pdf.Pages.FirstOrDefault();
            if (page is null) return "";
            // A 612 × 792 pt page at 150 DPI gives 612 / 72 × 150 = 1275 by 792 / 72 × 150 = 1650
            // pixels.
            var w = (int)Math.Round(page.WidthPts / 72.0 * Dpi);
            var h = (int)Math.Round(page.HeightPts / 72.0 * Dpi);
            return $"{w:N0} × {h:N0} px per page";
        }
    }

    /// <summary>
    /// Thresholds are checked from the top, so 85 shows "85 · High" and 59 shows "59 · Small".
    /// </summary>
    public string QualityText => Quality switch
    {
        >= 92 => $"{Quality} · Best",
        >= 80 => $"{Quality} · High",
        >= 60 => $"{Quality} · Medium",
        _ => $"{Quality} · Small",
    };

    /// <summary>Total pages selected across every PDF — what Convert will produce.</summary>
    public int TotalSelectedPages =>
        Pdfs.Where(p => !p.HasError).Sum(p => p.SelectedCount);

    /// <summary>
    /// These have no setters; the Pdfs collection handler in the constructor raises HasPdfs and
    /// HasManyPdfs on every change.
    /// </summary>
    public bool HasPdfs => Pdfs.Count > 0;
    public bool HasActivePdf => ActivePdf is not null;
    public bool HasManyPdfs => Pdfs.Count > 1;

    // ============ Images → PDF ============

    public ObservableCollection<ImageItem> Images { get; } = new();

    /// <summary>
    /// Paper size for the Images → PDF direction; FitImage means no fixed paper, which HasPaper
    /// reports to the view.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsFitPage))] [NotifyPropertyChangedFor(nameof(IsA4))]
    [NotifyPropertyChangedFor(nameof(IsLetter))] [NotifyPropertyChangedFor(nameof(HasPaper))]
    private PdfPageSizeMode _pageSize = PdfPageSizeMode.A4;

    public bool IsFitPage
    {
        get => PageSize == PdfPageSizeMode.FitImage;
        set { if (value) PageSize = PdfPageSizeMode.FitImage; }
    }
    public bool IsA4
    {
        get => PageSize == PdfPageSizeMode.A4;
        set { if (value) PageSize = PdfPageSizeMode.A4; }
    }
    public bool IsLetter
    {
        get => PageSize == PdfPageSizeMode.Letter;
        set { if (value) PageSize = PdfPageSizeMode.Letter; }
    }
    public bool HasPaper => PageSize != PdfPageSizeMode.FitImage;

    /// <summary>
    /// Page orientation for Images → PDF, exposed to the view through the three radio properties
    /// below.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAutoOrientation))]
    [NotifyPropertyChangedFor(nameof(IsPortrait))] [NotifyPropertyChangedFor(nameof(IsLandscape))]
    private PdfPageOrientation _orientation;

    public bool IsAutoOrientation
    {
        get => Orientation == PdfPageOrientation.Auto;
        set { if (value) Orientation = PdfPageOrientation.Auto; }
    }
    public bool IsPortrait
    {
        get => Orientation == PdfPageOrientation.Portrait;
        set { if (value) Orientation = PdfPageOrientation.Portrait; }
    }
    public bool IsLandscape
    {
        get => Orientation == PdfPageOrientation.Landscape;
        set { if (value) Orientation = PdfPageOrientation.Landscape; }
    }

    /// <summary>
    /// Margin in millimetres. The radio properties compare against exactly 0, 10 and 20, so any
    /// other value leaves all three unchecked.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNoMargin))]
    [NotifyPropertyChangedFor(nameof(IsSmallMargin))] [NotifyPropertyChangedFor(nameof(IsLargeMargin))]
    private double _marginMm = 10;

    public bool IsNoMargin
    {
        get => MarginMm == 0;
        set { if (value) MarginMm = 0; }
    }
    public bool IsSmallMargin
    {
        get => MarginMm == 10;
        set { if (value) MarginMm = 10; }
    }
    public bool IsLargeMargin
    {
        get => MarginMm == 20;
        set { if (value) MarginMm = 20; }
    }

    /// <summary>
    /// Copied into ImageToPdfSettings.Compress when the PDF is created.
    /// </summary>
    [ObservableProperty] private bool _compressImages;

    public bool HasImages => Images.Count > 0;
    /// <summary>
    /// Pluralised label: 1 gives "1 image", while 0 and 2 give "0 images" and "2 images".
    /// </summary>
    public string ImagesCountText => $"{Images.Count} image{(Images.Count == 1 ? "" : "s")}";

    /// <summary>
    /// Properties that depend on collection contents have no setter of their own, so both
    /// collection handlers raise them on every add, remove, move or clear.
    /// </summary>
    public PdfToImageViewModel()
    {
        Pdfs.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasPdfs));
            OnPropertyChanged(nameof(HasManyPdfs));
            RefreshConvert();
        };
        Images.CollectionChanged += (_, _) =>
        {
            // Renumbers the whole list after any change, moves included, so Index always reads
            // 1..Count in display order.
            for (var n = 0; n < Images.Count; n++)
                Images[n].Index = n + 1;
            OnPropertyChanged(nameof(HasImages));
            OnPropertyChanged(nameof(ImagesCountText));
            RefreshConvert();
        };
    }

    /// <summary>
    /// Raises the three values that depend on selections or readable items; it is called after
    /// collection changes, after each load finishes and on every page toggle.
    /// </summary>
    private void RefreshConvert()
    {
        OnPropertyChanged(nameof(TotalSelectedPages));
        OnPropertyChanged(nameof(CanConvert));
        OnPropertyChanged(nameof(ConvertButtonText));
    }

    // ---------- availability ----------

    public bool CanConvert
    {
        get
        {
            // In PDF mode, at least one page must be selected in a PDF without an error. In image
            // mode, at least one image must not have failed, which includes images still loading.
            if (IsProcessing) return false;
            return IsPdfMode
                ? TotalSelectedPages > 0
                : Images.Any(i => !i.HasError);
        }
    }

    public string ConvertButtonText
    {
        get
        {
            if (IsImagesMode)
            {
                var n = Images.Count(i => !i.HasError);
                return n == 0 ? "Create PDF" : $"Create PDF from {n} image{(n == 1 ? "" : "s")}";
            }

            // For example, 7 selected pages with JPEG gives "Convert 7 pages to JPG"; with no
            // pages the count is dropped.
            var pages = TotalSelectedPages;
            var ext = Format switch
            {
                ImageExportFormat.Jpeg => "JPG",
                ImageExportFormat.WebP => "WebP",
                ImageExportFormat.Tiff => "TIFF",
                _ => "PNG",
            };
            return pages == 0 ? $"Convert to {ext}" : $"Convert {pages} page{(pages == 1 ? "" : "s")} to {ext}";
        }
    }

    /// <summary>
    /// Switching direction hides the previous result card and resets the status hint for the new
    /// mode; neither list is cleared.
    /// </summary>
    partial void OnDirectionChanged(ConvertDirection value)
    {
        HasResult = false;
        StatusText = value == ConvertDirection.PdfToImages
            ? "Add PDFs, pick the pages, then choose the image format."
            : "Add images, arrange them in order, then create the PDF.";
    }

    /// <summary>
    /// A single dropped file takes the same route as a multi-file drop.
    /// </summary>
    void IFileDropTarget.LoadFile(string filePath) => AddFiles(new[] { filePath });

    /// <summary>Takes whatever was dropped or passed in and sorts it.</summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        // Folders are expanded one level, to their top-level files only, and any path that is not
        // an existing file is dropped before sorting by extension.
        var all = paths.SelectMany(p => Directory.Exists(p)
                ? Directory.EnumerateFiles(p)
                : new[] { p })
            .Where(File.Exists)
            .ToList();

        // PDFs match case-insensitively, images match by lower-cased extension, and anything else
        // is ignored.
        var pdfs = all.Where(p => Path.GetExtension(p).Equals(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        var imgs = all.Where(p => ImageExtensions.Contains(Path.GetExtension(p).ToLowerInvariant())).ToList();

        if (imgs.Count > 0)
            AddImages(imgs);
        if (pdfs.Count > 0)
            AddPdfs(pdfs);

        // Switch mode to match what was dropped, but keep both lists intact so
        // the user can flip between them.
        if (pdfs.Count > 0) Direction = ConvertDirection.PdfToImages;
        else if (imgs.Count > 0) Direction = ConvertDirection.ImagesToPdf;
    }

    /// <summary>
    /// The filter depends on the current mode, but the chosen files still go through AddFiles and
    /// can switch the mode.
    /// </summary>
    [RelayCommand]
    private void BrowseFiles()
    {
        var dlg = IsPdfMode
            ? new OpenFileDialog
            {
                Filter = Loc.T("PDF files (*.pdf)|*.pdf"),
                Multiselect = true,
                Title = Loc.T("Choose PDF files"),
            }
            : new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.jfif;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files|*.*",
                Multiselect = true,
                Title = Loc.T("Choose images"),
            };
        if (dlg.ShowDialog() == true)
            AddFiles(dlg.FileNames);
    }

    // ============ PDFs → Images ============

    private void AddPdfs(IEnumerable<string> paths)
    {
        // first holds the earliest newly added PDF, so it can become the active one when nothing
        // is active yet.
        PdfSourceItem? first = null;
        foreach (var path in paths)
        {
            // Paths already in the list are skipped, compared case-insensitively, so dropping the
            // same file twice adds it once.
            if (Pdfs.Any(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            var item = new PdfSourceItem(path);
            Pdfs.Add(item);
            first ??= item;
            // Loading is fire-and-forget. LoadPdfAsync runs to its first await and returns, so the
            // item appears at once with IsLoaded still false, and the rest continues after the
            // background read.
            _ = LoadPdfAsync(item);
        }

        HasResult = false;
        // This only fills an empty selection; adding PDFs never replaces a PDF already being
        // viewed.
        if (first is not null && ActivePdf is null)
            ActivePdf = first;
    }

    /// <summary>
    /// Reads the file once into memory, records each page's displayed size and builds one PageThumb
    /// per page. Errors become a message on the item rather than an exception, and IsLoaded is set
    /// on every path so the view stops waiting.
    /// </summary>
    private async Task LoadPdfAsync(PdfSourceItem item)
    {
        try
        {
            // Read every page size and page count in ONE pass on the background
            // thread.
            var (bytes, sizes) = await Task.Run(() =>
            {
                var b = File.ReadAllBytes(item.Path);
                using var doc = new iText.Kernel.Pdf.PdfDocument(
                    new iText.Kernel.Pdf.PdfReader(new MemoryStream(b)).SetUnethicalReading(true));
                var list = new List<(double W, double H)>();
                for (var n = 1; n <= doc.GetNumberOfPages(); n++)
                {
                    var page = doc.GetPage(n);
                    var box = page.GetCropBox();
                    // A rotation of 90 or 270 degrees turns the page on its side, so the crop
                    // box's width and height are swapped; 0 and 180 keep them as they are.
                    var rotation = page.GetRotation();
                    (float w, float h) = rotation % 180 != 0
                        ? (box.GetHeight(), box.GetWidth())
                        : (box.GetWidth(), box.GetHeight());
                    list.Add((w, h));
                }
                return (b, list);
            });

            // The bytes are kept on the item so later thumbnail renders read from memory instead
            // of the file.
            item.Bytes = bytes;

            for (var n = 0; n < sizes.Count; n++)
            {
                var thumb = new PageThumb(n + 1, sizes[n].W, sizes[n].H);
                // Each thumbnail reports its own selection changes: the PDF recounts, the convert
                // button updates, and the size and selection texts refresh only when this PDF is
                // the one on screen.
                thumb.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(PageThumb.IsSelected)) return;
                    item.RefreshCount();
                    RefreshConvert();
                    if (ReferenceEquals(item, ActivePdf))
                    {
                        OnPropertyChanged(nameof(PixelSizeText));
                        OnPropertyChanged(nameof(SelectionText));
                    }
                };
                item.Pages.Add(thumb);
            }

            // Counted once after all pages are added, because adding them raises no IsSelected
            // change.
            item.RefreshCount();
            item.IsLoaded = true;

            // Thumbnails are rendered lazily, for the page being viewed — never
            // all at once.
        }
        catch (iText.Kernel.Exceptions.BadPasswordException)
        {
            // The PDF stays in the list with an error instead of pages, so it contributes nothing
            // to the selected-page total.
            item.Error = "Password protected — unlock it in Security first";
            item.IsLoaded = true;
        }
        catch (Exception ex)
        {
            // The file name and the reason go to the log; the item itself shows a general message.
            _logger.Warning($"Could not read {item.Name}: {ex.Message}");
            item.Error = "Can't read this PDF";
            item.IsLoaded = true;
        }

        // If this PDF became active before its pages existed, the change handler saw it unloaded;
        // calling the handler again now starts its thumbnails and refreshes the page texts.
        RefreshConvert();
        if (ReferenceEquals(item, ActivePdf))
            OnActivePdfChanged(item);
    }

    [RelayCommand]
    private void SelectPdf(PdfSourceItem? item)
    {
        // A null parameter is ignored, so the command does nothing without an item.
        if (item is not null) ActivePdf = item;
    }

    [RelayCommand]
    private void RemovePdf(PdfSourceItem? item)
    {
        // Does nothing while a conversion runs, so the list being converted stays as it is.
        if (item is null || IsProcessing) return;
        var index = Pdfs.IndexOf(item);
        Pdfs.Remove(item);
        if (ReferenceEquals(ActivePdf, item))
        {
            _thumbCts?.Cancel();
            // The neighbour at the same position becomes active, or else the new last item.
            // Removing index 2 of 3 leaves 2 items, so Math.Min(2, 1) picks index 1.
            ActivePdf = Pdfs.Count == 0 ? null : Pdfs[Math.Min(index, Pdfs.Count - 1)];
        }
        HasResult = false;
    }

    [RelayCommand]
    private void ClearAll()
    {
        if (IsProcessing) return;
        // Clears only the current mode's list; the other list is left as it is.
        if (IsPdfMode)
        {
            _thumbCts?.Cancel();
            Pdfs.Clear();
            ActivePdf = null;
        }
        else
        {
            Images.Clear();
        }
        HasResult = false;
    }

    /// <summary>Renders the currently-viewed page thumbnails lazily and one page at a time.</summary>
    private CancellationTokenSource? _thumbCts;

    /// <summary>
    /// Cancels any earlier render pass, then walks a snapshot of the PDF's pages on a background
    /// task, using the bytes kept at load time.
    /// </summary>
    private void StartThumbnails(PdfSourceItem item)
    {
        _thumbCts?.Cancel();
        var cts = _thumbCts = new CancellationTokenSource();
        var token = cts.Token;
        // Bytes and pages are captured now, so the loop keeps working on this PDF even if the
        // active PDF changes meanwhile.
        var bytes = item.Bytes;
        var pages = item.Pages.ToList();

        // Render at 2× the displayed size so the thumbnail stays sharp when the
        // window is resized bigger.
        _ = Task.Run(async () =>
        {
            foreach (var page in pages)
            {
                if (token.IsCancellationRequested) return;
                // Pages that already have a thumbnail are skipped, so a pass restarted after
                // cancellation only renders what is still missing.
                if (page.Thumbnail is not null) continue;
                BitmapSource? bmp = null;
                // RenderGate is awaited before each page and released in finally, even when
                // rendering throws, so a failed page does not keep holding the gate.
                await PdfToImageService.RenderGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    bmp = PdfToImageService.RenderThumbnail(bytes, page.Number, (int)(page.ThumbWidth * 2), (int)(page.ThumbHeight * 2));
                }
                catch { /* skip page */ }
                finally { PdfToImageService.RenderGate.Release(); }

                // The finished bitmap is assigned through the UI dispatcher, because the view
                // reads the bound Thumbnail property.
                if (bmp is not null)
                    _ = Application.Current?.Dispatcher.BeginInvoke(() => page.Thumbnail = bmp);
            }
            // Reached only when the loop ends without cancellation, so a cancelled pass leaves
            // ThumbsLoaded false and can be started again.
            item.ThumbsLoaded = true;
        }, token);
    }

    /// <summary>
    /// Keeps exactly one PDF flagged IsActive, matched by reference, so the list can highlight it;
    /// null clears every flag.
    /// </summary>
    partial void OnActivePdfChanged(PdfSourceItem? value)
    {
        foreach (var pdf in Pdfs)
            pdf.IsActive = ReferenceEquals(pdf, value);
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(PixelSizeText));

        // Render the newly-viewed PDF's thumbnails if that hasn't happened yet.
        if (value is { IsLoaded: true, HasError: false, ThumbsLoaded: false })
            StartThumbnails(value);
    }

    /// <summary>
    /// Empty until the active PDF has loaded without error; otherwise it reads, for example, "3 of
    /// 12 pages selected".
    /// </summary>
    public string SelectionText
    {
        get
        {
            var pdf = ActivePdf;
            return pdf is { IsLoaded: true, HasError: false }
                ? $"{pdf.SelectedCount} of {pdf.PageCount} page{(pdf.PageCount == 1 ? "" : "s")} selected"
                : "";
        }
    }

    /// <summary>A click toggles, Shift+click selects a whole run.</summary>
    private int _anchor = -1;

    /// <summary>
    /// A plain click toggles the page and makes it the anchor. A Shift+click with a valid anchor
    /// copies the anchor's current state to every page between the two, inclusive and in either
    /// direction, and leaves the anchor in place. For example, with a selected anchor at index 2,
    /// Shift+clicking index 6 selects 2 to 6, and a further Shift+click at index 0 also selects 0
    /// to 2.
    /// </summary>
    public void ClickPage(PageThumb page, bool shift)
    {
        var pdf = ActivePdf;
        if (pdf is null) return;
        var index = pdf.Pages.IndexOf(page);

        // _anchor is shared by all PDFs, so it is checked against the active PDF's page count
        // before use.
        if (shift && _anchor >= 0 && _anchor < pdf.Pages.Count)
        {
            var to = pdf.Pages[_anchor].IsSelected;
            for (var n = Math.Min(_anchor, index); n <= Math.Max(_anchor, index); n++)
                pdf.Pages[n].IsSelected = to;
        }
        else
        {
            page.IsSelected = !page.IsSelected;
            _anchor = index;
        }
    }

    [RelayCommand]
    private void SelectAllPages()
    {
        if (ActivePdf is null) return;
        // Each assignment fires that thumbnail's change handler, so counts and texts update page
        // by page.
        foreach (var p in ActivePdf.Pages) p.IsSelected = true;
    }

    [RelayCommand]
    private void SelectNoPages()
    {
        if (ActivePdf is null) return;
        foreach (var p in ActivePdf.Pages) p.IsSelected = false;
    }

    // ---------- typed page range ----------

    [ObservableProperty] private string _pageRange = "";

    /// <summary>
    /// Replaces the active PDF's selection with exactly the parsed pages. If any entry cannot be
    /// parsed, the selection is left untouched and the status line shows the expected syntax.
    /// </summary>
    [RelayCommand]
    private void ApplyPageRange()
    {
        var pdf = ActivePdf;
        if (pdf is null || string.IsNullOrWhiteSpace(PageRange)) return;

        var pages = ParseRange(PageRange, pdf.PageCount);
        if (pages is null)
        {
            StatusText = "Page range not understood — use e.g. 1-5, 8, 11-13";
            return;
        }

        // Page numbers are 1-based, matching what ParseRange returns.
        foreach (var p in pdf.Pages)
            p.IsSelected = pages.Contains(p.Number);
        // For example, "1-3, 8" reports "4 pages selected from "1-3, 8"".
        StatusText = $"{pages.Count} page{(pages.Count == 1 ? "" : "s")} selected from \"{PageRange.Trim()}\"";
    }

    /// <summary>"1-5, 8, 11-13" → {1,2,3,4,5,8,11,12,13}. Accepts , and ; and spaces.</summary>
    public static HashSet<int>? ParseRange(string text, int max)
    {
        // Single numbers outside 1..max are dropped silently, while ranges are clamped to 1..max.
        // It returns null for any part that is neither a number nor a two-sided range. The result
        // can be empty, for example "50" on a 12-page PDF.
        var result = new HashSet<int>();
        // Both the Latin comma and the Arabic comma separate parts, as do ';' and spaces; spaces
        // around a dash are dropped first, so "1 - 5" stays one range.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s*([-–])\s*", "$1");
        foreach (var raw in text.Split(new[] { ',', '،', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var part = raw.Trim();
            // A hyphen or an en dash splits a range; a part with two or more dashes gives more
            // than two pieces and ends in null.
            var span = part.Split(new[] { '-', '–' });
            if (span.Length == 1 && int.TryParse(part, out var single))
            {
                if (single >= 1 && single <= max) result.Add(single);
                continue;
            }
            if (span.Length == 2)
            {
                // An open start means page 1 and an open end means the last page, so "-3" gives
                // 1..3 and "10-" gives 10..max. A piece that is not a number becomes -1, and that,
                // like 0, fails the whole parse.
                var from = span[0].Length == 0 ? 1 : int.TryParse(span[0], out var f) ? f : -1;
                var toV = span[1].Length == 0 ? max : int.TryParse(span[1], out var t) ? t : -1;
                if (from < 1 || toV < 1) return null;
                // Reversed ranges are accepted: "5-2" is swapped to 2..5.
                if (from > toV) (from, toV) = (toV, from);
                // Clamped to the document: "10-20" on a 12-page PDF adds 10, 11 and 12.
                for (var n = Math.Max(1, from); n <= Math.Min(max, toV); n++) result.Add(n);
                continue;
            }
            // Reached for a lone non-number such as "abc" and for parts with more than one dash.
            return null;
        }
        return result;
    }

    // ============ Images → PDF ============

    private void AddImages(IEnumerable<string> paths)
    {
        // Uses the same case-insensitive duplicate check as AddPdfs; each new image starts loading
        // in the background right away.
        foreach (var path in paths)
        {
            if (Images.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            var item = new ImageItem(path);
            Images.Add(item);
            _ = LoadImageAsync(item);
        }
        HasResult = false;
    }

    /// <summary>
    /// Loads a thumbnail (passing 320) and reads the pixel size and frame count off the UI thread.
    /// It then puts the dimensions in front of the existing InfoText and appends a page count for
    /// multi-frame images. Any failure marks the image unreadable, which removes it from CanConvert
    /// and from the images sent to conversion.
    /// </summary>
    private async Task LoadImageAsync(ImageItem item)
    {
        try
        {
            var (thumb, w, h, frames) = await Task.Run(() =>
            {
                var t = ImageToPdfService.LoadThumbnail(item.Path, 320);
                var (pw, ph, pf) = ImageToPdfService.ReadInfo(item.Path);
                return (t, pw, ph, pf);
            });
            item.Thumbnail = thumb;
            item.InfoText = $"{w:N0} × {h:N0}  ·  {item.InfoText}" + (frames > 1 ? $"  ·  {frames} pages" : "");
        }
        catch
        {
            item.Error = "Can't read this image";
        }
        // Runs after success or failure, because either outcome can change CanConvert and the
        // image count on the button.
        RefreshConvert();
    }

    [RelayCommand]
    private void RemoveImage(ImageItem? item)
    {
        if (item is null || IsProcessing) return;
        Images.Remove(item);
        HasResult = false;
    }

    [RelayCommand]
    private void RotateImage(ImageItem? item)
    {
        if (item is null) return;
        // Quarter turns cycle 0 → 90 → 180 → 270 → 0; the angle travels with the image into
        // ImageInput when the PDF is built.
        item.Rotation = (item.Rotation + 90) % 360;
    }

    [RelayCommand]
    private void MoveImageLeft(ImageItem? item)
    {
        if (item is null) return;
        var i = Images.IndexOf(item);
        // Each Move fires the collection handler, which renumbers Index.
        if (i > 0) Images.Move(i, i - 1);
    }

    [RelayCommand]
    private void MoveImageRight(ImageItem? item)
    {
        if (item is null) return;
        var i = Images.IndexOf(item);
        // i >= 0 covers an item that is no longer in the list, and the last item cannot move
        // further right.
        if (i >= 0 && i < Images.Count - 1) Images.Move(i, i + 1);
    }

    /// <summary>Drag-and-drop reordering of the image list.</summary>
    public void MoveImage(ImageItem item, ImageItem target)
    {
        // The dragged item takes the target's position and the items between shift by one.
        // Dropping onto a later item places it after that item, and dropping onto an earlier one
        // places it before.
        var from = Images.IndexOf(item);
        var to = Images.IndexOf(target);
        if (from >= 0 && to >= 0 && from != to)
            Images.Move(from, to);
    }

    [RelayCommand]
    private void SortImagesByName()
    {
        // Sorted with NaturalComparer, then each item is moved into its slot from the front, so
        // earlier slots are final once set.
        var sorted = Images.OrderBy(i => i.Name, NaturalComparer.Instance).ToList();
        for (var n = 0; n < sorted.Count; n++)
            Images.Move(Images.IndexOf(sorted[n]), n);
    }

    [RelayCommand]
    private void ReverseImages()
    {
        // Repeatedly moves the current last item to position n: [A, B, C] becomes [C, A, B], then
        // [C, B, A], and the final step changes nothing.
        for (var n = 0; n < Images.Count; n++)
            Images.Move(Images.Count - 1, n);
    }

    // ============ convert ============

    [RelayCommand]
    private async Task Convert()
    {
        // Returns at once when nothing can be converted or a run is already in progress.
        if (!CanConvert) return;
        if (IsPdfMode) await ConvertPdfsAsync();
        else await ConvertImagesAsync();
    }

    /// <summary>
    /// Values are copied into a new settings object once per run, so later changes to the controls
    /// do not reach it.
    /// </summary>
    private ImageExportSettings CurrentExportSettings() => new()
    {
        Format = Format,
        Dpi = Dpi,
        Quality = Quality,
        Grayscale = Grayscale,
        // JPEG can't hold alpha — never ask it to, whatever the checkbox says.
        TransparentBackground = TransparentBackground && SupportsTransparency,
        MultiPageTiff = MultiPageTiff && IsTiff,
        Zip = SaveAsZip,
    };

    /// <summary>
    /// Collects every PDF's picked pages and converts them, each PDF into its own
    /// subfolder inside one folder the user chooses.
    /// </summary>
    private async Task ConvertPdfsAsync()
    {
        // Only PDFs that loaded without error and have at least one selected page are converted;
        // the rest are skipped without a message.
        var work = Pdfs.Where(p => !p.HasError && p.IsLoaded && p.SelectedCount > 0).ToList();
        if (work.Count == 0) return;

        var folderDlg = new VistaFolderBrowserDialog
        {
            Description = Loc.T("Choose where to save the images"),
            UseDescriptionForTitle = true,
            SelectedPath = Path.GetDirectoryName(work[0].Path) + Path.DirectorySeparatorChar,
        };
        // Cancelling the folder dialog ends the command before any state changes.
        if (folderDlg.ShowDialog() != true) return;

        var settings = CurrentExportSettings();

        IsProcessing = true;
        HasResult = false;
        // _cancelled is reset for this run; Cancel sets it, and the loop checks it before each
        // PDF.
        _cancelled = false;
        ProgressValue = 0;

        // Thumbnail rendering is stopped for the run, and the finally block restarts it.
        _thumbCts?.Cancel();

        var totalFiles = 0;
        var problems = 0;
        long totalBytes = 0;
        string? firstOutput = null;
        var errors = new List<string>();

        try
        {
            for (var n = 0; n < work.Count && !_cancelled; n++)
            {
                var pdf = work[n];
                StatusText = $"Converting {pdf.Name}…" + (work.Count > 1 ? $"  ({n + 1} of {work.Count})" : "");
                var idx = n;
                // Maps each PDF's 0–100 progress to its share of the bar: with 3 PDFs, the second
                // at 50% shows (1 × 100 + 50) / 3 = 50. idx copies n so the callback keeps this
                // PDF's position.
                var progress = new Progress<int>(v => ProgressValue = (idx * 100 + v) / work.Count);

                // When every page is selected, null is passed instead of a full list; otherwise
                // the selected 1-based numbers are passed in page order.
                var pages = pdf.SelectedCount == pdf.PageCount
                    ? null
                    : pdf.Pages.Where(p => p.IsSelected).Select(p => p.Number).ToList();

                // Each output is named after its PDF plus " - images", and UniqueBase adds a
                // number when that name is already taken.
                var outBase = UniqueBase(
                    Path.Combine(folderDlg.SelectedPath, Path.GetFileNameWithoutExtension(pdf.Path) + " - images"),
                    settings.Zip);

                var result = await _pdfService.ConvertAsync(pdf.Path, outBase, settings, pages, progress);

                if (result.Success)
                {
                    totalFiles += result.GeneratedFiles.Count;
                    totalBytes += result.TotalBytes;
                    firstOutput = result.OutputPath;
                }
                else if (result.Error == "Cancelled.")
                {
                    // A result whose error is the text "Cancelled." ends the batch without
                    // counting as a problem.
                    _cancelled = true;
                }
                else
                {
                    // Other failures are collected and shown together in one message after the
                    // loop.
                    problems++;
                    errors.Add($"{pdf.Name}: {result.Error}");
                }
            }

            // A result card appears whenever at least one image was written, even if some PDFs
            // failed or the run was cancelled partway.
            if (totalFiles > 0)
            {
                ProgressValue = 100;
                ResultTitle = $"{totalFiles} image{(totalFiles == 1 ? "" : "s")} saved";
                // The format name comes from the enum, upper-cased, with JPEG shortened to JPG.
                ResultDetail = $"{CompressorViewModel.FormatSize(totalBytes)}  ·  {Format.ToString().ToUpperInvariant().Replace("JPEG", "JPG")}  ·  {Dpi} DPI"
                    + (work.Count > 1 ? $"  ·  {work.Count - problems} PDFs, each in its own {(settings.Zip ? "ZIP" : "folder")}" : "")
                    + $"\n{(work.Count > 1 ? folderDlg.SelectedPath : firstOutput)}";
                // A batch points at the chosen parent folder; a single PDF points at the output
                // path the service returned.
                _resultPath = work.Count > 1 ? folderDlg.SelectedPath : firstOutput;
                // Point at the ZIP itself rather than its folder when exactly one
                // ZIP was made.
                _resultIsFile = settings.Zip && work.Count == 1;
                ResultButtonText = _resultIsFile ? "Show file" : "Open folder";
                HasResult = true;
            }

            // Cancellation takes priority over problems in the final status line.
            StatusText = _cancelled ? "Cancelled." : problems > 0 ? $"Done with {problems} problem(s)." : "Done.";

            if (errors.Count > 0)
                AppMessage.Show(string.Join("\n", errors), "Some files could not be converted",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            _logger.Error("PDF to images failed", ex);
            AppMessage.Show("Conversion failed: " + ex.Message, "Convert", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText = "Conversion failed.";
        }
        finally
        {
            // Cleared in finally so the controls come back even after an exception.
            IsProcessing = false;
            // Thumbnails were cancelled while converting — put them back.
            if (ActivePdf is { ThumbsLoaded: false, HasError: false, IsLoaded: true })
                StartThumbnails(ActivePdf);
        }
    }

    /// <summary>
    /// Each PDF gets its own subfolder, and two PDFs may share a filename
    /// ("report.pdf" in two places) — so suffix until the folder or ZIP is new.
    /// </summary>
    private static string UniqueBase(string basePath, bool zip)
    {
        // Probe gives the name actually written: the .zip file when zipping, otherwise the folder.
        // Either a file or a folder with that name counts as taken.
        string Probe(string b) => zip ? b + ".zip" : b;
        if (!File.Exists(Probe(basePath)) && !Directory.Exists(Probe(basePath))) return basePath;
        // Counting starts at 2: if "report - images" is taken, the result is "report - images
        // (2)", then "(3)" and so on; the loop has no upper bound.
        for (var n = 2; ; n++)
        {
            var candidate = $"{basePath} ({n})";
            if (!File.Exists(Probe(candidate)) && !Directory.Exists(Probe(candidate))) return candidate;
        }
    }

    private async Task ConvertImagesAsync()
    {
        // Only images that have not failed are sent, in the list's current order.
        var ready = Images.Where(i => !i.HasError).ToList();
        if (ready.Count == 0) return;

        var first = ready[0].Path;
        // A single image suggests its own name with .pdf. Several images suggest the name of the
        // first image's folder, so a folder named Trip gives Trip.pdf. It falls back to Images.pdf
        // when that name is empty, contains characters invalid in file names or ends with a colon.
        var dlg = new SaveFileDialog
        {
            Filter = Loc.T("PDF files (*.pdf)|*.pdf"),
            Title = Loc.T("Save the PDF"),
            InitialDirectory = Path.GetDirectoryName(first) ?? "",
            FileName = ready.Count == 1
                ? Path.GetFileNameWithoutExtension(first) + ".pdf"
                : new DirectoryInfo(Path.GetDirectoryName(first) ?? "").Name
                    is { Length: > 0 } folder
                    && folder.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                    && !folder.EndsWith(":") ? folder + ".pdf" : "Images.pdf",
        };
        if (dlg.ShowDialog() != true) return;

        IsProcessing = true;
        HasResult = false;
        ProgressValue = 0;
        StatusText = $"Creating PDF from {ready.Count} image{(ready.Count == 1 ? "" : "s")}…";

        try
        {
            // Layout settings are copied from the Images → PDF controls as the run starts.
            var settings = new ImageToPdfSettings
            {
                PageSize = PageSize,
                Orientation = Orientation,
                MarginMm = MarginMm,
                Compress = CompressImages,
            };

            // Each image travels with its rotation, and the service's 0–100 progress goes to the
            // bar unchanged.
            var result = await _imageService.ConvertAsync(
                ready.Select(i => new ImageInput(i.Path, i.Rotation)).ToList(),
                dlg.FileName, settings,
                new Progress<int>(v => ProgressValue = v));

            if (result.Success)
            {
                ProgressValue = 100;
                ResultTitle = "PDF created";
                // The size is read from the file written on disk.
                ResultDetail = $"{result.PageCount} page{(result.PageCount == 1 ? "" : "s")}  ·  {CompressorViewModel.FormatSize(new FileInfo(result.OutputPath).Length)}\n{result.OutputPath}";
                _resultPath = result.OutputPath;
                // The result is one file, which OpenResult opens in its default program because
                // the button text is "Open PDF".
                _resultIsFile = true;
                ResultButtonText = "Open PDF";
                HasResult = true;
                // Images the service could not read are listed in the status and in a warning, but
                // the PDF is still reported as created.
                StatusText = result.Skipped.Count > 0 ? $"Done — {result.Skipped.Count} image(s) skipped." : "Done.";

                if (result.Skipped.Count > 0)
                    AppMessage.Show("These images could not be read and were skipped:\n\n"
                                  + string.Join("\n", result.Skipped), "Create PDF",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // A cancelled run only updates the status; any other error also shows an error
                // message.
                StatusText = result.Error;
                if (result.Error != "Cancelled.")
                    AppMessage.Show(result.Error, "Create PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Set by Cancel and read by the PDF batch loop between files.
    /// </summary>
    private bool _cancelled;

    [RelayCommand]
    private void Cancel()
    {
        // Both services are told to stop, whichever direction is running.
        _cancelled = true;
        _pdfService.Cancel();
        _imageService.Cancel();
        StatusText = "Cancelling…";
    }

    [RelayCommand]
    private void OpenResult()
    {
        if (_resultPath is null) return;
        try
        {
            // There are three outcomes: a created PDF opens in its default program, a single ZIP
            // is selected in Explorer, and a folder is opened. The button text tells a PDF apart
            // from a ZIP, since both set _resultIsFile.
            if (_resultIsFile && ResultButtonText == "Open PDF")
                Process.Start(new ProcessStartInfo(_resultPath) { UseShellExecute = true });
            else if (_resultIsFile)
                Process.Start("explorer.exe", "/select,\"" + _resultPath + "\"");
            else
                Process.Start("explorer.exe", "\"" + _resultPath + "\"");
        }
        catch { /* shell unavailable */ }
    }

    [RelayCommand]
    private void ShowResultInFolder()
    {
        if (_resultPath is null) return;
        // Always opens Explorer with the result selected, whether it is a file or a folder.
        try { Process.Start("explorer.exe", "/select,\"" + _resultPath + "\""); }
        catch { /* shell unavailable */ }
    }
}
