using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using PDFToolkit.Services;
using PDFToolkit.Utils;

namespace PDFToolkit.Services;

/// <summary>
/// Lightweight file-based diagnostic log for context menu actions.
/// Logs to %APPDATA%\PDFToolkit\ContextMenu.log for debugging post-registration issues.
/// </summary>
public static class ContextMenuLog
{
    private static readonly string LogPath;

    static ContextMenuLog()
    {
        var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFToolkit");
        try
        {
            Directory.CreateDirectory(appDataDir);
        }
        catch (Exception)
        {
            // Best-effort — if we cannot create the folder, logging is silently disabled.
        }
        // The path is set even when the folder could not be created; writes then fail and are
        // swallowed.
        LogPath = Path.Combine(appDataDir, "ContextMenu.log");
    }

    /// <summary>
    /// Appends a timestamped message to the context-menu log file.</summary>
    public static void Log(string message)
    {
        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            File.AppendAllText(LogPath, line + Environment.NewLine);
        }
        catch (Exception)
        {
            // Never let logging crash the app.
        }
    }

    /// <summary>
    /// Never throws; on failure it returns a message text in place of the log contents.
    /// </summary>
    public static string ReadLog()
    {
        try
        {
            if (File.Exists(LogPath))
            {
                return File.ReadAllText(LogPath);
            }
            return "No log entries yet.";
        }
        catch (Exception)
        {
            return "Cannot read log file.";
        }
    }

    /// <summary>Wipes the log file.</summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(LogPath))
            {
                File.Delete(LogPath);
            }
        }
        catch (Exception)
        {
            // Best-effort
        }
    }
}
