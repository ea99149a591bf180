/*
 * Loads a PDF's bytes and per-page crop-box sizes with iText, then drives a zoomable, rotatable
 * scrolling viewer with a thumbnail sidebar for WPF bindings. Loading builds one placeholder page
 * item and one thumbnail item per page. The view then reports its viewport size, visible page
 * range and sidebar range, and each report can start a render loop that rasterises pages near the
 * screen one at a time. Page, thumbnail and print rendering all pass through one single-slot
 * semaphore, and thumbnails wait while the page loop runs. A version counter, bumped on every
 * load, lets loads and loops that are still running notice a newer document and drop their
 * results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;
using PDFToolkit.Utils;
using iText.Kernel.Pdf;

namespace PDFToolkit.ViewModels.Splitter
{
    public partial class PdfViewerViewModel : ObservableObject, IFileDropTarget
    {
        private readonly Logger _logger = Logger.Instance;
        private readonly PdfRenderService _renderer = new PdfRenderService();

        /// <summary>Rendered pages further than this many pages from the viewport are released to keep memory flat.</summary>
        private const int KeepAroundViewport = 6;

        /// <summary>~6K pixels per side. Beyond this the rendered bitmap is scaled down.</summary>
        private const long MaxRenderPixels = 36_000_000;

        /// <summary>
        /// 1-based inclusive page range on screen, set by UpdateVisibleRange; the render loop uses
        /// it to choose pages to render and pages to release.
        /// </summary>
        private int _visibleFirst = 1, _visibleLast = 1;
        /// <summary>
        /// Sidebar range before the sidebar reports one; reset to these values on every load.
        /// </summary>
        private int _thumbFirst = 1, _thumbLast = 12;
        /// <summary>
        /// Whole file contents, kept so every render works from memory. Null until the first
        /// successful load, and both render loops return at once while it is null.
        /// </summary>
        private byte[]? _pdfBytes;
        /// <summary>
        /// Incremented at the start of each load; loads and loops capture it and stop or discard
        /// their output once it has moved on.
        /// </summary>
        private int _docVersion;
        /// <summary>
        /// Count of one, so at most one RenderPage call runs at a time across pages, thumbnails and
        /// printing.
        /// </summary>
        private readonly SemaphoreSlim _renderGate = new(1, 1);
        public ObservableCollection<ScrollPageItem> Pages { get; } = new();
        public ObservableCollection<PageThumbnailItem> Thumbnails { get; } = new();

        [ObservableProperty] private int _totalPages;

        [NotifyPropertyChangedFor(nameof(HasFile), nameof(FileName))]
        [ObservableProperty] private string _sourcePdfPath = "";
        [ObservableProperty] private bool _isLoadingDocument;
        [ObservableProperty] private string _errorMessage = "";

        [NotifyPropertyChangedFor(nameof(PageSizeText), nameof(PageIndicatorText))]
        [ObservableProperty] private int _currentPage = 1;
        [ObservableProperty] private string _pageInput = "1";

        [NotifyPropertyChangedFor(nameof(ZoomText))]
        [ObservableProperty] private double _zoomPercent = 100;
        [NotifyPropertyChangedFor(nameof(ZoomText))]
        [ObservableProperty] private ZoomMode _zoomMode = ZoomMode.FitWidth;
        /// <summary>
        /// Degrees; the rotate commands keep it at 0, 90, 180 or 270, and each load resets it to 0.
        /// </summary>
        [ObservableProperty] private int _rotation;

        /// <summary>Display DPI ÷ 96. Renders adapt so crisp stays crisp.</summary>
        private double _dpiScale = 1;
        public double DpiScale
        {
            get => _dpiScale;
            set
            {
                // Differences under 0.001 are treated as no change, so tiny float drift does not
                // trigger a full re-layout.
                if (Math.Abs(_dpiScale - value) < 0.001) return;
                _dpiScale = value;
                // Re-applying the same zoom recomputes every page's device-pixel size at the new
                // scale, and the render loop then re-renders pages whose width no longer matches.
                if (HasFile) ApplyZoom(ZoomPercent, CurrentPage); // re-render sharper
            }
        }

        [ObservableProperty] private bool _isSidebarOpen = true;
        [ObservableProperty] private bool _isDarkCanvas;

        /// <summary>Current viewport size, reported by the page's ScrollViewer (ActualWidth/Height).</summary>
        private double _viewportWidth = 900, _viewportHeight = 700;

        /// <summary>
        /// PageGap is added under every page's layout height; CanvasPadding is taken off both sides
        /// of the viewport width when fitting.
        /// </summary>
        public const double PageGap = 16;
        public const double CanvasPadding = 24;

        /// <summary>Fired with the page to scroll to.</summary>
        public event Action<int>? ScrollToPageRequested;
        /// <summary>
        /// Carries the page the view should hold in place after page sizes change.
        /// </summary>
        public event Action<int>? LayoutChanged;

        /// <summary>
        /// SourcePdfPath notifies this property, but TotalPages does not, so the load raises it by
        /// hand.
        /// </summary>
        public bool HasFile => !string.IsNullOrEmpty(SourcePdfPath) && TotalPages > 0;
        public string FileName => !string.IsNullOrEmpty(SourcePdfPath) ? Path.GetFileName(SourcePdfPath) : "PDF Viewer";
        public string PageIndicatorText => $"{CurrentPage} / {TotalPages}";
        public string PageSizeText
        {
            get
            {
                // Empty when no document is loaded or the current page is outside the page list.
                if (CurrentPage < 1 || CurrentPage > Pages.Count) return "";
                var p = Pages[CurrentPage - 1];
                // Points to millimetres: a 595 × 842 pt page gives 209.9 × 297.0 mm, shown as "210
                // × 297 mm (A4)".
                double wMm = p.WidthPts / 72 * 25.4, hMm = p.HeightPts / 72 * 25.4;
                return $"{wMm:F0} × {hMm:F0} mm{PaperName(wMm, hMm)}";
            }
        }
        public string ZoomText => $"{ZoomPercent:F0}%";

        /// <summary>
        /// Ascending. The first and last entries (25 and 500) bound manual zoom, and zoom in/out
        /// step between neighbours.
        /// </summary>
        private static readonly double[] ZoomSteps = { 25, 33, 50, 67, 75, 90, 100, 110, 125, 150, 175, 200, 250, 300, 400, 500 };

        void IFileDropTarget.LoadFile(string filePath)
        {
            // The load is queued on the UI dispatcher, so its collection and property changes run
            // on the UI thread.
            if (File.Exists(filePath)) Application.Current.Dispatcher.InvokeAsync(() => LoadDocumentAsync(filePath));
        }

        // ==================== Document ====================
        [RelayCommand]
        public async Task OpenPdf()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = Loc.T("PDF Files (*.pdf)|*.pdf"), Title = "Open PDF" };
            if (dlg.ShowDialog() == true && File.Exists(dlg.FileName))
                await LoadDocumentAsync(dlg.FileName);
        }

        public async Task LoadDocumentAsync(string path)
        {
            // Captured before any await; a newer load raises the counter, and this one then
            // abandons its result.
            var version = ++_docVersion;
            IsLoadingDocument = true;
            ErrorMessage = "";
            try
            {
                // Parse page geometry off the UI thread.
                var (bytes, geom) = await Task.Run(() =>
                {
                    // The file is read once; these bytes are both parsed for geometry here and
                    // kept for every later render.
                    var b = File.ReadAllBytes(path);
                    using var pdf = new PdfDocument(new PdfReader(new MemoryStream(b)));
                    var g = new List<(double W, double H)>();
                    for (int p = 1; p <= pdf.GetNumberOfPages(); p++)
                    {
                        var pg = pdf.GetPage(p);
                        iText.Kernel.Geom.Rectangle r = pg.GetCropBox();
                        // A page whose own rotation is 90 or 270 has its width and height swapped.
                        // For example, a 595 × 842 crop box turned 90 is stored as 842 wide, 595
                        // high.
                        bool turned = pg.GetRotation() % 180 != 0;
                        g.Add(turned ? ((double)r.GetHeight(), (double)r.GetWidth()) : ((double)r.GetWidth(), (double)r.GetHeight()));
                    }
                    return (b, g);
                });
                // A newer load started during parsing. This one exits, and its finally leaves the
                // loading flag alone because the newer load owns it.
                if (version != _docVersion) return;

                _pdfBytes = bytes;
                Pages.Clear();
                Thumbnails.Clear();
                for (int i = 0; i < geom.Count; i++)
                {
                    Pages.Add(new ScrollPageItem { PageNumber = i + 1, WidthPts = geom[i].W, HeightPts = geom[i].H });
                    // Height over width, so the sidebar can size each tile before its image
                    // exists.
                    Thumbnails.Add(new PageThumbnailItem { PageNumber = i + 1, AspectRatio = geom[i].H / geom[i].W });
                }
                TotalPages = geom.Count;
                SourcePdfPath = path;
                Rotation = 0;
                ZoomMode = ZoomMode.FitWidth;
                CurrentPage = 1;
                PageInput = "1";
                Thumbnails[0].IsSelected = true;
                // TotalPages does not notify the properties that depend on it. CurrentPage may
                // already be 1, so setting it raises nothing, yet the page list has changed.
                OnPropertyChanged(nameof(HasFile));
                OnPropertyChanged(nameof(PageIndicatorText));
                OnPropertyChanged(nameof(PageSizeText));

                // Fits to width, which sizes all pages, raises LayoutChanged and starts the page
                // render loop; the thumbnail loop then waits for that loop to finish.
                ApplyZoomMode(keepPage: 1);
                _thumbFirst = 1; _thumbLast = 12;
                PumpThumbnailsAsync();
            }
            catch (iText.Kernel.Exceptions.BadPasswordException)
            {
                // Raised by iText when the document needs a password it was not given.
                ErrorMessage = "This PDF is password protected. Remove the password with the Security tool first.";
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to open " + Path.GetFileName(path), ex);
                ErrorMessage = "Could not open this file: " + ex.Message;
            }
            finally { if (version == _docVersion) IsLoadingDocument = false; }
        }

        // ==================== Navigation ====================
        [RelayCommand]
        public void GoToPage(int page)
        {
            if (TotalPages == 0) return;
            // Out-of-range requests land on the nearest end, for example 0 becomes 1, so NextPage
            // on the last page stays there.
            page = Math.Clamp(page, 1, TotalPages);
            SetCurrentPage(page);
            ScrollToPageRequested?.Invoke(page);
        }

        [RelayCommand] public void PreviousPage() => GoToPage(CurrentPage - 1);
        [RelayCommand] public void NextPage() => GoToPage(CurrentPage + 1);
        [RelayCommand] public void FirstPage() => GoToPage(1);
        [RelayCommand] public void LastPage() => GoToPage(TotalPages);

        [RelayCommand]
        public void CommitPageInput()
        {
            // Text that is not a number is replaced by the current page rather than left in the
            // box.
            if (int.TryParse(PageInput.Trim(), out int p)) GoToPage(p);
            else PageInput = CurrentPage.ToString();
        }

        /// <summary>Called as the user scrolls so the page box reflects what is on screen.</summary>
        public void SetCurrentPage(int page)
        {
            // Returns early only when both the page and the box text already match, so stale typed
            // text is still reset.
            if (page == CurrentPage && PageInput == page.ToString()) return;
            // Clears the old thumbnail's selection before marking the new one.
            if (CurrentPage >= 1 && CurrentPage <= Thumbnails.Count) Thumbnails[CurrentPage - 1].IsSelected = false;
            CurrentPage = page;
            PageInput = page.ToString();
            if (page >= 1 && page <= Thumbnails.Count) Thumbnails[page - 1].IsSelected = true;
        }

        // ==================== Zoom ====================
        [RelayCommand]
        public void ZoomIn() => SetZoom(ZoomSteps.FirstOrDefault(z => z > ZoomPercent + 0.5, ZoomSteps[^1]));

        /// <summary>
        /// ZoomIn takes the smallest step more than 0.5 above the current percent, and ZoomOut the
        /// largest step more than 0.5 below, falling back to the last or first step. The 0.5 margin
        /// moves 100 to 90 instead of staying on 100; a fitted 107.4 steps out to 100 and in to
        /// 110.
        /// </summary>
        [RelayCommand]
        public void ZoomOut() => SetZoom(ZoomSteps.LastOrDefault(z => z < ZoomPercent - 0.5, ZoomSteps[0]));

        [RelayCommand]
        public void SetZoomPreset(string? preset)
        {
            // "width" and "page" switch to a fit mode and re-fit around the current page. Any
            // other text is read as a percent and becomes a custom zoom; text that does not parse
            // is ignored.
            switch (preset)
            {
                case "width": ZoomMode = ZoomMode.FitWidth; ApplyZoomMode(CurrentPage); break;
                case "page": ZoomMode = ZoomMode.FitPage; ApplyZoomMode(CurrentPage); break;
                default:
                    if (double.TryParse(preset, out double pct)) SetZoom(pct);
                    break;
            }
        }

        public void SetZoom(double percent)
        {
            ZoomMode = ZoomMode.Custom;
            // Custom mode keeps this percent through viewport resizes and rotations instead of
            // re-fitting.
            ApplyZoom(Math.Clamp(percent, ZoomSteps[0], ZoomSteps[^1]), CurrentPage);
        }

        [RelayCommand]
        public void RotateClockwise()
        {
            // For example 270 + 90 wraps to 0.
            Rotation = (Rotation + 90) % 360;
            // A quarter turn swaps each page's on-screen width and height, so fit modes must
            // re-fit. Custom zoom is re-applied so layout heights and angles follow the new
            // rotation.
            if (ZoomMode != ZoomMode.Custom) ApplyZoomMode(CurrentPage);
            else ApplyZoom(ZoomPercent, CurrentPage);
        }

        [RelayCommand]
        public void RotateCounterClockwise()
        {
            // Adding 270 turns back a quarter while keeping the value non-negative, so 0 becomes
            // 270.
            Rotation = (Rotation + 270) % 360;
            if (ZoomMode != ZoomMode.Custom) ApplyZoomMode(CurrentPage);
            else ApplyZoom(ZoomPercent, CurrentPage);
        }

        [RelayCommand] public void ToggleSidebar() => IsSidebarOpen = !IsSidebarOpen;
        [RelayCommand] public void ToggleCanvas() => IsDarkCanvas = !IsDarkCanvas;

        /// <summary>The page view reports its viewport size; the fit modes re-fit when it changes.</summary>
        public void SetViewport(double width, double height)
        {
            // Non-positive sizes are ignored and the last good size is kept.
            if (width <= 0 || height <= 0) return;
            // Changes of one pixel or less still update the stored size but do not re-fit, so
            // rounding jitter does not start a re-layout.
            bool changed = Math.Abs(width - _viewportWidth) > 1 || Math.Abs(height - _viewportHeight) > 1;
            _viewportWidth = width; _viewportHeight = height;
            if (changed && HasFile && ZoomMode != ZoomMode.Custom) ApplyZoomMode(CurrentPage);
        }

        private void ApplyZoomMode(int keepPage)
        {
            if (Pages.Count == 0) return;
            // Widest page in the document at 100%, in 96-per-inch units, using heights when turned
            // a quarter. For example, a 595 pt wide page is 793.3 units; a 900-wide viewport
            // leaves 852, so the zoom is 107.4%.
            double widestPts = Pages.Max(page => (Rotation % 180 != 0 ? page.HeightPts : page.WidthPts)) * 96.0 / 72.0;
            double availableW = _viewportWidth - CanvasPadding * 2;
            double zoomW = availableW / widestPts * 100;
            double zoom = zoomW;

            if (ZoomMode == ZoomMode.FitPage)
            {
                // Fit page also honours the current page's height.
                var current = Pages[Math.Clamp(keepPage, 1, Pages.Count) - 1];
                double pageHpx = (Rotation % 180 != 0 ? current.WidthPts : current.HeightPts) * 96.0 / 72.0;
                // Height leaves 32 units of margin. An 842 pt page (1122.7 units) in a 700-high
                // viewport fits at 668 / 1122.7 = 59.5%, and the smaller of the two fits wins.
                double availableH = _viewportHeight - 32;
                double zoomH = availableH / pageHpx * 100;
                zoom = Math.Min(zoomW, zoomH);
            }
            // The floor is 25 / 2.5 = 10%, so fit modes can go below the manual minimum of 25%.
            ApplyZoom(Math.Clamp(zoom, ZoomSteps[0] / 2.5, ZoomSteps[^1]), keepPage);
        }

        private void ApplyZoom(double percent, int keepPage)
        {
            ZoomPercent = percent;
            bool turned = Rotation % 180 != 0;
            // One point is 96/72 units at 100%. Pixel sizes are in device pixels, rounded and at
            // least 1. Box sizes convert back, so each bitmap maps one-to-one onto screen pixels.
            // For example, 595 pt at 100% and scale 1.5 gives 1190 px in a 793.3-unit box.
            double unitScale = percent / 100.0 * 96.0 / 72.0;
            foreach (var p in Pages)
            {
                p.PixelWidth = Math.Max(1, (int)Math.Round(p.WidthPts * unitScale * DpiScale));
                p.PixelHeight = Math.Max(1, (int)Math.Round(p.HeightPts * unitScale * DpiScale));
                p.BoxWidth = p.PixelWidth / DpiScale;
                p.BoxHeight = p.PixelHeight / DpiScale;
                // A quarter-turned page takes up its width vertically, so that width plus the gap
                // sets its slot in the scroll stack.
                p.LayoutHeight = (turned ? p.BoxWidth : p.BoxHeight) + PageGap;
                p.Angle = Rotation;
            }
            // The render loop holds off re-rendering for 180 ms after this time.
            _lastZoomChange = DateTime.UtcNow;
            LayoutChanged?.Invoke(keepPage);
            PumpRenderQueueAsync();
        }

        /// <summary>Called as the viewport scrolls; keep detail around what is on screen.</summary>
        public void UpdateVisibleRange(int first, int last)
        {
            _visibleFirst = Math.Max(1, first);
            // Keeps last at or after first and at or below the page count.
            _visibleLast = Math.Min(TotalPages, Math.Max(first, last));
            PumpRenderQueueAsync();
        }

        // ==================== Rendering ====================
        /// <summary>Target pixels for a page: full size up to MaxRenderPixels, scaled down proportionally beyond that.</summary>
        private static (int W, int H) TargetPixels(ScrollPageItem p)
        {
            // Multiplied as long so huge pages cannot overflow. For example, 8000 × 6000 = 48M
            // exceeds 36M, so s = √0.75 ≈ 0.866 and the target becomes 6928 × 5196.
            long current = (long)p.PixelWidth * p.PixelHeight;
            if (current <= MaxRenderPixels) return (p.PixelWidth, p.PixelHeight);
            double s = Math.Sqrt(MaxRenderPixels / (double)current);
            return (Math.Max(1, (int)(p.PixelWidth * s)), Math.Max(1, (int)(p.PixelHeight * s)));
        }

        /// <summary>
        /// Set while a page render loop runs, so extra calls return at once. The running loop
        /// re-reads the visible range on every pass, so it picks up their changes.
        /// </summary>
        private bool _pumping;
        private DateTime _lastZoomChange = DateTime.MinValue;

        /// <summary>Renders pages one at a time, nearest the viewport first. Zooming re-renders exactly
        /// the pages you are looking at — never the whole document — so it stays fast on big files.</summary>
        private async Task PumpRenderQueueAsync()
        {
            if (_pumping || _pdfBytes == null) return;
            _pumping = true;
            int version = _docVersion;
            try
            {
                while (version == _docVersion && _pdfBytes != null)
                {
                    // Sharper pages are big bitmaps; let the gesture finish before re-rendering them.
                    var quiet = DateTime.UtcNow - _lastZoomChange;
                    // Waits only the remainder, then checks again, so steady zooming keeps
                    // postponing renders. For example, 50 ms after a change it waits 130 ms.
                    if (quiet < TimeSpan.FromMilliseconds(180))
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(180) - quiet);
                        continue;
                    }

                    // With pages 10–12 visible, pages 4–18 keep their bitmaps and all others are
                    // released.
                    int keepFirst = _visibleFirst - KeepAroundViewport, keepLast = _visibleLast + KeepAroundViewport;
                    foreach (var p in Pages)
                        if ((p.PageNumber < keepFirst || p.PageNumber > keepLast) && p.PageImage != null) p.Release();

                    // Candidates lie within two pages of the visible range and either have no
                    // image or were rendered at a width other than the current target, as after a
                    // zoom. Visible pages come first, then those nearest the centre, and the loop
                    // ends when none are left.
                    int center = (_visibleFirst + _visibleLast) / 2;
                    var next = Pages
                        .Where(p => p.PageNumber >= _visibleFirst - 2 && p.PageNumber <= _visibleLast + 2)   // ±2 pages only
                        .Where(p => p.PageImage == null || p.RenderedPixelWidth != TargetPixels(p).W)
                        .OrderBy(p => p.PageNumber >= _visibleFirst && p.PageNumber <= _visibleLast ? 0 : 1)
                        .ThenBy(p => Math.Abs(p.PageNumber - center))
                        .FirstOrDefault();
                    if (next == null) break;

                    var (pw, ph) = TargetPixels(next);
                    // Target width over page width in inches. For example, 1190 px over 595 pt
                    // (8.26 in) gives 144 dpi.
                    int dpi = (int)Math.Round(pw / (next.WidthPts / 72.0));
                    // A local copy, so this render keeps using this document's bytes even if a
                    // load replaces the field during the await.
                    var bytes = _pdfBytes;
                    // The loading state shows only for blank pages; a re-render keeps the old
                    // bitmap visible until the new one arrives.
                    next.IsLoading = next.PageImage == null;
                    try
                    {
                        var bmp = await RenderGatedAsync(bytes, next.PageNumber, dpi, pw, ph);
                        // The result belongs to a replaced document, so it is dropped; the finally
                        // below starts a loop for the new one.
                        if (version != _docVersion) return;
                        next.PageImage = bmp;
                        next.RenderedPixelWidth = pw;
                        next.RenderedDpi = dpi;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Render page {next.PageNumber} failed", ex);
                        next.RenderedPixelWidth = pw;   // mark as handled so we don't retry forever
                        next.HasError = true;
                    }
                    finally { next.IsLoading = false; }
                }
            }
            finally
            {
                // Cleared whatever the exit path, or no later call could start a loop.
                _pumping = false;
                // A document opened while this loop ran was turned away by the guard; render it now.
                if (version != _docVersion) _ = PumpRenderQueueAsync();
            }
        }

        /// <summary>One render at a time: rasterising two huge pages at once only doubles peak memory on big files.</summary>
        private async Task<BitmapSource> RenderGatedAsync(byte[] bytes, int page, int dpi, int? pixelWidth = null, int? pixelHeight = null)
        {
            // The render runs on the thread pool, and the finally frees the slot even when
            // rendering throws, so later renders are not blocked.
            await _renderGate.WaitAsync().ConfigureAwait(false);
            try { return await Task.Run(() => _renderer.RenderPage(bytes, page, dpi, pixelWidth, pixelHeight)).ConfigureAwait(false); }
            finally { _renderGate.Release(); }
        }

        /// <summary>
        /// Blocking form used by printing; the calling thread waits while any page or thumbnail
        /// render holds the slot.
        /// </summary>
        private BitmapSource RenderGated(byte[] bytes, int page, int dpi)
        {
            _renderGate.Wait();
            try { return _renderer.RenderPage(bytes, page, dpi); }
            finally { _renderGate.Release(); }
        }

        public void UpdateThumbnailRange(int first, int last)
        {
            _thumbFirst = Math.Max(1, first);
            // The end is never before the start.
            _thumbLast = Math.Max(_thumbFirst, last);
            PumpThumbnailsAsync();
        }

        private bool _thumbPumping;

        /// <summary>Thumbnails render one at a time around the visible part of the sidebar, after the page renders.</summary>
        private async Task PumpThumbnailsAsync()
        {
            // Same single-loop guard as the page renderer, with its own flag.
            if (_thumbPumping || _pdfBytes == null) return;
            _thumbPumping = true;
            int version = _docVersion;
            try
            {
                while (version == _docVersion && _pdfBytes != null)
                {
                    // Covers four pages before the reported sidebar range and eight after, taking
                    // the lowest-numbered page that has no thumbnail and has not failed.
                    int from = _thumbFirst - 4, to = _thumbLast + 8;
                    var next = Thumbnails
                        .FirstOrDefault(t => t.Thumbnail == null && !t.Failed && t.PageNumber >= from && t.PageNumber <= to);
                    if (next == null) break;

                    // Page renders come first; wait until they are done.
                    while (_pumping && version == _docVersion) await Task.Delay(60);

                    // The page item supplies the page width in points for the dpi calculation.
                    var p = Pages[next.PageNumber - 1];
                    // Decode straight to thumbnail size — a full-page bitmap per thumbnail exhausts memory on big documents.
                    int pixelW = (int)Math.Round(PageThumbnailItem.TileWidth * DpiScale);
                    int pixelH = (int)Math.Round(next.TileHeight * DpiScale);
                    int dpi = (int)Math.Max(10, pixelW / (p.WidthPts / 72.0));
                    var bytes = _pdfBytes;
                    try
                    {
                        var bmp = await RenderGatedAsync(bytes, next.PageNumber, dpi, pixelW, pixelH);
                        // The thumbnail is dropped when the document changed during the render.
                        if (version != _docVersion) return;
                        next.Thumbnail = bmp;
                    }
                    catch { next.Failed = true; }
                }
            }
            finally
            {
                // Cleared on every exit, and a newer document gets its own loop.
                _thumbPumping = false;
                // As for pages: a document opened meanwhile gets its thumbnails now.
                if (version != _docVersion) _ = PumpThumbnailsAsync();
            }
        }

        // ==================== Print ====================
        [RelayCommand]
        public void Print()
        {
            // Nothing to print until a document has loaded.
            if (_pdfBytes == null || TotalPages == 0) return;
            var dlg = new PrintDialog
            {
                UserPageRangeEnabled = true, CurrentPageEnabled = true,
                MinPage = 1, MaxPage = (uint)TotalPages,
                PageRange = new PageRange(1, TotalPages)
            };
            if (dlg.ShowDialog() != true) return;

            int from = 1, to = TotalPages;
            // A user range is clamped to the document, and its end never precedes its start; pages
            // 3–99 of a 10-page file print 3–10.
            if (dlg.PageRangeSelection == PageRangeSelection.UserPages) { from = Math.Clamp(dlg.PageRange.PageFrom, 1, TotalPages); to = Math.Clamp(dlg.PageRange.PageTo, from, TotalPages); }
            else if (dlg.PageRangeSelection == PageRangeSelection.CurrentPage) { from = to = CurrentPage; }

            try
            {
                var printable = new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
                var bytes = _pdfBytes;
                // The paginator calls back per page with a dpi and renders through the blocking
                // gated path from the bytes captured here.
                var paginator = new PdfPagePaginator((pageNo, dpi) => RenderGated(bytes, pageNo, dpi), from, to, printable);
                dlg.PrintDocument(paginator, "PDF Toolkit - " + FileName);
            }
            catch (Exception ex)
            {
                _logger.Error("Print failed", ex);
                // Print failures are logged and shown in a message box, not thrown to the caller.
                AppMessage.Show("Print error: " + ex.Message, "Print", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string PaperName(double wMm, double hMm)
        {
            // Sizes are sorted so portrait and landscape match alike, within 3 mm. For example,
            // 297 × 210 still matches A4.
            bool Near(double a, double b) => Math.Abs(a - b) < 3;
            double w = Math.Min(wMm, hMm), h = Math.Max(wMm, hMm);
            if (Near(w, 210) && Near(h, 297)) return " (A4)";
            if (Near(w, 297) && Near(h, 420)) return " (A3)";
            if (Near(w, 148) && Near(h, 210)) return " (A5)";
            if (Near(w, 216) && Near(h, 279)) return " (Letter)";
            if (Near(w, 216) && Near(h, 356)) return " (Legal)";
            return "";
        }
    }
}
