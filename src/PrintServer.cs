using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FenneRa.PrintUtility;

/// <summary>
/// Loopback HTTP server on http://127.0.0.1:PORT. The browser posts
/// print jobs, printer profiles and this PC's settings here.
/// </summary>
public sealed class PrintServer
{
    /// <summary>Release version of this build — advertised on /ping so the panel can spot a newer download.</summary>
    public static readonly string Version =
        typeof(PrintServer).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";

    /// <summary>
    /// One listener serves both prefixes. Prefixes are added in the constructor because they must
    /// be in place before Start calls _listener.Start.
    /// </summary>
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Cancelled only by Stop. Loop reads it to tell a shutdown from a one-off accept failure.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Delegate for HTML jobs that do not go to a peer PC's shared printer. PrintHere is its only
    /// caller.
    /// </summary>
    private readonly Func<PrintJob, Task> _print;
    /// <summary>
    /// Called once at the top of each request. The object it returns is what the settings route
    /// edits and saves, and what every other route reads.
    /// </summary>
    private readonly Func<UtilitySettings> _settings;
    /// <summary>
    /// Holds the saved printer profiles and does the raw receipt, label, drawer and test-page
    /// output.
    /// </summary>
    private readonly RawPrinting _raw;

    /// <summary>
    /// Optional collaborators, assigned after construction. /update, /support/start and the share
    /// route answer 503 while theirs is null, and /ping reports defaults such as online = false.
    /// </summary>
    public Updater? Updater { get; set; }
    public CheckIn? CheckIn { get; set; }
    public SupportAgent? Support { get; set; }
    public Sharing? Sharing { get; set; }

    public PrintServer(int port, Func<PrintJob, Task> print, Func<UtilitySettings> settings,
        RawPrinting raw)
    {
        // Both host names are registered on the same port, so a page can call either address.
        _raw = raw;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _print = print;
        _settings = settings;
    }

    public void Start()
    {
        // Start returns as soon as the listener is up. Loop runs on the thread pool, and its task
        // is discarded, so errors surface only through Handle's own logging.
        _listener.Start();
        Log.Write("listening on " + string.Join(", ", _listener.Prefixes));
        _ = Task.Run(Loop);
    }

    public void Stop()
    {
        // Cancel comes before _listener.Stop. Stopping makes the pending GetContextAsync throw,
        // and Loop must already see the cancellation so it breaks instead of retrying.
        _stop.Cancel();
        // Any exception from stopping an already stopped or disposed listener is swallowed, so
        // Stop can be called more than once.
        try { _listener.Stop(); } catch { }
    }

    private async Task Loop()
    {
        // Keeps accepting until Stop. A failed accept while not stopping is skipped and the loop
        // waits for the next request.
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { if (_stop.IsCancellationRequested) break; continue; }
            // Each request runs on its own task, so a slow print or network scan never holds up
            // the next accept. Handle catches its own exceptions.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    // Built once: anonymous objects can't sit in `static readonly` fields.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Same naming, but the "not set" settings fields serialize as explicit
    // nulls — the panel reads them as "keep whatever is saved", so dropping
    // them would change what the route means.
    private static readonly JsonSerializerOptions JsonNulls = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static bool OriginAllowed(string? origin)
    {
        // No Origin header: a server-level fetch, not a browser — fine.
        if (string.IsNullOrEmpty(origin)) return true;
        // An Origin that is not an absolute URI, such as the literal "null" some browsers send, is
        // refused.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var u)) return false;

        // The port and scheme play no part. Only the lower-cased host is compared, ordinally.
        var host = u.Host.ToLowerInvariant();
        if (host is "localhost" or "127.0.0.1") return true;
        return host == "fennera.com" || host.EndsWith(".fennera.com", StringComparison.Ordinal);
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;

        // May be null for non-browser callers. It is echoed back in the CORS header and passed to
        // every Write.
        var origin = req.Headers["Origin"];

        try
        {
            // Only our own apps speak to this box — a request from any other
            // site (anyone's page in the same browser) gets nothing.
            if (!OriginAllowed(origin))
            {
                // Written with a null origin, so no Access-Control-Allow-Origin header is set. The
                // CORS headers below have not been added yet either, so the page sees a blocked
                // response rather than this body.
                await Write(res, 403, new { ok = false, error = "origin not allowed" }, null);
                return;
            }

            // Echoes the caller's exact origin, or "*" when there was no Origin header, so
            // credentials are never paired with a wildcard from a browser page.
            res.Headers["Access-Control-Allow-Origin"] = origin ?? "*";
            res.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
            res.Headers["Access-Control-Allow-Headers"] = "content-type";
            // The browser may cache the preflight answer for 600 seconds.
            res.Headers["Access-Control-Max-Age"] = "600";

            // Preflights stop here with 204 and an empty body, after the CORS headers are set and
            // before any route or settings read.
            if (req.HttpMethod == "OPTIONS")
            {
                res.StatusCode = 204;
                res.Close();
                return;
            }

            var path = req.Url?.AbsolutePath ?? "/";
            // Read once per request and shared by all the branches below. The settings route
            // changes this same object before saving it.
            var settings = _settings();

            // Exact (method, path) pairs are listed first. The profile routes with an id in the
            // path come last, each guarded by a regex, and anything unmatched, including a known
            // path with the wrong method, falls to the 404 default.
            switch ((req.HttpMethod, path))
            {
                case ("GET", "/ping"):
                    // A poll is proof the browser still has the tab open.
                    Updater?.Nudge();
                    // Serialized with JsonNulls, so absent values such as update, updating or
                    // support appear as explicit nulls rather than missing keys. The support
                    // object is built only while a session is current.
                    await Write(res, 200, new {
                        ok = true,
                        app = "FenneRa Print Utility",
                        version = Version,
                        port = settings.Port,
                        billPrinter = settings.DefaultPrinter,
                        protocol = 4,
                        shares = Sharing is not null,
                        machine = Environment.MachineName,
                        update = Updater?.Latest,
                        updating = Updater?.State,
                        canUpdate = Updater is not null,
                        installId = settings.InstallId,
                        registered = Registered(settings),
                        business = settings.BusinessId,
                        counter = settings.Counter,
                        online = CheckIn?.Online ?? false,
                        lastCheckIn = LastCheckIn(),
                        support = Support?.Current is { } sess ? new {
                            code = sess.Code,
                            sessionId = sess.SessionId,
                            expiresAt = sess.ExpiresAtUtc.ToString("o"),
                            technician = sess.TechnicianName,
                            watching = sess.Watching,
                        } : null,
                    }, origin, JsonNulls);
                    // Nudge runs before the reply on every poll, and the reply is always 200.
                    break;

                case ("POST", "/support/wake"):
                    // Succeeds even when check-in is not wired up. The null-conditional call then
                    // does nothing.
                    CheckIn?.Nudge();
                    await Write(res, 200, new { ok = true }, origin);
                    break;

                // Always answers 200. StopAsync is awaited only when a support agent exists.
                case ("POST", "/support/stop"):
                {
                    // The agent asks to stop — from the tray, or from the
                    // browser.
                    if (Support is not null) await Support.StopAsync();
                    await Write(res, 200, new { ok = true }, origin);
                    break;
                }

                case ("POST", "/support/start"):
                {
                    // A missing agent gives 503. A non-null string from StartAsync is the agent's
                    // refusal and goes back as 409 with that text.
                    if (Support is null) { await Write(res, 503, new { ok = false, error = "support is not running" }, origin); break; }
                    var err = await Support.StartAsync();
                    if (err is not null) { await Write(res, 409, new { ok = false, error = err }, origin); break; }
                    // Current is read only after StartAsync has finished, so the code and expiry
                    // belong to the session just started. Any that are null are written as JSON
                    // nulls.
                    var current = Support.Current;
                    await Write(res, 200, new { ok = true, code = current?.Code,
                        sessionId = current?.SessionId,
                        expiresAt = current?.ExpiresAtUtc.ToString("o") }, origin, JsonNulls);
                    break;
                }

                case ("POST", "/update"):
                {
                    // UpdateNow is not awaited for completion here. The reply carries the version
                    // still running, and progress is reported through /ping as updating.
                    if (Updater is null) { await Write(res, 503, new { ok = false, error = "the updater is not running" }, origin); break; }
                    Updater.UpdateNow();
                    await Write(res, 200, new { ok = true, version = Version }, origin);
                    break;
                }

                case ("GET", "/settings"):
                    // Same shape as the reply to a settings save, so the panel can use one parser
                    // for both.
                    await Write(res, 200, SettingsView(settings), origin, JsonNulls);
                    break;

                case ("POST", "/settings"):
                case ("PUT", "/settings"):
                {
                    // Which printer each kind of document uses on this PC
                    // comes in `uses`.
                    var u = JsonSerializer.Deserialize<SettingsPatch>(await Body(req), Json)
                            ?? new SettingsPatch();

                    // What just changed, and whether the cloud still has to be
                    // told.
                    bool credentialsChanged = false, cloudChanged = false, credentialsCleared = false;

                    // Each of these fields is three-state: absent (null) keeps the saved value, an
                    // empty string clears it to null, and anything else replaces it. For example,
                    // billSize "" clears the size, and billSize "80mm" sets it.
                    if (u.BillPrinterId is not null) settings.BillPrinterId = string.IsNullOrEmpty(u.BillPrinterId) ? null : u.BillPrinterId;
                    if (u.BillSize is not null)      settings.BillSize      = string.IsNullOrEmpty(u.BillSize)      ? null : u.BillSize;
                    if (u.LabelPrinter is not null)  settings.LabelPrinter  = string.IsNullOrEmpty(u.LabelPrinter)  ? null : u.LabelPrinter;

                    // Entries are merged into the saved map rather than replacing it. For example,
                    // {"kitchen":"Printer A","bar":""} sets kitchen and removes bar, and every
                    // other saved use is left alone.
                    if (u.Uses is { Count: > 0 })
                    {
                        // An empty value REMOVES that use from this PC's list.
                        settings.Uses ??= [];
                        foreach (var (use, printer) in u.Uses)
                        {
                            // Blank keys and keys over 32 characters are skipped without an error.
                            // A printer value over 512 characters is skipped the same way.
                            if (string.IsNullOrWhiteSpace(use) || use.Length > 32) continue;
                            if (string.IsNullOrEmpty(printer)) settings.Uses.Remove(use);
                            else if (printer.Length <= 512)    settings.Uses[use] = printer;
                        }
                        // A map emptied by removals is stored as null, so the saved settings have
                        // no empty uses object. SettingsView turns it back into {} for the reply.
                        if (settings.Uses.Count == 0) settings.Uses = null;
                    }

                    // The counter — WHERE this terminal takes sales.
                    CounterBinding? counterIn = null;
                    // A counter that is not in the JSON leaves a default JsonElement whose
                    // ValueKind is Undefined, so only a sent value is checked. An object must
                    // carry a non-blank counterId.
                    if (u.Counter.ValueKind == JsonValueKind.Object)
                    {
                        counterIn = JsonSerializer.Deserialize<CounterBinding>(u.Counter, Json);
                        if (counterIn is null || string.IsNullOrWhiteSpace(counterIn.CounterId))
                        {
                            // This and the 400 replies below return before Save, so nothing from
                            // this request is written to disk. The printer fields above have
                            // already been assigned on the settings object by then.
                            await Write(res, 400, new { ok = false, error = "counter.counterId is required" }, origin);
                            break;
                        }
                    }
                    else if (u.Counter.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
                    {
                        await Write(res, 400, new { ok = false, error = "counter must be an object or null" }, origin);
                        break;
                    }

                    // The signed-in person — who the PC reports as holding it.
                    if (u.CurrentUser.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null or JsonValueKind.Object))
                    {
                        await Write(res, 400, new { ok = false, error = "currentUser must be an object or null" }, origin);
                        break;
                    }

                    // BusinessId is applied before the counter, so a counter sent without its own
                    // businessId takes the value from this same request.
                    if (u.BusinessId is not null)
                        settings.BusinessId = string.IsNullOrEmpty(u.BusinessId) ? null : u.BusinessId.Trim();

                    // Credentials FIRST, because a key that is cleared below
                    // also clears the counter.
                    if (u.ApiBase is not null)
                    {
                        // A blank apiBase means "reset to the default endpoint". Only a value that
                        // differs from the saved one marks the credentials as changed, so
                        // resending the same endpoint does not rebind.
                        var apiBase = string.IsNullOrWhiteSpace(u.ApiBase)
                            ? UtilitySettings.DefaultApiBase
                            : u.ApiBase.Trim();
                        if (apiBase != settings.ApiBase)
                        {
                            settings.ApiBase = apiBase;
                            credentialsChanged = true;
                            Log.Write($"FenneRa server → {settings.Api}");
                        }
                    }

                    // Both wire names; an empty key is the explicit way to
                    // unregister this PC.
                    if ((u.AccessKey ?? u.DeviceToken) is { } key)
                    {
                        // The key is whichever of AccessKey or DeviceToken was sent, with
                        // AccessKey taking precedence. It is trimmed first, so a whitespace-only
                        // key counts as an explicit unregister.
                        key = key.Trim();
                        if (key.Length == 0)
                        {
                            // The log line is written only when there was a key or counter to
                            // drop, so repeated clears stay quiet.
                            if (settings.AccessKey is not null || settings.Counter is not null)
                                Log.Write("access key cleared — this PC is not registered with FenneRa");
                            settings.AccessKey = null;
                            // Unregistering also drops the counter. credentialsCleared then stops
                            // a counter object in the same request from being bound again.
                            settings.Counter = null;
                            credentialsChanged = true;
                            credentialsCleared = true;
                        }
                        else if (key != settings.AccessKey)
                        {
                            // A resent identical key changes nothing, so it triggers no rebind and
                            // no log line.
                            settings.AccessKey = key;
                            credentialsChanged = true;
                            Log.Write($"access key set for business {settings.BusinessId ?? "-"} ({settings.Api})");
                        }
                    }

                    // A counter push is ignored when the same request cleared
                    // the key.
                    if (u.Counter.ValueKind == JsonValueKind.Null)
                    {
                        // An explicit null counter marks the cloud as changed only when a counter
                        // was actually bound, so clearing an empty slot sends no nudge.
                        if (settings.Counter is not null)
                        {
                            Log.Write($"counter cleared (was {settings.Counter.Name ?? settings.Counter.CounterId})");
                            cloudChanged = true;
                        }
                        settings.Counter = null;
                    }
                    else if (counterIn is not null && !credentialsCleared)
                    {
                        // Fills the business from the settings, which may have just been set from
                        // this request's businessId.
                        if (string.IsNullOrWhiteSpace(counterIn.BusinessId))
                            counterIn.BusinessId = settings.BusinessId;

                        // With no endpoint in the request, the binding's own
                        // copy of it is adopted; either way it is not kept on
                        // the binding.
                        if (u.ApiBase is null
                            && counterIn.LegacyApiBase is { Length: > 0 } legacy
                            && legacy.Trim() is var adopted
                            && adopted != settings.ApiBase)
                        {
                            // Takes the endpoint carried inside the counter only when the request
                            // sent no apiBase of its own and the value differs. For example, a
                            // counter whose legacy endpoint is the current one changes nothing.
                            settings.ApiBase = adopted;
                            credentialsChanged = true;
                        }
                        // Always cleared before the binding is compared or stored, so the endpoint
                        // lives only in settings.ApiBase.
                        counterIn.LegacyApiBase = null;

                        // An identical counter is not reassigned, so it causes no log line and no
                        // nudge.
                        if (!counterIn.SameAs(settings.Counter))
                        {
                            settings.Counter = counterIn;
                            cloudChanged = true;
                            Log.Write($"counter set → {counterIn.Name ?? counterIn.CounterId} · {counterIn.StoreName ?? counterIn.StoreId}");
                        }
                    }

                    // Who is signed in — rides the report.
                    if (u.CurrentUser.ValueKind == JsonValueKind.Null)
                        settings.CurrentUser = null;
                    else if (u.CurrentUser.ValueKind == JsonValueKind.Object)
                        settings.CurrentUser = JsonSerializer.Deserialize<CurrentUserInfo>(u.CurrentUser, Json);

                    // One save covers every change made above. A counter replaced by
                    // credentialsCleared or an explicit null is saved here too.
                    settings.Save();
                    // The printing-choice line is logged only when the request touched a printer
                    // field or sent uses. It lists just the keys of the uses that were sent.
                    if (u.Uses is { Count: > 0 } || u.BillPrinterId is not null || u.BillSize is not null || u.LabelPrinter is not null)
                        Log.Write($"PC printing choice → bill {settings.BillPrinterId ?? "-"} {settings.BillSize} · labels {settings.LabelPrinter ?? "-"}{(u.Uses is { Count: > 0 } ? " · " + string.Join(", ", u.Uses.Keys) : "")}");

                    // New credentials rebind the check-in; a counter change
                    // only needs a nudge.
                    if (credentialsChanged)
                        CheckIn?.Rebound();
                    else if (cloudChanged)
                        CheckIn?.Nudge();

                    // The reply reflects the saved state after the merge, not the request, so the
                    // panel sees any clamped or ignored entries.
                    await Write(res, 200, SettingsView(settings), origin, JsonNulls);
                    break;
                }

                case ("GET", "/printers"):
                    // Each installed printer name comes with whether it is a network queue. The
                    // default printer is sent separately under the reserved name "default".
                    await Write(res, 200, new {
                        all = HtmlPrinter.InstalledPrinters().Select(p => new { name = p.Name, networked = HtmlPrinter.IsNetworkQueue(p.Name) }),
                        @default = settings.DefaultPrinter,
                    }, origin);
                    break;

                case ("POST", "/print/html"):
                {
                    var job = JsonSerializer.Deserialize<PrintJob>(
                        await Body(req), Json);
                    // A missing body, a literal JSON null or blank HTML is a 400. A body that is
                    // not JSON throws and ends up as a 500 from the outer catch.
                    if (job is null || string.IsNullOrWhiteSpace(job.Html))
                    {
                        await Write(res, 400, new { ok = false, error = "html is required" }, origin);
                        break;
                    }
                    // The limit counts UTF-16 characters of the HTML string, not bytes on the
                    // wire.
                    if (job.Html.Length > 8_000_000)
                    {
                        await Write(res, 413, new { ok = false, error = "document too large" }, origin);
                        break;
                    }
                    // Recorded before printing starts, so the job counts even if printing fails.
                    Updater.MarkJob();
                    // The target name is the job's printer, else the PC default. When both are
                    // null, the profile filter below matches nothing and named is empty.
                    var winName = job.PrinterName ?? settings.DefaultPrinter;
                    // Every saved profile that stands for the named Windows
                    // printer gets a result line for this document.
                    var named = _raw.Profiles.All.Where(p =>
                        winName is not null
                            && (p.Transport is "driver" or "spooler" || Sharing.IsPeerSheet(p))
                            && string.Equals(p.Address, winName, StringComparison.OrdinalIgnoreCase)).ToList();
                    // A job that doesn't say takes the printer's own duplex
                    // switch; an explicit job duplex still wins.
                    if (job.Duplex is null)
                        job.Duplex = named.FirstOrDefault(Sharing.IsPeerSheet)?.Duplex;
                    // On failure, every matched profile records a failed result. The exception is
                    // rethrown so the outer catch logs it and answers 500.
                    try
                    {
                        await PrintHere(job, named);
                    }
                    catch
                    {
                        foreach (var p in named) PrintResults.Record(p.Id, false);
                        throw;
                    }
                    // Success is recorded only once PrintHere has completed. With no matching
                    // profiles, nothing is recorded at all.
                    foreach (var p in named) PrintResults.Record(p.Id, true);
                    await Write(res, 200, new { ok = true }, origin);
                    break;
                }

                case ("GET", "/network/printers"):
                {
                    // Printers other copies of FenneRa Print Utility are
                    // SHARING on the same network.
                    var found = await Sharing.FindAsync(settings.InstallId ?? "");
                    await Write(res, 200, new { ok = true, found }, origin);
                    break;
                }

                case ("GET", "/network/devices"):
                {
                    // EVERYTHING on the LAN that looks like a printer.
                    // Scanned on demand, never in the poll.
                    var found = await NetworkScan.FindAsync();
                    await Write(res, 200, new { ok = true, found }, origin);
                    break;
                }

                case ("POST", "/windows/printers"):
                {
                    try
                    {
                        // A URI like ms-settings:printers can only be opened through the shell, so
                        // UseShellExecute must be true. A launch failure becomes a 500 carrying
                        // the exception's message.
                        Process.Start(new ProcessStartInfo("ms-settings:printers") { UseShellExecute = true });
                        await Write(res, 200, new { ok = true }, origin);
                    }
                    catch (Exception ex)
                    {
                        await Write(res, 500, new { ok = false, error = ex.Message }, origin);
                    }
                    break;
                }

                case ("POST", "/windows/printers/add"):
                {
                    // Add a network printer to Windows by IP address and an
                    // optional display name.
                    var add = JsonSerializer.Deserialize<AddPrinterRequest>(await Body(req), Json);
                    // Only the IP is required. A missing name is passed on as an empty string.
                    if (add is null || string.IsNullOrWhiteSpace(add.Ip))
                    {
                        await Write(res, 400, new { ok = false, error = "ip is required" }, origin);
                        break;
                    }
                    // AddIpp runs on the thread pool, so its blocking work does not tie up this
                    // request's task.
                    var result = await Task.Run(() =>
                        WindowsPrinters.AddIpp(add.Ip.Trim(), add.Name ?? ""));
                    // Maps the outcome to a status: "ok" gives 200, "unsupported" gives 501, and
                    // any other outcome gives 500. The outcome string is also returned as is.
                    await Write(res, result.Outcome == "ok" ? 200 : result.Outcome == "unsupported" ? 501 : 500,
                        new { ok = result.Outcome == "ok", outcome = result.Outcome, name = result.Name, message = result.Message }, origin);
                    break;
                }

                case ("GET", "/devices"):
                    // Returns whatever the discovery list holds at the moment of the request.
                    await Write(res, 200, new { devices = Discovery.All() }, origin);
                    break;

                case ("GET", "/profiles"):
                {
                    // Serialized to a JsonNode array so each element can get an extra canShare
                    // property that the profile type does not carry.
                    var list = JsonSerializer.SerializeToNode(_raw.Profiles.All, Json)!.AsArray();
                    // canShare is the whole sharing policy in one boolean.
                    var all = _raw.Profiles.All;
                    // Pairs element i with all[i]. This relies on both reads of Profiles.All
                    // returning the profiles in the same order.
                    for (var i = 0; i < list.Count; i++) list[i]!["canShare"] = Sharing.Shareable(all[i]);
                    // The firewall is reported only when some profile is both marked shared and
                    // still shareable. It is "ok" or "blocked" once the state is known, and null
                    // otherwise.
                    var anyShared = all.Any(p => p.Shared && Sharing.Shareable(p));
                    await Write(res, 200, new
                    {
                        profiles = list,
                        languages = Languages.All,
                        // Unknown until the firewall state is known — never
                        // optimistic before.
                        firewall = anyShared
                            ? (Sharing.FirewallState is { } open
                                ? (open ? "ok" : "blocked") : null)
                            : null,
                    }, origin);
                    break;
                }

                case ("POST", "/profiles"):
                {
                    // The raw text is kept so the request can be checked below for whether it
                    // mentions sharing at all.
                    var body = await Body(req);
                    var patch = JsonSerializer.Deserialize<PrinterProfile>(body, Json);
                    // A body that parses to null, or lacks a name or address, is refused before
                    // any id is assigned.
                    if (patch is null || string.IsNullOrWhiteSpace(patch.Name) || string.IsNullOrWhiteSpace(patch.Address))
                    {
                        await Write(res, 400, new { ok = false, error = "name and address are required" }, origin);
                        break;
                    }
                    // A new id is the first 8 hex characters of a GUID, which fits the
                    // [A-Za-z0-9]+ pattern of the routes that take an id in the path.
                    if (string.IsNullOrWhiteSpace(patch.Id)) patch.Id = Guid.NewGuid().ToString("N").Substring(0, 8);

                    // Sharing state belongs to Share, not to Save — a form that
                    // never knew about sharing must not un-share a printer.
                    var before = _raw.Profiles.Get(patch.Id);
                    // When the JSON has no "shared" key, the saved Shared flag and SharePort are
                    // copied onto the patch. Upsert then keeps the printer's sharing state.
                    if (before is not null && !body.Contains("\"shared\"", StringComparison.OrdinalIgnoreCase))
                    { patch.Shared = before.Shared; patch.SharePort = before.SharePort; }

                    // The profile returned by Upsert is the one sent back. Sharing is re-applied
                    // after every save so any listener matches the saved list.
                    var prof = _raw.Profiles.Upsert(patch);
                    Sharing?.Apply();
                    await Write(res, 200, new { ok = true, profile = prof }, origin);
                    break;
                }

                case ("POST", "/print/receipt"):
                case ("POST", "/print/label"):
                {
                    // Receipts and labels share this branch. The path decides the role and whether
                    // the job prints as a bill.
                    var job = JsonSerializer.Deserialize<RawJob>(await Body(req), Json);
                    if (job is null || string.IsNullOrWhiteSpace(job.Html))
                    {
                        await Write(res, 400, new { ok = false, error = "html is required" }, origin);
                        break;
                    }
                    var role = path == "/print/label" ? "LABEL" : "BILL";
                    // An explicit profile wins (the saved printer's own size);
                    // otherwise fall back to whatever this PC holds for the role.
                    var prof = job.ProfileId is not null ? _raw.Profiles.Get(job.ProfileId) : _raw.Profiles.ForRole(role);
                    // Gives 404 both for an unknown profileId and for no profile holding the role.
                    // For example, /print/label with no label profile returns "no label printer is
                    // set up on this PC".
                    if (prof is null)
                    {
                        await Write(res, 404, new { ok = false, error = $"no {role.ToLowerInvariant()} printer is set up on this PC" }, origin);
                        break;
                    }
                    // The job is marked before printing. A print failure records a failed result
                    // for the profile and is rethrown to the outer catch.
                    Updater.MarkJob();
                    try
                    {
                        // The third argument is true only on the receipt path.
                        await _raw.PrintHtml(prof, job, role == "BILL");
                    }
                    catch
                    {
                        PrintResults.Record(prof.Id, false);
                        throw;
                    }
                    PrintResults.Record(prof.Id, true);
                    await Write(res, 200, new { ok = true, printer = prof.Name, language = prof.Language }, origin);
                    break;
                }

                case ("POST", "/drawer/open"):
                {
                    // DrawerPrinter picks the receipt printer, and 404 means no saved profile
                    // qualifies.
                    var prof = DrawerPrinter(settings);
                    if (prof is null)
                    {
                        await Write(res, 404, new { ok = false, error = "No receipt printer with a cash drawer on this PC" }, origin);
                        break;
                    }
                    Updater.MarkJob();
                    // Opens the drawer through the chosen profile and answers with its name.
                    await _raw.OpenDrawer(prof);
                    await Write(res, 200, new { ok = true, printer = prof.Name }, origin);
                    break;
                }

                case ("POST", "/print/languages/test"):
                {
                    var body = JsonSerializer.Deserialize<LanguageTestRequest>(await Body(req), Json);
                    // The same request type also serves /print/stop. Only transport and address
                    // are required, and the label fields are optional.
                    if (body is null
                        || string.IsNullOrWhiteSpace(body.Transport)
                        || string.IsNullOrWhiteSpace(body.Address))
                    {
                        await Write(res, 400, new { ok = false, error = "transport and address are required" }, origin);
                        break;
                    }

                    // The requested languages, or every known one.
                    var requested = body.Languages is { Length: > 0 } ? body.Languages : Languages.All;

                    // The label the test is laid out for; 203 dpi unless told.
                    var probe = new PrinterProfile
                    {
                        Transport = body.Transport,
                        Address = body.Address,
                        LabelW = body.LabelW,
                        LabelH = body.LabelH,
                        GapMm = body.GapMm,
                        Dpi = body.Dpi <= 0 ? 203 : body.Dpi,
                    };

                    // Each language gets one identifying test, sent in order with a 400 ms pause
                    // after each. Three languages hold the reply for about 1.2 seconds, and tested
                    // echoes the languages that were sent.
                    var tested = new List<string>();
                    foreach (var l in requested)
                    {
                        Transports.Send(body.Transport, body.Address, Languages.IdentifyingTest(l, probe));
                        tested.Add(l);
                        await Task.Delay(400);
                    }
                    await Write(res, 200, new { ok = true, tested }, origin);
                    break;
                }

                case ("POST", "/print/stop"):
                {
                    var body = JsonSerializer.Deserialize<LanguageTestRequest>(await Body(req), Json);
                    if (body is null || string.IsNullOrWhiteSpace(body.Transport) || string.IsNullOrWhiteSpace(body.Address))
                    {
                        await Write(res, 400, new { ok = false, error = "transport and address are required" }, origin);
                        break;
                    }
                    // Exactly one language named: stop that one; otherwise
                    // stop every label language.
                    var language = body.Languages is { Length: 1 } ? body.Languages[0] : null;
                    // A null language means the stop covers every label language. The log shows
                    // which one was meant.
                    Transports.Send(body.Transport, body.Address, Languages.Stop(language));
                    Log.Write($"stop → {body.Address} [{language ?? "label languages"}]");
                    await Write(res, 200, new { ok = true }, origin);
                    break;
                }

                case ("POST", "/print/test"):
                {
                    // The query parameter picks the printer. Without it, PrinterName stays null,
                    // so the print delegate chooses, and the page text shows the default printer's
                    // name or "default printer".
                    var printer = req.QueryString["printer"];
                    var name = printer ?? settings.DefaultPrinter ?? "default printer";
                    var html = TestPage(name);
                    // Only a saved peer sheet whose address equals the requested printer sends the
                    // page to another PC. Without a printer parameter, the list is empty and the
                    // page prints locally.
                    await PrintHere(new PrintJob { Html = html, PrinterName = printer, Title = "FenneRa test page" },
                        _raw.Profiles.All.Where(p => printer is not null
                            && Sharing.IsPeerSheet(p)
                            && string.Equals(p.Address, printer, StringComparison.OrdinalIgnoreCase)).ToList());
                    // Errors from printing the page go to the outer catch and come back as 500.
                    await Write(res, 200, new { ok = true }, origin);
                    break;
                }

                // Ids must be letters and digits only, so a path such as /profiles/a-b falls
                // through to the 404 default.
                case ("DELETE", var p) when Regex.IsMatch(p, @"^/profiles/([A-Za-z0-9]+)$"):
                {
                    var id = Regex.Match(p, @"^/profiles/([A-Za-z0-9]+)$").Groups[1].Value;
                    // Remove reports whether the id existed, which gives 200 or 404. Sharing is
                    // re-applied in either case.
                    var removed = _raw.Profiles.Remove(id);
                    Sharing?.Apply();
                    await Write(res, removed ? 200 : 404, new { ok = removed }, origin);
                    break;
                }

                // A POST alias for delete. It answers the same as the DELETE route.
                case ("POST", var p) when Regex.Match(p, @"^/profiles/([A-Za-z0-9]+)/delete$") is { Success: true } kd:
                {
                    var removed = _raw.Profiles.Remove(kd.Groups[1].Value);
                    Sharing?.Apply();
                    await Write(res, removed ? 200 : 404, new { ok = removed }, origin);
                    break;
                }

                case ("POST", var p) when Regex.Match(p, @"^/profiles/([A-Za-z0-9]+)/share$") is { Success: true } sp:
                {
                    // Checked first, so a missing Sharing gives 503 even for an unknown id.
                    if (Sharing is null) { await Write(res, 503, new { ok = false, error = "sharing is not running" }, origin); break; }

                    var prof = _raw.Profiles.Get(sp.Groups[1].Value);
                    if (prof is null) { await Write(res, 404, new { ok = false, error = "no such printer" }, origin); break; }
                    // Refused with 400 when the profile is not shareable. The message tells the
                    // user to add a network printer on each PC instead.
                    if (!Sharing.Shareable(prof))
                    {
                        await Write(res, 400, new { ok = false, error = "Only a printer cabled to this PC can be shared. This one is on the network — add it on the other PCs directly (Add printer → Find)." }, origin);
                        break;
                    }

                    var body = JsonSerializer.Deserialize<ShareRequest>(await Body(req), Json);
                    // A missing body or missing shared field means "share". Only an explicit false
                    // unshares.
                    var shared = body?.Shared ?? true;
                    string? fw = null;
                    if (shared)
                    {
                        // Sharing opens the firewall first, and fw carries its result into both
                        // the log and the reply. Unsharing leaves the firewall and the port number
                        // as they are.
                        fw = Sharing.EnsureFirewall();
                        prof.Shared = true;
                        prof.SharePort ??= Sharing.FreePort(prof.Id);   // keep it stable across toggles
                    }
                    else prof.Shared = false;

                    // The change is saved before Apply, so the sharing listeners are rebuilt from
                    // the updated profile.
                    _raw.Profiles.Upsert(prof);
                    Sharing.Apply();
                    Log.Write($"{(shared ? "shared" : "unshared")} {prof.Name}{(shared ? $" on port {prof.SharePort} (firewall {fw})" : "")}");
                    await Write(res, 200, new { ok = true, profile = prof, firewall = fw }, origin);
                    break;
                }

                case ("POST", var p) when Regex.Match(p, @"^/profiles/([A-Za-z0-9]+)/calibrate$") is { Success: true } cp:
                {
                    var prof = _raw.Profiles.Get(cp.Groups[1].Value);
                    if (prof is null) { await Write(res, 404, new { ok = false, error = "no such printer" }, origin); break; }
                    // Sends the calibration for the profile's own language, label size and gap
                    // over its saved transport and address.
                    Transports.Send(prof.Transport, prof.Address, Languages.Calibrate(prof.Language, prof));
                    Log.Write($"calibrate → {prof.Name} [{prof.Language} via {prof.Transport}] {prof.LabelW}×{prof.LabelH} mm gap {prof.GapMm} mm");
                    await Write(res, 200, new { ok = true }, origin);
                    break;
                }

                case ("POST", var p) when Regex.Match(p, @"^/profiles/([A-Za-z0-9]+)/test$") is { Success: true } tp:
                {
                    var prof = _raw.Profiles.Get(tp.Groups[1].Value);
                    if (prof is null) { await Write(res, 404, new { ok = false, error = "no such printer" }, origin); break; }
                    // Prints the raw test page for the profile. A failure becomes a 500 through
                    // the outer catch.
                    await _raw.TestPage(prof);
                    await Write(res, 200, new { ok = true }, origin);
                    break;
                }

                default:
                    // Reached by unknown paths and by known paths called with the wrong method.
                    await Write(res, 404, new { ok = false, error = "not found" }, origin);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Every exception from a route lands here. It is logged with its method and path and
            // sent back as a 500 carrying the exception's message.
            Log.Write($"{req.HttpMethod} {req.Url?.AbsolutePath}: {ex.Message}");
            // The write is wrapped because the response may already be closed or broken. A second
            // failure must not escape the request task.
            try { await Write(res, 500, new { ok = false, error = ex.Message }, origin); } catch { }
        }
    }

    /// <summary>
    /// One reply shape for reading and saving settings. uses is always an object, never null, and
    /// nulls are kept when written with JsonNulls.
    /// </summary>
    private object SettingsView(UtilitySettings s) => new
    {
        ok = true,
        machine = Environment.MachineName,
        billPrinterId = s.BillPrinterId,
        billSize = s.BillSize,
        labelPrinter = s.LabelPrinter,
        defaultPrinter = s.DefaultPrinter,
        uses = s.Uses ?? new Dictionary<string, string>(),
        installId = s.InstallId,
        registered = Registered(s),
        business = s.BusinessId,
        api = s.Api,
        counter = s.Counter,
        currentUser = s.CurrentUser,
        online = CheckIn?.Online ?? false,
        lastCheckIn = LastCheckIn(),
    };

    /// <summary>Whether this box holds an access key for the business server.</summary>
    private static bool Registered(UtilitySettings s) => !string.IsNullOrWhiteSpace(s.AccessKey);

    /// <summary>
    /// The last successful check-in with the server, as an ISO string.
    /// </summary>
    private string? LastCheckIn() => CheckIn?.LastOkUtc is { } at ? at.ToString("o") : null;

    /// <summary>
    /// The receipt printer this station opens the drawer on: an ESC/POS
    /// bill printer with a drawer, the chosen bill printer first.
    /// </summary>
    private PrinterProfile? DrawerPrinter(UtilitySettings s)
    {
        // A drawer printer must be a bill or both-roles profile, speak ESC/POS, have a drawer and
        // be raw.
        var ok = _raw.Profiles.All.Where(p =>
            p.Role is "BILL" or "BOTH" && p.Language == "ESCPOS" && p.Drawer && p.IsRaw).ToList();
        // The profile chosen as the bill printer wins when it qualifies. Otherwise the first
        // qualifying profile is used, and with none the result is null.
        return ok.FirstOrDefault(p => p.Id == s.BillPrinterId) ?? ok.FirstOrDefault();
    }

    /// <summary>
    /// A profile that is another PC's shared sheet printer gets the document
    /// sent there; anything else prints through this PC's own HTML printer.
    /// </summary>
    private Task PrintHere(PrintJob job, IReadOnlyList<PrinterProfile> named)
    {
        // The first peer sheet among the matched profiles takes the job. With no peer, the job
        // goes to the local print delegate.
        var peer = named.FirstOrDefault(Sharing.IsPeerSheet);
        if (peer is null) return _print(job);

        // The job's own duplex setting is kept. Only an unset value takes the peer printer's
        // setting.
        job.Duplex ??= peer.Duplex;
        Log.Write($"print \"{job.Title ?? "document"}\" → {peer.Name} on {peer.Address}");
        return Sharing.SendHtmlAsync(peer.Address, job);
    }

    // ── helpers ────────────────────────────────────────────────────

    private static async Task<string> Body(HttpListenerRequest req)
    {
        // Uses the request's declared encoding, or UTF-8 when none is given, and reads the whole
        // body into one string.
        using var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    private static async Task Write(HttpListenerResponse res, int status, object body,
        string? origin, JsonSerializerOptions? json = null)
    {
        // Status, content type and headers are all set before the first body byte, since they
        // cannot change once output starts.
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        // Re-sets the allowed origin so the page can read error replies too. Passing a null origin
        // leaves the header unset.
        if (origin is not null) res.Headers["Access-Control-Allow-Origin"] = origin;   // panel reads the verdict
        // Nulls are dropped unless the caller passes JsonNulls.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, json ?? Json);
        // The content length is set from the serialized bytes, so the reply is not sent in chunks.
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes);
        // Closing here ends the response, so each route calls Write once and then breaks.
        res.Close();
    }

    /// <summary>
    /// A $$ raw string keeps the CSS single braces literal, while {{ }} marks the interpolations.
    /// The printer name is HTML-encoded, and the time shown is the PC's local time.
    /// </summary>
    private static string TestPage(string printer) => $$"""
        <!doctype html><html><head><meta charset="utf-8"><style>
        @page { margin: 6mm; } body { font-family: Arial, sans-serif; font-size: 12pt; }
        h1 { font-size: 16pt; margin: 0 0 6pt; } .dim { color: #555; font-size: 10pt; }</style></head><body>
        <h1>FenneRa Print Utility</h1>
        <div>Test page — printed on <b>{{WebUtility.HtmlEncode(printer)}}</b></div>
        <div class="dim">{{DateTime.Now:dd MMM yyyy, hh:mm tt}} · utility {{Version}}</div>
        </body></html>
        """;
}
