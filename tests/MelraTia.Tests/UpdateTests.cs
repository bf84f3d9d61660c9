using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace FenneRa.PrintUtility.Tests;

/// <summary>The repository's own files: the builds stubs/test.sh makes and the stand-ins.</summary>
internal static class Repo
{
    public static readonly string Root = Find();

    private static string Find()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>MelraTia.exe as built (null), or built with another Version.</summary>
    public static string Build(string? version = null) => Path.Combine(Root, "src/bin", version ?? "Debug/net48", "MelraTia.exe");

    public static Process Start(string program, string args)
        => Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false })!;
}

/// <summary>The update host's stand-in (stubs/updates) on updates.example:443, serving a build.</summary>
public sealed class UpdateHost : IDisposable
{
    private readonly Process _process = Repo.Start("dotnet", $"\"{Path.Combine(Repo.Root, "stubs/updates/bin/Debug/net10.0/UpdateHost.dll")}\" --build \"{Repo.Build()}\"");
    private readonly HttpClient _http = new();

    /// <summary>
    /// Blocks until the manifest can be fetched. Failures become null, which Wait.For retries.
    /// </summary>
    public UpdateHost() => Wait.For(() => { try { return _http.GetStringAsync(Updater.ManifestUrl).Result; } catch { return null; } }, "the update host");

    /// <summary>
    /// A null sha256 or manifest is sent as JSON null.
    /// </summary>
    public Task Serve(string build, string? sha256 = null, string? manifest = null)
        => _http.PostAsync("https://updates.example/operator/build", new StringContent(
            System.Text.Json.JsonSerializer.Serialize(new { path = build, sha256, manifest }), Encoding.UTF8, "application/json"));

    public void Dispose()
    {
        // Kill throws if the host already exited. Cleanup goes on regardless.
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        _http.Dispose();
    }
}

/// <summary>
/// One UpdateHost is shared by all tests in this class.
/// </summary>
[Collection("app")]
public sealed class UpdaterTests(App app, UpdateHost host) : IClassFixture<UpdateHost>
{
    /// <summary>
    /// With silent off, the outcome message is returned to compare.
    /// </summary>
    private Task<string> Check() => app.OnUi(() => app.Field<Updater>("_updater").CheckAndApplyAsync(silent: false));

    private Task Click(string item) => app.OnUi(() =>
    {
        app.Field<NotifyIcon>("_tray").ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item).PerformClick();
        return Task.FromResult(0);
    });

    [Fact]
    public async Task UpdateDecisionsAgainstTheHost()
    {
        // Automatic updates off: a poll does not check. On: the first poll does.
        var updater = app.Field<Updater>("_updater");
        await app.Send("GET", "/ping");
        // Gives a poll time to check if it were going to. With auto-update off, Latest must still
        // be null.
        await Task.Delay(1000);
        Assert.Null(updater.Latest);
        await Click("Update automatically");
        Assert.True(UtilitySettings.Load().AutoUpdate);
        await app.Send("GET", "/ping");
        Wait.For(() => updater.Latest, "the nudged check");
        await Click("Update automatically");
        Assert.False(UtilitySettings.Load().AutoUpdate);

        // A manifest whose version is "soon" and whose checksum is empty is rejected as malformed.
        await host.Serve(Repo.Build(), manifest: """{"version":"soon","url":"https://updates.example/printSetup/MelraTia.exe","sha256":""}""");
        Assert.Equal("The update manifest is malformed.", await Check());

        await host.Serve(Repo.Build("2.6.0"), sha256: new string('0', 64));
        Assert.Equal("The downloaded update did not match its checksum — not installed.", await Check());
        Assert.Equal("failed", updater.State);

        // With a print job marked, a newer build is held back until printing finishes.
        Updater.MarkJob();
        await host.Serve(Repo.Build("2.6.0"));
        Assert.Equal("Waiting for printing to finish, then updating.", await Check());
        Assert.Equal("waiting", updater.State);

        // The same version as the running build leaves nothing to do.
        await host.Serve(Repo.Build());
        Assert.Equal("You have the latest version (2.5.0).", await Check());
        Assert.Equal("idle", updater.State);
    }

    [Fact]
    public async Task StartWithWindowsSetsAndRemovesTheRunKeyAndTheLogonTask()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        var task = "/var/lib/fennera/tasks/FenneRa Print Utility.xml";
        await Click("Start with Windows");
        Assert.True(UtilitySettings.Load().AutoStart);
        // The task file is UTF-16, so it is read with Encoding.Unicode.
        var command = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(task, Encoding.Unicode), "<Command>(.+)</Command>").Groups[1].Value;
        // The Run key holds the task's command, wrapped in quotes.
        Assert.Equal("\"" + command + "\"", Registry.CurrentUser.OpenSubKey(run)!.GetValue("MelraTia"));

        await Click("Start with Windows");
        Assert.False(UtilitySettings.Load().AutoStart);
        Assert.Null(Registry.CurrentUser.OpenSubKey(run)!.GetValue("MelraTia"));
        Assert.False(File.Exists(task));
    }
}

/// <summary>Copies of the program as processes of their own, on the runtime named MelraTia
/// (stubs/setup.sh), installing into a scratch folder (XDG_DATA_HOME), serving a port of their own.</summary>
[CollectionDefinition("processes")]
public sealed class ProcessCollection { }

[Collection("processes")]
public sealed class ProcessTests : IDisposable
{
    private const string Runtime = "/usr/local/lib/fennera/MelraTia";
    /// <summary>
    /// A folder unique to each test instance, so installs never meet.
    /// </summary>
    private readonly string _scratch = Path.Combine(Path.GetTempPath(), "fennera-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly int _port = App.FreePort();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };

    public ProcessTests()
    {
        // Set before Load and before any copy starts, so the started copies inherit it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _scratch);
        var s = UtilitySettings.Load();
        (s.Port, s.AutoUpdate) = (_port, false);
        s.Save();
    }

    private string InstalledExe => Path.Combine(_scratch, "FenneRa/PrintUtility/app/MelraTia.exe");

    /// <summary>
    /// Any failure, including no copy listening yet, reads as null.
    /// </summary>
    private string? Version() { try { return System.Text.Json.Nodes.JsonNode.Parse(_http.GetStringAsync($"http://127.0.0.1:{_port}/ping").Result)!["version"]!.ToString(); } catch { return null; } }

    /// <summary>
    /// Wait.For stops on a non-null value, so a match returns "".
    /// </summary>
    private void Serving(string version) => Wait.For(() => Version() == version ? "" : null, "version " + version + " on the port");

    private static Process Run(string exe, string args = "") => Repo.Start(Runtime, $"\"{exe}\" {args}");

    private static void Exits(Process p, int seconds) => Assert.True(p.WaitForExit(seconds * 1000), "the copy did not exit");

    private string Download(string build)
    {
        var file = Path.Combine(_scratch, "Downloads", "MelraTia.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.Copy(build, file, true);
        return file;
    }

    [Fact]
    public void SelfInstallCopiesItselfStartsThatCopyAndThenSaysAlreadyInstalled()
    {
        var download = Download(Repo.Build());
        // The downloaded file installs, starts the installed copy and exits.
        Exits(Run(download), 60);
        Assert.Equal(File.ReadAllBytes(download), File.ReadAllBytes(InstalledExe));
        Serving("2.5.0");
        Assert.Contains($"self-install: 2.5.0 copied to {InstalledExe} from {download}", File.ReadAllText(UtilitySettings.LogPath));

        Exits(Run(download), 60);
        Assert.Contains("self-install: 2.5.0 already installed, this file is 2.5.0 — not replacing", File.ReadAllText(UtilitySettings.LogPath));
        Serving("2.5.0");
    }

    [Fact]
    public void UpdateHandsOverToTheNewerBuildWhichInstallsItself()
    {
        using var host = new UpdateHost();
        // The silent install must also exit within 30 seconds.
        Exits(Run(Download(Repo.Build()), "--silent"), 30);
        Serving("2.5.0");

        host.Serve(Repo.Build("2.6.0")).Wait();
        Assert.Equal(200, (int)_http.PostAsync($"http://127.0.0.1:{_port}/update", new StringContent("")).Result.StatusCode);
        Serving("2.6.0");
        Assert.Equal(File.ReadAllBytes(Repo.Build("2.6.0")), File.ReadAllBytes(InstalledExe));
        // Null means "not yet", so this waits until the leftover update file is gone.
        Wait.For(() => File.Exists(Path.Combine(Path.GetDirectoryName(InstalledExe)!, "MelraTia.update.exe")) ? null : "", "the leftover to go");
    }

    [Fact]
    public void ASecondCopyStandsDownAndAnOlderOneIsReplaced()
    {
        var first = Run(Repo.Build(), "--portable");
        Serving("2.5.0");
        // A second copy of the same version exits, and the first keeps serving.
        Exits(Run(Repo.Build(), "--portable"), 30);
        Assert.False(first.HasExited);
        first.Kill();
        first.WaitForExit(5000);

        var older = Run(Repo.Build("2.4.0"), "--portable");
        Serving("2.4.0");
        // A newer copy takes the port, and the older one must exit.
        Run(Repo.Build(), "--portable");
        Serving("2.5.0");
        Assert.True(older.WaitForExit(5000));
    }

    public void Dispose()
    {
        // Kills every MelraTia process, including installed copies these tests did not start
        // directly.
        foreach (var p in Process.GetProcessesByName("MelraTia")) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        try { Directory.Delete(_scratch, true); } catch { }
        File.Delete(UtilitySettings.FilePath);
        _http.Dispose();
    }
}
