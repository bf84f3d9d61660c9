// Stand-in for the FenneRa server, the apiBase MelraTia.exe checks in with: device keys and their
// counters, support sessions, their commands, shots and logs, all kept in memory and answered from
// there. The /operator routes are its own: a run or a test uses them to act as the FenneRa web app
// (give a key, set its counter, forget it) and as the technician (take the code, watch, ask for a
// SHOT or LOG). Start: dotnet run --project stubs/server -- --urls http://127.0.0.1:PORT
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var gate = new object();
var devices = new Dictionary<string, Device>();
var sessions = new Dictionary<string, Session>();
var serial = 0;

string? KeyOf(HttpRequest r) => r.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") && h.Length > 7 ? h[7..] : null;
async Task<JsonObject> Body(HttpRequest r) => (await JsonNode.ParseAsync(r.Body) as JsonObject) ?? new JsonObject();
Session? Live(string key) => sessions.Values.FirstOrDefault(s => s.Key == key && s.Live);
IResult Revoked() => Results.Json(new { code = "NB-B-CTR-1010", message = "This PC's access key is not known." }, statusCode: 401);

// ── what the device calls ──

app.MapPost("/api/devices/heartbeat", async (HttpRequest req) =>
{
    var body = await Body(req);
    lock (gate)
    {
        if (KeyOf(req) is not { } key || !devices.TryGetValue(key, out var d)) return Revoked();
        d.Heartbeats.Add(body);
        var results = new JsonObject();
        if (d.HasCounter) results["counter"] = d.Counter?.DeepClone();
        var s = Live(key);
        results["nextInSec"] = s is null ? 60 : 5;
        if (s is not null)
        {
            // A watch asks for one more frame on every knock until the last one is in.
            if (s.Watching && !s.Commands.Any(c => c.Id.StartsWith("watch-"))) s.Commands.Add(new Command($"watch-{++serial}", "SHOT"));
            results["support"] = new JsonObject
            {
                ["sessionId"] = s.Id, ["code"] = s.Code, ["expiresAt"] = s.ExpiresAt.ToString("o"), ["watching"] = s.Watching,
                ["technician"] = s.Technician is null ? null : new JsonObject { ["fullName"] = s.Technician },
                ["commands"] = new JsonArray(s.Commands.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["kind"] = c.Kind }).ToArray()),
            };
        }
        return Results.Json(new { results });
    }
});

app.MapPost("/api/devices/support/sessions", (HttpRequest req) =>
{
    lock (gate)
    {
        if (KeyOf(req) is not { } key || !devices.ContainsKey(key)) return Revoked();
        if (Live(key) is { } open) open.Live = false;
        string code;
        do code = Random.Shared.Next(100000, 1000000).ToString(); while (sessions.Values.Any(s => s.Live && s.Code == code));
        var s = new Session(Guid.NewGuid().ToString("N"), code, key, DateTime.UtcNow.AddMinutes(30));
        sessions[s.Id] = s;
        return Results.Json(new { results = new { sessionId = s.Id, code, expiresAt = s.ExpiresAt.ToString("o") } });
    }
});

// Stopping, a shot or a log for a session that is not this key's live one answers 409.
IResult? NotLive(HttpRequest req, string id, out Session s)
{
    s = sessions.GetValueOrDefault(id)!;
    if (KeyOf(req) is not { } key || !devices.ContainsKey(key)) return Revoked();
    return s is null || s.Key != key || !s.Live ? Results.Json(new { message = "This support session is over." }, statusCode: 409) : null;
}

app.MapPost("/api/devices/support/sessions/{id}/stop", (HttpRequest req, string id) =>
{
    lock (gate) { if (NotLive(req, id, out var s) is { } no) return no; s.Live = false; return Results.Json(new { ok = true }); }
});

app.MapPost("/api/devices/support/sessions/{id}/shots", async (HttpRequest req, string id) =>
{
    var body = await Body(req);
    lock (gate)
    {
        if (NotLive(req, id, out var s) is { } no) return no;
        s.Commands.RemoveAll(c => c.Id == (string?)body["commandId"]);
        foreach (var shot in body["shots"]!.AsArray())
            s.Shots.Add(new Shot((string)body["commandId"]!, (int)shot!["index"]!, (int)shot["width"]!, (int)shot["height"]!, Convert.FromBase64String((string)shot["jpeg"]!)));
        return Results.Json(new { ok = true });
    }
});

app.MapPost("/api/devices/support/sessions/{id}/log", async (HttpRequest req, string id) =>
{
    var body = await Body(req);
    lock (gate)
    {
        if (NotLive(req, id, out var s) is { } no) return no;
        s.Commands.RemoveAll(c => c.Id == (string?)body["commandId"]);
        s.Logs.Add(body);
        return Results.Json(new { ok = true });
    }
});

// ── the operator's own routes (stand-in only) ──

// Gives a key, or changes it: "counter" present sets it (an object, or null to unbind); absent
// leaves the answer without one.
app.MapPost("/operator/keys/{key}", async (HttpRequest req, string key) =>
{
    var body = await Body(req);
    lock (gate)
    {
        var d = devices.TryGetValue(key, out var known) ? known : devices[key] = new Device();
        if (body.ContainsKey("counter")) { d.HasCounter = true; d.Counter = body["counter"]?.DeepClone(); }
        return Results.Json(new { ok = true });
    }
});

app.MapDelete("/operator/keys/{key}", (string key) => { lock (gate) return Results.Json(new { ok = devices.Remove(key) }); });

app.MapGet("/operator/keys/{key}", (string key) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue(key, out var d)) return Results.NotFound();
        return Results.Json(new { heartbeats = d.Heartbeats.Count, last = d.Heartbeats.LastOrDefault(), session = Live(key)?.Id });
    }
});

app.MapGet("/operator/sessions/{id}", (string id) =>
{
    lock (gate)
    {
        if (!sessions.TryGetValue(id, out var s)) return Results.NotFound();
        return Results.Json(new
        {
            s.Code, live = s.Live, s.Technician, s.Watching, commands = s.Commands.Select(c => c.Id).ToList(),
            shots = s.Shots.Select(x => new { x.CommandId, x.Index, x.Width, x.Height, bytes = x.Jpeg.Length, jpeg = x.Jpeg.Length > 2 && x.Jpeg[0] == 0xFF && x.Jpeg[1] == 0xD8 }).ToList(),
            logs = s.Logs.ToList(),
        });
    }
});

// The technician takes the code, starts or stops a watch, or asks for a SHOT or LOG (an "id" of
// the operator's own may repeat an earlier one).
app.MapPost("/operator/sessions/{id}", async (HttpRequest req, string id) =>
{
    var body = await Body(req);
    lock (gate)
    {
        if (!sessions.TryGetValue(id, out var s)) return Results.NotFound();
        if (body["technician"] is { } who) s.Technician = (string?)who;
        if (body["watching"] is { } watching) s.Watching = (bool)watching;
        if (body["live"] is { } live) s.Live = (bool)live;
        string? command = null;
        if (body["kind"] is { } kind) s.Commands.Add(new Command(command = (string?)body["id"] ?? $"cmd-{++serial}", (string)kind!));
        return Results.Json(new { ok = true, command });
    }
});

app.Run();

sealed class Device
{
    public bool HasCounter;
    public JsonNode? Counter;
    public List<JsonObject> Heartbeats { get; } = [];
}

sealed record Command(string Id, string Kind);

sealed record Shot(string CommandId, int Index, int Width, int Height, byte[] Jpeg);

sealed class Session(string id, string code, string key, DateTime expiresAt)
{
    public string Id { get; } = id;
    public string Code { get; } = code;
    public string Key { get; } = key;
    public DateTime ExpiresAt { get; } = expiresAt;
    public string? Technician { get; set; }
    public bool Watching { get; set; }
    private bool _live = true;
    public bool Live { get => _live && DateTime.UtcNow < ExpiresAt; set => _live = value; }
    public List<Command> Commands { get; } = [];
    public List<Shot> Shots { get; } = [];
    public List<JsonObject> Logs { get; } = [];
}
