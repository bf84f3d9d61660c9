using System.Text.Json;

namespace FenneRa.PrintUtility;

/// <summary>Keeps the utility up to date, quietly and by itself. Every few hours (and when asked)
/// it reads a small manifest. If there is something newer it downloads it, checks its checksum and
/// starts it, then quits so the new copy can take over.
/// Never while a job is printing: it waits for a quiet moment and tries again.</summary>
public sealed class Updater
{
    public const string ManifestUrl = "https://updates.example/printSetup/latest.json";

    public sealed record Manifest(string Version, string Url, string Sha256, string? Notes);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Three hours in milliseconds: 3 × 60 × 60 × 1000 = 10,800,000.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 3 * 60 * 60 * 1000 };
    private readonly Func<UtilitySettings> _settings;
    private readonly Action _quit;
    private readonly SynchronizationContext _ui;
    private DateTime _lastCheckUtc = DateTime.MinValue;
    private bool _waiting;

    /// <summary>idle, checking, waiting (for printing to finish), downloading or failed.</summary>
    public string State { get; private set; } = "idle";
    public string? Latest { get; private set; }

    public Updater(Func<UtilitySettings> settings, Action quit)
    {
        _settings = settings;
        _quit = quit;
        // The UI thread's context, so later checks run where the timers live.
        _ui = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
        _timer.Tick += async (_, _) =>
        {
            if (_settings().AutoUpdate) await CheckAndApplyAsync(silent: true);
        };
    }

    /// <summary>Checks for an update when automatic updates are on, nothing is in progress and the
    /// last check was more than an hour ago.</summary>
    public void Nudge()
    {
        if (!_settings().AutoUpdate || State != "idle" || DateTime.UtcNow - _lastCheckUtc < TimeSpan.FromHours(1)) return;
        // Posted to the UI context so the check and any timers it creates run on the UI thread.
        _ui.Post(async _ => await CheckAndApplyAsync(silent: true), null); // refresh at most hourly, never per-job
    }

    /// <summary>Stamped by the print path on every served job. The update waits until the room has
    /// been quiet a little while, because that is when it is safe — not because anything is wrong.</summary>
    public static void MarkJob() => _lastJobUtc = DateTime.UtcNow;
    /// <summary>
    /// Static, so the print path can stamp it without holding an Updater; MinValue means no job
    /// yet, so PrintedWithin is false.
    /// </summary>
    private static DateTime _lastJobUtc = DateTime.MinValue;
    private static bool PrintedWithin(int seconds) => DateTime.UtcNow - _lastJobUtc < TimeSpan.FromSeconds(seconds);

    public void UpdateNow() => _ui.Post(async _ => await CheckAndApplyAsync(silent: true, pressed: true), null);

    /// <summary>First check a minute after launch (so a manifest change takes effect promptly), then
    /// every three hours.</summary>
    public void Start()
    {
        _timer.Start();
        var first = new System.Windows.Forms.Timer { Interval = 60_000 };
        first.Tick += async (_, _) => { first.Stop(); first.Dispose(); if (_settings().AutoUpdate) await CheckAndApplyAsync(silent: true); };
        first.Start();
    }
    /// <summary>Three parts, like every version it is compared with (/ping, the manifest, a file's
    /// version), since 2.5.0.0 would count as newer than 2.5.0.</summary>
    public static Version Current => typeof(Updater).Assembly.GetName().Version is { } v ? new Version(v.Major, v.Minor, v.Build) : new Version(0, 0, 0);

    /// <summary>Reads the manifest; null when it cannot be fetched or read.</summary>
    public async Task<Manifest?> FetchManifestAsync()
    {
        try
        {
            // The timestamp keeps caches from serving an old manifest.
            return JsonSerializer.Deserialize<Manifest>(await Http.GetStringAsync(ManifestUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) { Log.Write("update check failed: " + ex.Message); return null; }
    }

    /// <param name="pressed">The customer asked for this — act sooner.</param>
    /// <returns>A sentence for the dialog, or "" when there is nothing worth saying.</returns>
    public async Task<string> CheckAndApplyAsync(bool silent, bool pressed = false)
    {
        // "waiting" and "failed" fall through, so a pressed button or a later tick can start a
        // fresh check from either.
        if (State is "checking" or "downloading") return "An update check is already running.";
        State = "checking";
        // Stamped before the fetch, so Nudge stays quiet for an hour even when this check fails.
        _lastCheckUtc = DateTime.UtcNow;
        var m = await FetchManifestAsync();
        if (m is null) { State = "idle"; return "Could not reach the update server."; }
        if (!Version.TryParse(m.Version, out var ver)) { State = "idle"; return "The update manifest is malformed."; }
        Latest = m.Version;
        // Both sides are System.Version, so 1.10.0 is newer than 1.9.0, not older as text would
        // compare.
        if (ver <= Current) { State = "idle"; return $"You have the latest version ({Current.ToString(3)})."; }
        // A pressed check waits for 20 quiet seconds, a regular one for 120; the retry timer below
        // uses the same span.
        if (PrintedWithin(pressed ? 20 : 120)) // regular checks wait out a busy stretch; a pressed button only a moment
        {
            State = "waiting";
            // Only one retry timer exists at a time; repeated checks while waiting reuse it
            // instead of stacking more.
            if (!_waiting)
            {
                _waiting = true;
                var later = new System.Windows.Forms.Timer { Interval = pressed ? 20_000 : 120_000 };
                // State goes back to "idle" before the retry so the guard above lets it through,
                // unless a pressed check has started a download meanwhile; the retry keeps the
                // original silent and pressed flags.
                later.Tick += async (_, _) => { later.Stop(); later.Dispose(); _waiting = false; if (State == "waiting") State = "idle"; await CheckAndApplyAsync(silent, pressed); };
                later.Start();
            }
            return "Waiting for printing to finish, then updating.";
        }
        State = "downloading";
        try
        {
            Log.Write($"update {Current.ToString(3)} → {m.Version}: downloading {m.Url}");
            var tmp = Path.Combine(Path.GetTempPath(), "MelraTia_Setup_" + m.Version + ".exe");
            var bytes = await Http.GetByteArrayAsync(m.Url);
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
            // The hash is lower-case hex, so the manifest value is trimmed and lower-cased before
            // an ordinal compare; a missing Sha256 never matches.
            if (!string.Equals(hash, m.Sha256?.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                Log.Write($"update rejected: sha256 {hash} ≠ manifest {m.Sha256}"); State = "failed";
                return "The downloaded update did not match its checksum — not installed.";
            }
            // Only the download URL's file name decides between installer and single-file app; the
            // query string is not part of AbsolutePath.
            var installer = Path.GetFileName(new Uri(m.Url).AbsolutePath).Contains("_Setup_", StringComparison.OrdinalIgnoreCase);
            if (installer)
            {
                await File.WriteAllBytesAsync(tmp, bytes);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS") { UseShellExecute = true });
                Log.Write("update " + m.Version + ": installer started");
            }
            else
            {
                // The single-file app: land it in the install folder and hand over to it.
                Directory.CreateDirectory(SelfInstall.InstallDir);
                tmp = Path.Combine(SelfInstall.InstallDir, "MelraTia.update.exe");
                await File.WriteAllBytesAsync(tmp, bytes);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp, "--silent") { UseShellExecute = true, WorkingDirectory = SelfInstall.InstallDir });
                Log.Write("update " + m.Version + ": new exe started, it will replace " + SelfInstall.InstalledExe);
            }
            // Quitting lets the started installer or new exe replace the running copy; reached
            // only after a process was started.
            _quit();
            return "Updating to " + m.Version + "…";
        }
        catch (Exception ex) { Log.Write("update failed: " + ex.Message); State = "failed"; return silent ? "" : "The update could not be installed: " + ex.Message; }
    }
}
