using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace FenneRa.PrintUtility.Tests;

[Collection("app")]
public sealed class ServerTests(App app)
{
    [Fact]
    public async Task PingNamesTheAppAndThisBuild()
    {
        var (status, body) = await app.Send("GET", "/ping");
        Assert.Equal(200, status);
        Assert.Equal("FenneRa Print Utility", (string?)body["app"]);
        // The same build version is what UpdateTests and ProcessTests expect as "2.5.0".
        Assert.Equal("2.5.0", (string?)body["version"]);
        Assert.Equal(app.Port, (int)body["port"]!);
    }

    [Fact]
    public async Task SettingsPatchKeepsOnlyWhatWasSentAndSurvivesARestart()
    {
        var (status, body) = await app.Send("POST", "/settings", """
            {"billPrinterId":"p1","billSize":"80","labelPrinter":"p2","uses":{"kot":"p3","bar":"p4"},
             "counter":{"counterId":"c1","name":"Front","storeName":"Main"},"currentUser":{"id":"u1","name":"Anna"},
             "apiBase":"http://127.0.0.1:9/api","accessKey":"key-1"}
            """);
        Assert.Equal(200, status);
        Assert.True((bool)body["registered"]!);
        Assert.Equal("http://127.0.0.1:9/api", (string?)body["api"]);

        // A later patch names one use only: the rest stays, and an empty value removes that use.
        (_, body) = await app.Send("PUT", "/settings", """{"uses":{"bar":""}}""");
        Assert.Equal("p3", (string?)body["uses"]!["kot"]);
        Assert.Null(body["uses"]!["bar"]);
        Assert.Equal("Front", (string?)body["counter"]!["name"]);

        var saved = UtilitySettings.Load();
        // The values are read back from disk, not from the response.
        Assert.Equal(("p1", "80", "p2", "key-1"), (saved.BillPrinterId, saved.BillSize, saved.LabelPrinter, saved.AccessKey));
        Assert.Equal("c1", saved.Counter.CounterId);
        Assert.Equal("Anna", saved.CurrentUser.Name);

        // An empty key unregisters this PC and drops its counter; a null user clears the user.
        (_, body) = await app.Send("POST", "/settings", """{"accessKey":"","currentUser":null,"apiBase":""}""");
        Assert.False((bool)body["registered"]!);
        Assert.Null(body["counter"]);
        Assert.Null(body["currentUser"]);
        // An empty apiBase falls back to the default.
        Assert.Equal(UtilitySettings.DefaultApiBase, (string?)body["api"]);

        // A file cut short is kept aside at the next start, before its defaults are saved over it.
        // Copies an earlier test's Load caught half written go first.
        foreach (var stale in Directory.GetFiles(UtilitySettings.Dir, "settings.json.*.unread")) File.Delete(stale);
        var text = File.ReadAllText(UtilitySettings.FilePath);
        // Half of the JSON text cannot be parsed.
        File.WriteAllText(UtilitySettings.FilePath, text[..(text.Length / 2)]);
        UtilitySettings.Load();
        var kept = Directory.GetFiles(UtilitySettings.Dir, "settings.json.*.unread").Single();
        Assert.Equal(text[..(text.Length / 2)], File.ReadAllText(kept));
        File.Delete(kept);
        // The full file is put back for later tests.
        File.WriteAllText(UtilitySettings.FilePath, text);
    }

    [Theory]
    [InlineData("""{"counter":{"name":"no id"}}""", "counter.counterId is required")]
    [InlineData("""{"counter":"c1"}""", "counter must be an object or null")]
    [InlineData("""{"currentUser":"Anna"}""", "currentUser must be an object or null")]
    public async Task SettingsRefusesAMalformedCounterOrUser(string json, string error)
    {
        var (status, body) = await app.Send("POST", "/settings", json);
        Assert.Equal(400, status);
        Assert.Equal(error, (string?)body["error"]);
    }

    [Fact]
    public async Task ProfilesAreSavedKeepTheirSharingAndAreDeleted()
    {
        var id = await app.Profile("""{"name":"Bar","transport":"tcp","address":"10.0.0.9","language":"ESCPOS","role":"BILL","shared":true,"sharePort":9175}""");
        // A form that never knew about sharing saves the printer again.
        await app.Profile($$"""{"id":"{{id}}","name":"Bar 2","transport":"tcp","address":"10.0.0.9","language":"ESCPOS","role":"BILL"}""");

        var (_, list) = await app.Send("GET", "/profiles");
        var p = list["profiles"]!.AsArray().Single(x => (string?)x!["id"] == id)!;
        // canShare is false even though the profile is shared.
        Assert.Equal(("Bar 2", true, 9175, false), ((string?)p["name"], (bool)p["shared"]!, (int)p["sharePort"]!, (bool)p["canShare"]!));
        Assert.Equal("Bar 2", new ProfileStore().Get(id)?.Name);

        // A profile without an address is refused.
        Assert.Equal(400, (await app.Send("POST", "/profiles", """{"name":"no address"}""")).Status);
        Assert.Equal(200, (await app.Send("POST", $"/profiles/{id}/delete")).Status);
        // The profile was already deleted by the POST, so DELETE finds nothing.
        Assert.Equal(404, (await app.Send("DELETE", $"/profiles/{id}")).Status);
        Assert.Null(new ProfileStore().Get(id));

        // A file cut short is kept aside when the printers read from it are next saved.
        File.WriteAllText(Path.Combine(UtilitySettings.Dir, "printers.json"), """[{"id":"till","na""");
        // Upsert reads the cut file, then saves over it. The unreadable copy must survive that
        // save.
        new ProfileStore().Upsert(new PrinterProfile { Name = "Bar" });
        var kept = Directory.GetFiles(UtilitySettings.Dir, "printers.json.*.unread").Single();
        Assert.Equal("""[{"id":"till","na""", File.ReadAllText(kept));
        File.Delete(kept);
    }

    [Fact]
    public async Task PrintersSayWhichQueuesGoOutOverTheNetworkAndAnAddressFindsOnlyItsOwnQueue()
    {
        // The Port value decides "networked". An IP_ port counts as networked; the spaced,
        // comma-separated local ports do not.
        const string key = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
        using (var k = Registry.LocalMachine.CreateSubKey(key + "Office_A4")) k.SetValue("Port", "IP_10.1.2.34");
        using (var k = Registry.LocalMachine.CreateSubKey(key + "Receipt_Raw")) k.SetValue("Port", " nul:, USB001");
        try
        {
            var (_, body) = await app.Send("GET", "/printers");
            var all = body["all"]!.AsArray().ToDictionary(p => (string)p!["name"]!, p => (bool)p!["networked"]!);
            Assert.True(all["Office_A4"]);
            Assert.False(all["Receipt_Raw"]);

            // Adding a printer Windows already has at that address adds nothing; a shorter address
            // is another printer, which only PowerShell could add (there is none here).
            var add = await app.Send("POST", "/windows/printers/add", """{"ip":"10.1.2.34","name":"Front"}""");
            Assert.Equal((200, "Office_A4"), (add.Status, (string?)add.Body["name"]));
            add = await app.Send("POST", "/windows/printers/add", """{"ip":"10.1.2.3","name":"Front"}""");
            Assert.Equal((500, "declined"), (add.Status, (string?)add.Body["outcome"]));
        }
        finally
        {
            // The keys are removed even when an assertion fails, so other tests see no made-up
            // ports.
            Registry.LocalMachine.DeleteSubKeyTree(key + "Office_A4");
            Registry.LocalMachine.DeleteSubKeyTree(key + "Receipt_Raw");
        }
    }
}
