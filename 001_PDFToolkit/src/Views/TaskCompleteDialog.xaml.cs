/*
 * Completion dialog that shows a title and message, with an optional detail box and an optional
 * output path. When a path is given, the Open button shows it in Explorer and then closes the
 * dialog. Sections whose value is null or empty are collapsed.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PDFToolkit.Views;

public partial class TaskCompleteDialog : Window
{
    private readonly string? _outputPath;
    private readonly bool _isFolder;

    public TaskCompleteDialog(string title, string message, string? detail = null,
                               string? outputPath = null, bool isFolder = false)
    {
        InitializeComponent();

        TitleText.Text   = title;
        MessageText.Text = message;
        _outputPath      = outputPath;
        _isFolder        = isFolder;

        if (!string.IsNullOrEmpty(detail))
        {
            DetailText.Text = detail;
        }
        else
        {
            DetailBox.Visibility = Visibility.Collapsed;
        }

        if (!string.IsNullOrEmpty(outputPath))
        {
            PathText.Text = outputPath;
            // The folder flag sets both the button label and how OpenBtn_Click treats the path.
            if (isFolder)
            {
                OpenBtn.Content = "Open Folder";
            }
            else
            {
                OpenBtn.Content = "Open File";
            }
        }
        else
        {
            PathBar.Visibility = Visibility.Collapsed;
        }

        // Use the first open window as owner
        if (Application.Current.Windows.Count > 0)
        {
            Owner = Application.Current.Windows[0];
        }
    }

    private void OpenBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // In folder mode the folder opens only if it exists. In file mode an existing file is
            // passed to Explorer. A missing file falls back to its directory, so a missing
            // C:\out\a.pdf opens C:\out.
            if (_isFolder)
            {
                if (Directory.Exists(_outputPath))
                    Process.Start("explorer.exe", $"\"{_outputPath}\"");
            }
            else if (File.Exists(_outputPath))
            {
                // The path is wrapped in quotes so a path with spaces reaches Explorer as one
                // argument.
                Process.Start("explorer.exe", $"\"{_outputPath}\"");
            }
            else
            {
                string? dir = Path.GetDirectoryName(_outputPath);
                if (Directory.Exists(dir))
                    Process.Start("explorer.exe", $"\"{dir}\"");
            }
        }
        catch { }
        Close();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
