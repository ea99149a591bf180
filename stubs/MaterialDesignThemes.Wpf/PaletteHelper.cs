// Stand-in for the theme API of MaterialDesignThemes.Wpf (PaletteHelper, Theme, BaseTheme, SetBaseTheme).
// No theme dictionary is merged by the app, so the theme is kept here and applied as two brushes
// (MaterialDesignPaper, MaterialDesignBody) in the application resources.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum BaseTheme
{
    Inherit,
    Light,
    Dark
}

public class Theme
{
    public BaseTheme Base { get; set; } = BaseTheme.Light;
}

public static class ThemeExtensions
{
    public static void SetBaseTheme(this Theme theme, BaseTheme baseTheme) => theme.Base = baseTheme;
}

public class PaletteHelper
{
    private static BaseTheme _current = BaseTheme.Light;

    public Theme GetTheme() => new() { Base = _current };

    public void SetTheme(Theme theme)
    {
        if (theme.Base != BaseTheme.Inherit) _current = theme.Base;
        if (Application.Current is not { } app) return;
        bool dark = _current == BaseTheme.Dark;
        app.Resources["MaterialDesignPaper"] = new SolidColorBrush(dark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        app.Resources["MaterialDesignBody"] = new SolidColorBrush(dark ? Colors.White : Color.FromArgb(0xDD, 0, 0, 0));
    }
}
