/*
 * Compression window that creates its own CompressorViewModel and uses it as DataContext. Dropped
 * files, and clicks on the drop zone, go into that view model.
 */
using System.Windows;
using System.Windows.Input;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views.Splitter;

/// <summary>
/// Window for PDF file compression.
/// </summary>
public partial class CompressorWindow : Window
{
    public CompressorViewModel ViewModel { get; }

    public CompressorWindow()
    {
        InitializeComponent();
        ViewModel = new CompressorViewModel();
        DataContext = ViewModel;
    }

    // ── Drag & Drop ───────────────────────────────────────────────────────────

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Drops carrying anything other than a file list are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            ViewModel.AddFiles(files);
    }

    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; anything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Marking the event handled keeps default drag handling from overriding the effect set
        // here.
        e.Handled = true;
    }

    private void DropZone_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the drop zone runs the same file browse as the view model's command.
        ViewModel.BrowseFilesCommand.Execute(null);
    }
}
