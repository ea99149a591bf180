/*
 * Runs WPF application startup: it fits windows to the screen, sets up localization and global
 * exception dialogs, and handles the context-menu command-line switches before anything else. A
 * named single-instance lock decides whether this process keeps running or forwards its arguments
 * to the running instance and exits. The lock owner listens for forwarded requests and opens the
 * requested tool. Licensing is then checked with a 5-second cap, and an activation dialog may be
 * shown. Next a tool window or Home opens, and update checks are wired so an installer can release
 * and later regain the lock. Three small binding converters follow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Ookii.Dialogs.Wpf;
using MaterialDesignThemes.Wpf;
using PDFToolkit.Licensing.Client.Services;
using PDFToolkit.Services;
using PDFToolkit.Models;
using PDFToolkit.Services.Localization;
using PDFToolkit.Views;
using PDFToolkit.Utils;

namespace PDFToolkit;

public partial class App : Application
{
    /// <summary>
    /// Disposed and recreated around an update install, and disposed in Restart and OnExit so that
    /// another process can acquire the lock.
    /// </summary>
    private SingleInstanceService? _singleInstance;
    /// <summary>
    /// Version the update window was last shown for, so repeated Checked events for that version
    /// prompt only once per run.
    /// </summary>
    private string? _promptedVersion;

    /// <summary>The application-wide licensing service.</summary>
    public static LicensingService License { get; private set; } = null!;

    /// <summary>
    /// Being async void, exceptions raised after the await that are not caught here are posted to
    /// the dispatcher, where the handler registered below reports them.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        WindowFitter.Register();     // shrink oversized windows to the screen
        Loc.Init(AppSettings.Load().Language);   // must be before any window is created
        LocalizationHook.Register();

        // Reports the message, type, up to two nested inner exceptions and the stack, then marks
        // the exception handled so the UI keeps running.
        DispatcherUnhandledException += (s, args) =>
        {
            var ex = args.Exception;
            var msg = "Message: " + ex.Message
                    + "\n\nType: " + ex.GetType().FullName;
            if (ex.InnerException != null)
                msg += "\n\nInner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
            if (ex.InnerException?.InnerException != null)
                msg += "\n\nInner2: " + ex.InnerException.InnerException.GetType().Name + ": " + ex.InnerException.InnerException.Message;
            msg += "\n\nStack:\n" + ex.StackTrace;
            AppMessage.Show(msg, "Unhandled UI Exception",
                MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        // Only reports the message, falling back to "Unknown" when the object isn't an Exception;
        // unlike the dispatcher handler, nothing here can mark it handled.
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            AppMessage.Show(
                "Unhandled error:\n\n" + (ex?.Message ?? "Unknown"),
                "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        base.OnStartup(e);

        // Maintenance switches arrive in FilePath and are checked before the single-instance lock
        // or licensing, so each one runs and shuts down without any main window.
        var cmdArgs = CommandLineService.Parse(e.Args);

        // Handle context menu registration
        if (cmdArgs.FilePath == "--register-context-menu")
        {
            new ShellExtensionService().Register();
            Shutdown();
            return;
        }
        if (cmdArgs.FilePath == "--unregister-context-menu")
        {
            new ShellExtensionService().Unregister();
            Shutdown();
            return;
        }
        if (cmdArgs.FilePath == "--diagnose-context-menu")
        {
            var shellExt = new ShellExtensionService();
            AppMessage.Show(shellExt.Diagnose(), "PDF Toolkit - Context Menu Diagnostic",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // A later process, for example one started from a right-click on a file, hands its parsed
        // arguments to the lock owner and exits.
        _singleInstance = new SingleInstanceService("PDFToolkit");
        if (!_singleInstance.TryAcquire())
        {
            _singleInstance.ForwardToFirstInstance(cmdArgs);
            Shutdown();
            return;
        }
        // Subscribed only after the lock is acquired, since only the owner receives forwarded
        // requests.
        _singleInstance.RequestReceived += OnNavigationRequest;

        // Register the context menu handler for the current user on first use
        // if no handler is registered yet. Never fatal.
        try
        {
            var shellExt = new ShellExtensionService();
            // Skipped when either a per-user or a machine-wide handler already exists.
            if (!shellExt.IsRegistered && !shellExt.IsRegisteredMachineWide)
                shellExt.Register();
        }
        catch { }

        // PDFTOOLKIT_LICENSE_URL points the client at another server (unset keeps the default).
        License = new LicensingService(Environment.GetEnvironmentVariable("PDFTOOLKIT_LICENSE_URL"));

        // Revalidate once at startup, capped at 5s so a dead network
        // doesn't delay launch.
        try
        {
            // WaitAsync stops waiting after 5 seconds but does not cancel the validation task
            // itself.
            await License.ValidateOnStartupAsync().WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // offline or timed out – validation continues in the background loop
        }
        // Started whether the startup check succeeded, failed or timed out.
        License.StartBackgroundValidation();

        ApplyTheme(AppSettings.Load().Theme == "Dark");

        // Ask for activation when there is no usable license.
        var status = License.Status;
        // Expired, Trial and Reset lead to the activation window; any other status goes straight
        // on to the tool or Home.
        if (status == LicenseStatus.Expired
            || status == LicenseStatus.Trial || status == LicenseStatus.Reset)
        {
            var activation = new ActivationWindow();
            // Closing the only window would otherwise end the app before Home is shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            activation.ShowDialog();
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        try
        {
            // In this branch no Home window is created and ShutdownMode is not changed here.
            if (cmdArgs.IsValid && cmdArgs.HasFile)
            {
                // The user already asked to act on a file: go straight there.
                ToolLauncher.Launch(cmdArgs.Action, cmdArgs.FilePath!);
            }
            else
            {
                var home = new HomeWindow();
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                home.Show();
            }

            // Runs after either branch; an exception here is treated as fatal, just like one from
            // creating the windows.
            SetUpUpdates(cmdArgs.IsAfterUpdate);
        }
        catch (Exception ex)
        {
            AppMessage.Show("ERROR: " + ex.Message, "FATAL ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Wires update callbacks, shows post-update notes when needed and starts periodic checks.
    /// </summary>
    private void SetUpUpdates(bool afterUpdate)
    {
        var svc = UpdateService.Instance;
        // The |= keeps a command-line after-update flag true even when the service reports none;
        // the call also returns any notes saved before the install.
        afterUpdate |= svc.ConsumeJustUpdated(out var savedNotes);

        svc.CleanupOldDownloads();
        // Release the single-instance lock before the installer runs.
        svc.BeforeInstall = () => Dispatcher.Invoke(() =>
        {
            _singleInstance?.Dispose();
            _singleInstance = null;
        });
        // If TryAcquire fails because another instance took the lock in the meantime, this process
        // keeps running but no longer receives forwarded requests.
        svc.InstallAborted = () => Dispatcher.Invoke(() =>
        {
            // Receiving again has to come back too, not just the mutex.
            _singleInstance = new SingleInstanceService("PDFToolkit");
            if (_singleInstance.TryAcquire())
                _singleInstance.RequestReceived += OnNavigationRequest;
        });
        svc.Checked += info =>
        {
            // Null results and a version already prompted are dropped before the service is asked.
            if (info == null || info.Version == _promptedVersion) return;
            if (!svc.ShouldPrompt(info)) return;
            _promptedVersion = info.Version;
            Dispatcher.BeginInvoke(new Action(() =>
                PDFToolkit.Views.UpdateWindow.ShowFor(info, MainWindow)));
        };

        if (afterUpdate)
        {
            // Show the "updated to version X" notes.
            Dispatcher.InvokeAsync(async () =>
            {
                UpdateInfo shown;
                // Saved notes are used first; the release-notes fetch is awaited only when none
                // were saved.
                if (savedNotes.Length != 0)
                    shown = new UpdateInfo { Version = svc.CurrentVersionText, NotesEn = savedNotes };
                else
                    shown = await svc.GetCurrentReleaseNotesAsync();   // notes for the installed version
                PDFToolkit.Views.UpdateWindow.ShowUpdated(shown, MainWindow);
            });
        }

        svc.StartBackgroundChecks(afterUpdate ? TimeSpan.FromMinutes(2) : TimeSpan.FromSeconds(2));
    }

    /// <summary>Releases the single-instance lock, starts a new PDF Toolkit
    /// process and shuts this one down.</summary>
    public void Restart()
    {
        // The lock is released before the new process starts so its TryAcquire can succeed; a
        // failed start is swallowed and this process shuts down anyway.
        try
        {
            _singleInstance?.Dispose();
            _singleInstance = null;
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch { }
        Shutdown();
    }

    private void OnNavigationRequest(NavigationRequest request)
    {
        // Runs on the UI thread because requests arrive from the single-instance listener.
        Dispatcher.Invoke(() =>
        {
            // Unknown action names are ignored and no window opens.
            if (Enum.TryParse<ToolType>(request.Action, ignoreCase: true, out var tool))
            {
                var win = ToolLauncher.CreateWindow(tool);
                // A missing or nonexistent file still opens the tool, just empty; the file is
                // passed only to view models implementing IFileDropTarget.
                if (!string.IsNullOrEmpty(request.FilePath) && File.Exists(request.FilePath))
                {
                    if (win.DataContext is IFileDropTarget target)
                        target.LoadFile(request.FilePath);
                }
                ToolLauncher.ShowWindow(win);
            }
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            _singleInstance?.Dispose();
            License?.Dispose();
            base.OnExit(e);
        }
        catch { }
        finally
        {
            // In finally, so the process ends with code 0 even when disposal or base.OnExit
            // throws, and any background work still running ends with it.
            Environment.Exit(0);
        }
    }

    public static void ApplyTheme(bool isDark)
    {
        // Changes only the light/dark base of the current Material Design theme and reapplies it,
        // leaving its colours as they are.
        var paletteHelper = new PaletteHelper();
        var theme = paletteHelper.GetTheme();
        theme.SetBaseTheme(isDark ? BaseTheme.Dark : BaseTheme.Light);
        paletteHelper.SetTheme(theme);
    }
}

/// <summary>
/// Non-bool values pass through unchanged in both directions.
/// </summary>
public class InverseBooleanConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b) return !b;
        return value!;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b) return !b;
        return value!;
    }
}

/// <summary>
/// Radio-button style: true when the bound int equals the int in ConverterParameter, e.g. value 2
/// with parameter "2" gives true; a non-int value or unparsable parameter gives false.
/// </summary>
public class IntToBoolConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is int i && parameter != null && int.TryParse(parameter.ToString(), out int p))
            return i == p;
        return false;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only a check (true) writes back; unchecking leaves the source to the newly checked option.
        if (value is bool b && b && parameter != null && int.TryParse(parameter.ToString(), out int p))
            return p;
        // DoNothing leaves the source property as it was.
        return System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// Unlike InverseBooleanConverter, any non-bool value, null included, becomes true.
/// </summary>
public class InverseBoolConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b) return !b;
        return true;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b) return !b;
        return true;
    }
}
