/*
 * Collects a license key in a frameless activation window and keeps the text box reformatted into
 * dash-separated groups of four. It mirrors the key into four display segments, sends it to
 * App.License.ActivateAsync and turns the result into a coloured status line. Each edit goes
 * through LicenseKeyBox_TextChanged, which reformats the text and calls UpdateSegments; the
 * _formatting flag stops its own rewrite from re-entering it. SetBusy sets _busy around a request,
 * and while it is set the click, Enter, Escape and trial handlers do nothing. ActivationSuccessful
 * becomes true only on a successful response, so a caller that reads it after the window closes
 * sees false for any other way out.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PDFToolkit.Licensing.Client.Models;
using PDFToolkit.Licensing.Client.Services;

namespace PDFToolkit.Views;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Shared brushes for segment text, placeholder dots and segment borders and backgrounds;
    /// UpdateSegments picks one per segment according to its state.
    /// </summary>
    private static readonly Brush InkBrush = new SolidColorBrush(Color.FromRgb(0x14, 0x1A, 0x2E));
    private static readonly Brush DotBrush = new SolidColorBrush(Color.FromRgb(0xC9, 0xCE, 0xDC));
    private static readonly Brush BrandBrush = new SolidColorBrush(Color.FromRgb(0x4F, 0x5B, 0xD5));
    private static readonly Brush SegLine = new SolidColorBrush(Color.FromRgb(0xE1, 0xE4, 0xEE));
    private static readonly Brush SegDone = new SolidColorBrush(Color.FromRgb(0xCF, 0xD4, 0xE6));
    private static readonly Brush SegBg = new SolidColorBrush(Color.FromRgb(0xF6, 0xF7, 0xFB));

    /// <summary>
    /// Selects the colour set and icon in ShowStatus; any value other than Success or Info falls to
    /// the error styling.
    /// </summary>
    private enum StatusKind
    {
        Error,
        Success,
        Info,
    }

    /// <summary>
    /// True only while TextChanged writes its own reformatted text back, so the TextChanged raised
    /// by that write returns at once.
    /// </summary>
    private bool _formatting;
    /// <summary>
    /// Set and cleared only through SetBusy; the input handlers check it to ignore input during an
    /// activation request.
    /// </summary>
    private bool _busy;

    /// <summary>True when the license checked out and the user should be let in.</summary>
    public bool ActivationSuccessful { get; private set; }

    public ActivationWindow()
    {
        InitializeComponent();
        // With empty text this draws four dots in each segment before anything is typed.
        UpdateSegments();
    }

    // ---------------------------------------------------------------- key display

    /// <summary>
    /// Render the typed alphanumerics into four equal display segments. Normal
    /// keys fill the segments; anything longer falls back to the plain centred field.
    /// </summary>
    private void UpdateSegments()
    {
        // Only letters and digits are counted, upper-cased, so dashes or spaces in the box never
        // shift characters between segments.
        var raw = new System.Text.StringBuilder();
        foreach (char c in LicenseKeyBox.Text ?? "")
            if (char.IsLetterOrDigit(c)) raw.Append(char.ToUpperInvariant(c));

        // More than 16 alphanumerics can't fit four segments of four, so a 20-character paste is
        // shown as typed in the plain field instead.
        bool fallback = raw.Length > 16;
        Segments.Visibility = fallback ? Visibility.Collapsed : Visibility.Visible;
        PlainKey.Visibility = fallback ? Visibility.Visible : Visibility.Collapsed;
        if (fallback) { PlainKeyText.Text = LicenseKeyBox.Text; return; }

        var borders = new[] { Seg0, Seg1, Seg2, Seg3 };
        var texts = new[] { SegText0, SegText1, SegText2, SegText3 };
        bool focused = LicenseKeyBox.IsKeyboardFocused;
        // The segment that gets the next character: 5 typed gives 5/4 = 1, the second segment; 16
        // typed gives 4, clamped to 3, so a full key keeps the last one highlighted.
        int cursorSeg = Math.Min(raw.Length / 4, 3);

        for (int s = 0; s < 4; s++)
        {
            // Segments beyond what has been typed get an empty string, and the lines below then pad them
            // with four placeholder dots.
            string chars = raw.Length > s * 4
                ? raw.ToString(s * 4, Math.Min(4, raw.Length - s * 4)) : "";
            // Inlines are rebuilt on every call, so runs from earlier keystrokes never pile up.
            texts[s].Inlines.Clear();
            if (chars.Length > 0)
                texts[s].Inlines.Add(new System.Windows.Documents.Run(chars) { Foreground = InkBrush });
            // For example, "AB" shows as "AB" in ink followed by two dots.
            if (chars.Length < 4)
                texts[s].Inlines.Add(new System.Windows.Documents.Run(new string('•', 4 - chars.Length)) { Foreground = DotBrush });

            bool active = focused && s == cursorSeg;        // where the cursor sits
            // The active segment wins; otherwise a full segment gets the done border and a partial
            // or empty one the plain line.
            borders[s].BorderBrush = active ? BrandBrush
                                             : chars.Length == 4 ? SegDone : SegLine;
            borders[s].Background = active || chars.Length == 4 ? Brushes.White : SegBg;
            borders[s].BorderThickness = new Thickness(active ? 2 : 1.5);
        }
    }

    private void KeyArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The key box is disabled while busy, so focusing it would do nothing useful.
        if (_busy) return;
        LicenseKeyBox.Focus();
        LicenseKeyBox.CaretIndex = LicenseKeyBox.Text.Length;
        e.Handled = true;   // don't let the title-bar drag swallow the click
    }

    /// <summary>A calm fade-and-rise so the card doesn't just pop into place.</summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Opacity and a 12-unit upward slide share one duration; the cast below throws unless
        // Card's RenderTransform is a TranslateTransform.
        var dur = new Duration(TimeSpan.FromSeconds(0.32));
        Card.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, dur) { DecelerationRatio = 0.6 });
        ((System.Windows.Media.TranslateTransform)Card.RenderTransform)
            .BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(12, 0, dur) { DecelerationRatio = 0.6 });
        LicenseKeyBox.Focus();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try { DragMove(); } catch (InvalidOperationException) { /* fired on double-click */ }
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase so Enter and Escape act before the focused text box sees
        // them; Enter runs the same path as clicking Activate.
        if (e.Key == Key.Enter && !_busy)
        {
            e.Handled = true;
            ActivateBtn_Click(ActivateBtn, new RoutedEventArgs());
        }
        else if (e.Key == Key.Escape && !_busy)
        {
            e.Handled = true;
            Close();
        }
    }

    // ---------------------------------------------------------------- key entry

    private void LicenseKeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_formatting) return;
        // Runs before the 16-character cap below, so the plain fallback view still updates when
        // the method returns early.
        UpdateSegments();

        // Strip the separators, normalise case, then re-insert dashes in groups of 4
        // so a bare 16-char key reads as XXXX-XXXX-XXXX-XXXX.
        var raw = new System.Text.StringBuilder();
        foreach (char c in LicenseKeyBox.Text)
            if (char.IsLetterOrDigit(c)) raw.Append(char.ToUpperInvariant(c));
        if (raw.Length > 16) return;   // hard cap; never mangle an already-long paste

        // Where the cursor sat among the alphanumerics, so the dashes we add
        // don't shove it to the end while someone is typing mid-key.
        int rawBefore = 0;
        // rawBefore counts the alphanumerics left of the caret: in "ABCD-EF" with the caret at 7
        // it is 6.
        for (int i = 0; i < LicenseKeyBox.CaretIndex && i < LicenseKeyBox.Text.Length; i++)
            if (char.IsLetterOrDigit(LicenseKeyBox.Text[i])) rawBefore++;

        var grouped = new System.Text.StringBuilder();
        for (int i = 0; i < raw.Length; i++)
        {
            // A dash goes before indexes 4, 8 and 12, so "ABCDEFGH" becomes "ABCD-EFGH".
            if (i > 0 && i % 4 == 0) grouped.Append('-');
            grouped.Append(raw[i]);
        }

        string display = grouped.ToString();
        if (display == LicenseKeyBox.Text) return;   // nothing to change; avoid a loop

        // Guards the assignment below, which raises TextChanged again.
        _formatting = true;
        LicenseKeyBox.Text = display;
        // one dash lands before every group except the first
        int dashesBefore = Math.Max(0, (rawBefore - 1) / 4);
        // With rawBefore 6, dashesBefore is 5/4 = 1 and the caret goes to 7, just after F; with
        // rawBefore 4 it is 3/4 = 0, leaving the caret after D and before the dash.
        LicenseKeyBox.CaretIndex = Math.Min(rawBefore + dashesBefore, LicenseKeyBox.Text.Length);
        _formatting = false;
        // Repaints with the final text, then clears any earlier status now that the key has been
        // edited.
        UpdateSegments();
        HideStatus();
    }

    private void LicenseKeyBox_FocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        => UpdateSegments();

    private void PasteBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Clipboard.ContainsText())
            {
                // Setting Text raises TextChanged, which reformats the pasted key; Trim drops
                // surrounding whitespace first.
                LicenseKeyBox.Text = Clipboard.GetText().Trim();
                LicenseKeyBox.CaretIndex = LicenseKeyBox.Text.Length;
                LicenseKeyBox.Focus();
            }
        }
        catch { /* clipboard can be locked */ }
    }

    // ---------------------------------------------------------------- status line

    private void ShowStatus(string text, StatusKind kind)
    {
        // Each kind maps to background, border, text colour, icon colour and icon glyph; the
        // discard arm covers Error.
        var (bg, border, fg, iconFg, icon) = kind switch
        {
            StatusKind.Success => (Color.FromRgb(0xEC, 0xFD, 0xF5), Color.FromRgb(0xA7, 0xF3, 0xD0),
                                   Color.FromRgb(0x06, 0x5F, 0x46), Color.FromRgb(0x04, 0x78, 0x57), "\uE73E"),
            StatusKind.Info    => (Color.FromRgb(0xEE, 0xF2, 0xFF), Color.FromRgb(0xC7, 0xD2, 0xFE),
                                   Color.FromRgb(0x37, 0x30, 0xA3), Color.FromRgb(0x43, 0x38, 0xCA), "\uE946"),
            _                  => (Color.FromRgb(0xFE, 0xF2, 0xF2), Color.FromRgb(0xFE, 0xCA, 0xCA),
                                   Color.FromRgb(0x99, 0x1B, 0x1B), Color.FromRgb(0xB9, 0x1C, 0x1C), "\uE783"),
        };
        StatusBox.Background = new SolidColorBrush(bg);
        StatusBox.BorderBrush = new SolidColorBrush(border);
        StatusText.Foreground = new SolidColorBrush(fg);
        StatusIcon.Foreground = new SolidColorBrush(iconFg);
        StatusIcon.Text = icon;
        StatusText.Text = text;
        StatusBox.Visibility = Visibility.Visible;
    }

    private void HideStatus() => StatusBox.Visibility = Visibility.Collapsed;

    private void SetBusy(bool busy)
    {
        // The key box, Activate and trial buttons are disabled together, and the Activate label
        // changes to show progress.
        _busy = busy;
        ActivateBtn.IsEnabled = !busy;
        LicenseKeyBox.IsEnabled = !busy;
        ContinueTrialBtn.IsEnabled = !busy;
        ActivateLabel.Text = busy ? "Activating…" : "Activate";
        ActivateIcon.Text = busy ? "\uE895" : "\uE72A";   // dynamic spinner / key
    }

    // ---------------------------------------------------------------- activation

    private async void ActivateBtn_Click(object sender, RoutedEventArgs e)
    {
        // Also guards the direct call made from the Enter key handler.
        if (_busy) return;

        // The blank check runs on the normalised key, so input that normalises to blank is
        // rejected before any request is made.
        string key = LicensingService.NormalizeKey(LicenseKeyBox.Text ?? "");
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowStatus("Please enter your license key.", StatusKind.Error);
            LicenseKeyBox.Focus();
            return;
        }

        SetBusy(true);
        ShowStatus("Checking your license…", StatusKind.Info);

        try
        {
            // ActivateAsync runs on a thread-pool thread; the await resumes on the UI thread, so
            // the controls below can be updated.
            ActivationResponse response = await Task.Run(() => App.License.ActivateAsync(key));

            if (response.IsSuccess)
            {
                ShowStatus("PDF Toolkit is activated. Thank you!", StatusKind.Success);
                // Set before the delay, so the finally block leaves the controls disabled during
                // the 900 ms pause before Close.
                ActivationSuccessful = true;
                // Let the user read it, then get out of the way.
                await Task.Delay(900);
                Close();
                return;
            }

            // Reasons are matched exactly, case included. An unknown reason shows the server's
            // message, then the reason text itself, then a generic line.
            string msg = response.Reason switch
            {
                "network" => "Can't reach the activation server. Check your internet connection and try again.",
                "invalid" or "invalid_license" or "invalid_request" => "This license key isn't valid. Check it against your purchase email and try again.",
                "expired" => "This license has expired. Renew it at pdf.vendor.example, then activate again.",
                "disabled" => "This license has been suspended. Please contact support@vendor.example.",
                "DEVICE_BLOCKED" => response.ServerMessage ?? "This computer has been blocked from the license. Please contact support@vendor.example.",
                "already_activated_on_another_device" => "This license is already activated on another computer. To move it here, contact support@vendor.example.",
                "server_error" => "The activation server had a problem. Please try again in a minute.",
                // A license covers a fixed number of computers. Say that plainly
                // instead of leaving the person wondering what went wrong.
                "MAX_SEATS_REACHED" => response.MaxSeats == 1
                    ? "This license key is already in use on another computer. To move it to this computer, contact support@vendor.example, or buy another license."
                    : $"All {response.MaxSeats} computers on this license are in use. To free one, contact support@vendor.example, "
                      + "or upgrade your license.",
                _ => response.ServerMessage ?? response.Reason ?? "Activation failed. Please try again.",
            };
            // A failed response leaves the window open; the finally block re-enables input so the
            // key can be corrected.
            ShowStatus(msg, StatusKind.Error);
        }
        catch
        {
            // Any exception, including one thrown by ActivateAsync, is reported as a connection
            // failure.
            ShowStatus("Can't reach the activation server. Check your internet connection and try again.", StatusKind.Error);
        }
        finally
        {
            // After a success the controls stay disabled until the window closes.
            if (!ActivationSuccessful)
                SetBusy(false);
        }
    }

    // ---------------------------------------------------------------- footer

    private static void Open(string url)
    {
        // UseShellExecute hands a web or mailto address to the system's default handler; any
        // failure to start it is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { /* no default browser */ }
    }

    private void BuyLicenseBtn_Click(object sender, RoutedEventArgs e)
        => Open("https://pdf.vendor.example/buy");

    private void SupportBtn_Click(object sender, RoutedEventArgs e)
        => Open("mailto:support@vendor.example?subject=PDF%20Toolkit%20license");

    private void ContinueTrialBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closing is blocked while a request is running, so a closed window never follows a
        // request that was still in flight.
        if (_busy) return;
        Close();   // not activated → caller carries on with the trial
    }
}
