using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenneRa.PrintUtility.Tests;

/// <summary>The FenneRa server's stand-in (stubs/server, built by stubs/test.sh) on a free port.</summary>
public sealed class FenneRaServer : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http;
    public string Api { get; }

    public FenneRaServer()
    {
        var port = App.FreePort();
        _process = Repo.Start("dotnet", $"\"{Path.Combine(Repo.Root, "stubs/server/bin/Debug/net10.0/FenneRaServer.dll")}\" --urls http://127.0.0.1:{port}");
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        Api = $"http://127.0.0.1:{port}/api";
        // Any HTTP answer means the server is listening, even an error status for a key nobody
        // registered. Only a failed connection keeps the wait going.
        Wait.For(() => { try { return _http.GetAsync("operator/keys/none").Result.StatusCode.ToString(); } catch { return null; } }, "the FenneRa server");
    }

    public async Task<JsonNode?> Call(string method, string path, string? json = null)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), path) { Content = json is null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
        using var res = await _http.SendAsync(req);
        // A failing status answers null rather than throwing, so a missing key or session first
        // shows up at the caller's `!`.
        return res.IsSuccessStatusCode ? JsonNode.Parse(await res.Content.ReadAsStringAsync()) : null;
    }

    public void Dispose()
    {
        // Kill throws once the process has already exited. That is ignored so the client is still
        // disposed.
        try { _process.Kill(); } catch { }
        _http.Dispose();
    }
}

[Collection("app")]
public sealed class CheckInTests(App app, FenneRaServer server) : IClassFixture<FenneRaServer>, IAsyncLifetime
{
    /// <summary>
    /// Each test starts with no printer profiles in the shared app.
    /// </summary>
    public Task InitializeAsync() => app.ClearProfiles();

    public async Task DisposeAsync()
    {
        // Ends any session a test left running and blanks the key and API base, so the next test's
        // app starts unregistered.
        if (app.Field<SupportAgent>("_support").Current is not null) await app.Send("POST", "/support/stop", "");
        await app.Send("POST", "/settings", """{"accessKey":"","apiBase":""}""");
    }

    private async Task<JsonNode> Ping(Func<JsonNode, bool> when)
        => await Wait.Until(async () => (await app.Send("GET", "/ping")).Body is var b && when(b) ? b : null, "the ping");

    private async Task Register(string key, string server_json = "{}")
    {
        await server.Call("POST", "/operator/keys/" + key, server_json);
        await app.Send("POST", "/settings", $$"""{"apiBase":"{{server.Api}}","accessKey":"{{key}}"}""");
        // Online in the ping means a knock with this key has gone through.
        await Ping(p => (bool)p["online"]!);
    }

    private Task<string> Text(string item) => app.OnUi(() => Task.FromResult(app.Field<ToolStripMenuItem>(item).Text));

    [Fact]
    public async Task RegisteringKnocksAtOnceAndFollowsTheServersCounter()
    {
        await Register("k-counter", """{"counter":{"id":"c9","name":"Till 2","storeId":"s1","storeName":"Main"}}""");
        var ping = await Ping(p => p["counter"] is not null);
        // The server's counter "id" comes back in the ping as counterId.
        Assert.Equal(("c9", true), ((string?)ping["counter"]!["counterId"], (bool)ping["registered"]!));
        await Wait.Until(async () => await Text("_counterLine") == "Counter: Till 2 · Main" ? "" : null, "the tray's counter line");
        Assert.Equal("Online", await Text("_onlineLine"));

        // This counter leaves out the store fields. The StoreName checked below shows they are
        // kept from before, not cleared.
        await server.Call("POST", "/operator/keys/k-counter", """{"counter":{"id":"c9","name":"Till 3"}}""");
        await app.Send("POST", "/support/wake", "");
        // Read plainly: Load would save defaults over a file it catches half written.
        await Wait.Until(() => Task.FromResult(File.ReadAllText(UtilitySettings.FilePath).Contains("\"Till 3\"") ? "" : null), "the new name in settings.json");
        Assert.Equal("Main", UtilitySettings.Load().Counter.StoreName);

        // A null counter removes the counter, but the key stays registered.
        await server.Call("POST", "/operator/keys/k-counter", """{"counter":null}""");
        await app.Send("POST", "/support/wake", "");
        ping = await Ping(p => p["counter"] is null);
        Assert.True((bool)ping["registered"]!);
        Assert.Null(UtilitySettings.Load().Counter);
    }

    [Fact]
    public async Task CheckInCarriesThePrintersWithTheirLastResults()
    {
        var id = await app.Profile("""{"name":"Office","transport":"spooler","address":"Office_A4","language":"DRIVER"}""");
        Assert.Equal(200, (await app.Send("POST", "/print/html", """{"html":"<p>x</p>","printerName":"Office_A4"}""")).Status);
        // The print happened before registering, so the very first check-in already carries its
        // result.
        await Register("k-printers");
        var printer = (await server.Call("GET", "/operator/keys/k-printers"))!["last"]!["printers"]!.AsArray().Single()!;
        Assert.Equal((id, "OK"), ((string?)printer["id"], (string?)printer["last"]));
        Assert.NotNull((string?)printer["lastAt"]);
    }

    [Fact]
    public async Task AKeyTheServerForgotIsForgottenHereWithItsCounter()
    {
        await Register("k-revoked", """{"counter":{"id":"c1"}}""");
        await Ping(p => p["counter"] is not null);
        // Once the key is gone on the server, the next knock drops both the key and the counter
        // from the saved settings.
        await server.Call("DELETE", "/operator/keys/k-revoked");
        await app.Send("POST", "/support/wake", "");
        await Ping(p => !(bool)p["registered"]!);
        var saved = UtilitySettings.Load();
        Assert.Null(saved.AccessKey);
        Assert.Null(saved.Counter);
    }

    [Fact]
    public async Task AnUnreachableServerIsAskedLessAndLessOften()
    {
        await server.Call("POST", "/operator/keys/k-ladder", "{}");
        // A fresh free port with nothing listening, so every knock fails to connect.
        var s = new UtilitySettings { AccessKey = "k-ladder", InstallId = "ladder", ApiBase = $"http://127.0.0.1:{App.FreePort()}/api" };
        var checkIn = new CheckIn(() => s, new ProfileStore());
        // KnockAsync is private. It answers the seconds until the next knock.
        var knock = typeof(CheckIn).GetMethod("KnockAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Task<int> Knock() => (Task<int>)knock.Invoke(checkIn, null)!;

        // Failures back off 60, 120, 300 and then stay at 300.
        Assert.Equal([60, 120, 300, 300], [await Knock(), await Knock(), await Knock(), await Knock()]);
        Assert.False(checkIn.Online);
        s.ApiBase = server.Api;
        // One answer puts it back online and resets the wait to 60.
        Assert.Equal(60, await Knock());
        Assert.True(checkIn.Online);
        s.ApiBase = $"http://127.0.0.1:{App.FreePort()}/api";
        // The first failure after a success starts again at 60 rather than where the ladder left
        // off.
        Assert.Equal(60, await Knock());
    }

    [Fact]
    public async Task SupportStartsFromTheTrayShowsItsCodeAndIsRefusedWithoutAKey()
    {
        var (status, body) = await app.Send("POST", "/support/start", "");
        Assert.Equal(409, status);
        Assert.Equal("This PC is not set up with FenneRa yet. Open FenneRa on this PC → Settings → Printers first.", (string?)body["error"]);

        await Register("k-support");
        // Menu items are clicked on the UI thread.
        await app.OnUi(() => { app.Field<ToolStripMenuItem>("_supportStart").PerformClick(); return Task.FromResult(0); });
        var code = (string)(await Ping(p => p["support"] is not null))["support"]!["code"]!;
        var session = (string)(await server.Call("GET", "/operator/keys/k-support"))!["session"]!;
        var window = await Wait.Until(() => Task.FromResult(typeof(SupportAgent).GetField("_window", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app.Field<SupportAgent>("_support")) as Form), "the support window");
        Assert.Contains(await app.OnUi(() => Task.FromResult(window.Controls.Cast<Control>().Select(c => c.Text).ToList())), t => t == "Code " + code);

        await server.Call("POST", "/operator/sessions/" + session, """{"technician":"Anna Berg","watching":true}""");
        await app.Send("POST", "/support/wake", "");
        // The support node can be there before watching turns true, so the wait is on watching
        // itself.
        var support = (await Ping(p => (bool?)p["support"]?["watching"] == true))["support"]!;
        // Only the first word of the technician's name is shown.
        Assert.Equal("Anna", (string?)support["technician"]);
        Assert.Equal($"Anna is watching this screen · code {code}", await Text("_supportLine"));
    }

    [Fact]
    public async Task ShotAndLogGoUpOncePerCommand()
    {
        await Register("k-commands");
        var session = (string)(await app.Send("POST", "/support/start", "")).Body["sessionId"]!;
        await server.Call("POST", "/operator/sessions/" + session, """{"kind":"SHOT","id":"c1"}""");
        await server.Call("POST", "/operator/sessions/" + session, """{"kind":"LOG"}""");
        await app.Send("POST", "/support/wake", "");

        var state = await Wait.Until(async () => await server.Call("GET", "/operator/sessions/" + session) is { } st && st["logs"]!.AsArray().Count == 1 && st["shots"]!.AsArray().Count == 1 ? st : null, "the uploads");
        var shot = state["shots"]![0]!;
        Assert.Equal(("c1", 1280, 1024, true), ((string?)shot["commandId"], (int)shot["width"]!, (int)shot["height"]!, (bool)shot["jpeg"]!));
        var log = state["logs"]![0]!;
        Assert.Contains("support: session " + (string?)state["code"], (string?)log["tail"]);
        Assert.Equal(("2.5.0", "yes"), ((string?)log["info"]!["utilityVersion"], (string?)log["info"]!["registered"]));

        // The same command id again is not run again.
        var knocks = (int)(await server.Call("GET", "/operator/keys/k-commands"))!["heartbeats"]!;
        await server.Call("POST", "/operator/sessions/" + session, """{"kind":"SHOT","id":"c1"}""");
        await app.Send("POST", "/support/wake", "");
        // At least two more knocks, so one of them surely began after the repeated command was
        // posted.
        await Wait.Until(async () => (int)(await server.Call("GET", "/operator/keys/k-commands"))!["heartbeats"]! > knocks + 1 ? "" : null, "two more knocks");
        Assert.Single((await server.Call("GET", "/operator/sessions/" + session))!["shots"]!.AsArray());
    }

    [Fact]
    public async Task StopFromTheApiTheTrayOrTheWindowEndsTheSessionOnTheServer()
    {
        await Register("k-stop");
        var support = app.Field<SupportAgent>("_support");
        // Each way of stopping runs against a new session of its own.
        Func<Task>[] stops =
        [
            () => app.Send("POST", "/support/stop", ""),
            () => app.OnUi(() => { app.Field<ToolStripMenuItem>("_supportStop").PerformClick(); return Task.FromResult(0); }),
            () => app.OnUi(() =>
            {
                var window = (Form)typeof(SupportAgent).GetField("_window", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(support)!;
                window.Controls.OfType<Button>().Single(b => b.Text == "Stop").PerformClick();
                return Task.FromResult(0);
            }),
        ];
        foreach (var stop in stops)
        {
            var session = (string)(await app.Send("POST", "/support/start", "")).Body["sessionId"]!;
            await Ping(p => p["support"] is not null);
            await stop();
            // The session must end on the server, not only here. The wait goes on while the server
            // still says live.
            await Wait.Until(async () => (bool)(await server.Call("GET", "/operator/sessions/" + session))!["live"]! ? null : "", "the session to end");
            // A knock already on its way may still bring the session back once; the next one ends it.
            await Wait.Until(() => Task.FromResult(support.Current is null ? "" : null), "the session to end here");
        }
    }

    [Fact]
    public async Task AShotTheServerRefusesWith409TakesTheSessionDownAndOneThatEndedHereKeepsItsWindowHidden()
    {
        await server.Call("POST", "/operator/keys/k-409", "{}");
        var s = new UtilitySettings { AccessKey = "k-409", ApiBase = server.Api };
        // The agent uses the app's own UI context, and its callback does nothing.
        var agent = new SupportAgent(() => s, app.Field<SynchronizationContext>("_ui"), (_, _) => { });
        // A null answer means the session started.
        Assert.Null(await agent.StartAsync());
        var session = agent.Current!;
        // The server now counts the session as over, so the shot asked for below is refused with
        // 409.
        await server.Call("POST", "/operator/sessions/" + session.SessionId, """{"live":false}""");

        using var answer = JsonDocument.Parse($$"""{"sessionId":"{{session.SessionId}}","code":"{{session.Code}}","commands":[{"id":"late","kind":"SHOT"}]}""");
        // Clone copies the element out of the document, which is disposed at the end of the scope
        // while the agent may still use it.
        agent.Apply(answer.RootElement.Clone());
        await Wait.Until(() => Task.FromResult(agent.Current is null ? "" : null), "the session to be taken down");
        Assert.Contains("support: screenshot refused — This support session is over.", File.ReadAllText(UtilitySettings.LogPath));

        // The session ends here while its shot goes up: the shot still lands, the window stays down.
        Assert.Null(await agent.StartAsync());
        session = agent.Current!;
        using var during = JsonDocument.Parse($$"""{"sessionId":"{{session.SessionId}}","code":"{{session.Code}}","commands":[{"id":"during","kind":"SHOT"}]}""");
        agent.Apply(during.RootElement.Clone());
        // A null answer ends the session here while the shot from the line before is still going
        // up.
        agent.Apply(null);
        await Wait.Until(async () => (await server.Call("GET", "/operator/sessions/" + session.SessionId))!["shots"]!.AsArray().Count == 1 ? "" : null, "the shot");
        // Gives a late show of the window time to happen before it is checked.
        await Task.Delay(500);
        var window = (Form)typeof(SupportAgent).GetField("_window", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(agent)!;
        Assert.False(await app.OnUi(() => Task.FromResult(window.Visible)));
    }
}
