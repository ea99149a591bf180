using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PDFToolkit.Licensing.Client.Security;

namespace PDFToolkit.Services;

// Result of an update check: the newer release (if any) and a user-facing error.
public sealed record UpdateCheckResult(UpdateInfo? Update, string? Error);

/// <summary>
/// The PDFToolkit self-update service. A <b>silent</b> check against the
/// update API; only an <i>available</i> update produces user-facing UI,
/// driven by <see cref="Checked"/>. No internet, a server error or a bad
/// signature stay silent in the background.
///
/// <para>Contract with the backend:</para>
/// <list type="bullet">
///   <item>GET /api/app/latest returns the signed update manifest;
///     <see cref="ManifestPayload"/> is the canonical field list that is
///     verified through <see cref="CertificateSigner.VerifyText"/>.
///     404 means "no release published yet" and is not an error; any other
///     non-2xx leads to a silent later re-check. A manifest that does not
///     verify is treated like no new version.</item>
///   <item>GET /api/app/download/{version} delivers the setup <c>.exe</c>.</item>
/// </list>
///
/// <para>Public figures (<see cref="Available"/>,
/// <see cref="CurrentVersionText"/>, <see cref="LastChecked"/>) feed the
/// update dialog and the About dialog.</para>
/// </summary>
public sealed class UpdateService
{
    /// <summary>The release server. Never taken from a config file or a
    /// command line, so local files cannot point it at another host.</summary>
    private readonly string _baseUrl;

    /// <summary>
    /// Requests have no client-side timeout; each caller bounds its own call with a cancellation
    /// token instead.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _dir;        // %LocalAppData%\PDFToolkit\updates
    private readonly string _statePath;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Counts consecutive failed scheduled checks and picks the backoff step; a successful check
    /// resets it to zero.
    /// </summary>
    private int _failedChecks;
    /// <summary>
    /// Holds versions postponed with "later"; it lives in memory only, so a restart asks again.
    /// </summary>
    private readonly HashSet<string> _laterThisSession = new();

    public static UpdateService Instance { get; } = new();

    public Version CurrentVersion { get; }
    public string CurrentVersionText => $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";

    public UpdateInfo? Available { get; private set; }
    public DateTime? LastChecked { get; private set; }

    /// <summary>Fired after every successful background check with the result
    /// (null = no newer version).</summary>
    public event Action<UpdateInfo?>? Checked;

    /// <summary>Strict X.Y.Z with at most four digits per part, so every
    /// match parses as a <see cref="Version"/>.</summary>
    private static readonly Regex VersionRx = new(@"^\d{1,4}\.\d{1,4}\.\d{1,4}$");
    private static readonly Regex ShaRx = new(@"^[0-9a-f]{64}$");
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    // Failed checks are retried sooner, backing off from 30 s to 30 min.
    private static readonly TimeSpan[] RetryAfter =
    {
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30),
    };

    private UpdateService()
    {
        // The entry assembly is null when loaded from unmanaged code, so the executing assembly is
        // the fallback.
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var v = asm.GetName().Version ?? new Version(1, 0, 0);
        // Only three parts are kept so the value compares equal to an X.Y.Z manifest version; an
        // unset build number (-1) becomes 0.
        CurrentVersion = new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        _baseUrl = "https://pdf.vendor.example";
        _http = new HttpClient
        {
            BaseAddress = new Uri(_baseUrl),
            Timeout = Timeout.InfiniteTimeSpan     // big .exe downloads; CTS governs
        };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("PDFToolkit", CurrentVersionText));
        _dir = Path.Combine(Environment.GetFolderPath(
                   Environment.SpecialFolder.LocalApplicationData), "PDFToolkit", "updates");
        _statePath = Path.Combine(_dir, "update-state.json");
    }

    /// <summary>Single source of truth for what an update manifest signs
    /// (a fixed prefix, then version \n sha256 \n size \n minVersion \n
    /// fileName). Every field is verified before use, so no part of the
    /// manifest can be swapped without invalidating the signature.</summary>
    public static string ManifestPayload(string version, string sha256,
        long size, string minVersion, string fileName) =>
        string.Join("\n", "PDFToolkit-Release-v1", version, sha256,
            size.ToString(System.Globalization.CultureInfo.InvariantCulture),
            minVersion, fileName);

    /// <summary>
    /// Returns an error only for transport, server or parse failures; a manifest that fails
    /// verification also comes back as an error. Only a successful check updates Available and
    /// fires Checked.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // Linked to the caller's token so a caller cancellation still passes through as
            // OperationCanceledException, while the 20 s limit becomes a timeout message.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));

            using var res = await _http.GetAsync("/api/app/latest", cts.Token);
            // Records any answer from the server, including error statuses.
            LastChecked = DateTime.Now;
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return Report(null);                      // no release published yet: not an error
            }
            if (!res.IsSuccessStatusCode)
            {
                return new UpdateCheckResult(null, "The update server is not available right now.");
            }

            var json = await res.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(json);
            var info = Parse(doc.RootElement, out var problem);
            if (info is null)
            {
                return new UpdateCheckResult(null, problem);
            }
            // An equal or older release reports null, so Available is cleared rather than left at
            // an earlier value.
            return Report(info.Parsed > CurrentVersion ? info : null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return new UpdateCheckResult(null, "The update server did not answer in time."); }
        catch (HttpRequestException) { return new UpdateCheckResult(null, "No connection to the update server. Check your internet connection."); }
        catch (JsonException) { return new UpdateCheckResult(null, "The update server sent an unexpected answer."); }
    }

    /// <summary>Stores the outcome of a successful check and notifies
    /// listeners; a faulty listener never breaks the check.</summary>
    private UpdateCheckResult Report(UpdateInfo? found)
    {
        Available = found;
        try { Checked?.Invoke(found); }
        catch { }
        return new UpdateCheckResult(found, null);
    }

    /// <summary>Verifies the manifest signature and extracts it. Returns null
    /// with <paramref name="problem"/> set if it fails, because that case must
    /// be treated exactly like "no new version".</summary>
    private UpdateInfo? Parse(JsonElement e, out string? problem)
    {
        // A missing or non-string field reads as "", which the checks below reject for every
        // required field.
        string S(string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";
        // Keeps at most 30 non-empty string notes; other array elements are dropped.
        string[] L(string name) =>
            e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()!)
                    .Where(x => x.Length > 0)
                    .Take(30)
                    .ToArray()
                : Array.Empty<string>();

        // Set up front so every early return carries the same message.
        problem = "The update information could not be verified.";
        string version = S("version");
        // Lower-cased before the check and the signature, so an upper-case hash in the manifest is
        // accepted and compared like the local hex digest.
        string sha = S("sha256").ToLowerInvariant();
        string fileName = S("fileName");
        string minVer = S("minVersion");
        // A missing or non-integer size reads as 0 and fails the size > 0 check.
        long size = e.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var ll) ? ll : 0;
        // Also caps size at 1 GiB and pins the file name to the version, so the name written to
        // disk cannot contain a path.
        if (!VersionRx.IsMatch(version) || !ShaRx.IsMatch(sha) || size <= 0 || size > 1024L * 1024 * 1024
            || fileName != "PDFToolkit_Setup_v" + version + ".exe")
        {
            return null;
        }
        // An empty minVersion means no mandatory floor and is signed as "".
        if (minVer.Length > 0 && !VersionRx.IsMatch(minVer)) return null;
        if (!CertificateSigner.VerifyText(
                ManifestPayload(version, sha, size, minVer, fileName), S("signature")))
        {
            return null;
        }

        var info = new UpdateInfo
        {
            Version = version,
            Parsed = new Version(version),
            FileName = fileName,
            Size = size,
            Sha256 = sha,
            MinVersion = minVer,
            NotesEn = L("notesEn"),
            NotesAr = L("notesAr"),
            PublishedAt = DateTime.TryParse(S("publishedAt"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : null,
            IsMandatory = minVer.Length > 0 && CurrentVersion < new Version(minVer)
        };
        problem = null;
        return info;
    }

    // ─────────────────────────────────────── Background scheduler ─

    public void StartBackgroundChecks(TimeSpan? firstDelay = null)
    {
        // Restarting replaces any existing timer, so at most one schedule runs at a time.
        _timer?.Dispose();
        _failedChecks = 0;
        // One-shot timer: each run sets its own next due time, so checks never overlap.
        _timer = new System.Threading.Timer(async _ =>
        {
            await ScheduledCheckAsync();
        }, null, firstDelay ?? TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
    }

    private async Task ScheduledCheckAsync()
    {
        UpdateCheckResult res;
        try { res = await CheckAsync(); }
        catch { res = new UpdateCheckResult(null, "check failed"); }  // defensive: never an unobserved fault

        TimeSpan next;
        if (res.Error is not null)
        {
            // The index is clamped, so after four failures every retry waits 30 min; for example,
            // failures 1, 2, 3 wait 30 s, 2 min, 10 min.
            next = RetryAfter[Math.Min(_failedChecks, RetryAfter.Length - 1)];
            _failedChecks++;
        }
        else
        {
            _failedChecks = 0;
            next = CheckEvery;
        }
        try { _timer?.Change(next, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { }   // the timer was disposed meanwhile
    }

    private State LoadState()
    {
        try
        {
            // A missing or corrupt state file yields empty state, so nothing is treated as
            // skipped.
            return JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath)) ?? new State();
        }
        catch { return new State(); }
    }

    private void SaveState(State s)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(s));
        }
        catch { }
    }

    // ─────────────────────────── Update state (UI actions) ────────

    /// <summary>The version whose installer has been started but is not
    /// running yet (newer than this process), or null. Lets the next launch
    /// recognise the situation instead of offering the release as a fresh
    /// update again.</summary>
    public string? PendingInstallVersion
    {
        get
        {
            try
            {
                var v = ReadJustUpdatedVersion();
                // Only a recorded version newer than the running one counts as pending; one that
                // is equal or older has already been installed.
                return v is not null && new Version(v) > CurrentVersion ? v : null;
            }
            catch { return null; }
        }
    }

    /// <summary>Whether this version actually deserves the prompt. Never
    /// when its installer is already pending; always when it is mandatory;
    /// otherwise not when it was skipped or "later" was chosen this session.</summary>
    public bool ShouldPrompt(UpdateInfo u)
    {
        // A pending install suppresses the prompt even for a mandatory update.
        if (PendingInstallVersion == u.Version) return false;
        if (u.IsMandatory) return true;     // minVersion mandatory update: always visible
        if (LoadState().SkippedVersion == u.Version) return false;
        if (_laterThisSession.Contains(u.Version)) return false;
        return true;
    }

    /// <summary>"Later" only answers for the rest of this session; the very
    /// next launch asks again.</summary>
    public void RemindLater(UpdateInfo u)
    {
        // Locked because the set can be touched from the timer thread as well as the UI thread.
        lock (_laterThisSession) _laterThisSession.Add(u.Version);
    }

    public void Skip(UpdateInfo u)
    {
        var s = LoadState();
        s.SkippedVersion = u.Version;
        SaveState(s);
    }

    public string InstallerPath(UpdateInfo u) => Path.Combine(_dir, u.FileName);

    // ─────────────────────────────────── Download verification ─

    /// <summary>
    /// Downloads the setup exe into <c>.partial</c> and renames it only
    /// after SHA-256 + size check (the sha256 from the signed manifest).
    /// A cached file that verifies skips the download outright.
    ///
    /// A partial file from an interrupted earlier attempt is resumed with
    /// an HTTP Range request (206 expected). If the server answers 200
    /// instead, the old bytes are discarded and the download starts again
    /// from the beginning. A file that fails the integrity check is deleted
    /// and the user gets a clear message ("please try again").
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo u, IProgress<(long done, long total)>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(_dir);
        string final = InstallerPath(u);
        if (File.Exists(final) && await IsVerifiedAsync(final, u, ct))
        {
            progress?.Report((u.Size, u.Size));
            return final;
        }

        string partial = final + ".partial";
        // A partial file as large as the signed size or larger cannot be resumed correctly, so it
        // is restarted.
        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (have >= u.Size) { File.Delete(partial); have = 0; }

        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/app/download/" + u.Version);
        if (have > 0) req.Headers.Range = new(have, null);

        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // Any answer other than 206 to a range request, or any answer without one, overwrites the
        // file from byte zero.
        if (res.StatusCode != System.Net.HttpStatusCode.PartialContent || have <= 0)
        {
            if (!res.IsSuccessStatusCode) throw new IOException($"Download failed (server answered {(int)res.StatusCode}).");
            have = 0;   // server sent whole file → start from scratch
        }

        await using (var src = await res.Content.ReadAsStreamAsync(ct))
        await using (var dst = new FileStream(partial, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
        {
            var buffer = new byte[64 * 1024];
            long done = have;
            var last = Stopwatch.StartNew();
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // A download larger than the signed size can never verify.
                if (done > u.Size) throw new IOException("The download is larger than expected.");
                if (last.ElapsedMilliseconds > 100) { progress?.Report((done, u.Size)); last.Restart(); }
            }
            progress?.Report((done, u.Size));
        }

        if (!await IsVerifiedAsync(partial, u, ct))
        {
            File.Delete(partial);
            throw new InvalidDataException("The downloaded file did not pass the security check and was deleted. Please try again.");
        }
        // Renamed only after verification, so the final name never holds an unverified file.
        File.Move(partial, final, overwrite: true);
        return final;
    }

    private static async Task<bool> IsVerifiedAsync(string path, UpdateInfo u, CancellationToken ct)
    {
        var fi = new FileInfo(path);
        if (fi.Length != u.Size) return false;
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        // The file is hashed again right before launch because it may have changed on disk since
        // the download.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
        return hash == u.Sha256;
    }

    // ───────────────── Installation hand-off & "just updated" ─────

    public async Task<string?> StartInstallerAsync(string path, UpdateInfo u)
    {
        if (!File.Exists(path) || !await IsVerifiedAsync(path, u, CancellationToken.None))
        {
            return "The downloaded update could not be verified. Please download it again.";
        }
        // Elevated + silent (/UPDATE=1), with one log per version.
        var log = Path.Combine(_dir, "install-" + u.Version + ".log");
        var psi = new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE=1 /LOG=\"" + log + "\"",
            WorkingDirectory = _dir
        };
        // Written before the launch so the next start can find the pending install; cleared again
        // if the launch fails.
        WriteJustUpdated(u);
        // Lets the caller prepare (e.g. show a progress window) before the installer starts.
        BeforeInstall?.Invoke();
        try
        {
            Process.Start(psi);
            return null;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 = the user declined the elevation prompt.
            ClearJustUpdated();
            InstallAborted?.Invoke();
            return "The update needs your permission to install. Click “Install now” and choose “Yes” when Windows asks.";
        }
        catch (Exception ex)
        {
            ClearJustUpdated();
            InstallAborted?.Invoke();                               // the caller closes its window
            return "The installer could not be started: " + ex.Message;
        }
    }

    /// <summary>Called just before the installer process is started.</summary>
    public Action? BeforeInstall { get; set; }

    /// <summary>Called when the installer could not be started, so the
    /// caller can close any window it has already put up. Optional; a null
    /// delegate is simply skipped.</summary>
    public Action? InstallAborted { get; set; }

    private string JustUpdatedPath => Path.Combine(_dir, "just-updated.txt");

    private void WriteJustUpdated(UpdateInfo u)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            // Line 1 is the version and the lines after it are the English notes;
            // ConsumeJustUpdated reads this layout.
            File.WriteAllLines(JustUpdatedPath, new[] { u.Version }.Concat(u.NotesEn));
        }
        catch { }
    }

    private void ClearJustUpdated()
    {
        try { File.Delete(JustUpdatedPath); } catch { }
    }

    /// <summary>The version recorded for the update the installer was just
    /// started for, or null if the installer was never launched. Reads the
    /// same file <see cref="ConsumeJustUpdated"/> does; kept separate so a
    /// pending install is detectable without consuming it.</summary>
    private string? ReadJustUpdatedVersion()
    {
        if (!File.Exists(JustUpdatedPath)) return null;
        var first = File.ReadLines(JustUpdatedPath).FirstOrDefault()?.Trim() ?? "";
        // Tampering with or truncating the file can only hurt update
        // detection, never the license or protection system.
        if (!VersionRx.IsMatch(first)) return null;
        return first;
    }

    /// <summary>Read once after an update: true with the release notes when
    /// the running version is the one that was installed. The record is
    /// removed afterwards, so the confirmation only appears once; while the
    /// installer has not finished yet it is kept.</summary>
    public bool ConsumeJustUpdated(out string[] notes)
    {
        notes = Array.Empty<string>();
        try
        {
            if (!File.Exists(JustUpdatedPath)) return false;
            var v = ReadJustUpdatedVersion();
            if (v is null)
            {
                ClearJustUpdated();
                return false;
            }
            var installed = new Version(v);
            // Kept until the new version runs, so the notes appear after the install and not
            // before.
            if (installed > CurrentVersion) return false;   // installer still pending
            notes = File.ReadLines(JustUpdatedPath)
                .Skip(1)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Take(30)
                .ToArray();
            ClearJustUpdated();
            // If the running version is newer than the recorded one, the record is dropped without
            // showing any notes.
            return installed == CurrentVersion;
        }
        catch { return false; }
    }

    /// <summary>Removes installer downloads not newer than the running
    /// version and install logs older than 30 days (called at startup).</summary>
    public void CleanupOldDownloads()
    {
        try
        {
            if (!Directory.Exists(_dir)) return;
            foreach (var f in Directory.GetFiles(_dir, "PDFToolkit_Setup_v*"))
            {
                var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(f), @"v(\d+\.\d+\.\d+)\.exe");
                // Downloads of newer versions are kept so a pending or skipped installer can be
                // reused.
                if (m.Success && new Version(m.Groups[1].Value) <= CurrentVersion) File.Delete(f);
            }
            foreach (var f in Directory.GetFiles(_dir, "install-*.log"))
            {
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-30)) File.Delete(f);
            }
        }
        catch { }
    }

    /// <summary>Release notes of the RUNNING version, for the About dialog.
    /// Best effort: null if the update server is unreachable.</summary>
    public async Task<UpdateInfo?> GetCurrentReleaseNotesAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var json = await _http.GetStringAsync("/api/app/releases", cts.Token);
            using var doc = JsonDocument.Parse(json);
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // Each release entry must pass the same signature check before its notes are used.
                var info = Parse(e, out var _);
                if (info is not null && info.Parsed == CurrentVersion) return info;
            }
        }
        catch { }
        return null;
    }

    private sealed class State
    {
        public string? SkippedVersion { get; set; }
        /// <summary>
        /// Not read or written by any code here.
        /// </summary>
        public DateTime? RemindAfterUtc { get; set; }
        public string? RemindVersion { get; set; }
    }
}
