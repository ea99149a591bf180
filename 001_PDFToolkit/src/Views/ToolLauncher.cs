using System.Windows;
using PDFToolkit.Models;
using PDFToolkit.ViewModels;

namespace PDFToolkit.Views;

/// <summary>
/// Opens the window of a tool, with its view model already set as DataContext.
/// </summary>
public static class ToolLauncher
{
    /// <summary>Opens the tool and hands it the file when the file exists.</summary>
    public static Window Launch(ToolType tool, string filePath)
    {
        var win = CreateWindow(tool);
        if (File.Exists(filePath) && win.DataContext is Services.IFileDropTarget target)
            target.LoadFile(filePath);
        ShowWindow(win);
        return win;
    }

    public static Window CreateWindow(ToolType tool) => tool switch
    {
        ToolType.Sign => new Splitter.SignatureToolWindow(),
        ToolType.Compress => new Splitter.CompressorWindow(),
        ToolType.Merge or ToolType.Rotate => new Splitter.OrganizerWindow(),
        ToolType.Split => new MainWindow { DataContext = new MainViewModel() },
        ToolType.ExtractPages => new MainWindow { DataContext = new MainViewModel { UsePageExtract = true } },
        ToolType.Ocr => new MainWindow { DataContext = new MainViewModel { EnableOCR = true } },
        ToolType.ConvertToImages => new Splitter.PdfToImageWindow(),
        ToolType.Watermark => new Splitter.WatermarkWindow(),
        ToolType.Protect => new Splitter.SecurityWindow(),
        ToolType.Unlock => new Splitter.SecurityWindow { ViewModel = { Mode = SecurityMode.Unlock } },
        ToolType.PdfViewer => new Splitter.PdfViewerWindow(),
        _ => Home ?? new HomeWindow()
    };

    /// <summary>Shows the window in front; Home hides while a tool is open.</summary>
    public static void ShowWindow(Window win)
    {
        win.Show();
        if (win.WindowState == WindowState.Minimized)
            win.WindowState = WindowState.Normal;
        win.Activate();
        if (win is HomeWindow || Home is not { } home)
            return;
        home.Hide();
        win.Closed += (_, _) => home.Show();
    }

    private static HomeWindow? Home => Application.Current.Windows.OfType<HomeWindow>().FirstOrDefault();
}
