/*
 * Keeps the licence badge up to date and opens the tool and dialog windows. ShowLicense copies the
 * colour, label, detail and action from LicensePresenter into the badge. It runs when the window
 * is built, after each licence state change (sent to the UI thread), and after the licence dialog
 * closes. The handler is removed when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PDFToolkit.Models;
using PDFToolkit.Services;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views;

/// <summary>
/// The home screen: one tile per tool, the licence badge, Settings and About.
/// </summary>
public partial class HomeWindow : Window
{
    /// <summary>
    /// The action text the badge last showed, or null when the button is hidden; LicAction_Click
    /// uses it to choose the dialog.
    /// </summary>
    private string? _action;

    public HomeWindow()
    {
        InitializeComponent();
        ShowLicense();
        // LicenseStateChanged fires off the UI thread.
        App.License.LicenseStateChanged += OnLicenseChanged;
        Closed += (_, _) => App.License.LicenseStateChanged -= OnLicenseChanged;
    }

    private void OnLicenseChanged() => Dispatcher.BeginInvoke(ShowLicense);

    private void ShowLicense()
    {
        var view = LicensePresenter.Describe(App.License);
        LicDot.Fill = (Brush)new BrushConverter().ConvertFromString(view.Color)!;
        LicText.Text = view.Label;
        LicDetail.Text = view.Detail;
        _action = view.Action;
        LicAction.Content = view.Action;
        LicAction.Visibility = view.Action is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        // Clicks bubble up from the tiles. A button whose Tag is a string is taken as a ToolType
        // name, and any other source is ignored.
        if (e.OriginalSource is Button { Tag: string tool })
            ToolLauncher.ShowWindow(ToolLauncher.CreateWindow(Enum.Parse<ToolType>(tool)));
    }

    private void LicAction_Click(object sender, RoutedEventArgs e)
    {
        // Any action other than "Activate" opens About.
        if (_action == "Activate")
            new ActivationWindow { Owner = this }.ShowDialog();
        else
            new AboutWindow { Owner = this }.ShowDialog();
        // The dialog may have changed the licence, so the badge is read again.
        ShowLicense();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) =>
        new SettingsWindow { Owner = this, DataContext = new SettingsViewModel(AppSettings.Load()) }.ShowDialog();

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();
}
