using System.Windows;

namespace PDFToolkit.Views;

/// <summary>Settings dialog; its DataContext is a SettingsViewModel.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }
}
