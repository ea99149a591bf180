/*
 * Wraps WPF MessageBox so every overload passes its text, and any caller-supplied caption, through
 * Loc.T before display, and adds the reading-direction options from Rtl. The overloads without a
 * caption use the fixed "PDF Toolkit" title, which is shown untranslated. Each overload taking an
 * owner window delegates to the matching ownerless overload when the owner is null, so translation
 * still happens, exactly once.
 */
using System.Windows;

namespace PDFToolkit.Services.Localization;

/// <summary>
/// Drop-in localized dialogs: text and caption are translated, and Arabic
/// dialogs read right-to-left.
/// </summary>
public static class AppMessage
{
    /// <summary>
    /// Computed on every access rather than cached, so dialogs follow the language set by Loc.Init
    /// even when Init runs after this class is first used; for English it returns None, which keeps
    /// the default left-to-right layout.
    /// </summary>
    private static MessageBoxOptions Rtl
        => Loc.IsArabic ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None;

    /// <summary>
    /// Defaults are an OK button, no icon and no preselected result; the other ownerless overloads
    /// replace these one argument at a time.
    /// </summary>
    public static MessageBoxResult Show(string text)
        => MessageBox.Show(Loc.T(text), "PDF Toolkit", MessageBoxButton.OK, MessageBoxImage.None,
            MessageBoxResult.None, Rtl);

    public static MessageBoxResult Show(string text, string caption)
        => MessageBox.Show(Loc.T(text), Loc.T(caption), MessageBoxButton.OK, MessageBoxImage.None,
            MessageBoxResult.None, Rtl);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        => MessageBox.Show(Loc.T(text), Loc.T(caption), button, MessageBoxImage.None,
            MessageBoxResult.None, Rtl);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button,
        MessageBoxImage icon)
        => MessageBox.Show(Loc.T(text), Loc.T(caption), button, icon,
            MessageBoxResult.None, Rtl);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button,
        MessageBoxImage icon, MessageBoxResult defaultResult)
        => MessageBox.Show(Loc.T(text), Loc.T(caption), button, icon, defaultResult, Rtl);

    /// <summary>
    /// A null owner shows the dialog unowned through Show(text), rather than passing null to
    /// MessageBox.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text)
        => owner != null
            ? MessageBox.Show(owner, Loc.T(text), "PDF Toolkit", MessageBoxButton.OK,
                MessageBoxImage.None, MessageBoxResult.None, Rtl)
            : Show(text);

    public static MessageBoxResult Show(Window? owner, string text, string caption)
        => owner != null
            ? MessageBox.Show(owner, Loc.T(text), Loc.T(caption), MessageBoxButton.OK,
                MessageBoxImage.None, MessageBoxResult.None, Rtl)
            : Show(text, caption);

    public static MessageBoxResult Show(Window? owner, string text, string caption,
        MessageBoxButton button)
        => owner != null
            ? MessageBox.Show(owner, Loc.T(text), Loc.T(caption), button,
                MessageBoxImage.None, MessageBoxResult.None, Rtl)
            : Show(text, caption, button);

    public static MessageBoxResult Show(Window? owner, string text, string caption,
        MessageBoxButton button, MessageBoxImage icon)
        => owner != null
            ? MessageBox.Show(owner, Loc.T(text), Loc.T(caption), button, icon,
                MessageBoxResult.None, Rtl)
            : Show(text, caption, button, icon);
}
