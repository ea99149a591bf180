/*
 * Window code-behind that forwards file drops, clicks, key presses and DPI choices to a
 * PdfToImageViewModel, and relabels the add button and convert icon when the conversion direction
 * changes. It also lets image cards be reordered by dragging. Mouse-down records the card and
 * pointer position, and mouse-move starts a move drag once the pointer has travelled far enough. A
 * drop on another card then asks the view model to move the source item to that target.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views.Splitter;

public partial class PdfToImageWindow : Window
{
    /// <summary>
    /// A private data format name that marks card drags, so the drag handlers can tell them apart
    /// from files dropped from outside.
    /// </summary>
    const string ImageDragFormat = "PDFToolkit.ImageItem";
    static readonly Brush DropHighlight =
        new SolidColorBrush(Color.FromRgb(63, 81, 181));
    Point _dragStart;
    ImageItem? _dragItem;

    public PdfToImageWindow()
    {
        InitializeComponent();
        ViewModel = new PdfToImageViewModel();
        DataContext = ViewModel;

        ViewModel.PropertyChanged += (_, e) =>
        {
            // Only Direction changes update these two controls; every other property change is
            // ignored.
            if (e.PropertyName != nameof(PdfToImageViewModel.Direction))
                return;
            AddText.Text = ViewModel.IsPdfMode ? "Add PDFs" : "Add images";
            ConvertIcon.Kind = ViewModel.IsPdfMode
                ? MaterialDesignThemes.Wpf.PackIconKind.FilePdfBox
                : MaterialDesignThemes.Wpf.PackIconKind.FileImageMultiple;
        };
    }

    public PdfToImageViewModel ViewModel { get; }

    void Window_Drop(object sender, DragEventArgs e)
    {
        // Files dropped while a conversion is running are discarded.
        if (ViewModel.IsProcessing) return;

        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            ViewModel.AddFiles(files);
    }

    void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Card drags always show Move, even while processing, but file drops show Copy only when
        // idle; anything else shows None.
        e.Effects = e.Data.GetDataPresent(ImageDragFormat)
            ? DragDropEffects.Move
            : e.Data.GetDataPresent(DataFormats.FileDrop) && !ViewModel.IsProcessing
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        e.Handled = true;
    }

    void DropZone_Click(object sender, MouseButtonEventArgs e)
    {
        ((ICommand)ViewModel.BrowseFilesCommand).Execute(null);
    }

    void PdfChip_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is PdfSourceItem pdf)
            ViewModel.ActivePdf = pdf;
    }

    void Page_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is PageThumb page)
            ViewModel.ClickPage(page, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
    }

    void RangeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            ((ICommand)ViewModel.ApplyPageRangeCommand).Execute(null);
    }

    void Dpi_Checked(object sender, RoutedEventArgs e)
    {
        // ViewModel is assigned only after InitializeComponent, so a Checked event raised while
        // the XAML loads finds it null and is skipped.
        if (sender is RadioButton radio && radio.Tag is string tag &&
            int.TryParse(tag, out int dpi) && ViewModel is not null)
            ViewModel.Dpi = dpi;
    }

    void ImageCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        // Null when the card's DataContext is not an ImageItem, which keeps MouseMove from
        // starting a drag.
        _dragItem = (sender as FrameworkElement)?.DataContext as ImageItem;
    }

    void ImageCard_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragItem is null || e.LeftButton != MouseButtonState.Pressed || ViewModel.IsProcessing)
            return;

        var diff = e.GetPosition(this) - _dragStart;
        // Returns only when both axes stay under twice the system distance; with a 4 px minimum,
        // an 8 px horizontal move starts the drag.
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance * 2 &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance * 2)
            return;

        var item = _dragItem;
        // Cleared first so the same press cannot start a second drag.
        _dragItem = null;
        if (sender is Border source)
        {
            source.Opacity = 0.5;
            // DoDragDrop blocks until the drop ends, so full opacity is restored afterwards.
            DragDrop.DoDragDrop(source, new DataObject(ImageDragFormat, item), DragDropEffects.Move);
            source.Opacity = 1;
        }
    }

    void ImageCard_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(ImageDragFormat) && sender is Border border)
            border.BorderBrush = DropHighlight;
    }

    void ImageCard_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border border)
            border.ClearValue(Border.BorderBrushProperty);
    }

    void ImageCard_Drop(object sender, DragEventArgs e)
    {
        // Clears the local highlight so the styled border brush applies again.
        if (sender is Border border)
            border.ClearValue(Border.BorderBrushProperty);

        if (e.Data.GetData(ImageDragFormat) is not ImageItem source)
            return;
        // Marked handled only when dropped on an ImageItem card; otherwise the event bubbles to
        // Window_Drop.
        if (sender is FrameworkElement { DataContext: ImageItem target })
        {
            ViewModel.MoveImage(source, target);
            e.Handled = true;
        }
    }
}
