using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace FenneRa.PrintUtility;

/// <summary>
/// One outbound knock on <c>POST api/devices/heartbeat</c>, with the PC's access key in the Authorization
/// header. That one request answers
/// both questions: "are you there OK?" (a 2xx) and "what are you?" — the
/// support window, and the counter this PC rings up sales on. Nothing here creates or deletes anything server-side.
/// </summary>
public sealed class CheckIn
{
    /// <summary>The code the server refuses with when this PC has been deleted there.</summary>
    public const string RevokedCode = "NB-B-CTR-1010";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly Func<UtilitySettings> _settings;
    private readonly ProfileStore _profiles;

    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Starts empty and holds at most one permit, so repeated Wake calls before the loop waits fold
    /// into one early knock.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Seconds between good knocks; the server's nextInSec replaces it, clamped to 30..600 (3..600
    /// while a support answer is present).
    /// </summary>
    private int _nextSec = 60;
    private int _failures;
    /// <summary>
    /// Empty so the first SetState always logs.
    /// </summary>
    private string _state = "";

    public CheckIn(Func<UtilitySettings> settings, ProfileStore profiles)
    {
        _settings = settings;
        _profiles = profiles;
    }

    public SupportAgent? Support { get; set; }

    /// <summary>When the server last answered. Null = never since this started.</summary>
    public DateTime? LastOkUtc { get; private set; }

    /// <summary>True while the last knock succeeded (and not too long ago).</summary>
    public bool Online => LastOkUtc is { } ok && DateTime.UtcNow - ok < TimeSpan.FromMinutes(3);

    /// <summary>Fires when Online or the line under Check-in changes — the tray uses it to repaint the dot.</summary>
    public event Action? Changed;

    public void Start() => Task.Run(Loop);

    public void Stop() => _stop.Cancel();

    /// <summary>This PC was registered afresh (new key) — knock now, not after the throttle, and forget last
    /// outcome. UI thread.</summary>
    public void Rebound()
    {
        LastOkUtc = null;
        _failures = 0;
        _nextSec = 60;
        Changed?.Invoke();
        Wake();
    }

    /// <summary>The panel wants a fresh line *and* a new answer — knock now.</summary>
    public void Nudge()
    {
        Changed?.Invoke();
        Wake();
    }

    private void Wake()
    {
        // A second wake while one is already pending adds nothing; the full-semaphore throw is
        // expected and swallowed.
        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    private static bool Registered(UtilitySettings s) => !string.IsNullOrWhiteSpace(s.AccessKey);

    private async Task Loop()
    {
        // Stop or Wake cuts this first wait short like any other.
        await Sleep(30); // let the server finish starting

        while (!_stop.IsCancellationRequested)
        {
            int next;
            if (!Registered(_settings()))
            {
                SetState("idle", "not registered with FenneRa — check-in idle until the web app gives this PC a key");
                // Registering calls Rebound, which releases the wait early, so this minute is only
                // an upper bound.
                next = 60; // Rebound() wakes this anyway
            }
            else { try { next = await KnockAsync(); } catch (Exception e) { next = Failed("check-in error: " + e.Message); } }

            await Sleep(next);
        }
    }

    private async Task Sleep(int seconds)
    {
        try
        {
            // Returns early on Wake and swallows the cancel from Stop, so the loop then sees the
            // stop flag and exits.
            await _wake.WaitAsync(TimeSpan.FromSeconds(seconds), _stop.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>One question, one answer. Returns how many seconds to wait before the next knock.</summary>
    private async Task<int> KnockAsync()
    {
        UtilitySettings s = _settings();
        // Key is copied before the request so the answer can be matched to the key it was sent
        // with.
        string key = s.AccessKey!,
            api = s.Api!,
            version = PrintServer.Version,
            userName = Environment.UserName;

        var body = new
        {
            installId = s.InstallId,
            hostname = Environment.MachineName,
            version,
            userName,
            // Process uptime, not machine uptime; 0 when the start time cannot be read.
            uptimeSec = UptimeSec(),
            currentUser = s.CurrentUser is { } cu ? new { id = cu.Id, name = cu.Name } : null,
            printers = _profiles.All.Select(p =>
                {
                    // Printers that have not printed since start have no entry, so last and lastAt
                    // go out as null.
                    PrintResults.Entry? r = PrintResults.Get(p.Id);
                    return new { id = p.Id, name = p.Name, role = p.Role, transport = p.Transport, language = p.Language, drawer = p.Drawer, last = r?.Result, lastAt = r?.At.ToString("o") };
                })
                .ToList(),
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, api + "/devices/heartbeat")
        {
            Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage res;
        try
        {
            // The header is set inside the try so a key the header parser rejects counts as a
            // failed knock, not a loop crash.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            res = await Http.SendAsync(req, _stop.Token);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // Only our own stop lands here; an HttpClient timeout is also an
            // OperationCanceledException but falls to the general catch below.
            return 60;
        }
        catch (Exception e)
        {
            return Failed("server unreachable: " + e.Message);
        }

        using (res)
        {
            string text = await res.Content.ReadAsStringAsync();

            // A 401 without this exact code is treated as an ordinary failure and keeps the key.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized && ErrorCode(text) == RevokedCode)
            {
                // Forget only the key that was refused; if a new key was saved meanwhile, the old
                // refusal does not touch it.
                if (s.AccessKey == key)
                {
                    s.AccessKey = null;
                    s.Counter = null;
                    s.Save();
                    LastOkUtc = null;
                    _failures = 0;
                    SetState("revoked", "the FenneRa server no longer knows this PC's access key — forgot it (and any counter); open FenneRa on this PC to register it again");
                }

                Changed?.Invoke();
                return 60;
            }

            if (!res.IsSuccessStatusCode)
                return Failed($"server answered {(int)res.StatusCode}");

            // This knock can come back after the PC was re-registered since it left.
            // The old answer is then about a PC that no longer exists.
            if (s.AccessKey != key)
            {
                Changed?.Invoke();
                // Knock again almost at once with the new key rather than wait out the throttle.
                return 1;
            }

            LastOkUtc = DateTime.UtcNow;
            _failures = 0;

            CounterBinding? counter = ApplyAnswer(s, text);
            // The state key carries the counter id so a change of counter logs a new line while
            // repeats stay quiet.
            string stateKey = "online:" + counter?.CounterId;
            string line = counter is not null
                ? $"checked in as counter {counter.Name ?? counter.CounterId} · {counter.StoreName ?? counter.StoreId} ({api})"
                : "checked in · PC registered, not a counter (" + api + ")";
            SetState(stateKey, line);
            Changed?.Invoke();
            return _nextSec;
        }
    }

    /// <summary>Take the server's answer apart, keep what is new, and forget a counter the server no longer sees.</summary>
    private CounterBinding? ApplyAnswer(UtilitySettings s, string text)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            // Everything the server decides sits under "results"; a 2xx without it changes
            // nothing.
            if (!doc.RootElement.TryGetProperty("results", out JsonElement root) ||
                root.ValueKind != JsonValueKind.Object)
                return s.Counter; // nothing to act on; keep what we have

            JsonElement? support = root.TryGetProperty("support", out JsonElement sp) && sp.ValueKind == JsonValueKind.Object ? sp : null;

            if (root.TryGetProperty("nextInSec", out JsonElement ni) && ni.TryGetInt32(out int sec))
                _nextSec = Math.Clamp(sec, support is not null ? 3 : 30, 600);

            try
            {
                // Null clears support on the agent; a fault there is logged and never drops the
                // counter handling below.
                Support?.Apply(support);
            }
            catch (Exception e)
            {
                Log.Write("support: could not apply the answer — " + e.Message);
            }

            // A missing "counter" means no news; only an explicit null unbinds the PC.
            if (!root.TryGetProperty("counter", out JsonElement c))
                return s.Counter;

            if (c.ValueKind == JsonValueKind.Null)
            {
                CounterBinding? was = s.Counter;
                if (was is not null)
                {
                    s.Counter = null;
                    s.Save();
                    Log.Write("the server says this PC is no longer a counter (was " + (was.Name ?? was.CounterId) + ")");
                }

                return null;
            }

            if (c.ValueKind != JsonValueKind.Object)
                return s.Counter;

            string? id = Str(c, "id");
            if (string.IsNullOrEmpty(id))
                return s.Counter;

            CounterBinding? prior = s.Counter;
            var fresh = new CounterBinding
            {
                BusinessId = s.BusinessId ?? prior?.BusinessId,
                CounterId = id,
                Name = Empty(Str(c, "name")) ?? (prior?.CounterId == id ? prior.Name : null),
                StoreId = Empty(Str(c, "storeId")) ?? (prior?.CounterId == id ? prior.StoreId : null),
                StoreName = Empty(Str(c, "storeName")) ?? (prior?.CounterId == id ? prior.StoreName : null),
            };

            // Saving and logging only on a real change keeps the settings file and log still on
            // routine knocks.
            if (!fresh.SameAs(prior))
            {
                s.Counter = fresh;
                s.Save();
                Log.Write("counter is now " + (fresh.Name ?? fresh.CounterId) + " · " + (fresh.StoreName ?? fresh.StoreId));
            }

            return s.Counter;
        }
        catch (JsonException)
        {
            return s.Counter; // a garbled 2xx is still a reply, not a revocation
        }
    }

    private int Failed(string why)
    {
        // Reset to 0 by any good answer, revocation or Rebound, so the ladder starts again at 60
        // s.
        _failures++;
        // A fixed ladder, never faster.
        int next = _failures switch
        {
            1 => 60,
            2 => 120,
            _ => 300,
        };
        SetState("offline", "check-in failing: " + why);
        Changed?.Invoke();
        return next;
    }

    private void SetState(string state, string line)
    {
        // Same state key means same log line; e.g. repeated "offline" failures log only the first
        // reason.
        if (state == _state)
            return; // the log says what changed, not every knock
        _state = state;
        Log.Write(line);
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string? Empty(string? s) => s is { Length: > 0 } ? s : null;

    /// <summary>The revocation names a code; read it out of whichever level it sits at.</summary>
    private static string? ErrorCode(string text)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            JsonElement root = doc.RootElement;
            // Reads a top-level "code" first, then "error.code"; any other shape or bad JSON gives
            // null, so no revocation.
            return root.ValueKind != JsonValueKind.Object
                ? null
                : Str(root, "code") ?? (root.TryGetProperty("error", out JsonElement e) && e.ValueKind == JsonValueKind.Object ? Str(e, "code") : null);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static long UptimeSec()
    {
        try
        {
            using Process self = Process.GetCurrentProcess();
            return (long)(DateTime.Now - self.StartTime).TotalSeconds;
        }
        catch
        {
            return 0;
        }
    }
}
