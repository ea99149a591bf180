// Stand-in for the theme API of MaterialDesignThemes.Wpf (PaletteHelper, Theme, BaseTheme, SetBaseTheme).
// No theme dictionary is merged by the app, so the base theme is only kept here; nothing throws.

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
    }
}
