/*
 * Translates pointer, wheel, drag-and-drop and keyboard input into calls on a view model that
 * holds the pages, selection, preview and zoom state. On the page grid, a press records the
 * pointer position and the tile under it. A release on that same tile selects it, while moving 8
 * or more units with the button held starts a drag that carries the tile under a private data
 * format. During the drag, the grid's DragOver works out the insertion slot, marks the anchor tile
 * with a Before or After hint and scrolls near the edges. Drop then moves the page or inserts the
 * dropped files at that slot. Keys go to preview commands while a preview is open and to grid
 * commands otherwise.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views.Splitter;

/// <summary>
/// Organizer window — all state lives in <see cref="OrganizerViewModel"/>; this code-behind only
/// translates pointer/drag gestures into view-model calls and handles the keyboard shortcuts.
/// </summary>
public partial class OrganizerWindow : Window
{
    /// <summary>
    /// The presence of this private format is how the handlers tell an in-window tile drag from
    /// files dragged in from outside.
    /// </summary>
    private const string PageFormat = "PDFToolkit.OrganizerPage";

    /// <summary>
    /// Pointer position over the grid at mouse-down, used as the origin of the drag threshold.
    /// </summary>
    private Point _downPos;
    /// <summary>
    /// Tile pressed at mouse-down. It is cleared on a button press, after a double-click, when a
    /// drag starts and at mouse-up, so MouseMove only starts a drag from a fresh press on a tile.
    /// </summary>
    private OrganizerPage? _downPage;
    /// <summary>
    /// True while DoDragDrop runs, so the MouseUp that ends a drag is not treated as a click.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Tile currently showing a drop hint, kept so its hint can be blanked when the target changes
    /// or the drag ends.
    /// </summary>
    private OrganizerPage? _hintPage;

    public OrganizerViewModel ViewModel { get; }

    public OrganizerWindow()
    {
        InitializeComponent();
        ViewModel = new OrganizerViewModel();
        DataContext = ViewModel;
    }

    private void Window_Closed(object? sender, EventArgs e) => ViewModel.Shutdown();

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Intentionally no re-render here.
    }

    private void PreviewArea_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // The reported size is 20 units smaller than the area in each direction, and the
        // horizontal DPI scale is passed along with it.
        ViewModel.SetPreviewArea(PreviewArea.ActualWidth - 20, PreviewArea.ActualHeight - 20, dpi);
    }

    private void PreviewScroll_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;   // plain wheel scrolls
        ((e.Delta > 0 ? ViewModel.ZoomInCommand : ViewModel.ZoomOutCommand)).Execute(null);
        e.Handled = true;                                               // ctrl+wheel zooms; never scrolls
    }

    private void AddMore_Click(object sender, MouseButtonEventArgs e) => ViewModel.BrowseFilesCommand.Execute(null);

    // ---- window-level drag & drop ----------------------------------------------
    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(PageFormat))
        {
            return;   // intra-grid move: let the grid's own DragOver handle it
        }
        // Files are accepted as a copy only while no processing runs; any other data shows the
        // no-drop effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && !ViewModel.IsProcessing
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Grid_Drop marks its drops handled after inserting files at a slot, so this check stops
        // the same files from being added a second time.
        if (e.Handled || ViewModel.IsProcessing) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            ViewModel.AddFiles(files);
        }
    }

    // ---- grid: hit testing ------------------------------------------------------
    /// <summary>The page tile under a visual element (skips the per-page + add-more buttons).</summary>
    private static OrganizerPage? PageAt(DependencyObject? d)
    {
        while (d is not null)
        {
            // Walks up from the hit element and takes the first ContentPresenter whose DataContext
            // is a page as the tile; meeting a Button first yields null.
            if (d is FrameworkElement { DataContext: OrganizerPage page } fe
                && d is ContentPresenter)
            {
                return page;
            }
            if (d is Button) return null;   // clicked a button, not the tile itself
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    private static bool OnButton(DependencyObject? d)
    {
        while (d is not null)
        {
            if (d is Button) return true;
            d = VisualTreeHelper.GetParent(d);
        }
        return false;
    }

    private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press on any button clears the pressed tile, so neither a selection click nor a drag
        // follows from it.
        if (OnButton(e.OriginalSource as DependencyObject))
        {
            _downPage = null;
            return;   // let the button's own click handler fire
        }
        _downPos = e.GetPosition(PageGrid);
        _downPage = PageAt(e.OriginalSource as DependencyObject);
        _dragging = false;
        // A double-click opens the preview and clears the pressed tile, so the following MouseUp
        // neither selects a tile nor clears the selection.
        if (_downPage is not null && e.ClickCount == 2)
        {
            ViewModel.PreviewCommand.Execute(_downPage);
            _downPage = null;
            e.Handled = true;
        }
    }

    private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragging || OnButton(e.OriginalSource as DependencyObject)) return;
        var page = PageAt(e.OriginalSource as DependencyObject);
        // Selection happens on release, and only when the pointer is released over the same tile
        // it pressed.
        if (page is not null && ReferenceEquals(page, _downPage))
        {
            ViewModel.ClickPage(page, (Keyboard.Modifiers & ModifierKeys.Control) != 0,
                (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        }
        else if (page is null && _downPage is null && !OnButton(e.OriginalSource as DependencyObject))
        {
            ViewModel.SelectNoneCommand.Execute(null);   // empty area: clear the selection
        }
        _downPage = null;
    }

    // ---- internal drag-to-reorder -------------------------------------------------
    private void Grid_MouseMove(object sender, MouseEventArgs e)
    {
        // A drag needs a press that began on a tile, the left button still held and no processing
        // running.
        if (_downPage is null || e.LeftButton != MouseButtonState.Pressed || ViewModel.IsProcessing) return;
        // Example: moving 5 right and 9 down starts a drag, because only one axis has to reach 8.
        if (Math.Abs((e.GetPosition(PageGrid) - _downPos).X) < 8
            && Math.Abs((e.GetPosition(PageGrid) - _downPos).Y) < 8) return;
        _dragging = true;
        var page = _downPage;
        _downPage = null;
        // DoDragDrop blocks until the drop or cancel, so the hint clearing and the flag reset
        // after it run once the drag is over.
        DragDrop.DoDragDrop(PageGrid, new DataObject(PageFormat, page), DragDropEffects.Move);
        ClearHint();
        _dragging = false;
    }

    /// <summary>Target insertion slot for a drop at the event position: index + anchor page + after-flag.</summary>
    private (int index, OrganizerPage? anchor, bool after) DropTarget(DragEventArgs e)
    {
        // When the event source is not inside a tile, a hit test at the pointer position is tried
        // instead.
        var page = PageAt(e.OriginalSource as DependencyObject) ?? PageUnder(e);
        if (page is null)
        {
            return (ViewModel.Pages.Count, ViewModel.Pages.LastOrDefault(), true);   // empty slot: after the last page
        }
        var container = PageGrid.ItemContainerGenerator.ContainerFromItem(page) as FrameworkElement;
        // The drop goes after the page when the pointer is in the right half of its tile: for a
        // 120-wide tile at index 3, X = 70 gives slot 4 and X = 50 gives slot 3. With no container
        // found, the drop goes before the page.
        var after = container is not null && e.GetPosition(container).X > container.ActualWidth / 2;
        return (ViewModel.Pages.IndexOf(page) + (after ? 1 : 0), page, after);
    }

    /// <summary>The page tile under the pointer, or null.</summary>
    private OrganizerPage? PageUnder(DragEventArgs e)
    {
        var hit = VisualTreeHelper.HitTest(PageGrid, e.GetPosition(PageGrid));
        return hit is not null ? PageAt(hit.VisualHit) : null;
    }

    private void ShowHint(OrganizerPage? page, bool after)
    {
        // Only a different previous tile is blanked, so staying on one tile just switches its text
        // between Before and After.
        if (_hintPage is not null && !ReferenceEquals(_hintPage, page)) _hintPage.DropHint = "";
        _hintPage = page;
        if (page is not null) page.DropHint = after ? "After" : "Before";
    }

    private void ClearHint()
    {
        if (_hintPage is not null) _hintPage.DropHint = "";
        _hintPage = null;
    }

    private void Grid_DragOver(object sender, DragEventArgs e)
    {
        var reorder = e.Data.GetDataPresent(PageFormat);
        var external = e.Data.GetDataPresent(DataFormats.FileDrop);
        if (!reorder && !external)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.Effects = reorder ? DragDropEffects.Move : DragDropEffects.Copy;
        // The slot index is not used here; the anchor and side only drive the hint.
        var (_, anchor, after) = DropTarget(e);
        ShowHint(anchor, after);
        AutoScroll(e);
        e.Handled = true;
    }

    private void AutoScroll(DragEventArgs e)
    {
        var y = e.GetPosition(PageScroll).Y;
        // DragOver keeps firing while the pointer rests, so staying within 40 units of the top or
        // bottom edge keeps scrolling by 18 per event.
        if (y < 40) { PageScroll.ScrollToVerticalOffset(PageScroll.VerticalOffset - 18); return; }
        if (y > PageScroll.ActualHeight - 40) { PageScroll.ScrollToVerticalOffset(PageScroll.VerticalOffset + 18); }
    }

    private void Grid_DragLeave(object sender, DragEventArgs e)
    {
        // DragLeave also fires when the pointer moves over a child tile; only clear when truly outside.
        var p = e.GetPosition(PageGrid);
        if (p.X < 0 || p.Y < 0 || p.X > PageGrid.ActualWidth || p.Y > PageGrid.ActualHeight) ClearHint();
    }

    private void Grid_Drop(object sender, DragEventArgs e)
    {
        var (index, _, _) = DropTarget(e);
        ClearHint();
        // Reorder data carries only the pressed tile; the view model receives it together with the
        // target slot.
        if (e.Data.GetData(PageFormat) is OrganizerPage page)
        {
            ViewModel.MovePages(page, index);
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] files && !ViewModel.IsProcessing)
        {
            ViewModel.AddFiles(files, index);
        }
        // Marking the drop handled makes Window_Drop skip it.
        e.Handled = true;
    }

    // ---- preview ------------------------------------------------------------------
    private void PreviewBackdrop_Click(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource equals the sender only when the click lands on the backdrop itself rather
        // than on one of its children.
        if (ReferenceEquals(e.OriginalSource, sender))
        {
            ViewModel.ClosePreviewCommand.Execute(null);   // only a click on the backdrop itself closes
        }
    }

    /// <summary>
    /// Marks image clicks handled so ancestors with ordinary handlers do not receive them.
    /// </summary>
    private void PreviewImage_Click(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox) return;   // a text field owns the keys
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var vm = ViewModel;
        // With a preview open, the keys act on the previewed page, and the return keeps the grid
        // shortcuts from firing; unlisted keys stay unhandled.
        if (vm.HasPreview)
        {
            switch (e.Key)
            {
                case Key.Escape: vm.ClosePreviewCommand.Execute(null); e.Handled = true; break;
                case Key.Left:  vm.PreviewStepCommand.Execute("prev"); e.Handled = true; break;
                case Key.Right: vm.PreviewStepCommand.Execute("next"); e.Handled = true; break;
                case Key.R:
                    (shift ? vm.RotateLeftCommand : vm.RotateRightCommand).Execute(vm.PreviewPage);
                    e.Handled = true;
                    break;
                case Key.Delete: vm.DeleteCommand.Execute(vm.PreviewPage); e.Handled = true; break;
                case Key.Add: case Key.OemPlus: vm.ZoomInCommand.Execute(null); e.Handled = true; break;
                case Key.Subtract: case Key.OemMinus: vm.ZoomOutCommand.Execute(null); e.Handled = true; break;
                // 0 fits the page to the area and 1 shows it at actual size.
                case Key.D0: case Key.NumPad0: vm.ZoomFitCommand.Execute(null); e.Handled = true; break;
                case Key.D1: case Key.NumPad1: vm.ZoomActualCommand.Execute(null); e.Handled = true; break;
            }
            return;
        }
        switch (e.Key)
        {
            // Grid commands get a null parameter, unlike the preview branch, which passes the
            // previewed page.
            case Key.A when ctrl: vm.SelectAllCommand.Execute(null); break;
            case Key.Z when ctrl: vm.UndoCommand.Execute(null); break;
            case Key.Y when ctrl: vm.RedoCommand.Execute(null); break;
            case Key.D when ctrl: vm.DuplicateCommand.Execute(null); break;
            case Key.S when ctrl: vm.SaveCommand.Execute(null); break;
            // Ctrl+R has no case here and falls to default.
            case Key.R when !ctrl:
                (shift ? vm.RotateLeftCommand : vm.RotateRightCommand).Execute(null);
                break;
            case Key.Delete: vm.DeleteCommand.Execute(null); break;
            case Key.Escape: vm.SelectNoneCommand.Execute(null); break;
            // Unmatched keys return before Handled is set, so focused controls still receive them.
            default: return;
        }
        e.Handled = true;
    }
}
