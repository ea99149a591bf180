/*
 * Shows a summary after a batch run: three counts, the first ten file names plus a line for any
 * others, and a button that opens the output folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace PDFToolkit.Views;

public partial class CompletionWindow : Window
{
    private readonly string _outputFolder;

    public CompletionWindow(int filesProcessed, int outputFiles, int failed,
        List<string> fileNames, string outputFolder)
    {
        InitializeComponent();
        FilesProcessedText.Text = $"{filesProcessed}";
        OutputFilesText.Text = $"{outputFiles}";
        FailedText.Text = $"{failed}";

        var displayList = new List<string>();
        // With 13 names, the list shows the first ten and then "... and 3 more files".
        int showCount = Math.Min(fileNames.Count, 10);
        for (int i = 0; i < showCount; i++) displayList.Add(fileNames[i]);
        if (fileNames.Count > 10) displayList.Add($"... and {fileNames.Count - 10} more files");
        FileList.ItemsSource = displayList;

        _outputFolder = outputFolder;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Quoting the path keeps a folder name with spaces as one Explorer argument.
        try { Process.Start("explorer.exe", $"\"{_outputFolder}\""); } catch { }
    }
}
