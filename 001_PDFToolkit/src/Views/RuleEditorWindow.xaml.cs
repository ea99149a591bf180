/*
 * Code-behind for a dialog that edits a RuleDefinition through a RuleEditorViewModel; edits are
 * reverted on close unless OK sets DialogResult to true after validation. A page preview shares
 * the zoom state (_zoomMode, _zoom) between the preset radio buttons, the +/- buttons, Ctrl+wheel
 * and Ctrl+key shortcuts, all of which end in SetScale on the PageScale transform. Detected text
 * blocks are drawn as clickable rectangles on AutoDetectCanvas, redrawn whenever the image or
 * viewport resizes or the view model's block state changes. A drag on the page image becomes a
 * region in 0–1 coordinates; its text is extracted by the view model and confirmed in
 * TextSelectionDialog before a tag is added.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PDFToolkit.Models;
using PDFToolkit.Services.Localization;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views;

public partial class RuleEditorWindow : Window
{
    public RuleEditorWindow(RuleDefinition rule)
    {
        InitializeComponent();
        RuleEditorViewModel vm = new(rule);
        DataContext = vm;
        // Cancel, or closing the window, leaves the caller's rule as it was.
        Closed += (_, _) => { if (DialogResult != true) vm.Revert(); };
        // Only changes to these two properties redraw the overlay; Dispatcher.Invoke makes the
        // redraw run on the window's thread whichever thread raised the event.
        vm.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(RuleEditorViewModel.HasTextBlocks) ||
                e.PropertyName == nameof(RuleEditorViewModel.AutoDetectEnabled))
                Dispatcher.Invoke(() => RenderTextBlocks());
        };
    }

    /// <summary>
    /// Null whenever DataContext is not a RuleEditorViewModel, so handlers use null-conditional
    /// calls.
    /// </summary>
    private RuleEditorViewModel? ViewModel => DataContext as RuleEditorViewModel;
    /// <summary>
    /// Drag origin in PdfImage's own coordinates; _isSelecting is true only between mouse down and
    /// mouse up on the image.
    /// </summary>
    private Point _selectionStartPoint;
    private bool _isSelecting = false;
    /// <summary>
    /// Mirrors the overlay rectangles on AutoDetectCanvas and is cleared together with the canvas
    /// children.
    /// </summary>
    private List<Border> _autoDetectRects = new List<Border>();

    /// <summary>
    /// Fit modes depend on both the page image size and the viewport size, so either resize re-fits
    /// and redraws the overlay.
    /// </summary>
    private void PdfImage_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        ApplyZoom();
        RenderTextBlocks();
    }

    private void PreviewScrollViewer_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        ApplyZoom();
        RenderTextBlocks();
    }

    // === Zoom ===
    private enum ZoomMode { FitPage, FitWidth, Actual, Custom }
    /// <summary>
    /// _zoom is the current scale factor; SetScale is the only place that assigns it, keeping it
    /// within MinZoom..MaxZoom.
    /// </summary>
    private ZoomMode _zoomMode = ZoomMode.FitPage;
    private double _zoom = 1.0;
    private const double MinZoom = 0.1, MaxZoom = 4.0, FrameMargin = 48;
    /// <summary>
    /// Counts deferred overlay redraws while the image has no layout size; a successful render
    /// resets it to zero.
    /// </summary>
    private int _renderRetryCount;

    // The RadioButtons are inside the fixed header (outside the scrolling
    // canvas), so their names never need to change.
    private void Zoom_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe)
        {
            return;
        }

        // Any tag other than "width" or "actual", including a missing one, selects FitPage.
        _zoomMode = fe.Tag as string switch
        {
            "width" => ZoomMode.FitWidth,
            "actual" => ZoomMode.Actual,
            _ => ZoomMode.FitPage
        };
        ApplyZoom();
    }

    /// <summary>
    /// Each click multiplies or divides by 1.2, e.g. 1.0 becomes 1.2 then 1.44; SetCustomZoom
    /// clamps the result.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetCustomZoom(_zoom * 1.2);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetCustomZoom(_zoom / 1.2);

    /// <summary>Switches to a manual zoom, keeping a chosen point still on
    /// screen (the mouse position for wheel zoom, the viewport centre
    /// otherwise).</summary>
    private void SetCustomZoom(double zoom, Point? anchor = null)
    {
        if (PageScale == null || PreviewScrollViewer == null)
        {
            return;
        }

        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        ScrollViewer sv = PreviewScrollViewer;
        Point pin = anchor ?? new Point(sv.ViewportWidth / 2, sv.ViewportHeight / 2);
        // fx and fy are the fractions of the content under the pin. Example: offset 100, pin 200,
        // extent 1000 gives fx 0.3; after the extent grows to 2000 the offset becomes 0.3 * 2000 -
        // 200 = 400, so the same content stays under the pin.
        double fx = sv.ExtentWidth > 0 ? (sv.HorizontalOffset + pin.X) / sv.ExtentWidth : 0.5;
        double fy = sv.ExtentHeight > 0 ? (sv.VerticalOffset + pin.Y) / sv.ExtentHeight : 0.5;

        _zoomMode = ZoomMode.Custom;
        // Clearing all preset buttons shows that no preset is active while the zoom is manual.
        foreach (RadioButton rb in new[] { ZoomFit, ZoomWidth, ZoomActual })
        {
            rb.IsChecked = false;
        }

        SetScale(zoom);

        // Let the content resize to the new scale before adjusting the
        // scroll position, otherwise the offsets are computed against the
        // old extent.
        sv.UpdateLayout();
        sv.ScrollToHorizontalOffset(fx * sv.ExtentWidth - pin.X);
        sv.ScrollToVerticalOffset(fy * sv.ExtentHeight - pin.Y);
    }

    private void ApplyZoom()
    {
        // Returns until the image has a source and the scroll viewer has size; the SizeChanged
        // handlers call this again later.
        if (PageScale == null || PreviewScrollViewer == null || PdfImage?.Source == null)
        {
            return;
        }

        double pw = PdfImage.Source.Width, ph = PdfImage.Source.Height;
        if (pw < 1 || ph < 1)
        {
            return;
        }

        // FrameMargin is taken off each dimension, and viewports under 20 units are ignored.
        double viewportW = PreviewScrollViewer.ActualWidth - FrameMargin;
        double viewportH = PreviewScrollViewer.ActualHeight - FrameMargin;
        if (viewportW < 20 || viewportH < 20)
        {
            return;
        }

        switch (_zoomMode)
        {
            case ZoomMode.FitPage:
                // The smaller ratio fits the whole page. Example: viewport 752x552 and page
                // 600x800 give min(1.253, 0.69) = 0.69.
                SetScale(Math.Min(viewportW / pw, viewportH / ph));
                break;
            case ZoomMode.FitWidth:
                // Reserve room for the vertical scrollbar so the width fits
                // without a sideways scroll.
                SetScale((viewportW - SystemParameters.VerticalScrollBarWidth - 2) / pw);
                break;
            case ZoomMode.Actual:
                SetScale(1);
                break;
            default:
                // Custom re-applies the stored zoom, so a resize keeps the user's manual scale.
                SetScale(_zoom);
                break;
        }
    }

    private void SetScale(double zoom)
    {
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        PageScale.ScaleX = PageScale.ScaleY = _zoom;
        // At zoom 2 the stroke is 1 unit, which the transform scales back to 2 pixels.
        SelectionRectangle.StrokeThickness = 2 / _zoom; // keep a 2px line on screen
        // Rounded to whole percent, e.g. 1.44 shows "144%" and 0.8333 shows "83%".
        ZoomLabel.Text = $"{Math.Round(_zoom * 100)}%";
    }

    private void Preview_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return; // plain wheel scrolls the document
        }

        e.Handled = true;
        // The wheel uses a finer 1.12 step and pins the point under the mouse, measured relative
        // to the scroll viewer.
        SetCustomZoom(e.Delta > 0 ? _zoom * 1.12 : _zoom / 1.12, e.GetPosition(PreviewScrollViewer));
    }

    // Buttons swallow key events, so these are matched on the raw key plus
    // modifiers and checked in the preview phase.
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // The base runs first, and a key it already handled is left alone.
        base.OnPreviewKeyDown(e);
        if (e.Handled)
        {
            return;
        }

        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (ctrl && (e.Key == Key.D0 || e.Key == Key.NumPad0))
        {
            // Ctrl+0 returns to fit-page and re-checks the matching preset button.
            ZoomFit.IsChecked = true;
            _zoomMode = ZoomMode.FitPage;
            ApplyZoom();
            e.Handled = true;
        }
        else if (ctrl && (e.Key == Key.OemPlus || e.Key == Key.Add))
        {
            SetCustomZoom(_zoom * 1.2);
            e.Handled = true;
        }
        else if (ctrl && (e.Key == Key.OemMinus || e.Key == Key.Subtract))
        {
            SetCustomZoom(_zoom / 1.2);
            e.Handled = true;
        }
        else if (e.Key == Key.PageDown && ViewModel?.GoToNextPageCommand.CanExecute(null) == true)
        {
            ViewModel.GoToNextPageCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.PageUp && ViewModel?.GoToPreviousPageCommand.CanExecute(null) == true)
        {
            ViewModel.GoToPreviousPageCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void NamePlaceholder_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the placeholder text to insert.
        if (sender is not Button { Tag: string placeholder } || ViewModel == null)
        {
            return;
        }

        string current = ViewModel.Rule.FilenamePattern.Pattern ?? string.Empty;

        // Insert at the caret when the user was just typing in the box, so a
        // placeholder click lands where they expect instead of always
        // appending at the end.
        int caret = PatternBox.IsKeyboardFocusWithin || PatternBox.CaretIndex > 0
            ? Math.Min(PatternBox.CaretIndex, current.Length)
            : current.Length;

        ViewModel.Rule.FilenamePattern.Pattern = current.Insert(caret, placeholder);
        PatternBox.Focus();
        PatternBox.CaretIndex = caret + placeholder.Length;
    }

    // Pages whose preview image has not finished layout get re-rendered a few
    // times while it catches up; the cap stops a genuinely unlaid-out image
    // from looping forever.
    private void RenderTextBlocks()
    {
        RuleEditorViewModel? vm = ViewModel;
        // With detection off or no blocks, the overlay is hidden and emptied.
        if (vm == null || !vm.AutoDetectEnabled || vm.TextBlocks.Count == 0)
        {
            AutoDetectCanvas.Visibility = Visibility.Collapsed;
            AutoDetectCanvas.Children.Clear();
            _autoDetectRects.Clear();
            return;
        }

        // Wait until the image has actual size - drawing on a 0x0 canvas is what
        // makes the overlay appear not to line up with the page.
        if (PdfImage.Source == null || PdfImage.ActualWidth < 10 || PdfImage.ActualHeight < 10)
        {
            // Retries at Loaded priority, at most 19 times after the first failure; once the count
            // reaches 20, further calls just return until a successful render resets it.
            if (++_renderRetryCount < 20)
                Dispatcher.BeginInvoke(new Action(() => RenderTextBlocks()),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }
        _renderRetryCount = 0;

        AutoDetectCanvas.Visibility = Visibility.Visible;
        AutoDetectCanvas.Children.Clear();
        _autoDetectRects.Clear();

        // Track the page image's bounds exactly (Uniform) and size the canvas to
        // them, so overlay percentages map 1:1 onto the rendered page with no
        // offset collected from the containing frame.
        if (PdfImage.Source == null || PdfImage.ActualWidth < 10 || PdfImage.ActualHeight < 10)
            return; // not laid out yet; SizeChanged will re-render

        // The canvas takes the image's laid-out size, so positions below are in image units.
        double w = PdfImage.ActualWidth, h = PdfImage.ActualHeight;
        AutoDetectCanvas.Width = w;
        AutoDetectCanvas.Height = h;

        // The page aspect ratio is taken from the first block only and applied to all of them.
        PDFToolkit.Models.TextBlock first = vm.TextBlocks[0];
        double aspect = first.PageWidth / first.PageHeight;
        if (aspect <= 0) return;
        double iw, ih, left, top;
        // Letterboxes the page inside the image box. Example: w=400, h=600, aspect 0.75: 0.667 is
        // not above 0.75, so iw=400, ih=533.3, top=33.3.
        if (w / h > aspect) { ih = h; iw = ih * aspect; left = (w - iw) / 2; top = 0; }
        else { iw = w; ih = iw / aspect; left = 0; top = (h - ih) / 2; }

        foreach (PDFToolkit.Models.TextBlock block in vm.TextBlocks)
        {
            // Block coordinates are fractions of the page; in the example above X1=0.5 gives x = 0
            // + 0.5 * 400 = 200.
            double x = left + block.X1 * iw, y = top + block.Y1 * ih;
            // Width and height are raised to at least 5 so very small blocks stay clickable.
            double width = Math.Max(5, (block.X2 - block.X1) * iw), height = Math.Max(5, (block.Y2 - block.Y1) * ih);
            if (width < 5 || height < 5) continue; // skip tiny blocks

            // Tag carries the block so the click handler can get it back.
            Border rect = new Border
            {
                Width = width, Height = height,
                Background = new SolidColorBrush(Color.FromArgb(25, 33, 150, 243)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(180, 33, 150, 243)),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(2),
                Cursor = Cursors.Hand,
                Tag = block,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                ToolTip = block.SanitizedText()
            };
            rect.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;
            // The hover handlers capture this rect and swap brush and border thickness in and out.
            rect.MouseEnter += (s, e) => {
                rect.Background = new SolidColorBrush(Color.FromArgb(60, 33, 150, 243));
                rect.BorderThickness = new Thickness(2.5);
            };
            rect.MouseLeave += (s, e) => {
                rect.Background = new SolidColorBrush(Color.FromArgb(25, 33, 150, 243));
                rect.BorderThickness = new Thickness(1.5);
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            AutoDetectCanvas.Children.Add(rect);
            _autoDetectRects.Add(rect);
        }
    }

    private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Modifiers must be exactly Shift; Ctrl+Shift or any other combination counts as a plain
        // click.
        if (sender is Border border && border.Tag is PDFToolkit.Models.TextBlock block)
        {
            // Shift+click extends the grouping: a match can be built from
            // several separate texts on one line.
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                ViewModel?.OnTextBlockShiftClicked(block);
            }
            else
            {
                ViewModel?.OnTextBlockClicked(block);
            }
        }
    }

    private void PdfImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the left button starts a drag, and only once a page image is loaded.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            if (PdfImage.Source == null)
            {
                return;
            }

            _isSelecting = true;
            _selectionStartPoint = e.GetPosition(PdfImage);
            SelectionRectangle.Visibility = Visibility.Visible;
            Canvas.SetLeft(SelectionRectangle, _selectionStartPoint.X);
            Canvas.SetTop(SelectionRectangle, _selectionStartPoint.Y);
            SelectionRectangle.Width = 0;
            SelectionRectangle.Height = 0;

            // Capturing the mouse keeps move and up events coming even when the pointer leaves the
            // image.
            PdfImage.CaptureMouse();
        }
    }

    private void PdfImage_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_isSelecting && e.LeftButton == MouseButtonState.Pressed)
        {
            Point currentPoint = e.GetPosition(PdfImage);

            // Min and Abs give a top-left corner and positive size for a drag in any direction.
            double x = Math.Min(_selectionStartPoint.X, currentPoint.X);
            double y = Math.Min(_selectionStartPoint.Y, currentPoint.Y);
            double width = Math.Abs(currentPoint.X - _selectionStartPoint.X);
            double height = Math.Abs(currentPoint.Y - _selectionStartPoint.Y);

            Canvas.SetLeft(SelectionRectangle, x);
            Canvas.SetTop(SelectionRectangle, y);
            SelectionRectangle.Width = width;
            SelectionRectangle.Height = height;
        }
    }

    private void PdfImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_isSelecting)
        {
            _isSelecting = false;
            PdfImage.ReleaseMouseCapture();

            Point endPoint = e.GetPosition(PdfImage);

            // Convert to normalized coordinates (0-1)
            double imageWidth = PdfImage.ActualWidth;
            double imageHeight = PdfImage.ActualHeight;

            // GetPosition and ActualWidth are both in the image's own untransformed units, so the
            // current zoom does not affect the fractions.
            double x1 = Math.Min(_selectionStartPoint.X, endPoint.X) / imageWidth;
            double y1 = Math.Min(_selectionStartPoint.Y, endPoint.Y) / imageHeight;
            double x2 = Math.Max(_selectionStartPoint.X, endPoint.X) / imageWidth;
            double y2 = Math.Max(_selectionStartPoint.Y, endPoint.Y) / imageHeight;

            // Only process if selection is meaningful (at least 5 pixels)
            if (Math.Abs(endPoint.X - _selectionStartPoint.X) > 5 &&
                Math.Abs(endPoint.Y - _selectionStartPoint.Y) > 5)
            {
                ProcessTextSelection(x1, y1, x2, y2);
            }

            // Hide selection rectangle
            SelectionRectangle.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// async void; extraction and dialog errors are caught below. The caller resumes at the first
    /// await, so MouseUp hides the rectangle while extraction is still running.
    /// </summary>
    private async void ProcessTextSelection(double x1, double y1, double x2, double y2)
    {
        RuleEditorViewModel? viewModel = DataContext as RuleEditorViewModel;
        if (viewModel == null)
        {
            return;
        }

        try
        {
            // Extract text from selected region
            string extractedText = await viewModel.ExtractTextFromSelectionAsync(x1, y1, x2, y2);

            // Whitespace-only text counts as no text.
            if (!string.IsNullOrWhiteSpace(extractedText))
            {
                // Show dialog with extracted text, passing coordinates
                TextSelectionDialog dialog = new TextSelectionDialog(extractedText, x1, y1, x2, y2);

                // The dialog's returned values, which may differ from the dragged region, are what
                // get stored.
                if (dialog.ShowDialog() == true)
                {
                    // Add the tag with the selected region
                    viewModel.AddTagFromSelection(dialog.TagName, dialog.SearchText, dialog.SelectedRegion, dialog.X1, dialog.Y1, dialog.X2, dialog.Y2);
                }
            }
            else
            {
                AppMessage.Show(
                    "No text found in selected region.",
                    "No Text", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            AppMessage.Show(
                "Error extracting text: " + ex.Message,
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Invalid rules keep the dialog open; only a valid rule gets a new ModifiedDate and
    /// DialogResult true, which stops the Closed handler from reverting.
    /// </summary>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Validate the rule before saving
        if (DataContext is RuleEditorViewModel viewModel)
        {
            (bool isValid, List<string> errors) = viewModel.Rule.Validate();
            if (!isValid)
            {
                AppMessage.Show(
                    "Please fix the following errors:\n\n" + string.Join("\n", errors),
                    "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return; // Don't close the dialog
            }

            // Update modified date
            viewModel.Rule.ModifiedDate = DateTime.Now;
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult false makes the Closed handler revert the rule.
        DialogResult = false;
        Close();
    }

    private void RemoveMacro_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is TextMacro macro)
        {
            // Tag carries the macro instance to remove from the rule's list.
            ViewModel?.Rule.Macros.Remove(macro);
        }
    }

    private void PatternPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo && combo.SelectedItem is ComboBoxItem item)
        {
            string? pattern = item.Tag?.ToString();
            if (!string.IsNullOrWhiteSpace(pattern) && ViewModel != null)
            {
                // Use the first available macro name in the pattern examples
                if (pattern.Contains("{macro:Name}") && ViewModel.Rule.Macros.Count > 0)
                {
                    pattern = pattern.Replace("{macro:Name}", "{macro:" + ViewModel.Rule.Macros[0].Name + "}");
                }
                ViewModel.Rule.FilenamePattern.Pattern = pattern;
            }
        }
    }
}
