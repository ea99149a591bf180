using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using PDFToolkit.Licensing.Client;
using LicenseStatus = PDFToolkit.Licensing.Client.Services.LicenseStatus;

namespace PDFToolkit.Views;

/// <summary>
/// Help &gt; About window. Shows the app version and a full license panel (status, plan,
/// validity, last check, and the stored key) with Check now, Renew and Activate actions,
/// plus update status and copyright.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Starts false, so the key is masked on first show; flipped only by ShowKey_Click and read by
    /// ShowKey.
    /// </summary>
    private bool _keyVisible;
    /// <summary>
    /// Remembers the handler currently attached to PeriodBar.SizeChanged so the next redraw can
    /// detach it before attaching a new one.
    /// </summary>
    private SizeChangedEventHandler? _periodBarSized;

    public AboutWindow()
    {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
            VersionText.Text = $"Version {version.Major}.{version.Minor}.{version.Build}";
        CopyrightText.Text = $"© {DateTime.Now.Year} PDF Toolkit. All rights reserved.";

        // Keep the panel live — surface answers (suspend, expiry, offline lockout) as they
        // arrive instead of showing stale data. Detached on close.
        Loaded += (_, _) => { UpdateLicenseStatus(); App.License.LicenseStateChanged += OnLicenseChanged; };
        // Detaching here drops the service's reference to this window, so a closed window no
        // longer receives license redraws.
        Closed += (_, _) => App.License.LicenseStateChanged -= OnLicenseChanged;

        // Updates: surface a known update (e.g. a mandatory one already pending).
        ShowUpdateState(Services.UpdateService.Instance.Available, null);
    }

    /// <summary>
    /// An error takes precedence over an update; with neither, the text depends on whether the
    /// service has a LastChecked time, giving three visual states.
    /// </summary>
    private void ShowUpdateState(Services.UpdateInfo? info, string? error)
    {
        var updates = Services.UpdateService.Instance;

        if (error != null)
        {
            UpdTitle.Text = "Couldn't check for updates";
            UpdDetail.Text = error;
            UpdIcon.Kind = PackIconKind.WebOff;
            UpdIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09));
            UpdIconBg.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF5, 0xE2));
            UpdBtnText.Text = "Try again";
        }
        else if (info != null)
        {
            UpdTitle.Text = "Version " + info.Version + " is available";
            UpdDetail.Text = info.IsMandatory
                ? "An important update — please install it."
                : "You have " + updates.CurrentVersionText + ". See what's new and update in one click.";
            UpdIcon.Kind = PackIconKind.RocketLaunch;
            UpdIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x7A, 0x57));
            UpdIconBg.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0xFC, 0xE7));
            UpdBtnText.Text = "Update…";
        }
        else
        {
            // With no check recorded yet the panel stays neutral instead of claiming the app is up
            // to date.
            UpdTitle.Text = updates.LastChecked is null ? "Updates" : "You're up to date";
            UpdDetail.Text = updates.LastChecked is null
                ? "PDF Toolkit checks for new versions automatically."
                : $"Version {updates.CurrentVersionText} is the latest · checked {updates.LastChecked:HH:mm}";
            UpdIcon.Kind = updates.LastChecked is null ? PackIconKind.Update : PackIconKind.CheckCircleOutline;
            UpdIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x3F, 0x51, 0xB5));
            UpdIconBg.Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xF0, 0xFF));
            UpdBtnText.Text = "Check for updates";
        }
    }

    /// <summary>
    /// Set while a check is awaiting, so a second click during the await returns immediately.
    /// </summary>
    private bool _checking;

    /// <summary>
    /// An update the service already knows about opens the update window straight away without a
    /// new network check.
    /// </summary>
    private async void Updates_Click(object sender, RoutedEventArgs e)
    {
        var known = Services.UpdateService.Instance.Available;
        if (known != null)
        {
            UpdateWindow.ShowFor(known, this);
            return;
        }
        if (_checking) return;
        _checking = true;
        UpdBtn.IsEnabled = false;
        UpdBtnText.Text = "Checking…";
        try
        {
            var result = await Services.UpdateService.Instance.CheckAsync();
            // ShowUpdateState also restores the button label, since the finally block only
            // re-enables the button.
            ShowUpdateState(result.Update, result.Error);
            if (result.Update != null)
                UpdateWindow.ShowFor(result.Update, this);
        }
        finally
        {
            _checking = false;
            UpdBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// BeginInvoke queues the redraw and returns at once, so the raising thread is not held up by
    /// layout work.
    /// </summary>
    private void OnLicenseChanged()
    {
        // The service raises this from a background thread — hop to the UI thread.
        Dispatcher.BeginInvoke(new Action(UpdateLicenseStatus));
    }

    /// <summary>
    /// Unpacks a 0xRRGGBB value; the byte casts keep the low eight bits of each shift, so 0x3F51B5
    /// gives R 0x3F, G 0x51, B 0xB5.
    /// </summary>
    private static SolidColorBrush B(uint rgb) => new(Color.FromRgb(
        (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    /// <summary>Applies one colour set to the status header, the pill at the top and the state panel.</summary>
    private void SetTone(string label, string detail, PackIconKind icon,
                         uint strong, uint soft, uint text, string pill)
    {
        // The strong colour paints the icon and pill dot, the soft colour both backgrounds, and
        // the text colour only the pill label.
        StatusLabel.Text = label;
        StatusDetail.Text = detail;
        StatusIcon.Kind = icon;
        StatusIcon.Foreground = B(strong);
        StatusIconBg.Background = B(soft);
        StatusPill.Background = B(soft);
        PillDot.Fill = B(strong);
        PillText.Foreground = B(text);
        PillText.Text = pill;
    }

    /// <summary>
    /// A certificate is required as well as Activated status; Activated with a null certificate
    /// falls through to the switch's default trial wording.
    /// </summary>
    private void UpdateLicenseStatus()
    {
        var lic = App.License;
        var cert = lic.Certificate;
        var licensed = lic.Status == LicenseStatus.Activated && cert is not null;

        // Hidden on every redraw because only the licensed-and-offline branch shows it again.
        OfflineNote.Visibility = Visibility.Collapsed;
        LicensedPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        TrialPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;

        // Suspended and Blocked hide the activate button — they point you to support instead.
        ActivateBtn.Visibility = lic.Status is LicenseStatus.Disabled or LicenseStatus.Blocked
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (licensed)
        {
            // Expiry countdown — colour it as it nears, or switch to a calm "thank you".
            var localExpiry = cert!.ExpireDate.ToLocalTime();
            // Any expiry year of 2090 or later is treated as a lifetime license, which hides the
            // countdown, the renew button and the period bar.
            var lifetime = cert.ExpireDate.Year >= 2090;
            // Ceiling rounds partial days up: 29.2 days remaining gives 30, and an expiry already
            // passed gives zero or a negative number.
            var days = (int)Math.Ceiling((cert.ExpireDate - DateTime.UtcNow).TotalDays);
            // Zero and negative day counts also count as soon, so the Renew button stays visible
            // through the last day.
            var soon = !lifetime && days <= 30;

            RenewBtn.Visibility = soon ? Visibility.Visible : Visibility.Collapsed;

            if (lic.IsOffline)
            {
                OfflineNote.Visibility = Visibility.Visible;
                OfflineText.Text = $"Can't reach the license server right now. The app stays licensed offline for {lic.OfflineDaysLeft} more day(s) — connect to the internet before then.";
            }

            if (soon)
                SetTone(
                    "License active — renew soon",
                    $"Your license ends in {days} day{(days == 1 ? "" : "s")}. Renew to keep using every tool without a watermark.",
                    PackIconKind.ShieldAlert, 0xD97706, 0xFEF3C7, 0x92400E, "Expires soon");
            else
                SetTone(
                    "Licensed",
                    "Thank you for supporting PDF Toolkit — every tool is fully unlocked.",
                    PackIconKind.ShieldCheck, 0x16A34A, 0xDCFCE7, 0x166534, "Active");

            // A fixed en-GB culture gives day-month-year wording whatever the user's regional
            // settings.
            var enGb = System.Globalization.CultureInfo.GetCultureInfo("en-GB");

            if (lifetime)
            {
                ExpiryText.Text = "Never — lifetime license";
                DaysLeftText.Text = "";
                PeriodBar.Visibility = Visibility.Collapsed;
                IssuedText.Text = "Activated " + cert.IssuedAt.ToLocalTime().ToString("d MMMM yyyy", enGb);
                PeriodEndText.Text = "";
            }
            else
            {
                ExpiryText.Text = localExpiry.ToString("dddd, d MMMM yyyy", enGb);
                // For example 1 gives "1 day left" and 1200 gives "1,200 days left"; zero or less
                // reads "Ends today".
                DaysLeftText.Text = days <= 0 ? "Ends today" : $"{days:N0} day{(days == 1 ? "" : "s")} left";
                DaysLeftText.Foreground = B(soon ? 0xD97706u : 0x3F51B5u);

                // How much of the licensed period has elapsed — the bar turns amber as expiry approaches.
                var issued = cert.IssuedAt;
                // The floor of one day avoids dividing by zero or a negative span when issue and
                // expiry dates coincide or are reversed.
                var totalDays = Math.Max(1.0, (cert.ExpireDate - issued).TotalDays);
                // Issued 100 days into a 365-day period gives 0.274, shown below as about 27%; the
                // clamp keeps the ratio between 0 and 1 before issue or after expiry.
                var used = Math.Clamp((DateTime.UtcNow - issued).TotalDays / totalDays, 0, 1);

                PeriodFill.Background = B(soon ? 0xF59E0Bu : 0x3F51B5u);
                // SizeChanged re-scales the fill when the bar gets its real width after layout.
                // Each refresh of the panel replaces the previous handler, which held the ratio it
                // was created with.
                PeriodBar.SizeChanged -= _periodBarSized;
                _periodBarSized = (_, _) => PeriodFill.Width = PeriodBar.ActualWidth * used;
                PeriodBar.SizeChanged += _periodBarSized;
                // Applied now for a bar that is already laid out; before layout ActualWidth is 0,
                // and the SizeChanged handler sets the real width later.
                PeriodFill.Width = PeriodBar.ActualWidth * used;

                IssuedText.Text = "Started " + issued.ToLocalTime().ToString("d MMM yyyy", enGb);
                PeriodEndText.Text = $"{used:P0} of the period used";
            }

            EditionText.Text = string.IsNullOrWhiteSpace(cert.Edition) ? "Standard" : cert.Edition;
            DevicesText.Text = cert.MaxDevices > 1 ? $"Up to {cert.MaxDevices}" : "1 device";
            // DateTime.MinValue is treated as never verified and shows a dash.
            VerifiedText.Text = cert.LastValidated == DateTime.MinValue ? "—" : Relative(cert.LastValidated);
            // The return keeps the status switch below from overwriting the licensed tone.
            ShowKey();
            return;
        }

        // Each unlicensed status chooses its tone and, except Disabled and Blocked where the
        // button is hidden, the activate button caption.
        switch (lic.Status)
        {
            case LicenseStatus.Disabled:
                SetTone("License suspended", "This license was disabled by the administrator. Please contact support.",
                    PackIconKind.ShieldOff, 0xDC2626, 0xFDECEC, 0x991B1B, "Suspended");
                break;
            case LicenseStatus.Expired:
                SetTone("License expired", "Your license period has ended. Renew it to remove the watermark from your files again.",
                    PackIconKind.ShieldRemove, 0xDC2626, 0xFDECEC, 0x991B1B, "Expired");
                ActivateText.Text = "Enter a renewed license";
                break;
            case LicenseStatus.Blocked:
                SetTone("Device blocked", "This computer was blocked from the license by the administrator. Please contact support.",
                    PackIconKind.MonitorLockOutline, 0xDC2626, 0xFDECEC, 0x991B1B, "Blocked");
                break;
            case LicenseStatus.Reset:
                SetTone("Device released", "This computer was released from your license. Enter your key again to re-activate it.",
                    PackIconKind.ShieldRefresh, 0xD97706, 0xFEF3C7, 0x92400E, "Not active");
                ActivateText.Text = "Activate again";
                break;
            case LicenseStatus.NeedsReactivation:
                SetTone(
                    "Verification needed",
                    lic.IsOffline
                        ? "Your license couldn't be confirmed for more than 7 days. Connect to the internet and press Check again."
                        : "Your license on this computer couldn't be verified. Press Check again, or enter your key.",
                    PackIconKind.ShieldRefresh, 0xD97706, 0xFEF3C7, 0x92400E, "Not verified");
                ActivateText.Text = "Enter license key";
                break;
            case LicenseStatus.Invalid:
                SetTone("Activation needed", "The license key isn't recognised. Check the key or contact support.",
                    PackIconKind.ShieldRefresh, 0xD97706, 0xFEF3C7, 0x92400E, "Not active");
                ActivateText.Text = "Enter license key";
                break;
            default:
                SetTone(
                    "Free trial",
                    "All tools work — output files carry a small watermark until you activate.",
                    PackIconKind.ShieldHalfFull, 0xD97706, 0xFEF3C7, 0x92400E, "Trial");
                ActivateText.Text = "Activate license";
                break;
        }
    }

    /// <summary>"5 min ago" style relative time for the LAST VERIFIED cell.</summary>
    private static string Relative(DateTime utc)
    {
        // Thresholds run from smallest to largest: 90 minutes gives "1 h ago", 30 hours
        // "Yesterday", 50 hours "2 days ago"; a time in the future gives a negative span and reads
        // "Just now".
        var d = DateTime.UtcNow - utc;
        if (d.TotalMinutes < 2) return "Just now";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min ago";
        if (d.TotalDays < 1) return $"{(int)d.TotalHours} h ago";
        if (d.TotalDays < 2) return "Yesterday";
        return $"{(int)d.TotalDays} days ago";
    }

    /// <summary>
    /// Shows the stored license key — masked until the eye toggle is pressed (others may
    /// be reading the screen over your shoulder).
    /// </summary>
    private void ShowKey()
    {
        // A 20-character key shows 16 dots plus its last four characters, a 12-character key 8
        // dots plus four, and a key of 8 characters or fewer is shown in full.
        var key = App.License.LicenseKey ?? "";
        if (key.Length == 0) { KeyText.Text = "—"; return; }

        KeyText.Text = _keyVisible || key.Length <= 8
            ? key
            : new string('•', Math.Min(16, key.Length - 4)) + key[^4..];
        ShowKeyIcon.Kind = _keyVisible ? PackIconKind.EyeOffOutline : PackIconKind.EyeOutline;
    }

    private void ShowKey_Click(object sender, RoutedEventArgs e)
    {
        // Only the flag changes here; ShowKey redraws both the text and the eye icon from it.
        _keyVisible = !_keyVisible;
        ShowKey();
    }

    private void CopyKey_Click(object sender, RoutedEventArgs e)
    {
        var key = App.License.LicenseKey;
        if (string.IsNullOrEmpty(key)) return;
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard; the check icon
            // is set only after a successful copy and is not reset afterwards.
            Clipboard.SetText(key);
            // Green-check feedback
            CopyIcon.Kind = PackIconKind.Check;
            CopyIcon.Foreground = B(0x16A34A);
        }
        catch { /* clipboard can be busy */ }
    }

    private void ActivateBtn_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the dialog closes, and the panel is redrawn only when activation
        // reports success.
        var dlg = new ActivationWindow { Owner = this };
        dlg.ShowDialog();
        if (dlg.ActivationSuccessful) UpdateLicenseStatus();
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        // Both panels have a check button, and both are disabled so neither can start a second
        // refresh.
        CheckBtn.IsEnabled = TrialCheckBtn.IsEnabled = false;
        CheckText.Text = TrialCheckText.Text = "Checking…";

        await App.License.RefreshAsync();

        CheckText.Text = "Check now";
        TrialCheckText.Text = "Check again";
        CheckBtn.IsEnabled = TrialCheckBtn.IsEnabled = true;
        // Redraws directly after the refresh completes, alongside any LicenseStateChanged
        // notification the refresh raises.
        UpdateLicenseStatus();
    }

    private void Renew_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the operating system open the address with the default browser; any
        // failure to start it is swallowed.
        try { Process.Start(new ProcessStartInfo("https://store.example") { UseShellExecute = true }); }
        catch { /* no handler — ignore */ }
    }

    /// <summary>
    /// Closing raises Closed, which detaches the license subscription.
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
