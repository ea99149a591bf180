/*
 * Lets the user place, move, resize and rotate signature images over a displayed PDF page, using a
 * WPF canvas driven by SignatureToolViewModel. The window keeps one SignatureControl per signature
 * on the current page and positions each one by multiplying its normalized page coordinates by the
 * displayed page size. Each gesture first copies the control's starting geometry into shared
 * fields. Mouse events then update the control live from that snapshot, and when the gesture ends,
 * left, top, width and angle go back to the view model as page fractions and are re-applied.
 * Canvas clicks place new signatures in placement mode, and keyboard shortcuts, Ctrl+wheel and
 * file drops go to view-model commands.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views.Splitter
{
    public partial class SignatureToolWindow : Window
    {
        /// <summary>
        /// The gesture in progress. None means EndGesture commits nothing, and a mismatch with the
        /// sender makes the move handlers ignore the event.
        /// </summary>
        private enum Gesture { None, Move, Resize, Rotate }

        /// <summary>
        /// Compared against the lower-cased extension in HandleFile. Dropped files that are neither
        /// .pdf nor one of these are ignored.
        /// </summary>
        private static readonly string[] ImageExtensions =
            { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".heic" };

        /// <summary>
        /// Maps signature id to its control, for the current page only. RebuildSignatures replaces
        /// it wholesale; selection sync and Nudge look controls up here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, SignatureControl> _controls = new();

        private Gesture _gesture;
        private SignatureControl? _active;
        private Point _startMouse;
        /// <summary>
        /// Snapshot filled by BeginGesture. Each mouse event recomputes from these start values
        /// instead of from the previous event, so rounding errors do not build up over a drag.
        /// _startMouseAngle is only set by rotate.
        /// </summary>
        private double _startLeft, _startTop, _startW, _startH, _startAngle, _startMouseAngle;
        /// <summary>
        /// Canvas-space position of the corner that stays fixed during a resize.
        /// </summary>
        private Point _anchor;
        /// <summary>
        /// Signs (+1 or -1) of the dragged corner relative to the center, along the control's
        /// unrotated x and y axes.
        /// </summary>
        private int _cornerSx, _cornerSy;
        /// <summary>
        /// Set once a gesture actually changes geometry. EndGesture commits only when it is true,
        /// so a plain click creates no undo step.
        /// </summary>
        private bool _moved;

        public SignatureToolViewModel ViewModel { get; }

        public SignatureToolWindow()
        {
            InitializeComponent();
            ViewModel = new SignatureToolViewModel();
            DataContext = ViewModel;

            ViewModel.SignaturesChanged += RebuildSignatures;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            PreviewKeyDown += Window_PreviewKeyDown;
            PageScroll.PreviewMouseWheel += PageScroll_PreviewMouseWheel;
            // DPI and the scroll viewer's size are only known after layout, so they are reported
            // on Loaded and not in the constructor.
            Loaded += (_, _) =>
            {
                ViewModel.DpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
                ReportViewport();
            };
        }

        /// <summary>
        /// Pushes view-model changes that are not data-bound onto the canvas: the selection
        /// highlight of each control, and the cursor, ghost and focus for placement mode.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ViewModel.SelectedSignatureId):
                    foreach (var (id, ctrl) in _controls)
                        ctrl.IsSelected = id == ViewModel.SelectedSignatureId;
                    break;
                case nameof(ViewModel.PlacementActive):
                    if (!ViewModel.PlacementActive) GhostImage.Visibility = Visibility.Collapsed;
                    SignatureCanvas.Cursor = ViewModel.PlacementActive ? Cursors.Cross : null;
                    // Focusing the canvas takes focus away from PageBox, which
                    // Window_PreviewKeyDown needs before it handles shortcuts such as Escape.
                    if (ViewModel.PlacementActive) SignatureCanvas.Focus();
                    break;
            }
        }

        private void ReportViewport()
        {
            // ActualWidth is 0 before layout, so nothing is reported then. The vertical scrollbar
            // width is subtracted so a fitted page does not trigger horizontal scrolling.
            if (PageScroll.ActualWidth > 0)
                ViewModel.SetViewport(PageScroll.ActualWidth - SystemParameters.VerticalScrollBarWidth,
                                      PageScroll.ActualHeight);
        }

        private void PageScroll_SizeChanged(object sender, SizeChangedEventArgs e) => ReportViewport();

        /// <summary>
        /// Displayed page size in device-independent pixels. Every conversion between canvas and
        /// normalized coordinates multiplies or divides by these.
        /// </summary>
        private double PageW => ViewModel.PageDisplayWidth;
        private double PageH => ViewModel.PageDisplayHeight;

        // ------------------------------------------------------------- signatures

        private void RebuildSignatures()
        {
            // Removes only controls this window created, so other canvas children such as
            // GhostImage stay in place.
            foreach (var ctrl in _controls.Values)
                SignatureCanvas.Children.Remove(ctrl);
            _controls.Clear();

            foreach (var sig in ViewModel.SignaturesForCurrentPage)
            {
                var ctrl = CreateControl(sig);
                SignatureCanvas.Children.Add(ctrl);
                _controls[sig.Id] = ctrl;
            }
        }

        private SignatureControl CreateControl(SignatureItem sig)
        {
            var image = new Image
            {
                Source = ViewModel.GetColored(sig.ImageId, sig.Color).Image,
                Stretch = System.Windows.Media.Stretch.Fill,
                IsHitTestVisible = false
            };
            // The image is stretched with Fill to whatever size the control has, so high-quality
            // scaling keeps resized signatures smooth.
            RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);

            // Tag carries the signature id that every handler reads back. A centered
            // RenderTransformOrigin makes rotation pivot on the center, which the resize and
            // rotate math in Center relies on.
            var ctrl = new SignatureControl
            {
                Template = (ControlTemplate)FindResource("SignatureTemplate"),
                Content = image,
                Tag = sig.Id,
                Cursor = Cursors.SizeAll,
                RenderTransformOrigin = new Point(0.5, 0.5),
                IsSelected = sig.Id == ViewModel.SelectedSignatureId,
                ContextMenu = BuildContextMenu()
            };
            ApplyGeometry(ctrl, sig);

            ctrl.PreviewMouseLeftButtonDown += Signature_MouseDown;
            // Right-click selects the signature first, so the context menu commands act on it.
            ctrl.PreviewMouseRightButtonDown += (_, _) => ViewModel.SelectSignature(sig.Id);
            ctrl.MouseMove += Signature_MouseMove;
            ctrl.MouseLeftButtonUp += Signature_MouseUp;
            ctrl.Resize += Signature_Resize;
            // Resize and Rotate fire repeatedly while a handle is dragged; only their Completed
            // events end and commit the gesture.
            ctrl.ResizeCompleted += (_, _) => EndGesture(SignatureActionType.Resize);
            ctrl.Rotate += Signature_Rotate;
            ctrl.RotateCompleted += (_, _) => EndGesture(SignatureActionType.Rotate);
            return ctrl;
        }

        private void ApplyGeometry(SignatureControl ctrl, SignatureItem sig)
        {
            // Only width is stored, and height comes from the image aspect. Example:
            // NormalizedWidth 0.25 on an 800-DIP page gives width 200, and ImageAspect 2.5 gives
            // height 80.
            double width = sig.NormalizedWidth * PageW;
            ctrl.Width = width;
            ctrl.Height = width / sig.ImageAspect;
            Canvas.SetLeft(ctrl, sig.NormalizedLeft * PageW);
            Canvas.SetTop(ctrl, sig.NormalizedTop * PageH);
            // Zero rotation uses Identity, which Angle reads back as 0 because it is not a
            // RotateTransform.
            ctrl.RenderTransform = sig.Rotation != 0 ? new RotateTransform(sig.Rotation) : Transform.Identity;
        }

        private ContextMenu BuildContextMenu()
        {
            var menu = new ContextMenu { DataContext = ViewModel };
            menu.Items.Add(new MenuItem { Header = "Duplicate", InputGestureText = "Ctrl+D",
                                          Command = ViewModel.DuplicateSelectedSignatureCommand });
            menu.Items.Add(new MenuItem { Header = "Add to all pages", Command = ViewModel.ApplyToAllPagesCommand });
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "Delete", InputGestureText = "Del",
                                          Command = ViewModel.DeleteSelectedSignatureCommand });
            return menu;
        }

        // --------------------------------------------------------------- gestures

        private static double Angle(SignatureControl c) =>
            (c.RenderTransform as RotateTransform)?.Angle ?? 0;

        /// <summary>
        /// Center of the unrotated box. Because rotation pivots on the center, this point does not
        /// move when the control is rotated.
        /// </summary>
        private Point Center(SignatureControl c) =>
            new(Canvas.GetLeft(c) + c.Width / 2, Canvas.GetTop(c) + c.Height / 2);

        /// <summary>
        /// Rotates a vector by degrees with the standard 2D formula. With WPF's downward y axis,
        /// positive angles turn clockwise on screen like RotateTransform: (1,0) rotated by 90 gives
        /// (0,1), pointing down.
        /// </summary>
        private static Vector Rotate(Vector v, double degrees)
        {
            double r = degrees * Math.PI / 180;
            double cos = Math.Cos(r), sin = Math.Sin(r);
            return new Vector(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }

        /// <summary>
        /// Walks up from the clicked element until it reaches the SignatureControl. It returns true
        /// if a Thumb from the template lies on the way, so presses on resize or rotate handles are
        /// not taken as moves.
        /// </summary>
        private bool IsFromThumb(object source)
        {
            DependencyObject? d = source as DependencyObject;
            while (d != null && d is not SignatureControl)
            {
                if (d is Thumb) return true;
                d = VisualTreeHelper.GetParent(d);
            }
            return false;
        }

        private void BeginGesture(SignatureControl ctrl, Gesture g)
        {
            _gesture = g;
            _active = ctrl;
            _moved = false;
            _startMouse = Mouse.GetPosition(SignatureCanvas);
            _startLeft = Canvas.GetLeft(ctrl);
            _startTop = Canvas.GetTop(ctrl);
            _startW = ctrl.Width;
            _startH = ctrl.Height;
            _startAngle = Angle(ctrl);
        }

        // --- move -------------------------------------------------------------

        private void Signature_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Presses on a handle fall through here so the template's thumbs can start a resize or
            // rotate instead.
            if (sender is not SignatureControl ctrl || IsFromThumb(e.OriginalSource)) return;
            ViewModel.SelectSignature((string)ctrl.Tag);
            SignatureCanvas.Focus();
            BeginGesture(ctrl, Gesture.Move);
            // Capturing the mouse keeps MouseMove and MouseUp coming to this control even when the
            // pointer leaves it during a fast drag.
            ctrl.CaptureMouse();
            e.Handled = true;
        }

        private void Signature_MouseMove(object sender, MouseEventArgs e)
        {
            if (_gesture != Gesture.Move || !ReferenceEquals(_active, sender)) return;
            Vector delta = Mouse.GetPosition(SignatureCanvas) - _startMouse;
            // The threshold is 2 DIPs from the press point. Once crossed, _moved stays true for
            // the rest of the drag.
            if (!_moved && delta.Length < 2) return;          // ignore tiny movements on click
            _moved = true;
            // Clamps the unrotated box inside the page. Math.Max(0, ...) keeps the upper bound
            // from going below the lower one when the control is wider or taller than the page,
            // which would make Math.Clamp throw.
            Canvas.SetLeft(_active, Math.Clamp(_startLeft + delta.X, 0, Math.Max(0, PageW - _active!.Width)));
            Canvas.SetTop(_active, Math.Clamp(_startTop + delta.Y, 0, Math.Max(0, PageH - _active.Height)));
        }

        private void Signature_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_gesture != Gesture.Move || !ReferenceEquals(_active, sender)) return;
            // Releases the capture taken in Signature_MouseDown before the gesture state is
            // cleared.
            _active!.ReleaseMouseCapture();
            EndGesture(SignatureActionType.Move);
            e.Handled = true;
        }

        // --- resize: corner-anchored, aspect ratio always kept ------------------

        private void Signature_Resize(object sender, ResizeEventArgs e)
        {
            if (sender is not SignatureControl ctrl) return;

            // The first Resize event of a drag starts the gesture and fixes the anchor; later
            // events of the same drag reuse it.
            if (_gesture != Gesture.Resize || !ReferenceEquals(_active, ctrl))
            {
                BeginGesture(ctrl, Gesture.Resize);
                ViewModel.SelectSignature((string)ctrl.Tag);
                // HandleIndex 2 or 4 gives the right side and 4 or 6 gives the bottom. So 2 is
                // top-right, 4 bottom-right, 6 bottom-left, and any other index top-left.
                _cornerSx = e.HandleIndex is 2 or 4 ? 1 : -1;
                _cornerSy = e.HandleIndex is 4 or 6 ? 1 : -1;
                // Anchor = the diagonally opposite corner, in canvas coordinates.
                var anchorOffset = new Vector(-_cornerSx * _startW / 2, -_cornerSy * _startH / 2);
                _anchor = Center(ctrl) + Rotate(anchorOffset, _startAngle);
            }

            // The aspect ratio comes from the starting size and stays fixed for the whole drag, so
            // height always follows width.
            double aspect = _startW / _startH;
            // Project the mouse onto the (possibly rotated) resize diagonal.
            Vector mouse = Rotate(Mouse.GetPosition(SignatureCanvas) - _anchor, -_startAngle);
            double fromX = mouse.X * _cornerSx, fromY = mouse.Y * _cornerSy;
            // Projection of the pointer onto the start diagonal, divided by the diagonal's squared
            // length, gives the scale factor. Example: start 200×80 with the pointer at (220,88)
            // from the anchor gives (44000+7040)/46400 = 1.1, so width 220.
            double proj = (fromX * _startW + fromY * _startH) / (_startW * _startW + _startH * _startH);

            // Width stays between the larger of 16 DIPs and the model's minimum page fraction, and
            // the full page width. A pointer dragged past the anchor gives a negative projection
            // and lands on the minimum.
            double minWidth = Math.Max(16, PageW * SignaturePlacementController.MinSignatureSizeNorm);
            double width = Math.Clamp(proj * _startW, minWidth, PageW);
            double height = width / aspect;

            // The new center lies half a diagonal from the anchor, rotated by the start angle, so
            // the opposite corner stays fixed on screen even when the signature is rotated.
            Point center = _anchor + Rotate(new Vector(_cornerSx * width / 2, _cornerSy * height / 2), _startAngle);
            ctrl.Width = width;
            ctrl.Height = height;
            Canvas.SetLeft(ctrl, center.X - width / 2);
            Canvas.SetTop(ctrl, center.Y - height / 2);
            _moved = true;

            // Converts the on-screen width to millimetres through the page's width in points (72
            // points per inch, 25.4 mm per inch). Example: 200 of 800 DIPs on a 595-pt page is
            // 148.75 pt, about 52 mm.
            double pageWidthPts = ViewModel.PageSizePts(ViewModel.CurrentPageNumber).Width;
            ViewModel.StatusText = $"Width {width / PageW * pageWidthPts / 72 * 25.4:F0} mm";
        }

        // --- rotate: around the center, 15° with Shift ---------------------------

        private void Signature_Rotate(object sender, RotateEventArgs e)
        {
            if (sender is not SignatureControl ctrl) return;
            Point center = Center(ctrl);
            // Angle of the pointer around the control's center in degrees, from Atan2. With y
            // pointing down, clockwise is positive, matching RotateTransform.
            double MouseAngle() { Vector v = Mouse.GetPosition(SignatureCanvas) - center; return Math.Atan2(v.Y, v.X) * 180 / Math.PI; }

            if (_gesture != Gesture.Rotate || !ReferenceEquals(_active, ctrl))
            {
                BeginGesture(ctrl, Gesture.Rotate);
                ViewModel.SelectSignature((string)ctrl.Tag);
                // Storing the starting pointer angle makes rotation follow the relative change, so
                // the control does not jump to face the pointer.
                _startMouseAngle = MouseAngle();
            }

            double angle = _startAngle + MouseAngle() - _startMouseAngle;
            // Normalizes into [0, 360): -30 becomes 330 and 370 becomes 10.
            angle = (angle % 360 + 360) % 360;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                angle = Math.Round(angle / 15) * 15 % 360;          // exact 15° steps
            else
            {
                double snapped = Math.Round(angle / 90) * 90;       // magnetic snap near 90°
                // Within 4° of a multiple of 90 the angle snaps to it: 87 becomes 90, and 357
                // becomes 360 and then 0.
                if (Math.Abs(angle - snapped) < 4) angle = snapped % 360;
            }

            ctrl.RenderTransform = angle == 0 ? Transform.Identity : new RotateTransform(angle);
            _moved = true;
            ViewModel.StatusText = $"Rotation {angle:F0}°";
        }

        private void EndGesture(SignatureActionType type)
        {
            // Gesture state is cleared before any early return, so a stale _active never reaches
            // later mouse events.
            SignatureControl? ctrl = _active;
            Gesture wasGesture = _gesture;
            _gesture = Gesture.None;
            _active = null;

            if (ctrl == null || wasGesture == Gesture.None || !_moved) return;

            string id = (string)ctrl.Tag;
            // Geometry is sent as page fractions together with the action type. Re-applying the
            // stored signature afterwards puts the control exactly where the view model keeps it.
            ViewModel.CommitGeometry(id,
                Canvas.GetLeft(ctrl) / PageW, Canvas.GetTop(ctrl) / PageH, ctrl.Width / PageW,
                (float)Angle(ctrl), type);

            // Normalise rounded coordinates back onto the control.
            SignatureItem? sig = ViewModel.GetSignature(id);
            if (sig != null) ApplyGeometry(ctrl, sig);
            ViewModel.StatusText = "Drag to move · corners to resize · round handle to rotate.";
        }

        // ----------------------------------------------------------- canvas input

        private void SignatureCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SignatureCanvas.Focus();
            // Only clicks on the bare canvas or the ghost count; clicks on signature controls are
            // left to their own handlers.
            if (!ReferenceEquals(e.OriginalSource, SignatureCanvas) &&
                !ReferenceEquals(e.OriginalSource, GhostImage))
                return;                                   // click on a signature item

            Point pos = e.GetPosition(SignatureCanvas);
            if (ViewModel.PlacementActive)
            {
                // The click point goes to PlaceAt as fractions of the page size.
                ViewModel.PlaceAt(pos.X / PageW, pos.Y / PageH);
                e.Handled = true;
            }
            else
            {
                ViewModel.SelectSignature(null);
            }
        }

        private void SignatureCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!ViewModel.PlacementActive || !ViewModel.HasSignature) return;
            // The ghost preview takes the default placement size, centers it on the pointer and
            // clamps it inside the page.
            var (w, h) = ViewModel.DefaultPlacementSize();
            double width = w * PageW, height = h * PageH;
            Point pos = e.GetPosition(SignatureCanvas);
            GhostImage.Width = width;
            GhostImage.Height = height;
            Canvas.SetLeft(GhostImage, Math.Clamp(pos.X - width / 2, 0, PageW - width));
            Canvas.SetTop(GhostImage, Math.Clamp(pos.Y - height / 2, 0, PageH - height));
            GhostImage.Visibility = Visibility.Visible;
        }

        private void SignatureCanvas_MouseLeave(object sender, MouseEventArgs e) =>
            GhostImage.Visibility = Visibility.Collapsed;

        private void CancelPlacement_Click(object sender, RoutedEventArgs e) => ViewModel.CancelPlacement();

        // ------------------------------------------------------------- keyboard

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Returning before e.Handled is set lets the text box receive its keys unchanged.
            if (PageBox.IsKeyboardFocusWithin) return;        // typing a page number
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool handled = true;

            switch (e.Key)
            {
                case Key.Z when ctrl: ViewModel.UndoCommand.Execute(null); break;
                case Key.Y when ctrl: ViewModel.RedoCommand.Execute(null); break;
                case Key.C when ctrl: ViewModel.CopyCommand.Execute(null); break;
                case Key.V when ctrl: ViewModel.PasteCommand.Execute(null); break;
                case Key.D when ctrl: ViewModel.DuplicateSelectedSignatureCommand.Execute(null); break;
                case Key.S when ctrl: ViewModel.SaveCommand.Execute(null); break;
                case Key.O when ctrl: ViewModel.OpenPdfCommand.Execute(null); break;
                case Key.D0 when ctrl:
                case Key.NumPad0 when ctrl: ViewModel.FitPageCommand.Execute(null); break;
                case Key.Add when ctrl:
                case Key.OemPlus when ctrl: ViewModel.ZoomInCommand.Execute(null); break;
                case Key.Subtract when ctrl:
                case Key.OemMinus when ctrl: ViewModel.ZoomOutCommand.Execute(null); break;
                // Delete and Backspace count only when something is selected; otherwise they reach
                // default, stay unhandled and pass through.
                case Key.Delete or Key.Back when ViewModel.HasSelection:
                    ViewModel.DeleteSelectedSignatureCommand.Execute(null); break;
                case Key.Escape:
                    if (ViewModel.PlacementActive) ViewModel.CancelPlacement();
                    else ViewModel.SelectSignature(null);
                    break;
                // Arrows nudge by 1 DIP, or 10 with Shift, only when something is selected. PageUp
                // and PageDown change page only when nothing is selected.
                case Key.Left or Key.Right or Key.Up or Key.Down when ViewModel.HasSelection:
                    Nudge(e.Key, shift ? 10 : 1); break;
                case Key.PageDown when !ViewModel.HasSelection:
                    ViewModel.NextPageCommand.Execute(null); break;
                case Key.PageUp when !ViewModel.HasSelection:
                    ViewModel.PreviousPageCommand.Execute(null); break;
                default: handled = false; break;
            }
            if (handled) e.Handled = true;
        }

        /// <summary>
        /// Reuses the move gesture with no mouse involved: it snapshots, offsets, clamps like a
        /// drag and commits right away, so each key press is its own move action.
        /// </summary>
        private void Nudge(Key key, double step)
        {
            if (ViewModel.SelectedSignatureId == null || !_controls.TryGetValue(ViewModel.SelectedSignatureId, out var ctrl))
                return;
            BeginGesture(ctrl, Gesture.Move);
            double dx = key == Key.Right ? step : key == Key.Left ? -step : 0;
            double dy = key == Key.Down ? step : key == Key.Up ? -step : 0;
            Canvas.SetLeft(ctrl, Math.Clamp(_startLeft + dx, 0, Math.Max(0, PageW - ctrl.Width)));
            Canvas.SetTop(ctrl, Math.Clamp(_startTop + dy, 0, Math.Max(0, PageH - ctrl.Height)));
            _moved = true;
            EndGesture(SignatureActionType.Move);
        }

        private void PageScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the scroll viewer scrolls as usual. With Ctrl the wheel zooms, and
            // setting Handled stops the scroll.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            if (e.Delta > 0) ViewModel.ZoomInCommand.Execute(null);
            else ViewModel.ZoomOutCommand.Execute(null);
            e.Handled = true;
        }

        private void PageBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            ViewModel.CommitPageInputCommand.Execute(null);
            // Moving focus off PageBox turns the window's keyboard shortcuts back on.
            SignatureCanvas.Focus();
            e.Handled = true;
        }

        // --------------------------------------------------------------- drag + drop

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped path is used.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
                HandleFile(paths[0]);
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            Window_Drop(sender, e);
            // Marked handled so the drop on the drop zone does not bubble further.
            e.Handled = true;
        }

        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, and they are shown as a copy.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void DropZone_Click(object sender, MouseButtonEventArgs e) => ViewModel.BrowseImageCommand.Execute(null);

        private void HandleFile(string path)
        {
            // The extension is lower-cased, so .PDF and .Png match as well.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".pdf")
                ViewModel.LoadPdfAsync(path);
            else if (ImageExtensions.Contains(ext))
                ViewModel.LoadImageAsync(path);
        }
    }
}
