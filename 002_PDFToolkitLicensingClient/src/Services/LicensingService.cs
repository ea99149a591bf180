/*
 * Keeps the app's license state. The constructor loads a DPAPI-protected certificate file and
 * judges it offline. RefreshAsync, which runs at startup, on heartbeats and from a timer, then
 * asks the server through ApiClient to validate the license, and re-fetches or revokes the
 * certificate as needed. Activation and deactivation update the certificate file, the key saved
 * under HKCU and the trial flag, then raise LicenseStateChanged. _certificate, Status and
 * IsOffline are shared across these paths, and _gate lets only one refresh run at a time. Offline,
 * the license counts only with a matching fingerprint, a valid signature, an unexpired date, an
 * unrewound clock and at most seven days since validation.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PDFToolkit.Licensing.Client.Models;
using PDFToolkit.Licensing.Client.Security;

namespace PDFToolkit.Licensing.Client.Services;

public class LicensingService : IDisposable
{
    private readonly FingerprintService _fingerprintService;
    private readonly TrialManager _trialManager;
    private readonly ApiClient _apiClient;
    private readonly string _licenseFilePath;
    private readonly string _registryPath;
    private Timer? _timer;
    /// <summary>
    /// Null means no certificate is held. Refresh and offline evaluation change its Last*
    /// timestamps in place; other paths replace it whole.
    /// </summary>
    private LicenseCertificate? _certificate;
    
    public event Action? LicenseStateChanged;

    public LicenseCertificate? Certificate => _certificate;
    /// <summary>
    /// Falls back to the key saved in the registry, so the key stays readable after the certificate
    /// is dropped until ForgetLicenseKey removes it.
    /// </summary>
    public string? LicenseKey => _certificate?.LicenseKey ?? ReadSavedLicenseKey();
    public string AppVersion { get; }
    public bool IsActivated => _certificate != null && Status == LicenseStatus.Activated;
    public bool IsTrial => Status == LicenseStatus.Trial;
    public bool IsOffline { get; private set; }
    /// <summary>
    /// DateTime.MinValue marks a certificate never validated and reads as null.
    /// </summary>
    public DateTime? LastVerifiedUtc => _certificate?.LastValidated is { } d && d != DateTime.MinValue ? d : null;

    public LicenseStatus Status { get; private set; } = LicenseStatus.Trial;

    /// <summary>
    /// An expiry year of 2090 or later means the license never expires, and DaysUntilExpiry then
    /// gives null.
    /// </summary>
    public bool IsLifetime => _certificate is not null && _certificate.ExpireDate.Year >= 2090;
    /// <summary>
    /// Rounded up: 2.1 days left gives 3, and an expiry half a day past gives 0, because the
    /// ceiling of -0.5 is 0.
    /// </summary>
    public int? DaysUntilExpiry => _certificate is not null && !IsLifetime
        ? (int)Math.Ceiling((AsUtc(_certificate.ExpireDate) - DateTime.UtcNow).TotalDays)
        : null;
    public bool ExpiresSoon => IsActivated && DaysUntilExpiry is int d && d <= 14;
    public const int OfflineGraceDays = 7;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Whole days are truncated: validated 3.9 days ago leaves 7 - 3 = 4. A LastValidated in the
    /// future gives more than 7.
    /// </summary>
    public int OfflineDaysLeft => _certificate is not null
        ? Math.Max(0, OfflineGraceDays - (int)(DateTime.UtcNow - _certificate.LastValidated).TotalDays)
        : 0;
    public int TrialRemaining => _trialManager.RemainingDays;
    public int TrialDaysTotal => 14;

    public bool ConsumeOperation() => _trialManager.ConsumeOperation();

    /// <summary>
    /// Null arguments choose the defaults: CommonApplicationData\PDFToolkit\license.dat and
    /// HKCU\Software\PDFToolkit.
    /// </summary>
    public LicensingService(string? apiBaseUrl = null, string? dataDirectory = null, string? registryPath = null)
    {
        AppVersion = ResolveAppVersion();

        _fingerprintService = new FingerprintService();
        _trialManager = new TrialManager();
        _apiClient = new ApiClient(apiBaseUrl, AppVersion);
        _licenseFilePath = Path.Combine(
            dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                          "PDFToolkit"),
            "license.dat");
        _registryPath = registryPath ?? @"Software\PDFToolkit";

        // The file must be loaded first because EvaluateOffline reads _certificate. Status starts
        // as Trial, so with no certificate the result is Trial.
        LoadLocalCertificate();
        Status = EvaluateOffline();
    }

    /// <summary>
    /// An Unspecified kind is taken as already UTC, not converted from local time; Local is
    /// converted and Utc returned as is.
    /// </summary>
    public static DateTime AsUtc(DateTime d) =>
        d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime();

    private static string ResolveAppVersion()
    {
        var v = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        // An unset Build (-1) becomes 0, so version 2.3 gives "2.3.0".
        return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    public static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Both run the same RefreshAsync with no cancellation token.
    /// </summary>
    public Task ValidateOnStartupAsync() => RefreshAsync();
    public Task HeartbeatAsync() => RefreshAsync();

    public void StartBackgroundValidation(TimeSpan? interval = null)
    {
        var every = interval ?? DefaultCheckInterval;
        _timer?.Dispose();
        // The first tick comes after one full interval, then one every interval; calling again
        // replaces the previous timer.
        _timer = new Timer(_ => _ = RefreshAsync(), null, every, every);
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // This is a non-blocking attempt. If a refresh is already running, the caller waits for
        // it, releases the gate and returns without refreshing again or raising the event, so
        // overlapping ticks collapse into one run.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            _gate.Release();
            return;
        }
        // Any exception except a cancellation falls back to offline evaluation. A cancellation
        // propagates after finally releases the gate, and Raise is then skipped.
        try
        {
            if (_certificate is not null)
                await RefreshWithCertificateAsync(ct).ConfigureAwait(false);
            else
                await RestoreWithoutCertificateAsync(ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Anything unexpected is treated as the server being unreachable.
            IsOffline = true;
            Status = EvaluateOffline();
        }
        finally { _gate.Release(); }
        // Raised after the gate is released, so a handler can start another refresh without
        // waiting on itself.
        Raise();
    }

    private async Task RefreshWithCertificateAsync(CancellationToken ct)
    {
        // Captured once, so the checks below compare against the certificate held at the start
        // even if FetchCertificateAsync replaces _certificate.
        var current = _certificate!;
        var reply = await _apiClient.ValidateAsync(Heartbeat(current.LicenseKey), ct).ConfigureAwait(false);

        if (reply.Outcome != ServerOutcome.Answered)
        {
            // Works offline on the certificate we already hold.
            IsOffline = true;
            Status = EvaluateOffline();
            return;
        }

        IsOffline = false;
        var v = reply.Body!;
        // A server refusal removes the certificate and its file; only an unrecognised reason also
        // erases the saved key.
        if (!v.Valid) { Revoke(v.Reason); return; }

        // A new signed certificate is fetched when the signature fails, the
        // server forces a check, or the expiry date or seat count changed;
        // otherwise the one already on disk is still good.
        var renewed = CertificateSigner.VerifyCertificate(current) &&
                      !v.ForceCheck &&
                      (v.ExpireDate is not { } e 
                       || Math.Abs((AsUtc(e) - AsUtc(current.ExpireDate)).TotalMinutes) <= 1) 
                      && (v.MaxSeats is not { } s 
                       || s == current.MaxDevices);
        
        // Example: a server expiry 30 seconds away from the local one counts as equal, while 2
        // minutes away triggers a fetch.
        if (!renewed)
            await FetchCertificateAsync(current.LicenseKey, ct).ConfigureAwait(false);

        // If the fetch failed, _certificate still holds the current certificate, so the original
        // is checked again.
        var refreshed = _certificate ?? current;
        if (!CertificateSigner.VerifyCertificate(refreshed))
        {
            // The certificate stays in memory and on disk, but the status blocks use until a later
            // refresh succeeds.
            Status = LicenseStatus.NeedsReactivation;
            return;
        }
        // Stamping all three times and saving restarts the grace window and raises the clock
        // baseline that EvaluateOffline checks.
        refreshed.LastValidated = DateTime.UtcNow;
        refreshed.LastOnline = DateTime.UtcNow;
        refreshed.LastLocalCheck = DateTime.UtcNow;
        _certificate = refreshed;
        SaveLocalCertificate();
        Status = LicenseStatus.Activated;
    }

    private async Task RestoreWithoutCertificateAsync(CancellationToken ct)
    {
        var key = ReadSavedLicenseKey();
        if (key is null)
        {
            // No key is saved locally, so ask the server if this machine is
            // still attached before concluding it was never activated.
            var found = await _apiClient.CheckDeviceAsync(new CheckDeviceRequest { Fingerprint = _fingerprintService.GetFingerprint() 
            }, ct).ConfigureAwait(false);
            
            // Only Unreachable counts as offline here; a NotSupported reply leaves IsOffline
            // false.
            IsOffline = found.Outcome == ServerOutcome.Unreachable;
            // The server's key is adopted in any of these four states, and the validation below
            // then sets the status.
            if (found is { Outcome: ServerOutcome.Answered, Body.Found: true } f 
                && !string.IsNullOrEmpty(f.Body.LicenseKey)
                && f.Body.Status is "activated" or "expired" or "disabled" or "blocked")
            {
                key = found.Body.LicenseKey;
            }
        }

       if (key is null) 
        { 
            Status = LicenseStatus.Trial; return; 
        }

        var reply = await _apiClient.ValidateAsync(Heartbeat(key), ct).ConfigureAwait(false);

        if (reply.Outcome != ServerOutcome.Answered) 
        {
            IsOffline = true;
            // None is lifted to Trial; any other earlier status, such as Expired from a previous
            // answer, is kept.
            if (Status == LicenseStatus.None) Status = LicenseStatus.Trial;
            return;
        }

        IsOffline = false;

        if (reply.Body!.Valid)
        {

            // If the license is valid but the fetch fails, Status stays as it was.
            if (await FetchCertificateAsync(key, ct).ConfigureAwait(false))
                Status = LicenseStatus.Activated;
            return;
        }

        // Example: reason "reset" gives Reset and keeps the saved key, while an unknown reason
        // maps to Invalid, erases the key and falls back to Trial.
        Status = MapReason(reply.Body.Reason);
        if (Status == LicenseStatus.Invalid)
        {
            ForgetLicenseKey();
            Status = LicenseStatus.Trial;
        }
    }

    private async Task<bool> FetchCertificateAsync(string key, CancellationToken ct)
    {
        var fp = _fingerprintService.GetFingerprint();
        var reply = await _apiClient.ActivateAsync(new ActivationRequest
        {
            LicenseKey = key, Fingerprint = fp, AppVersion = AppVersion 
        }, ct).ConfigureAwait(false);

        if (reply.Outcome != ServerOutcome.Answered || !reply.Body!.IsSuccess || reply.Body.CertificateData is null)
            return false;

        // The certificate is mapped once here only to verify it, so nothing is stored until the
        // signature checks out.
        if (!CertificateSigner.VerifyCertificate(MapCertificate(reply.Body.CertificateData, fp)))
            return false;

        AcceptCertificate(reply.Body.CertificateData, fp, key);
        return true;
    }

    /// <summary>
    /// Commits an activation: stores and saves the certificate, marks the trial as used, saves the
    /// key and sets Activated. Callers must verify the signature before calling.
    /// </summary>
    private void AcceptCertificate(CertificateData data, string fingerprint, string key)
    {
        _certificate = MapCertificate(data, fingerprint);
        SaveLocalCertificate();
        // ClearTrial marks the trial as permanently used rather than resetting it.
        _trialManager.ClearTrial();
        SaveLicenseKey(key);
        IsOffline = false;
        Status = LicenseStatus.Activated;
    }

    /// <summary>
    /// Matching is exact and case-sensitive; the blocked reason is upper-case while the others are
    /// lower-case.
    /// </summary>
    private static LicenseStatus MapReason(string? reason) => reason switch
    {
        "disabled" => LicenseStatus.Disabled,
        "expired" => LicenseStatus.Expired,
        "reset" => LicenseStatus.Reset,
        "DEVICE_BLOCKED" => LicenseStatus.Blocked,
        _ => LicenseStatus.Invalid
    };

    private void Revoke(string? reason)
    {
        Status = MapReason(reason);
        DeleteCertificateFile();
        _certificate = null;
        if (Status == LicenseStatus.Invalid) ForgetLicenseKey();
    }

    /// <summary>
    /// Decides the status from local data alone, with no network call. With no certificate, a
    /// status the server gave earlier (Expired, Disabled, Reset or Blocked) is kept; otherwise the
    /// result is Trial. With a certificate, the checks run in order and the first failure decides.
    /// </summary>
    private LicenseStatus EvaluateOffline()
    {
        var cert = _certificate;
        if (cert is null)
            return Status is LicenseStatus.Expired or LicenseStatus.Disabled
                          or LicenseStatus.Reset or LicenseStatus.Blocked
                ? Status : LicenseStatus.Trial;

        // With the server gone, every reading of the state rests on a single
        // number the user supplies: the system date. Set it back and every
        // expired license ever issued runs again. So the clock is not taken in
        // good faith — the last point it is known to exceed is remembered, and
        // anything earlier ends the grace period.
        var now = DateTime.UtcNow;

        if (cert.Fingerprint != _fingerprintService.GetFingerprint())
            return LicenseStatus.NeedsReactivation;
        if (!CertificateSigner.VerifyCertificate(cert))
            return LicenseStatus.NeedsReactivation;
        if (AsUtc(cert.ExpireDate) < now)
            return LicenseStatus.Expired;
        // One day of slack allows for drift. Example: a last check on the 10th with the clock now
        // reading the 8th gives 10th > 9th, so the check fails.
        if (cert.LastLocalCheck > now.AddDays(1) || cert.LastValidated > now.AddDays(1))
            return LicenseStatus.NeedsReactivation; // the clock has been wound back
        // Example: validated 7.5 days ago gives 7.5 > 7 and fails, while 6.9 days passes.
        if ((now - cert.LastValidated).TotalDays > OfflineGraceDays)
            return LicenseStatus.NeedsReactivation;

        // This value only moves forward and is saved, so the next run compares against the latest
        // time seen.
        if (cert.LastLocalCheck < now)
        {
            cert.LastLocalCheck = now;
            SaveLocalCertificate();
        }

        return LicenseStatus.Activated;
    }

    /// <summary>Cheap offline validation, callable many times per second without any I/O.</summary>
    public bool ValidateLocal() => _certificate is not null && EvaluateOffline() == LicenseStatus.Activated;

    /// <summary>
    /// Tidies what the user typed into XXXX-XXXX-XXXX-XXXX.
    /// </summary>
    public static string NormalizeKey(string key)
    {
        // Example: " abcd-1234 efgh5678 " keeps 16 letters and digits and becomes
        // "ABCD-1234-EFGH-5678". Any other count returns the trimmed, upper-cased input with its
        // separators.
        var alnum = new StringBuilder();
        
        foreach (var c in key.Trim().ToUpperInvariant())
            if (char.IsLetterOrDigit(c)) alnum.Append(c);
        
        var hex = alnum.ToString();
        
        return hex.Length == 16
            ? $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}"
            : key.Trim().ToUpperInvariant();
    }

    public async Task<ActivationResponse> ActivateAsync(string licenseKey)
    {
        // The normalised form is the key that is sent, verified and saved.
        var key = NormalizeKey(licenseKey);
        var fp = _fingerprintService.GetFingerprint();

        var reply = await _apiClient.ActivateAsync(new ActivationRequest
        {
            LicenseKey = key,
            Fingerprint = fp,
            AppVersion = AppVersion
        }).ConfigureAwait(false);

        // A network failure becomes a response with Status "error", so IsSuccess is false and
        // callers handle a single type.
        if (reply.Outcome != ServerOutcome.Answered)
            return new ActivationResponse { Status = "error", Reason = "network", ServerMessage = reply.Error };

        var response = reply.Body!;
        // A success status with no certificate data is passed back without changing local state.
        if (response.IsSuccess && response.CertificateData is not null)
        {
            if (!CertificateSigner.VerifyCertificate(MapCertificate(response.CertificateData, fp)))
                return new ActivationResponse
                {
                    Status = "error",
                    Reason = "signature",
                    ServerMessage = "The license certificate returned by the server could not be verified."
                };

            AcceptCertificate(response.CertificateData, fp, key);
            Raise();
        }
        // Returns the server's own response, failures included, so its Reason and message reach
        // the caller.
        return response;
    }


    public async Task<(bool ok, string message)> DeactivateAsync()
    {
        var cert = _certificate;
        if (cert is null) return (false, "This device has no active license.");

        // Deactivation sends the same payload as a heartbeat: the key, the current fingerprint and
        // the version.
        var reply = await _apiClient.DeactivateAsync(Heartbeat(cert.LicenseKey)).ConfigureAwait(false);

        // An Answered outcome goes on to the body check below.
        switch (reply.Outcome)
        {
            case ServerOutcome.Unreachable:
                return (false, "Can't reach the license server. Check your internet connection and try again.");
            case ServerOutcome.NotSupported:

                return (false, "The license server doesn't support deactivation from the app yet. Ask support to release this device.");
        }

        if (!reply.Body!.IsSuccess)
            return (false, reply.Body.Message ?? "The server refused the request.");

        // Local state is cleared only after the server confirms; the trial flag set at activation
        // stays set.
        DeleteCertificateFile();
        _certificate = null;
        ForgetLicenseKey();
        Status = LicenseStatus.Trial;
        Raise();
        return (true, "This device was deactivated. You can now activate the key on another computer.");
    }


    /// <summary>
    /// The server is not told and the saved registry key is kept, so a later refresh can restore
    /// the activation from that key.
    /// </summary>
    public void ClearCertificate()
    {
        _certificate = null;
        DeleteCertificateFile();
        Status = LicenseStatus.Trial;
        Raise();
    }

    private HeartbeatRequest Heartbeat(string key) => new()
    {
        LicenseKey = key,
        Fingerprint = _fingerprintService.GetFingerprint(),
        AppVersion = AppVersion
    };

    private void Raise()
    {
        // Handler exceptions are swallowed so that a failing subscriber cannot break a refresh or
        // an activation.
        try { LicenseStateChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Extra DPAPI entropy. Changing these bytes makes existing license.dat files unreadable, which
    /// loading treats as having no certificate.
    /// </summary>
    private static readonly byte[] EntropyBytes = "LICENSE_ENTROPY_PLACEHOLDER"u8.ToArray();

    private void DeleteCertificateFile()
    {
        try { File.Delete(_licenseFilePath); } catch { }
    }

    private void SaveLicenseKey(string key)
    {
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_registryPath);
            // WasEverActivated is also set to 1, and ForgetLicenseKey leaves it in place.
            rk.SetValue(RegWasActivated, 1, Microsoft.Win32.RegistryValueKind.DWord);
            rk.SetValue(RegLicenseKey, key, Microsoft.Win32.RegistryValueKind.String);
        }
        catch { }
    }

    private void ForgetLicenseKey()
    {
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_registryPath, true);
            rk?.DeleteValue(RegLicenseKey, false);
        }
        catch { }
    }

    private string? ReadSavedLicenseKey()
    {
        try
        {
            using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_registryPath);
            return rk?.GetValue(RegLicenseKey) is string s && s.Length > 0 ? s : null;
        }
        catch { return null; }
    }

    private const string RegWasActivated = "WasEverActivated";
    private const string RegLicenseKey = "LicenseKey";

    /// <summary>
    /// If the server gives no fingerprint, this machine's is used. All three Last* times start at
    /// now, so a freshly mapped certificate is inside the grace window. Invalid base64 in the
    /// signature throws FormatException.
    /// </summary>
    private static LicenseCertificate MapCertificate(CertificateData data, string fingerprint) => new()
    {
        LicenseId = data.LicenseId,
        LicenseKey = data.LicenseKey,
        Fingerprint = string.IsNullOrEmpty(data.Fingerprint) ? fingerprint : data.Fingerprint,
        IssuedAt = data.IssuedAt,
        ExpireDate = data.ExpireDate,
        Edition = data.Edition,
        MaxDevices = data.MaxDevices,
        Signature = string.IsNullOrEmpty(data.Signature) ? Array.Empty<byte>() : Convert.FromBase64String(data.Signature),
        LastValidated = DateTime.UtcNow,
        LastOnline = DateTime.UtcNow,
        LastLocalCheck = DateTime.UtcNow
    };


    /// <summary>
    /// Any failure, such as a missing file, data protected for another user or corrupt JSON, leaves
    /// _certificate null.
    /// </summary>
    private void LoadLocalCertificate()
    {
        try
        {
            if (!File.Exists(_licenseFilePath)) return;
            var protectedData = File.ReadAllBytes(_licenseFilePath);
            var json = ProtectedData.Unprotect(protectedData, EntropyBytes, DataProtectionScope.CurrentUser);
            _certificate = JsonSerializer.Deserialize<LicenseCertificate>(Encoding.UTF8.GetString(json));
        }
        catch { _certificate = null; }
    }

    private void SaveLocalCertificate()
    {
        var cert = _certificate;
        if (cert is null) return;
        
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath)!);
            var json = JsonSerializer.Serialize(cert);
            var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), EntropyBytes, DataProtectionScope.CurrentUser);
            // Writing a temp file and then moving it over the target means a failed write leaves
            // the previous file intact.
            var tmp = _licenseFilePath + ".tmp";
            File.WriteAllBytes(tmp, protectedData);
            File.Move(tmp, _licenseFilePath, overwrite: true);
        }
        catch { }
    }

    public void Dispose()
    {
        // The timer is stopped before the API client its callback uses is disposed.
        _timer?.Dispose();
        _apiClient.Dispose();
    }
}

public enum LicenseStatus
{
    /// <summary>Not known yet; lifted to Trial once the server has answered.</summary>
    None,
    Activated,
    Trial,
    Disabled,
    Reset,
    Expired,
    TrialExpired,
    /// <summary>
    /// Set when a held certificate can't be trusted offline: another fingerprint, a bad signature,
    /// a wound-back clock or an expired grace period.
    /// </summary>
    NeedsReactivation,
    Invalid,
    Blocked
}
