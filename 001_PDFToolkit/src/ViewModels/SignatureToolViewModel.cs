/*
 * Lets the user sign a PDF in WPF by placing cleaned-up signature images on its pages, then
 * writing them into the file. Opening a PDF reads every page's size with iText and renders the
 * current page; loading an image analyzes it once and re-extracts it whenever a slider moves,
 * storing each result under a new id. Placed signatures are SignatureItems kept in a repository
 * with normalized page coordinates, and every edit is recorded as before/after clones for undo and
 * redo. Version counters drop stale background results, and the SignaturesChanged event tells the
 * code-behind to rebuild its overlays. Saving pairs each item with its recolored PNG and hands
 * them to the embedder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using iText.Kernel.Exceptions;
using iText.Kernel.Pdf;
using Microsoft.Win32;
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.Utils;
using PDFToolkit.Views;
using Image = System.Windows.Controls.Image;
using Localization = PDFToolkit.Services.Localization;

namespace PDFToolkit.ViewModels;

public partial class SignatureToolViewModel : ObservableObject, IFileDropTarget
{
    /// <summary>Default width of a newly placed signature, in millimeters.</summary>
    private const double DefaultSignatureWidthMm = 45.0;

    /// <summary>Smallest allowed signature width in millimeters — overlay legibility.</summary>
    private const double MinSignatureWidthMm = 8.0;

    // ---- document --------------------------------------------------------

    private byte[]? _pdfBytes;

    /// <summary>Path of the PDF being signed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPdf))]
    [NotifyPropertyChangedFor(nameof(FileName))]
    private string _sourcePdfPath = string.Empty;

    /// <summary>
    /// One-based page shown in the preview; a change runs OnCurrentPageNumberChanged, which clears
    /// the selection and renders that page.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageIndicator))]
    private int _currentPageNumber = 1;

    /// <summary>
    /// Taken from the count of page sizes read when the PDF opens.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageIndicator))]
    private int _totalPages;

    /// <summary>
    /// Raw text of the page box; CommitPageInput parses it and then resets it to the real page
    /// number.
    /// </summary>
    [ObservableProperty]
    private string _pageInput = "1";

    /// <summary>Unscaled page width in device-independent pixels (at 100%).</summary>
    [ObservableProperty]
    private double _pageDisplayWidth = 600;

    /// <summary>Unscaled page height in device-independent pixels (at 100%).</summary>
    [ObservableProperty]
    private double _pageDisplayHeight = 800;

    /// <summary>
    /// In fit mode LayoutPage overwrites this and clamps it to 10–400; manual zoom keeps it within
    /// 20–400.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomText))]
    private double _zoomPercent = 100;

    /// <summary>
    /// While true, LayoutPage recomputes the zoom and viewport resizes trigger a relayout; the zoom
    /// buttons turn it off.
    /// </summary>
    [ObservableProperty]
    private bool _fitToWindow = true;

    /// <summary>Device-pixels per DIP of the host screen. Set by the code-behind.</summary>
    public double DpiScale { get; set; } = 1.0;

    /// <summary>
    /// Last viewport size from SetViewport; these starting values are used until the code-behind
    /// reports one.
    /// </summary>
    private double _viewportW = 800;
    private double _viewportH = 700;

    /// <summary>Rendered page preview.</summary>
    [ObservableProperty]
    private ImageSource? _previewImage;

    /// <summary>Text shown over the canvas surface.</summary>
    public string FileName => string.IsNullOrEmpty(SourcePdfPath)
        ? "No document open"
        : Path.GetFileName(SourcePdfPath);

    public string PageIndicator => $"{CurrentPageNumber} / {TotalPages}";
    public string ZoomText => $"{ZoomPercent:F0}%";
    /// <summary>
    /// Needs both a path and at least one page, so a file that parsed to zero pages counts as no
    /// document.
    /// </summary>
    public bool HasPdf => !string.IsNullOrEmpty(SourcePdfPath) && TotalPages > 0;

    // ---- source image ----------------------------------------------------

    private byte[]? _sourceImageBytes;
    /// <summary>
    /// Analysis of the source image, kept so slider changes can re-extract without analyzing it
    /// again.
    /// </summary>
    private SignatureAnalysis? _analysis;
    /// <summary>
    /// Increased by each ExtractAsync; a run that finishes after a newer one has started discards
    /// its result.
    /// </summary>
    private int _extractVersion;
    /// <summary>
    /// Key into _images and _colored for the newest extraction; placed signatures keep their own
    /// ImageId, so later extractions do not change them.
    /// </summary>
    private string? _currentImageId;

    /// <summary>Unprocessed version of the chosen image, for the "show original" toggle.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceImage))]
    private ImageSource? _rawPreviewImage;

    public bool HasSourceImage => RawPreviewImage != null;

    /// <summary>Preview of the extracted signature.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSignature))]
    private ImageSource? _signaturePreview;

    public bool HasSignature => SignaturePreview != null;

    /// <summary>
    /// Set only around the first analysis and extraction in LoadImageAsync, not around
    /// re-extractions started by the sliders.
    /// </summary>
    [ObservableProperty]
    private bool _isAnalyzing;

    /// <summary>Pixel size of the extracted signature.</summary>
    [ObservableProperty]
    private string _signatureSizeText = "";

    // ---- extraction ------------------------------------------------------

    /// <summary>Clean-up slider, 0..1.</summary>
    [ObservableProperty]
    private double _cleanup = 0.50;

    /// <summary>Stroke-thickness slider, 0..1.</summary>
    [ObservableProperty]
    private double _thickness = 0.50;

    /// <summary>Signatures placed on the current page.</summary>
    [ObservableProperty]
    private ObservableCollection<SignatureItem> _signaturesForCurrentPage = new();

    // ---- placement & edit state -----------------------------------------

    [ObservableProperty] private bool _showOriginal;

    /// <summary>Color applied to the signature (and to new ones).</summary>
    [ObservableProperty]
    private SignatureColor _selectedColor = SignatureColor.Original;

    /// <summary>
    /// Builds a new array of every SignatureColor value on each read.
    /// </summary>
    public SignatureColor[] ColorOptions => Enum.GetValues<SignatureColor>();

    /// <summary>True while the next canvas click should place a signature.</summary>
    [ObservableProperty]
    private bool _placementActive;

    /// <summary>Id of the selected signature, or null.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedSignatureCommand))]
    [NotifyCanExecuteChangedFor(nameof(DuplicateSelectedSignatureCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyToAllPagesCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private string? _selectedSignatureId;

    public bool HasSelection => SelectedSignatureId != null;

    /// <summary>
    /// Snapshot made by Copy, so later edits to the original do not change what Paste inserts.
    /// </summary>
    private SignatureItem? _clipboard;

    // ---- history / status ------------------------------------------------

    [ObservableProperty] private string _statusText = "Open a PDF and add your signature to begin.";
    /// <summary>
    /// Both flags mirror the undo manager and are updated by its StateChanged handler in the
    /// constructor.
    /// </summary>
    [ObservableProperty] private bool _canUndo;
    [ObservableProperty] private bool _canRedo;
    /// <summary>
    /// Guards Save against starting again while a save is still running.
    /// </summary>
    [ObservableProperty] private bool _isSaving;

    /// <summary>
    /// Counts signatures on all pages, not just the current one.
    /// </summary>
    public int PlacedCount => _repository.GetAllSignatures().Count;
    public bool HasPlacedSignatures => PlacedCount > 0;

    /// <summary>Notifies the code-behind that the overlays need rebuilding.</summary>
    public event Action? SignaturesChanged;

    // ---- services --------------------------------------------------------

    private readonly SignatureImageProcessor _processor = new();
    private readonly SignaturePdfEmbedder _embedder = new();
    private readonly SignatureRepository _repository = new();
    private readonly UndoRedoManager _undoRedo = new();
    private readonly PdfRenderService _renderer = new();
    private readonly Logger _logger = Logger.Instance;

    // Extracted signature images (PNG and pixel size), by image id.
    private readonly Dictionary<string, (byte[] Png, int Width, int Height)> _images = new();

    // Source page size in points (at 72 DPI with rotation applied), per page.
    private List<(double Width, double Height)> _pageSizes = new();

    // Page-render bookkeeping.
    private int _pageRenderVersion;

    /// <summary>
    /// Keeps the bindable CanUndo/CanRedo flags in step with the manager after every record, undo,
    /// redo or clear.
    /// </summary>
    public SignatureToolViewModel() => _undoRedo.StateChanged += (_, _) =>
    {
        CanUndo = _undoRedo.CanUndo;
        CanRedo = _undoRedo.CanRedo;
    };

    // ---- document commands ----------------------------------------------

    [RelayCommand]
    private async Task OpenPdf()
    {
        var dlg = new OpenFileDialog
        {
            Filter = Localization.Loc.T("PDF Files (*.pdf)|*.pdf"),
            Title = "Open PDF to sign"
        };

        // Loads only when the dialog returns true; cancelling leaves the current document as it
        // is.
        if (dlg.ShowDialog() == true)
            await LoadPdfAsync(dlg.FileName);
    }

    /// <summary>
    /// Runs the load on the UI thread; its task is not awaited here, and LoadPdfAsync reports its
    /// own errors.
    /// </summary>
    void IFileDropTarget.LoadFile(string filePath) =>
        Application.Current.Dispatcher.InvokeAsync(() => LoadPdfAsync(filePath));

    public async Task LoadPdfAsync(string path)
    {
        // Asks for confirmation only when signatures are placed; any answer other than Yes keeps
        // the current document.
        if (HasPlacedSignatures
            && Localization.AppMessage.Show("Open another PDF? Signatures placed on the current document will be discarded.",
                   "Open PDF", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            // Reads the file and every page size off the UI thread; the bytes are kept for later
            // page renders.
            var (bytes, sizes) = await Task.Run(() =>
            {
                var data = File.ReadAllBytes(path);
                using var doc = new PdfDocument(new PdfReader(new MemoryStream(data)));
                var list = new List<(double Width, double Height)>();
                for (var p = 1; p <= doc.GetNumberOfPages(); p++)
                {
                    var page = doc.GetPage(p);
                    var box = page.GetCropBox();
                    // A rotation of 90 or 270 swaps the crop box sides, so a 612×792 box rotated
                    // 90 is stored as 792×612.
                    var rotated = page.GetRotation() % 180 != 0;
                    list.Add(rotated
                        ? ((double)box.GetHeight(), (double)box.GetWidth())
                        : ((double)box.GetWidth(), (double)box.GetHeight()));
                }
                return (data, list);
            });

            // Replaces state only after parsing succeeds, so a failed open leaves the previous
            // document untouched.
            _pdfBytes = bytes;
            _pageSizes = sizes;
            // Drops placed signatures, history and selection, so nothing from the old document
            // carries over.
            _repository.ClearAll();
            _undoRedo.Clear();
            SelectedSignatureId = null;

            TotalPages = sizes.Count;
            SourcePdfPath = path;
            // Raised again after TotalPages is set, because TotalPages itself does not notify
            // HasPdf.
            OnPropertyChanged(nameof(HasPdf));

            // If the page number was not already 1, its change handler also starts a render; the
            // render version counter keeps only the latest one.
            CurrentPageNumber = 1;
            PageInput = "1";
            FitToWindow = true;
            // Called explicitly because the setter skips an unchanged page number, which would
            // otherwise leave page 1 of a new file unrendered.
            await ShowPageAsync(1);

            RefreshCounts();
            StatusText = HasSignature
                ? "Click “Place on page”, then click where the signature goes."
                : "Now add a photo or scan of your signature.";
        }
        catch (BadPasswordException)
        {
            // Password-protected files are reported separately from other load failures.
            Localization.AppMessage.Show("This PDF is password protected. Remove the password with the Security tool first.",
                "Sign PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to open PDF", ex);
            Localization.AppMessage.Show("Could not open this PDF: " + ex.Message, "Sign PDF",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Size of a page in points, accounting for rotation. 1-based.</summary>
    public (double Width, double Height) PageSizePts(int page)
    {
        // Out-of-range pages, including any page before a PDF is loaded, fall back to 612×792
        // points.
        if (page < 1 || page > _pageSizes.Count)
            return (612, 792);  // US Letter fallback
        return _pageSizes[page - 1];
    }

    private async Task ShowPageAsync(int page)
    {
        if (_pdfBytes == null) return;
        // Layout must come first: it sets the display size that RenderPageAsync turns into pixel
        // dimensions.
        LayoutPage();
        RefreshPageSignatures();
        await RenderPageAsync(page);
    }

    /// <summary>
    /// Sizes the preview for the current page: an explicit zoom, or — in fit mode —
    /// whatever best fills the viewport while the whole page stays visible.
    /// </summary>
    private void LayoutPage()
    {
        var (wPts, hPts) = PageSizePts(CurrentPageNumber);

        if (FitToWindow)
        {
            // Converts points to DIPs (96/72) and leaves a 48-DIP margin. A Letter page in an
            // 800×700 viewport gives min(752/816, 652/1056), about 0.617, so 61.7%.
            var scale = Math.Min((_viewportW - 48) / (wPts * 96.0 / 72.0),
                                 (_viewportH - 48) / (hPts * 96.0 / 72.0));
            ZoomPercent = Math.Clamp(scale * 100.0, 10, 400);
        }

        // DIPs per point at this zoom. The size is rounded to whole device pixels and then divided
        // back, so the preview maps onto exact pixels; Letter at 61.7% and DpiScale 1.5 gives
        // 503.8×1.5, rounded to 756 px, then 504 DIP.
        var dpPerDip = ZoomPercent / 100.0 * 96.0 / 72.0;
        var pxW = Math.Max(1, Math.Round(wPts * dpPerDip * DpiScale));
        var pxH = Math.Max(1, Math.Round(hPts * dpPerDip * DpiScale));
        PageDisplayWidth = pxW / DpiScale;
        PageDisplayHeight = pxH / DpiScale;
    }

    /// <summary>Rasterizes the page at exactly the displayed pixel size.</summary>
    private async Task RenderPageAsync(int page)
    {
        if (_pdfBytes == null) return;

        // Only the most recent request may publish its image; earlier renders that finish late are
        // ignored.
        var version = ++_pageRenderVersion;
        var pw = (int)Math.Round(PageDisplayWidth * DpiScale);
        var ph = (int)Math.Round(PageDisplayHeight * DpiScale);
        // Captured locally so the background render keeps using these bytes even if _pdfBytes is
        // replaced meanwhile.
        var bytes = _pdfBytes;

        try
        {
            var widthPts = PageSizePts(page).Width;
            // Picks the DPI that makes the page width fill pw pixels, with a floor of 36. For 756
            // px on a 612-pt page (8.5 in), that is 88 after truncation.
            var dpi = (int)Math.Max(36, pw / (widthPts / 72.0));

            var image = await Task.Run(() => _renderer.RenderPage(bytes, page, dpi, pw, ph));
            if (version == _pageRenderVersion)
                PreviewImage = image;
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the previous preview stays on screen.
            _logger.Error($"Failed to render page {page}", ex);
        }
    }

    /// <summary>Called by the code-behind whenever the preview viewport changes size.</summary>
    public void SetViewport(double width, double height)
    {
        if (width <= 0 || height <= 0) return;
        // Changes of 1 DIP or less don't count as a change, so layout jitter doesn't re-render,
        // though the new size is still stored.
        var changed = Math.Abs(width - _viewportW) > 1 || Math.Abs(height - _viewportH) > 1;
        _viewportW = width;
        _viewportH = height;
        if (changed && HasPdf && FitToWindow)
            Relayout();
    }

    private void Relayout()
    {
        // Overlays are notified after layout so they use the new display size; the render runs
        // without being awaited.
        LayoutPage();
        SignaturesChanged?.Invoke();
        _ = RenderPageAsync(CurrentPageNumber);
    }

    // ---- zoom ------------------------------------------------------------

    [RelayCommand]
    private void ZoomIn()
    {
        FitToWindow = false;
        // Steps by 20% per click, capped at 400; from 100 it goes to 120 and then 144.
        ZoomPercent = Math.Min(400, ZoomPercent * 1.2);
        Relayout();
    }

    [RelayCommand]
    private void ZoomOut()
    {
        FitToWindow = false;
        // The floor is 20 here, while fit mode can go down to 10.
        ZoomPercent = Math.Max(20, ZoomPercent / 1.2);
        Relayout();
    }

    [RelayCommand]
    private void FitPage()
    {
        FitToWindow = true;
        Relayout();
    }

    // ---- navigation ------------------------------------------------------

    [RelayCommand]
    private void PreviousPage() => GoToPage(CurrentPageNumber - 1);

    [RelayCommand]
    private void NextPage() => GoToPage(CurrentPageNumber + 1);

    /// <summary>Switches to another page if it exists.</summary>
    public void GoToPage(int page)
    {
        // Ignores out-of-range pages and the current page, so no needless re-render happens.
        if (page < 1 || page > TotalPages || page == CurrentPageNumber) return;
        CurrentPageNumber = page;
    }

    partial void OnCurrentPageNumberChanged(int value)
    {
        PageInput = value.ToString();
        // The selected signature belongs to the old page, so the selection is cleared before the
        // new page is shown.
        SelectedSignatureId = null;
        _ = ShowPageAsync(value);
    }

    [RelayCommand]
    private void CommitPageInput()
    {
        // Out-of-range numbers are clamped, so "99" in a 5-page file goes to page 5; text that
        // isn't a number is ignored.
        if (int.TryParse(PageInput, out var page))
            GoToPage(Math.Clamp(page, 1, Math.Max(1, TotalPages)));
        // Always reset, so the box shows the page actually displayed.
        PageInput = CurrentPageNumber.ToString();
    }

    // ---- change signature ------------------------------------------------

    [RelayCommand]
    private async Task BrowseImage()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.heic)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.heic",
            Title = "Choose a photo or scan of your signature"
        };

        if (dlg.ShowDialog() == true)
            await LoadImageAsync(dlg.FileName);
    }

    public async Task LoadImageAsync(string path)
    {
        byte[] bytes;
        BitmapImage raw;
        try
        {
            // The full file bytes are kept for analysis, while the preview below is decoded at 800
            // px wide only.
            bytes = await File.ReadAllBytesAsync(path);

            raw = new BitmapImage();
            raw.BeginInit();
            raw.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the stream at once, and Freeze lets the bitmap be used across
            // threads.
            raw.CacheOption = BitmapCacheOption.OnLoad;
            raw.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            raw.DecodePixelWidth = 800;
            raw.EndInit();
            raw.Freeze();
        }
        catch (Exception ex)
        {
            _logger.Error("Signature image could not be read", ex);
            Localization.AppMessage.Show("This image could not be opened: " + ex.Message, "Signature",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // A file that cannot be read leaves the previous image and signature as they were.
            return;
        }

        _sourceImageBytes = bytes;
        RawPreviewImage = raw;
        ShowOriginal = false;

        IsAnalyzing = true;
        StatusText = "Removing the background…";
        try
        {
            // Analysis runs in the background; extraction then uses the current slider values.
            _analysis = await Task.Run(() => _processor.Analyze(bytes));
            await ExtractAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Signature analysis failed", ex);
            StatusText = "The background could not be removed from this image.";
            Localization.AppMessage.Show("Background removal failed: " + ex.Message, "Signature",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsAnalyzing = false;
        }
    }

    /// <summary>Extracts the signature from the analyzed image with the current slider values.</summary>
    private async Task ExtractAsync()
    {
        if (_analysis == null) return;

        var version = ++_extractVersion;
        var analysis = _analysis;
        // Slider values are captured before the await, so the extraction uses the settings that
        // started it.
        var options = new SignatureExtractOptions { Cleanup = Cleanup, Thickness = Thickness };

        var result = await Task.Run(() => _processor.Extract(analysis, options));
        // A newer extraction has started since this one began; its result is dropped.
        if (version != _extractVersion) return;

        if (!result.Success)
        {
            // A failed extraction clears the preview and shows the processor's error in the status
            // line.
            SignaturePreview = null;
            StatusText = result.Error;
            return;
        }

        // Each success gets a new id instead of overwriting the old entry, so signatures already
        // placed keep their image; _images grows with each extraction.
        _currentImageId = Guid.NewGuid().ToString("N");
        _images[_currentImageId] = (result.PngBytes, result.Width, result.Height);
        SignaturePreview = GetColored(_currentImageId, SelectedColor).Image;
        SignatureSizeText = $"{result.Width} × {result.Height} px";
        StatusText = HasPdf
            ? "Signature ready — click “Place on page”, then click where it goes."
            : "Signature ready — now open the PDF to sign.";
    }

    /// <summary>
    /// Every slider change starts a new extraction, and older ones are discarded through
    /// _extractVersion.
    /// </summary>
    partial void OnCleanupChanged(double value) => _ = ExtractAsync();

    partial void OnThicknessChanged(double value) => _ = ExtractAsync();

    // ---- signature adjustments ------------------------------------------

    [RelayCommand]
    private void ResetAdjustments()
    {
        // Each value that actually changes starts an extraction through its change handler; only
        // the last one is kept.
        Cleanup = 0.5;
        Thickness = 0.5;
    }

    [RelayCommand]
    private void RemoveImage()
    {
        // Entries in _images stay, so signatures already placed still show and save.
        _sourceImageBytes = null;
        _analysis = null;
        _currentImageId = null;
        RawPreviewImage = null;
        SignaturePreview = null;
        PlacementActive = false;
        SignatureSizeText = "";
        StatusText = "Add a photo or scan of your signature.";
    }

    [RelayCommand]
    private void SetColor(SignatureColor color)
    {
        // The generated setter skips an unchanged value, while the selected signature may still
        // have another color.
        if (SelectedColor == color) OnSelectedColorChanged(color);
        else SelectedColor = color;
    }

    partial void OnSelectedColorChanged(SignatureColor value)
    {
        // The preview follows the chosen color, using a cached recolored copy where one exists.
        if (_currentImageId != null)
            SignaturePreview = GetColored(_currentImageId, value).Image;

        // Recolor the selected signature in place.
        var selected = SelectedSignatureId == null ? null : _repository.GetSignature(SelectedSignatureId);
        if (selected != null && selected.Color != value)
        {
            // The snapshot is taken before the change, so undo restores the old color.
            var before = selected.Clone(true);
            selected.Color = value;
            Record(SignatureActionType.ColorChange, before, selected);
            SignaturesChanged?.Invoke();
        }
    }

    // Colored variants per image and color, each computed once.
    private readonly Dictionary<string, (BitmapSource Image, byte[] Png)> _colored = new();

    /// <summary>
    /// Returns the signature recolored with <paramref name="color"/>, cached per color.
    /// Original keeps the source pixels untouched.
    /// </summary>
    public (BitmapSource Image, byte[] Png) GetColored(string imageId, SignatureColor color)
    {
        // The cache key joins image id and color, and entries are never removed.
        var key = imageId + "|" + color;
        if (_colored.TryGetValue(key, out var hit)) return hit;

        // The dictionary indexer throws if no image was stored under this id.
        var (png, _, _) = _images[imageId];
        // Original reuses the extracted PNG bytes; other colors are recolored once and then
        // cached.
        var bytes = color == SignatureColor.Original
            ? png
            : SignatureImageProcessor.Recolor(png, color.ToColor());

        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = new MemoryStream(bytes);
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();

        (BitmapSource Image, byte[] Png) result = (bmp, bytes);
        _colored[key] = result;
        return result;
    }

    // ---- placement --------------------------------------------------------

    [RelayCommand]
    private void StartPlacement()
    {
        // Placement needs both an extracted signature and an open document.
        if (!HasSignature || !HasPdf) return;
        PlacementActive = true;
        SelectedSignatureId = null;
        StatusText = "Click on the page where the signature should go — Esc to cancel.";
    }

    public void CancelPlacement()
    {
        PlacementActive = false;
        StatusText = "Placement cancelled.";
    }

    /// <summary>
    /// Normalized size of a newly placed signature: <see cref="DefaultSignatureWidthMm"/> wide
    /// (at most 40% of the page width) and at most 15% of the page height, keeping the
    /// image's aspect ratio.
    /// </summary>
    public (double Width, double Height) DefaultPlacementSize()
    {
        // Without a current image, returns a fixed normalized box of 0.3×0.1.
        if (_currentImageId == null) return (0.3, 0.1);

        var (_, imgW, imgH) = _images[_currentImageId];
        var (pw, ph) = PageSizePts(CurrentPageNumber);

        // 45 mm is 127.6 pt. On Letter, 40% of 612 is 244.8, so 127.6 stays; a 400×100 image then
        // gets 31.9 pt of height, below 15% of 792 (118.8), giving about (0.208, 0.040).
        var widthPts = DefaultSignatureWidthMm / 25.4 * 72.0;
        widthPts = Math.Min(widthPts, pw * 0.4);
        var heightPts = widthPts * imgH / imgW;
        // If the height limit is hit, the height is capped and the width is derived from it again,
        // keeping the aspect ratio.
        if (heightPts > ph * 0.15)
        {
            heightPts = ph * 0.15;
            widthPts = heightPts * imgW / imgH;
        }

        return (widthPts / pw, heightPts / ph);
    }

    /// <summary>
    /// Places the current signature centered on the clicked point, kept inside the page.
    /// Auto-selects it and returns to editing. The initial box has the image's aspect
    /// ratio and the size from <see cref="DefaultPlacementSize"/>.
    /// </summary>
    public SignatureItem? PlaceAt(double normX, double normY)
    {
        if (_currentImageId == null || !HasPdf) return null;

        var (nw, nh) = DefaultPlacementSize();
        var (_, imgW, imgH) = _images[_currentImageId];

        var item = new SignatureItem
        {
            PageNumber = CurrentPageNumber,
            NormalizedWidth = nw,
            NormalizedHeight = nh,
            NormalizedLeft = Math.Clamp(normX - nw / 2.0, 0.0, 1.0 - nw),
            NormalizedTop = Math.Clamp(normY - nh / 2.0, 0.0, 1.0 - nh),
            Color = SelectedColor,
            ImageId = _currentImageId,
            ImageAspect = (double)imgW / imgH,
        };

        // Added before recording; Record then refreshes the placed counts.
        _repository.AddSignature(item);
        Record(SignatureActionType.Place, null, item);

        PlacementActive = false;
        RefreshPageSignatures();
        SelectedSignatureId = item.Id;
        StatusText = "Drag to move · corners to resize · round handle to rotate · Delete to remove.";
        return item;
    }
    
    /// <summary>
    /// Applies a finished move, resize or rotation from the overlay. The height is always derived
    /// from width and aspect, while left and top are stored as given.
    /// </summary>
    public void CommitGeometry(string id, double left, double top, double width, float rotation, SignatureActionType type)
    {
        var sig = _repository.GetSignature(id);
        if (sig == null) return;

        var before = sig.Clone(true);
        var (pw, ph) = PageSizePts(sig.PageNumber);

        // Keep at least ~8 mm wide so a signature can't be dragged to a skinny line
        var minWidth = (MinSignatureWidthMm / 25.4 * 72.0) / pw;
        width = Math.Clamp(width, minWidth, 1.0);
        // Width in points divided by the aspect gives the height in points, then normalized; width
        // 0.2 on Letter with aspect 4 gives 122.4 pt by 30.6 pt, which is 0.0386.
        var height = width * pw / (sig.ImageAspect * ph);

        // A signature never exceeds its page: cap the height, deriving the width from it.
        if (height > 1.0)
        {
            height = 1.0;
            width = height * sig.ImageAspect * ph / pw;
        }

        sig.NormalizedWidth = width;
        sig.NormalizedHeight = height;
        sig.NormalizedLeft = left;
        sig.NormalizedTop = top;
        sig.Rotation = NormalizeAngle(rotation);

        // An edit that changes nothing records no undo step; height is not compared because it
        // follows from width.
        if (before.NormalizedLeft == sig.NormalizedLeft && before.NormalizedTop == sig.NormalizedTop
            && before.NormalizedWidth == sig.NormalizedWidth && before.Rotation == sig.Rotation)
            return;

        Record(type, before, sig);
    }

    /// <summary>Maps an angle into [0, 360).</summary>
    private static float NormalizeAngle(float angle)
    {
        // The C# remainder keeps the sign, so -90 stays -90 and becomes 270, while 450 becomes 90.
        angle %= 360f;
        if (angle < 0f) angle += 360f;
        return angle;
    }

    public SignatureItem? GetSignature(string id) => _repository.GetSignature(id);

    public void SelectSignature(string? id) => SelectedSignatureId = id;

    // ---- editing commands ------------------------------------------------

    private bool CanActOnSelection => SelectedSignatureId != null;

    [RelayCommand(CanExecute = nameof(CanActOnSelection))]
    private void DeleteSelectedSignature()
    {
        var selected = SelectedSignatureId == null ? null : _repository.GetSignature(SelectedSignatureId);
        if (selected == null) return;

        // Removed first and then recorded with the pre-delete snapshot, which undo will re-add.
        _repository.RemoveSignature(selected.Id);
        Record(SignatureActionType.Delete, selected.Clone(true), null);
        SelectedSignatureId = null;
        RefreshPageSignatures();
        StatusText = "Signature removed.";
    }

    [RelayCommand(CanExecute = nameof(CanActOnSelection))]
    private void DuplicateSelectedSignature()
    {
        var selected = SelectedSignatureId == null ? null : _repository.GetSignature(SelectedSignatureId);
        if (selected == null) return;

        // Offset 2% right and down, but not past the right or bottom edge.
        var copy = selected.Clone(false);
        copy.NormalizedLeft = Math.Min(1.0 - copy.NormalizedWidth, copy.NormalizedLeft + 0.02);
        copy.NormalizedTop = Math.Min(1.0 - copy.NormalizedHeight, copy.NormalizedTop + 0.02);

        _repository.AddSignature(copy);
        Record(SignatureActionType.Duplicate, null, copy);
        RefreshPageSignatures();
        SelectedSignatureId = copy.Id;
    }

    private bool CanApplyToAll => SelectedSignatureId != null && TotalPages > 1;

    /// <summary>
    /// Copies the selected signature onto every other page, keeping its physical width
    /// and its center position.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyToAll))]
    private void ApplyToAllPages()
    {
        var source = SelectedSignatureId == null ? null : _repository.GetSignature(SelectedSignatureId);
        if (source == null) return;

        // The signature's physical width in points on its own page, reused so every copy has the
        // same real size.
        var (sourceWidth, _) = PageSizePts(source.PageNumber);
        var widthPts = source.NormalizedWidth * sourceWidth;
        var added = 0;

        // Groups all copies into one undo step.
        _undoRedo.BeginBatch("Add signature to all pages");
        for (var p = 1; p <= TotalPages; p++)
        {
            if (p == source.PageNumber) continue;

            var (pw, ph) = PageSizePts(p);
            var copy = source.Clone(false);
            copy.PageNumber = p;
            // Capped at the full page width; the height is derived from this page's size. A
            // 122.4-pt signature is 0.2 of a 612-pt page but about 0.145 of an 842-pt one.
            copy.NormalizedWidth = Math.Min(1.0, widthPts / pw);
            copy.NormalizedHeight = copy.NormalizedWidth * pw / (copy.ImageAspect * ph);
            // Keeps the same normalized center as the source, then clamps the box inside the page.
            copy.NormalizedLeft = Math.Clamp(source.NormalizedLeft + source.NormalizedWidth / 2.0 - copy.NormalizedWidth / 2.0,
                0.0, 1.0 - copy.NormalizedWidth);
            copy.NormalizedTop = Math.Clamp(source.NormalizedTop + source.NormalizedHeight / 2.0 - copy.NormalizedHeight / 2.0,
                0.0, 1.0 - copy.NormalizedHeight);

            _repository.AddSignature(copy);
            Record(SignatureActionType.Duplicate, null, copy);
            added++;
        }
        _undoRedo.EndBatch();

        // The overlay list is not rebuilt because the current page gains nothing.
        RefreshCounts();
        StatusText = $"Signature added to {added} more page{(added == 1 ? "" : "s")}.";
    }

    [RelayCommand]
    private void ClearAll()
    {
        if (!HasPlacedSignatures) return;

        if (Localization.AppMessage.Show($"Remove all {PlacedCount} placed signatures?", "Clear All",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // One batch, so a single undo restores every removed signature.
        _undoRedo.BeginBatch("Clear all signatures");
        foreach (var sig in _repository.GetAllSignatures())
        {
            _repository.RemoveSignature(sig.Id);
            Record(SignatureActionType.Delete, sig.Clone(true), null);
        }
        _undoRedo.EndBatch();

        SelectedSignatureId = null;
        RefreshPageSignatures();
    }

    [RelayCommand]
    private void Copy()
    {
        var selected = SelectedSignatureId == null ? null : _repository.GetSignature(SelectedSignatureId);
        if (selected != null)
            _clipboard = selected.Clone(true);
    }

    [RelayCommand]
    private void Paste()
    {
        if (_clipboard == null || !HasPdf) return;

        // Pastes onto the current page and recomputes the height for that page's size.
        var item = _clipboard.Clone(false);
        item.PageNumber = CurrentPageNumber;
        var (pw, ph) = PageSizePts(item.PageNumber);
        item.NormalizedHeight = item.NormalizedWidth * pw / (item.ImageAspect * ph);
        // Offsets only when pasting back onto the page the copy came from, so the paste does not
        // cover the original.
        if (_clipboard.PageNumber == CurrentPageNumber)
        {
            item.NormalizedLeft = Math.Min(1.0 - item.NormalizedWidth, item.NormalizedLeft + 0.02);
            item.NormalizedTop = Math.Min(1.0 - item.NormalizedHeight, item.NormalizedTop + 0.02);
        }

        _repository.AddSignature(item);
        Record(SignatureActionType.Duplicate, null, item);
        RefreshPageSignatures();
        SelectedSignatureId = item.Id;
    }

    // ---- undo / redo -----------------------------------------------------

    private void Record(SignatureActionType type, SignatureItem? before, SignatureItem? after)
    {
        // Added or changed items use the new state and deletions use the old one; with neither,
        // the current page is recorded.
        var target = after ?? before;
        _undoRedo.Record(new SignatureAction
        {
            Type = type,
            SignatureId = target?.Id,
            PageNumber = target?.PageNumber ?? CurrentPageNumber,
            PreviousState = before?.Clone(true),
            NewState = after?.Clone(true),
        });
        // Every recorded edit refreshes the placed count, so pages other than the current one are
        // counted too.
        RefreshCounts();
    }

    [RelayCommand]
    private void Undo()
    {
        var action = _undoRedo.Undo();
        if (action == null) return;

        if (action.Children != null)
        {
            // Batch children are undone last to first without page switching, so one undo reverses
            // the whole batch.
            for (var i = action.Children.Count - 1; i >= 0; i--)
                Apply(action.Children[i].NewState, action.Children[i].PreviousState, action.Children[i], false);
        }
        else
        {
            // A single action is reversed by moving from its new state back to its previous one.
            Apply(action.NewState, action.PreviousState, action, true);
        }

        RefreshPageSignatures();
        StatusText = "Undo: " + action.Description;
    }

    [RelayCommand]
    private void Redo()
    {
        var action = _undoRedo.Redo();
        if (action == null) return;

        if (action.Children != null)
        {
            // Redo replays batch children in their original order.
            foreach (var child in action.Children)
                Apply(child.PreviousState, child.NewState, child, false);
        }
        else
        {
            Apply(action.PreviousState, action.NewState, action, true);
        }

        RefreshPageSignatures();
        StatusText = "Redo: " + action.Description;
    }

    /// <summary>Moves a signature from one recorded state to another.</summary>
    private void Apply(SignatureItem? from, SignatureItem? to, SignatureAction action, bool navigate = true)
    {
        // Three cases: no target state removes the item, a missing item is re-added, and an
        // existing one is updated; clones keep the history's objects out of the repository, so
        // later edits cannot change them.
        if (to == null && from != null)
            _repository.RemoveSignature(from.Id);
        else if (to != null && _repository.GetSignature(to.Id) == null)
            _repository.AddSignature(to.Clone(true));
        else if (to != null)
            _repository.UpdateSignature(to.Clone(true));

        if (!navigate) return;

        // Switches to the page where the change happened, which re-renders it and clears the
        // selection.
        if (action.PageNumber != CurrentPageNumber && action.PageNumber >= 1 && action.PageNumber <= TotalPages)
            CurrentPageNumber = action.PageNumber;
        // Set after the page switch, because the switch itself clears the selection.
        SelectedSignatureId = to?.Id;
    }

    // ---- save ------------------------------------------------------------

    [RelayCommand]
    private async Task Save()
    {
        // Nothing to save without a document and placed signatures, or while a save is already
        // running.
        if (!HasPdf || !HasPlacedSignatures || IsSaving) return;

        var options = new SaveOptionsDialog
        {
            Title = "Save Signed PDF",
            Owner = Application.Current.MainWindow
        };
        if (options.ShowDialog() != true) return;

        string savePath;
        // Overwriting writes back to the path the PDF was opened from.
        if (options.OverwriteOriginal)
        {
            savePath = SourcePdfPath;
        }
        else
        {
            var dlg = new SaveFileDialog
            {
                Filter = Localization.Loc.T("PDF Files (*.pdf)|*.pdf"),
                Title = "Save signed PDF as",
                FileName = Path.GetFileNameWithoutExtension(SourcePdfPath) + "_signed.pdf",
                InitialDirectory = Path.GetDirectoryName(SourcePdfPath)
            };
            if (dlg.ShowDialog() != true) return;
            savePath = dlg.FileName;
        }

        IsSaving = true;
        StatusText = "Saving signed PDF…";
        try
        {
            // Items go out ordered by page, and each carries the PNG for its own image and color.
            var items = _repository.GetAllSignatures()
                .OrderBy(s => s.PageNumber)
                .Select(s => new SignatureEmbedItem
                {
                    PageNumber = s.PageNumber,
                    NormalizedLeft = s.NormalizedLeft,
                    NormalizedTop = s.NormalizedTop,
                    NormalizedWidth = s.NormalizedWidth,
                    NormalizedHeight = s.NormalizedHeight,
                    Rotation = s.Rotation,
                    PngBytes = GetColored(s.ImageId, s.Color).Png
                })
                .ToList();

            var result = await _embedder.EmbedSignaturesAsync(SourcePdfPath, savePath, items);
            // On failure the error is shown and the document and its placed signatures are kept.
            if (!result.Success)
            {
                StatusText = result.Error;
                Localization.AppMessage.Show(result.Error, "Save Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Unlicensed runs add a watermark to the saved file after embedding.
            if (!LicenseGuard.IsLicensed)
                TrialWatermark.Add(savePath);

            var plural = result.EmbeddedCount == 1 ? "" : "s";
            StatusText = $"Saved — {result.EmbeddedCount} signature{plural} embedded.";
            new TaskCompleteDialog("Signed PDF Saved", $"{result.EmbeddedCount} signature{plural} embedded.",
                null, savePath, false).ShowDialog();

            // The signatures are now part of the document itself.
            if (string.Equals(savePath, SourcePdfPath, StringComparison.OrdinalIgnoreCase))
            {
                // The overwritten file now contains the signatures, so history is cleared and the
                // bytes are read again, so the preview shows the embedded result.
                _repository.ClearAll();
                _undoRedo.Clear();
                _pdfBytes = await File.ReadAllBytesAsync(savePath);
                await ShowPageAsync(CurrentPageNumber);
                RefreshCounts();
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Save failed", ex);
            Localization.AppMessage.Show("Failed to save: " + ex.Message, "Save Failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsSaving = false;
        }
    }

    // ---- helpers ---------------------------------------------------------

    private void RefreshPageSignatures()
    {
        // A new collection each time raises a property change the bindings can see.
        SignaturesForCurrentPage = new ObservableCollection<SignatureItem>(
            _repository.GetSignaturesForPage(CurrentPageNumber));
        RefreshCounts();
        SignaturesChanged?.Invoke();
    }

    private void RefreshCounts()
    {
        // The counts are computed, so they are raised by hand after any change to the repository.
        OnPropertyChanged(nameof(PlacedCount));
        OnPropertyChanged(nameof(HasPlacedSignatures));
    }
}
