/*
 * Gives a SecurityViewModel the input its bindings don't cover. Dropped files go to AddFiles, and
 * a click on the drop zone runs the browse command. Each PasswordBox copies its text into the
 * matching view model property on every change. Drag-over offers a copy only for file drops.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views.Splitter;

/// <summary>
/// Window for protecting PDFs with passwords and permissions, or unlocking them.
/// </summary>
public partial class SecurityWindow : Window
{
    public SecurityViewModel ViewModel { get; }

    public SecurityWindow()
    {
        InitializeComponent();
        ViewModel = new SecurityViewModel();
        DataContext = ViewModel;
    }

    // ── Drag & Drop ───────────────────────────────────────────────────────────

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Every dropped path is passed on without being filtered here; drops that are not files
        // are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            ViewModel.AddFiles(files);
    }

    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Marked handled, so the effect set here is not changed by elements further down the
        // route.
        e.Handled = true;
    }

    private void DropZone_Click(object sender, MouseButtonEventArgs e)
    {
        ViewModel.BrowseFilesCommand.Execute(null);
    }

    // ── Passwords ─────────────────────────────────────────────────────────────
    // A PasswordBox cannot be bound, so each one copies its text into the view model.

    private void OpenPassword_Changed(object sender, RoutedEventArgs e)
        => ViewModel.OpenPassword = ((PasswordBox)sender).Password;

    /// <summary>
    /// Copied on every keystroke, so the view model always holds the box's current text.
    /// </summary>
    private void ConfirmPassword_Changed(object sender, RoutedEventArgs e)
        => ViewModel.ConfirmPassword = ((PasswordBox)sender).Password;

    private void UnlockPassword_Changed(object sender, RoutedEventArgs e)
        => ViewModel.UnlockPassword = ((PasswordBox)sender).Password;
}
