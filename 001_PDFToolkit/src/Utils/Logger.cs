using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace PDFToolkit.Utils;

public class Logger
{
    private static Logger? _instance;
    private static readonly object _lock = new();
    private readonly ObservableCollection<string> _logMessages = new();
    private readonly string _logFilePath;

    private Logger()
    {
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFToolkit", "Logs");
        Directory.CreateDirectory(logDir);
        _logFilePath = Path.Combine(logDir, $"log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
    }

    /// <summary>
    /// Gets the singleton instance of the Logger. Thread-safe lazy initialization.
    /// </summary>
    public static Logger Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    // Re-checked inside the lock so two threads racing past the outer check build
                    // only one instance.
                    _instance ??= new Logger();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Gets the collection of log messages displayed in the UI.
    /// </summary>
    public ObservableCollection<string> LogMessages => _logMessages;

    /// <summary>
    /// Logs a message with the specified log level.
    /// </summary>
    /// <param name="message">The message to log.</param>
    /// <param name="level">The severity level of the log entry.</param>
    public void Log(string message, LogLevel level)
    {
        // Unknown levels fall back to INFO rather than throwing.
        var levelPrefix = level switch
        {
            LogLevel.Debug => "DEBUG",
            LogLevel.Info => "INFO",
            LogLevel.Warning => "WARN",
            LogLevel.Error => "ERROR",
            LogLevel.Success => "SUCCESS",
            _ => "INFO"
        };

        LogInternal(levelPrefix, message);
    }

    /// <summary>
    /// Logs an informational message.
    /// </summary>
    public void Info(string message) => LogInternal("INFO", message);

    /// <summary>
    /// Logs a warning message.
    /// </summary>
    public void Warning(string message) => LogInternal("WARN", message);

    /// <summary>
    /// Logs an error message with optional exception details.
    /// </summary>
    public void Error(string message, Exception? exception = null)
    {
        // Include exception details directly in the message for immediate UI visibility
        var fullMessage = exception != null ? $"{message} - Exception: {exception.Message}" : message;
        LogInternal("ERROR", fullMessage);
        
        // Also log stack trace separately
        if (exception != null)
        {
            LogInternal("ERROR", $"Stack Trace: {exception.StackTrace}");
        }
    }

    /// <summary>
    /// Logs a success message.
    /// </summary>
    public void Success(string message) => LogInternal("SUCCESS", message);

    /// <summary>
    /// Clears all log messages from the UI.
    /// </summary>
    public void Clear()
    {
        // The collection is UI-bound, so it is only changed on the dispatcher thread; with no
        // Application nothing is cleared.
        Application.Current?.Dispatcher.Invoke(() => _logMessages.Clear());
    }

    /// <summary>
    /// Internal method to handle log message creation and file writing.
    /// </summary>
    /// <param name="level">The severity level prefix (DEBUG, INFO, WARN, ERROR, SUCCESS).</param>
    /// <param name="message">The message content.</param>
    private void LogInternal(string level, string message)
    {
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var logEntry = $"[{timestamp}] [{level}] {message}";

        // Synchronous Invoke keeps on-screen entries in call order; it blocks the calling thread
        // until the UI thread runs it.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            _logMessages.Add(logEntry);

            // Keep only last 500 log messages to prevent UI sluggishness
            if (_logMessages.Count > 500)
            {
                // Removing one per add keeps the list capped at 500 entries.
                _logMessages.RemoveAt(0);
            }
        });

        // Fire-and-forget file logging
        Task.Run(() =>
        {
            try
            {
                // The same lock as the singleton creation serialises appends from the background
                // tasks to one file; write order between tasks is not fixed.
                lock (_lock)
                {
                    File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
                }
            }
            catch
            {
                // Silently ignore logging errors to prevent application crashes
            }
        });
    }
}

/// <summary>
/// Log severity levels.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Success
}
