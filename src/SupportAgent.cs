using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace FenneRa.PrintUtility;

/// <summary>
/// Remote support, on the terminal's own ground.
///
/// A technician has opened a support session against this counter. The server
/// gave that session a code, and this shows it. The code, who took it and
/// whether anyone is watching arrive with checkin's answer, so polling is
/// enough and nothing else has to run.
///
/// What the technician may ask for is small and fixed — a screenshot, this
/// terminal's own log. Anything else gets nothing. Ending the session here
/// tells the server directly.
///
/// One session on one screen, like the code it answers to.
/// </summary>
public sealed class SupportAgent
{
    /// <summary>
    /// Everything the window and Changed listeners need about one session; a new SessionId is what
    /// marks a different session.
    /// </summary>
    public sealed record State(
        string SessionId,
        string Code,
        DateTime ExpiresAtUtc,
        string? TechnicianName,
        bool Watching);

    /// <summary>
    /// One client for every call; a request that hangs is dropped after 30 seconds and ends up in
    /// the caller's catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Requests go out in camelCase; answers are read without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Read through a delegate on each call so a key or server changed in Settings applies to the
    /// next request.
    /// </summary>
    private readonly Func<UtilitySettings> _settings;
    private readonly SynchronizationContext _ui;
    private readonly Action<string, string> _toast;

    private SupportWindow? _window;
    private DateTime? _lastShotUtc;
    /// <summary>
    /// Guards _done only; RunAsync runs on pool threads while Apply clears the set from the polling
    /// thread.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<string> _done = [];
    // One toast the moment a watch starts, naming who is asking — not one per
    // frame. Reset when the watch ends, so the next one is announced again.
    private bool _watchToasted;

    public SupportAgent(Func<UtilitySettings> settings, SynchronizationContext ui, Action<string, string> toast)
    {
        _settings = settings;
        _ui = ui;
        _toast = toast;
    }

    public State? Current { get; private set; }

    /// <summary>When a picture last went out — shown on the window.</summary>
    public DateTime? LastShotUtc => _lastShotUtc;

    /// <summary>Raised when the session or the last shot changes.</summary>
    public event Action? Changed;

    /// <summary>Asks checkin to run sooner, after a change made here.</summary>
    public Action? Wake { get; set; }

    /// <summary>
    /// Turns the support mode on for this terminal. The server answers with the
    /// session and its code, which is shown straight away.
    ///
    /// null when it worked; otherwise a sentence to put next to the button.
    /// </summary>
    public async Task<string?> StartAsync()
    {
        // Without an access key the server cannot tell which terminal is asking, so nothing is
        // sent.
        if (string.IsNullOrWhiteSpace(_settings().AccessKey))
        {
            return "This PC is not set up with FenneRa yet. " +
                   "Open FenneRa on this PC → Settings → Printers first.";
        }

        try
        {
            using var res = await Send(HttpMethod.Post, "/devices/support/sessions", new { });
            var text = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                return Message(text) ?? $"FenneRa answered {(int)res.StatusCode}.";
            }

            using var doc = JsonDocument.Parse(text);
            // fromAnswer is false here, so commands in this reply are ignored; only checkin's
            // answers carry work.
            Apply(doc.RootElement.GetProperty("results"), fromAnswer: false);
            // Checkin runs sooner, so the technician's name and watch state arrive without waiting
            // for the next poll.
            Wake?.Invoke();

            return null;
        }
        catch (Exception e)
        {
            Log.Write("support: could not start — " + e.Message);
            return "Could not reach FenneRa. Check the internet connection and try again.";
        }
    }

    /// <summary>
    /// Ends the session from this screen and tells the server, so nobody keeps
    /// seeing the code after someone has turned it off here.
    /// </summary>
    public async Task StopAsync()
    {
        // Taken before Clear, which nulls Current, because the stop request needs the session id.
        var was = Current;
        // Cleared locally first, so the code disappears even when the server cannot be reached.
        Clear("stopped here");
        if (was is null)
        {
            return;
        }

        try
        {
            using var _ = await Send(
                HttpMethod.Post,
                $"/devices/support/sessions/{was.SessionId}/stop",
                new { });
        }
        catch (Exception e)
        {
            // If it does not reach the server the code expires anyway.
            Log.Write("support: stop did not reach the server — " + e.Message + " (the code dies by itself)");
        }

        Wake?.Invoke();
    }

    /// <summary>
    /// Called with the support part of checkin's answer. Null takes a live
    /// session down: the server no longer has it.
    /// </summary>
    public void Apply(JsonElement? support)
    {
        if (support is { } s)
        {
            Apply(s, fromAnswer: true);
            return;
        }

        if (Current is not null)
        {
            Clear("the session ended");
        }
    }

    private void Apply(JsonElement e, bool fromAnswer)
    {
        // Either field name is accepted; without both an id and a code nothing is shown.
        var id = Str(e, "sessionId") ?? Str(e, "_id");
        var code = Str(e, "code");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(code))
        {
            return;
        }

        // A missing or unreadable expiry falls back to 30 minutes from now rather than dropping
        // the session.
        var expires = DateTime.TryParse(
            Str(e, "expiresAt"),
            null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var d)
            ? d
            : DateTime.UtcNow.AddMinutes(30);

        // Just the first name is shown.
        var who = Str(e, "technicianName");
        if (string.IsNullOrEmpty(who) &&
            e.TryGetProperty("technician", out var tech) &&
            tech.ValueKind == JsonValueKind.Object)
        {
            // "Anna Berg" becomes "Anna"; a missing fullName gives an empty string, which the next
            // check turns into null.
            who = (Str(tech, "fullName") ?? "").Split(' ')[0];
        }

        if (string.IsNullOrWhiteSpace(who))
        {
            who = null;
        }

        var watching = e.TryGetProperty("watching", out var w) && w.ValueKind == JsonValueKind.True;

        var next = new State(id, code, expires, who, watching);

        // A new session starts with nothing marked as done and no shot sent.
        if (Current is not { } was || was.SessionId != next.SessionId)
        {
            // A new session must run its own commands even when an id repeats one seen in an
            // earlier session.
            lock (_gate) { _done.Clear(); }
            _watchToasted = false;
            _lastShotUtc = null;
            Log.Write($"support: session {code} live until {expires.ToLocalTime():hh:mm tt}");
        }
        else if (was.TechnicianName != next.TechnicianName && next.TechnicianName is not null)
        {
            // Another technician took the session over.
            Log.Write("support: " + next.TechnicianName + " from FenneRa support took the code");
        }

        // Every answer without a watch resets this, so a later watch in the same session toasts
        // again.
        if (!watching)
        {
            _watchToasted = false;
        }

        Current = next;
        Changed?.Invoke();
        // Window controls belong to the UI thread, while Apply is called from the polling thread.
        _ui.Post(_ => Window().Show(next, _lastShotUtc), null);

        if (!fromAnswer)
        {
            return;
        }

        if (e.TryGetProperty("commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
        {
            var list = new List<(string id, string kind)>();
            foreach (var c in commands.EnumerateArray())
            {
                var cid = Str(c, "id");
                var kind = Str(c, "kind");
                if (cid is not null && kind is not null)
                {
                    list.Add((cid, kind));
                }
            }

            if (list.Count > 0)
            {
                // Off the polling thread: a screenshot is a few round trips.
                _ = Task.Run(() => RunAsync(next, list));
            }
        }
    }

    private void Clear(string why)
    {
        if (Current is null)
        {
            return;
        }

        Log.Write("support: session " + Current.Code + " over — " + why);
        Current = null;
        Changed?.Invoke();
        _ui.Post(_ => _window?.Hide(), null);
    }

    /// <summary>
    /// What the technician asked for. Whatever arrives, this carries out nothing that is
    /// not on the list, and each command only once.
    /// </summary>
    private async Task RunAsync(State s, List<(string id, string kind)> commands)
    {
        foreach (var (id, kind) in commands)
        {
            lock (_gate)
            {
                // Checkin may send the same command again until it is answered; a repeated id is
                // skipped.
                if (!_done.Add(id))
                {
                    continue;
                }

                // Keeps the set from growing without limit; after a clear, an old id that comes
                // back would run again.
                if (_done.Count > 500)
                {
                    _done.Clear();
                }
            }

            try
            {
                switch (kind)
                {
                    case "SHOT":
                        await ShotAsync(s, id);
                        break;
                    case "LOG":
                        await LogAsync(s, id);
                        break;
                    default:
                        // Unknown means nothing is done. A program that was here last week
                        // does not start doing different things because a newer
                        // one exists somewhere.
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Write("support: " + kind + " failed — " + e.Message);
            }
        }
    }

    /// <summary>
    /// What is on the screens this PC has, in the order Windows lists them,
    /// sent to the server as one picture per screen.
    /// </summary>
    private async Task ShotAsync(State s, string commandId)
    {
        var shots = Screenshot.CaptureAll();
        if (shots.Count == 0)
        {
            Log.Write("support: no screen to capture");
            return;
        }

        var payload = new
        {
            commandId,
            shots = shots.Select(x => new { index = x.Index, width = x.Width, height = x.Height, jpeg = Convert.ToBase64String(x.Jpeg) }).ToList(),
        };

        using var res = await Send(HttpMethod.Post, $"/devices/support/sessions/{s.SessionId}/shots", payload);
        var text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            Log.Write("support: screenshot refused — " + (Message(text) ?? ((int)res.StatusCode).ToString()));
            // 409 means the server no longer holds this session, so it is taken down here as well.
            if (res.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                Clear("the server says it is over");
            }

            return;
        }

        _lastShotUtc = DateTime.UtcNow;

        var who = s.TechnicianName is { } name ? name + " at FenneRa support" : "FenneRa support";
        // Watch frames are told apart only by their id prefix.
        var watching = commandId.StartsWith("watch-", StringComparison.Ordinal);

        // The toast is the whole of where the picture went, since the window
        // says only when. A watch gets one that names who is behind it; the
        // frames that follow say nothing, or the tray would be all balloons.
        if (!watching)
        {
            _toast("FenneRa support", $"Screenshot sent to {who}.");
        }
        else if (!_watchToasted)
        {
            _watchToasted = true;
            _toast("FenneRa support", $"{who} is watching this screen (a picture every few seconds, 10 minutes at most). Stop any time from the FenneRa support window.");
        }

        Log.Write($"support: screenshot ({shots.Count} screen{(shots.Count == 1 ? "" : "s")}, {shots.Sum(x => x.Jpeg.Length) / 1024} KB) sent to {who}{(watching ? " (watch)" : "")}");
        Changed?.Invoke();
        // Current may have been cleared or replaced while the upload ran; a session that ended
        // meanwhile keeps its window hidden.
        _ui.Post(_ => { if (Current is { } now) _window?.Show(now, _lastShotUtc); }, null);
    }

    private async Task LogAsync(State s, string commandId)
    {
        string tail;
        try
        {
            var lines = File.Exists(UtilitySettings.LogPath) ? File.ReadAllLines(UtilitySettings.LogPath) : Array.Empty<string>();
            // Only the last 200 lines are sent; a shorter log goes whole and a missing one as an
            // empty string.
            tail = string.Join('\n', lines.Skip(Math.Max(0, lines.Length - 200)));
        }
        catch (Exception e)
        {
            tail = "(could not read the log: " + e.Message + ")";
        }

        var settings = _settings();
        var info = new Dictionary<string, string>
        {
            ["utilityVersion"] = PrintServer.Version,
            ["machine"] = Environment.MachineName,
            ["windowsUser"] = Environment.UserName,
            ["windows"] = Environment.OSVersion.VersionString,
            ["dotnet"] = Environment.Version.ToString(),
            ["port"] = settings.Port.ToString(),
            ["server"] = settings.Api,
            ["registered"] = string.IsNullOrWhiteSpace(settings.AccessKey) ? "no" : "yes",
            ["counter"] = settings.Counter is null ? "none" : $"{settings.Counter.Name ?? settings.Counter.CounterId} · {settings.Counter.StoreName ?? settings.Counter.StoreId}",
            ["signedIn"] = settings.CurrentUser?.Name ?? "nobody",
            ["defaultPrinter"] = settings.DefaultPrinter ?? "(Windows default)",
            ["billPrinter"] = settings.BillPrinterId ?? "-",
            ["labelPrinter"] = settings.LabelPrinter ?? "-",
            ["screens"] = System.Windows.Forms.Screen.AllScreens.Length.ToString(),
            ["autoStart"] = settings.AutoStart ? "on" : "off",
            ["autoUpdate"] = settings.AutoUpdate ? "on" : "off",
        };

        using var res = await Send(HttpMethod.Post, $"/devices/support/sessions/{s.SessionId}/log", new { commandId, tail, info });
        if (!res.IsSuccessStatusCode)
        {
            Log.Write($"support: log refused — {(int)res.StatusCode}");
            return;
        }

        Log.Write("support: log sent to " + (s.TechnicianName ?? "FenneRa support"));
    }

    private SupportWindow Window()
    {
        // The user may have closed the window, which disposes it; a new one is built rather than
        // touching a dead form.
        if (_window is null || _window.IsDisposed)
        {
            // The window's stop button ends the session the same way as StopAsync.
            _window = new SupportWindow(() => { _ = StopAsync(); });
        }

        return _window;
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object body)
    {
        var s = _settings();
        using var req = new HttpRequestMessage(method, s.Api + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json"),
        };
        // An empty token is still sent when there is no key; the server decides what to do with
        // it.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.AccessKey ?? "");

        return await Http.SendAsync(req);
    }

    /// <summary>
    /// Non-string values and non-object elements both give null, so callers need no kind checks.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Used on error bodies; one that is not JSON or has no message gives null, and the caller
    /// falls back to the status code.
    /// </summary>
    private static string? Message(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return Str(doc.RootElement, "message");
        }
        catch
        {
            return null;
        }
    }
}
