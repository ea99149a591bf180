using System;
using System.Linq;
using System.Windows;
using PDFToolkit.Services;
using PDFToolkit.Services.Localization;

namespace PDFToolkit.Views;

/// <summary>
/// The in-app updater's window — opened either when an update is found, or once after the
/// app has just updated to show what changed.
///
/// An available update downloads here with a progress bar and is then handed to the
/// installer — the visible counterpart to <see cref="UpdateService"/>.
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>The app only ever has one of these open; opening again just focuses it.</summary>
    private static UpdateWindow? _open;

    private enum Mode { Available, Downloading, Installing, Updated }

    private readonly UpdateInfo? _info;
    private Mode _mode;
    private System.Threading.CancellationTokenSource? _cts;

    private UpdateWindow(UpdateInfo? info, Mode mode)
    {
        InitializeComponent();
        _info = info;
        SetMode(mode);

        // Installing cannot be cancelled by closing; the window stays until Shutdown or an error
        // returns it to Available.
        Closing += (_, e) =>
        {
            // Never let the window go away mid-install.
            if (_mode == Mode.Installing) { e.Cancel = true; return; }
            // Closing mid-download cancels the token, so the awaited download throws
            // OperationCanceledException and no installer starts after the window is gone.
            _cts?.Cancel();
        };
        // Only clears the slot if it still points here, so a window from ShowUpdated closing
        // doesn't forget the open one from ShowFor.
        Closed += (_, _) => { if (ReferenceEquals(_open, this)) _open = null; };
    }

    /// <summary>Shows the update window for a newly-found version (no-op if one is open).</summary>
    public static void ShowFor(UpdateInfo info, Window? owner)
    {
        if (_open != null) { _open.Activate(); return; }

        _open = new UpdateWindow(info, Mode.Available);
        // An owner that is hidden or not yet shown cannot centre this window, so it falls back to
        // the screen centre.
        if (owner is { IsVisible: true }) _open.Owner = owner;
        else _open.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _open.Show();
    }

    /// <summary>Shows the "updated successfully" window after an upgrade.</summary>
    public static void ShowUpdated(UpdateInfo? notes, Window? owner)
    {
        // Not tracked in _open, so this window may sit beside an update offer and ShowFor will not
        // refocus it.
        var window = new UpdateWindow(notes, Mode.Updated);
        if (owner is { IsVisible: true }) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Show();
    }

    // -------------------------------------------------------------------- state

    private void SetMode(Mode mode)
    {
        _mode = mode;
        var svc = UpdateService.Instance;
        // Arabic notes are used only when the UI is Arabic and some exist; otherwise English. A
        // null _info or null list ends as an empty array, which shows "No release notes."
        var notes = (_info is { } i
            ? (Loc.IsArabic && i.NotesAr.Length > 0 ? i.NotesAr : i.NotesEn)
            : null) ?? Array.Empty<string>();
        NotesList.ItemsSource = notes;
        NoNotesText.Visibility = notes.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;

        if (mode == Mode.Updated)
        {
            TitleText.Text = "PDF Toolkit was updated";
            SubtitleText.Text = "You're now on the latest version. Here's what changed.";
            FromText.Text = "Version " + svc.CurrentVersionText;
            ArrowIcon.Visibility = ToPill.Visibility = Visibility.Collapsed;
            HeaderIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CheckCircle;
            SafeText.Text = "Your license, settings, rules and signatures were kept.";
            RequiredBanner.Visibility = ProgressPanel.Visibility = Visibility.Collapsed;
            SkipBtn.Visibility = LaterBtn.Visibility = Visibility.Collapsed;
            MainIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Check;
            MainText.Text = "Great";
            return;
        }

        // Every other mode comes only from ShowFor or Main_Click, both of which have a non-null
        // _info.
        var info = _info!;
        TitleText.Text = mode switch
        {
            Mode.Downloading => "Downloading the update…",
            Mode.Installing => "Installing the update…",
            _ => info.IsMandatory ? "An important update is ready" : "A new version is available",
        };
        // Null when the release has no publish date; the subtitle then drops the "released" part.
        var date = info.PublishedAt?.ToLocalTime().ToString("d MMMM yyyy");
        SubtitleText.Text = mode == Mode.Installing
            ? "PDF Toolkit will close and open again by itself in a moment."
            : $"PDF Toolkit {info.Version}" + (date != null ? $" · released {date}" : "") + $" · {info.SizeText}";
        FromText.Text = "You have " + svc.CurrentVersionText;
        ToText.Text = info.Version;

        RequiredBanner.Visibility = info.IsMandatory && mode == Mode.Available ? Visibility.Visible : Visibility.Collapsed;
        ProgressPanel.Visibility = mode == Mode.Available ? Visibility.Collapsed : Visibility.Visible;

        SkipBtn.Visibility = mode == Mode.Available && !info.IsMandatory ? Visibility.Visible : Visibility.Collapsed;
        // Later stays visible while downloading as the cancel button; only installing removes
        // every exit.
        LaterBtn.Visibility = mode == Mode.Installing ? Visibility.Collapsed : Visibility.Visible;
        LaterBtn.Content = mode == Mode.Downloading ? "Cancel" : "Later";

        MainBtn.Visibility = mode == Mode.Available ? Visibility.Visible : Visibility.Collapsed;
        MainIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Download;
        MainText.Text = "Update now";

        if (mode == Mode.Installing)
        {
            ProgressTitle.Text = "Starting the installer…";
            ProgressPercent.Text = "";
            ProgressDetail.Text = "If Windows asks for permission, choose “Yes”.";
        }
    }

    private void ShowError(string message)
    {
        // Resets every panel and label first, so the error panel and text set afterwards are not
        // hidden again.
        SetMode(Mode.Available);
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
        MainText.Text = "Try again";
    }

    // ------------------------------------------------------------------ getting the update

    private async void Main_Click(object sender, RoutedEventArgs e)
    {
        if (_mode == Mode.Updated) { Close(); return; }
        // Guards against a second click while downloading or installing starting a parallel
        // download.
        if (_mode != Mode.Available || _info == null) return;

        var info = _info;                       // captured — _info is only ever set in the ctor
        var svc = UpdateService.Instance;
        _cts = new System.Threading.CancellationTokenSource();
        SetMode(Mode.Downloading);

        var progress = new Progress<(long Done, long Total)>(p =>
        {
            // An unknown total (zero or less) shows 0%, and Done past Total is capped at 100%
            // instead of overflowing the bar.
            double fraction = p.Total > 0 ? Math.Min(1, (double)p.Done / p.Total) : 0;
            // Width follows the track's current ActualWidth; a track not yet laid out gives 0.
            ProgressFill.Width = Math.Max(0, (ProgressFill.Parent as FrameworkElement)?.ActualWidth * fraction ?? 0);
            ProgressPercent.Text = $"{fraction * 100:0}%";
            // 1048576 bytes is one MB, so 5242880 done shows as "5.0".
            ProgressDetail.Text = $"{p.Done / 1048576.0:0.0} of {p.Total / 1048576.0:0.0} MB · you can keep working";
        });

        string path;
        try
        {
            path = await svc.DownloadAsync(info, progress, _cts.Token);
        }
        catch (OperationCanceledException) { SetMode(Mode.Available); return; }
        catch (Exception ex)
        {
            // A dropped connection mid-download is by far the most common failure — say that
            // plainly.
            bool network = ex is System.Net.Http.HttpRequestException or System.IO.IOException;
            // InvalidDataException derives from IOException, so it is excluded to show its own
            // message instead of the connection hint.
            ShowError(network && ex is not System.IO.InvalidDataException
                ? "The download was interrupted. Check your internet connection and try again — it continues where it stopped."
                : ex.Message);
            return;
        }

        // The installer relaunches the app, so anything currently open has to close first —
        // final answer from the person, not the app. The update window itself doesn't count,
        // and if they say wait, the update button becomes "Install now".
        if (!AskToCloseOpenWork())
        {
            SetMode(Mode.Available);
            MainText.Text = "Install now";
            return;
        }

        SetMode(Mode.Installing);
        // Delays are awaited on the UI thread, so the window keeps repainting instead of freezing.
        await System.Threading.Tasks.Task.Delay(400);      // let the progress bar settle first

        var error = await svc.StartInstallerAsync(path, info);
        if (error != null) { ShowError(error); MainText.Text = "Install now"; return; }

        await System.Threading.Tasks.Task.Delay(300);
        // Shutdown happens only after the installer reports no error; on error the downloaded path
        // is kept and "Install now" retries it.
        Application.Current.Shutdown();
    }

    /// <summary>The visible windows other than this one and the Home window. Returns false
    /// if the person would rather finish what they're doing.</summary>
    private bool AskToCloseOpenWork()
    {
        var open = Application.Current.Windows.OfType<Window>()
            .Where(w => w != this && w.IsVisible && w is not HomeWindow)
            .ToList();
        if (open.Count == 0) return true;

        // Untitled windows are left out, repeats merged, and at most four titles listed to keep
        // the prompt short.
        var names = string.Join(", ", open.Select(w => w.Title).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().Take(4));
        var answer = AppMessage.Show(this,
            $"PDF Toolkit will close to install the update.\n\nOpen: {names}\n\n" +
            "Save anything you're working on, then click OK to continue.",
            "Install update", MessageBoxButton.OKCancel, MessageBoxImage.Information);
        return answer == MessageBoxResult.OK;
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // Cancel only signals the token; Main_Click's cancellation handler puts the offer back.
        if (_mode == Mode.Downloading) { _cts?.Cancel(); return; }          // back to the offer
        // Mandatory updates are never recorded for a later reminder.
        if (_info is { IsMandatory: false }) UpdateService.Instance.RemindLater(_info);
        Close();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        if (_info != null) UpdateService.Instance.Skip(_info);
        Close();
    }
}
