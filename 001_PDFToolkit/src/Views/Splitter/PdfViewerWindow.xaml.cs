using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PDFToolkit.ViewModels.Splitter;

namespace PDFToolkit.Views.Splitter;

/// <summary>
/// Scrolling PDF viewer. The view model leaves the geometry to this view: the DPI, the viewport
/// size, which pages and thumbnails are on screen, and scrolling to a page.
/// </summary>
public partial class PdfViewerWindow : Window
{
    /// <summary>Height of a thumbnail beyond its TileHeight: border 2 + 2, page number 16, gap 8 (see the XAML).</summary>
    private const double ThumbChrome = 28;
    /// <summary>Top margin of the thumbnail list.</summary>
    private const double ThumbTop = 8;

    /// <summary>The page a scroll asked for by the view model is heading to; 0 when none.</summary>
    private int _jumpTarget;

    public PdfViewerViewModel ViewModel { get; }

    public PdfViewerWindow()
    {
        InitializeComponent();
        ViewModel = new PdfViewerViewModel();
        DataContext = ViewModel;
        ViewModel.ScrollToPageRequested += ScrollToPage;
        // After a zoom the pages have new heights; the page is brought back once the layout has them.
        ViewModel.LayoutChanged += page => Dispatcher.BeginInvoke(() => ScrollToPage(page), DispatcherPriority.Loaded);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
        => ViewModel.DpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;

    private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
        => ViewModel.DpiScale = e.NewDpi.DpiScaleX;

    // ── Drag & Drop ───────────────────────────────────────────────────────────

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Only the first PDF of a drop is opened.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files
            && files.FirstOrDefault(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) is { } pdf)
            _ = ViewModel.LoadDocumentAsync(pdf);
    }

    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    // ── Pages ─────────────────────────────────────────────────────────────────

    private void PageScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The vertical scroll bar is always shown, so the width left for the pages is known here.
        ViewModel.SetViewport(PageScroll.ActualWidth - SystemParameters.VerticalScrollBarWidth, PageScroll.ActualHeight);
    }

    private void PageScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        var pages = ViewModel.Pages;
        if (pages.Count == 0) return;
        double top = PageScroll.VerticalOffset, bottom = top + PageScroll.ViewportHeight;
        // The page under the upper third of the view is the current one.
        double focus = top + PageScroll.ViewportHeight / 3;
        int first = 0, last = 0, current = 0;
        double y = PdfViewerViewModel.CanvasPadding;
        foreach (var p in pages)
        {
            // LayoutHeight already holds the page's turned height and the gap after it.
            double end = y + p.LayoutHeight;
            if (first == 0 && end > top) first = p.PageNumber;
            if (current == 0 && end > focus) current = p.PageNumber;
            if (y < bottom) last = p.PageNumber;
            y = end;
        }
        if (first == 0) first = pages.Count;
        // Scrolled to the end, the last page on screen counts even when it is short.
        if (current == 0 || (PageScroll.ScrollableHeight > 0 && top >= PageScroll.ScrollableHeight - 1)) current = last;
        ViewModel.UpdateVisibleRange(first, last);

        // A jump keeps the page it was asked for, even when another one ends up under the focus line.
        ViewModel.SetCurrentPage(_jumpTarget != 0 ? _jumpTarget : current);
        _jumpTarget = 0;
    }

    private void ScrollToPage(int page)
    {
        var pages = ViewModel.Pages;
        if (page < 1 || page > pages.Count) return;
        // The page's top lands where the first page's top sits when scrolled to the start.
        double offset = 0;
        for (int i = 0; i < page - 1; i++) offset += pages[i].LayoutHeight;
        offset = Math.Min(offset, PageScroll.ScrollableHeight);
        // No ScrollChanged follows when the offset stays the same.
        if (Math.Abs(offset - PageScroll.VerticalOffset) < 0.5)
        {
            ViewModel.SetCurrentPage(page);
            return;
        }
        _jumpTarget = page;
        PageScroll.ScrollToVerticalOffset(offset);
    }

    // ── Thumbnails ────────────────────────────────────────────────────────────

    private void ThumbScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        var thumbs = ViewModel.Thumbnails;
        if (thumbs.Count == 0) return;
        double top = ThumbScroll.VerticalOffset, bottom = top + ThumbScroll.ViewportHeight;
        int first = 0, last = 0;
        double y = ThumbTop;
        foreach (var t in thumbs)
        {
            double end = y + t.TileHeight + ThumbChrome;
            if (first == 0 && end > top) first = t.PageNumber;
            if (y < bottom) last = t.PageNumber;
            y = end;
        }
        ViewModel.UpdateThumbnailRange(first == 0 ? thumbs.Count : first, last);
    }
}
