using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PDFToolkit.Utils;

/// <summary>
/// Fits every window to the work area of its monitor when it first loads:
/// oversized content is scaled down, sizes are clamped to the work area and the
/// window is centred (on the screen or its owner) and kept on the monitor.
/// </summary>
public static class WindowFitter
{
    /// <summary>Register the global handler (call once at startup).</summary>
    public static void Register()
        => EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded));

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Raises for every named element inside the window's visual tree during
        // (re-)template application — fit only once, on the window itself.
        if (sender is not Window w || e.OriginalSource != w || (bool)w.GetValue(FittedProperty))
            return;
        w.SetValue(FittedProperty, true);

        try { FitTo(w, WorkArea(w)); }
        catch (Exception ex)
        {
            // defensive: never let first-impressions polish break a window show
            Utils.Logger.Instance.Log($"Window fit skipped for {w.GetType().Name}: {ex.Message}",
                LogLevel.Debug);
        }
    }

    /// <summary>Scale oversized windows down to the work area, clamp their sizes to it,
    /// then centre and clamp their position.</summary>
    public static void FitTo(Window w, Rect work)
    {
        // NaN means the size comes from content, so it counts as 0 and is never scaled.
        double Designed(double size) => double.IsNaN(size) ? 0 /*dynamically sized*/ : size;
        // Below 200 DIPs the work area is treated as unusable, and the window is left as it is.
        if (work.Width < 200 || work.Height < 200) return; // work area not usable – skip fit
        if (w.WindowState != WindowState.Normal) return;

        bool autoH = w .SizeToContent is System.Windows.SizeToContent.Height or System.Windows.SizeToContent.WidthAndHeight;
        bool autoW = w .SizeToContent is System.Windows.SizeToContent.Width  or System.Windows.SizeToContent.WidthAndHeight;
        bool sizable = w .ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;

        // For sizable windows MinWidth is the size that must fit, since the user can grow the
        // window later.
        var desiredW = autoW ? w .ActualWidth : sizable && w .MinWidth > 0 ? w .MinWidth : Designed(w .Width);
        var desiredH = autoH ? w .ActualHeight : sizable && w .MinHeight > 0 ? w .MinHeight : Designed(w .Height);

        var scale = 1.0;
        if (desiredW > work.Width && desiredW > 0) scale = Math.Min(scale, work.Width / desiredW);
        if (desiredH > work.Height && desiredH > 0) scale = Math.Min(scale, work.Height / desiredH);

        if (scale < 0.995 && w .Content is FrameworkElement content)
        {
            // Content is never shrunk below 60%; windows still too big are then clamped by the
            // steps below.
            scale = Math.Max(scale, 0.6); // never over-crop forms past a pleasant minimum
            var st = new ScaleTransform(scale , scale);
            var existing = content.LayoutTransform;
            // Any existing layout transform is kept and the scale is applied after it.
            if (existing is { Value.IsIdentity: false })
            {
                var grp = new TransformGroup();
                grp.Children.Add(existing);
                grp.Children.Add(st);
                content.LayoutTransform = grp;
            }
            else
            {
                content.LayoutTransform = st;
            }
            if (w .MinWidth > 0) w .MinWidth = Math.Min(w .MinWidth * scale, work.Width);
            if (w .MinHeight > 0) w .MinHeight = Math.Min(w .MinHeight * scale, work.Height);
            if (!autoW && !double.IsNaN(w .Width)) w .Width  *= scale;
            if (!autoH && !double.IsNaN(w .Height) )w .Height  *= scale;
        }

        // shrink anything left over oversized
        if (w .MinWidth > work.Width) w .MinWidth = work.Width;
        if (w .MinHeight > work.Height) w .MinHeight = work.Height;
        if (!autoW && !double.IsNaN(w .Width) && w .Width > work.Width) w .Width = work.Width;
        if (!autoH && !double.IsNaN(w .Height) && w .Height > work.Height) w .Height = work.Height;
        // Content-sized windows are capped by MaxHeight/MaxWidth, because they have no fixed
        // Height or Width to clamp.
        if (autoH) w .MaxHeight = Math.Max(work.Height, w .MinHeight);
        if (autoW) w .MaxWidth  = Math.Max(work.Width,  w .MinWidth);
        // Layout is run so the ActualWidth and ActualHeight read below reflect the new sizes.
        w .UpdateLayout();

        var actW = w .ActualWidth > 0 ? w .ActualWidth: double.IsNaN(w .Width) ? 0 /*content-sized*/ : w .Width;
        var actH = w .ActualHeight > 0 ? w .ActualHeight : double.IsNaN(w .Height) ? 0 : w .Height;
        if (actW <= 0 || actH <= 0) return ;

        var left = w .Left;
        var top  = w .Top;
        // NaN Left or Top means no position was set yet, so the window is centred on the work
        // area.
        if (w .WindowStartupLocation == WindowStartupLocation.CenterScreen || double.IsNaN(left) || double.IsNaN(top))
        {
            left = work.Left + (work.Width - actW) / 2;
            top  = work.Top + (work.Height - actH) / 2;
        }
        else if (w .WindowStartupLocation == WindowStartupLocation.CenterOwner && w .Owner is { WindowState: WindowState.Normal })
        {
            left = w .Owner.Left + (w .Owner.ActualWidth - actW) / 2;
            top = w .Owner.Top + (w .Owner.ActualHeight - actH) / 2;
        }
        // Clamped so the window stays inside the work area; if it is larger, the left or top edge
        // wins.
        left = Math.Max(work.Left, Math.Min(left, work.Right - actW));
        top = Math.Max(work.Top, Math.Min(top, work.Bottom - actH));
        w .Left = left;
        w .Top = top;
    }

    /// <summary>DIP work area of the monitor this window is on (DPI-aligned so
    /// Left/Top/Width/Height comparisons are in one coordinate space).</summary>
    public static Rect WorkArea(Window w)
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            // An unshown window has no handle yet, so the owner's monitor is used.
            if (hwnd == IntPtr.Zero && w.Owner != null) hwnd = new System.Windows.Interop.WindowInteropHelper(w.Owner).Handle;

            if (hwnd != IntPtr.Zero)
            {
                var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                {
                    // The monitor rectangle is in device pixels; dividing by the DPI scale gives
                    // DIPs, e.g. 2880 px at 150% is 1920 DIPs.
                    var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(w);
                    var rc = info.rcWork;
                    return new Rect(
                        rc.Left / dpi.DpiScaleX,
                        rc.Top / dpi.DpiScaleY,
                        (rc.Right - rc.Left) / dpi.DpiScaleX,
                        (rc.Bottom - rc.Top) / dpi.DpiScaleY);
                }
            }
        }
        catch { /* defensive */ }
        // Falls back to the primary monitor's work area.
        return SystemParameters.WorkArea;
    }

    private static readonly DependencyProperty FittedProperty =
        DependencyProperty.RegisterAttached("Fitted", typeof(bool), typeof(WindowFitter), new PropertyMetadata(false));

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    private struct RECT { public int Left, Top, Right, Bottom; }
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
}
