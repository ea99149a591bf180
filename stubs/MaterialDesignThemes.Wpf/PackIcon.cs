// Stand-in for MaterialDesignThemes.Wpf.PackIcon: draws a glyph of the Windows symbol font
// "Segoe MDL2 Assets" for each kind, filled with Foreground and scaled into Width x Height.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    private static readonly Typeface SymbolFont = new("Segoe MDL2 Assets");

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIcon()
    {
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        // Foreground is set from code after load, so a change must redraw the glyph.
        ForegroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(
            SystemColors.ControlTextBrush,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        // The element itself is mirrored for right-to-left, so the text is always laid out left-to-right.
        var text = new FormattedText(Glyph(Kind), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            SymbolFont, size, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
    }

    private static string Glyph(PackIconKind kind) => kind switch
    {
        PackIconKind.ArrowRight => "\uE72A",          // Forward
        PackIconKind.Check => "\uE73E",               // CheckMark
        PackIconKind.CheckCircle => "\uEC61",         // CompletedSolid
        PackIconKind.CheckCircleOutline => "\uE930",  // Completed
        PackIconKind.ContentCopy => "\uE8C8",         // Copy
        PackIconKind.Download => "\uE896",            // Download
        PackIconKind.EyeOffOutline => "\uED1A",       // Hide
        PackIconKind.EyeOutline => "\uE890",          // View
        PackIconKind.FileImageMultiple => "\uE8B9",   // Pictures
        PackIconKind.FilePdfBox => "\uEA90",          // PDF
        PackIconKind.MonitorLockOutline => "\uE72E",  // Lock
        PackIconKind.Plus => "\uE710",                // Add
        PackIconKind.RocketLaunch => "\uE898",        // Upload
        PackIconKind.ShieldAlert => "\uE7BA",         // Warning
        PackIconKind.ShieldCheck => "\uEA18",         // Shield
        PackIconKind.ShieldHalfFull => "\uE823",      // Recent
        PackIconKind.ShieldOff => "\uE733",           // Blocked
        PackIconKind.ShieldRefresh => "\uE72C",       // Refresh
        PackIconKind.ShieldRemove => "\uE711",        // Cancel
        PackIconKind.Update => "\uE895",              // Sync
        PackIconKind.WebOff => "\uE774",              // Globe
        _ => ""
    };
}
