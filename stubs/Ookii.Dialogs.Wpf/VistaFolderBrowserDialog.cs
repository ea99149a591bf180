// Stand-in for Ookii.Dialogs.Wpf.VistaFolderBrowserDialog: hands on to WPF's Microsoft.Win32.OpenFolderDialog.
using System.IO;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string Description { get; set; } = "";

    public bool UseDescriptionForTitle { get; set; }

    public string SelectedPath { get; set; } = "";

    public bool? ShowDialog()
    {
        var dialog = new OpenFolderDialog { Title = Description };
        // A path ending in a separator means "open inside this folder".
        var start = SelectedPath.TrimEnd('\\', '/');
        if (start.Length > 0 && Directory.Exists(start)) dialog.InitialDirectory = start;
        var result = dialog.ShowDialog();
        if (result == true) SelectedPath = dialog.FolderName;
        return result;
    }
}
