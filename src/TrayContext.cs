/*
 * Builds the utility's services, starts the local print server and keeps the tray icon and menu in
 * step with check-in and support state. The services share one settings object through a `() =>
 * _settings` accessor, so a setting changed from the menu is seen on their next read. If the
 * server cannot bind its port, a `/ping` probe decides the outcome: an older copy is closed and
 * the start retried, a same-or-newer copy makes this one exit quietly, and anything else shows an
 * error box. Background workers start only once the server is listening. `AutoStart` keeps both a
 * per-user Run value and a scheduled logon task.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FenneRa.PrintUtility;

/// <summary>
/// The small tray-app face: printer picker, auto-start switch, and a balloon when something
/// goes wrong — all a busy cashier needs.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    readonly NotifyIcon _tray;
    readonly HtmlPrinter _printer;
    /// <summary>
    /// Not readonly because a second server replaces it when the start is retried after an older
    /// copy is closed.
    /// </summary>
    PrintServer _server;
    readonly RawPrinting _raw;
    readonly Sharing _sharing;
    readonly Updater _updater;
    readonly CheckIn _checkIn;
    readonly SupportAgent _support;
    /// <summary>
    /// Created in BuildMenu, so ShowCounter checks each for null before touching it.
    /// </summary>
    ToolStripMenuItem? _counterLine, _onlineLine, _supportLine, _supportStart, _supportStop;
    const string NotRegistered = "Not registered with FenneRa — open FenneRa on this PC → Settings → Printers";
    UtilitySettings _settings;
    /// <summary>
    /// Captured on the constructor thread; tray updates and webview printing are posted here from
    /// other threads.
    /// </summary>
    readonly SynchronizationContext _ui;

    public TrayContext()
    {
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _settings = UtilitySettings.Load();
        AutoStart.Apply(_settings.AutoStart);

        _printer = new HtmlPrinter();
        _raw = new RawPrinting(_printer, _ui);
        // Given an accessor rather than a copy of the settings, so later menu changes reach it.
        _checkIn = new CheckIn(() => _settings, _raw.Profiles);
        // The balloon is posted to the UI thread and any failure is swallowed; the
        // null-conditional covers a call that arrives before the tray icon is created further
        // down.
        _support = new SupportAgent(() => _settings, _ui, (title, text) => _ui.Post(_ =>
        {
            try { _tray?.ShowBalloonTip(4000, title, text, ToolTipIcon.Info); } catch { }
        }, null)) { Wake = () => _checkIn.Nudge() };
        // CheckIn and SupportAgent refer to each other, so this link can only be set once both
        // exist.
        _checkIn.Support = _support;
        _sharing = new Sharing(_raw, () => _settings, PrintOnUiThread);
        _server = new PrintServer(_settings.Port, PrintOnUiThread, () => _settings, _raw) { CheckIn = _checkIn, Sharing = _sharing, Support = _support };
        // Updater is handed Exit as its callback for closing the app.
        _updater = new Updater(() => _settings, Exit);
        _server.Updater = _updater;

        _tray = new NotifyIcon
        {
            Icon = SystemIcons.Application, Text = "FenneRa Print Utility", Visible = true,
            ContextMenuStrip = BuildMenu(),
        };
        // The clone outlives the disposed extracted icon; on any failure the stock application
        // icon stays.
        try
        {
            using var mine = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
            if (mine != null) _tray.Icon = (Icon)mine.Clone();
        }
        catch { }
        // The filters are tried in order: TakeOverPort can close other copies, so it runs first,
        // and NewerCopyServes probes the port again only if that declined.
        try { _server.Start(); }
        catch (Exception ex) when (TakeOverPort(ex))
        {
            // the port was held by an older copy, which has been closed — try again
            _server = new PrintServer(_settings.Port, PrintOnUiThread, () => _settings, _raw) { CheckIn = _checkIn, Updater = _updater, Sharing = _sharing, Support = _support };
            try { _server.Start(); }
            catch (Exception ex2)
            {
                Log.Write("could not start after closing the older copy: " + ex2.Message);
                // Still inside the constructor, so Exit ends the process with Environment.Exit
                // rather than ExitThread.
                Exit(); return;
            }
        }
        catch (Exception ex) when (NewerCopyServes())
        {
            // someone else on the port is same-or-newer — not a failure, just stand down quietly
            Log.Write("not starting: a same-or-newer copy already serves the port (" + ex.Message + ")");
            Exit(); return;
        }
        catch (Exception ex)
        {
            Log.Write("could not start: " + ex.Message);
            MessageBox.Show($"FenneRa Print Utility could not listen on port {_settings.Port}.\n{ex.Message}\n\nIs another copy running, or another program using that port?",
                "FenneRa Print Utility", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Exit();
            return;
        }
        // Reached only when a server is listening, so a copy that stands down never starts these
        // workers.
        _updater.Start();
        _sharing.Apply();
        // Changed may fire off the UI thread, hence the Post before touching menu items.
        _checkIn.Changed += () => _ui.Post(_ => ShowCounter(), null);
        _support.Changed += () => _ui.Post(_ => ShowCounter(), null);
        _checkIn.Start();
        ShowCounter();

        _tray.ShowBalloonTip(2500, "FenneRa Print Utility",
            "Running — the FenneRa app on this PC can now print silently to \"" + (_settings.DefaultPrinter ?? "the default printer") + "\".",
            ToolTipIcon.Info);
    }

    /// <summary>What version — if any — is already listening on the port.</summary>
    Version? PortVersion()
    {
        try
        {
            // A blocking probe with a 1.5-second limit. It returns a version only when the reply
            // names this app exactly and carries a parseable version; any error gives null.
            using var probe = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1500) };
            var json = probe.GetStringAsync($"http://127.0.0.1:{_settings.Port}/ping").GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("app", out var app) && app.GetString() == "FenneRa Print Utility"
                   && doc.RootElement.TryGetProperty("version", out var v) && Version.TryParse(v.GetString(), out var ver)
                ? ver : null;
        }
        catch { return null; }   // nothing listening (or not ours) — the bind failure had another cause
    }

    /// <summary>The bind failed: if the holder is an OLDER copy, close it and try again.</summary>
    bool TakeOverPort(Exception ex)
    {
        var held = PortVersion();
        // Take over only from a strictly older copy: held 1.4.0 against current 1.5.0 proceeds,
        // while equal or null returns false and leaves the next filter to decide.
        if (held is null || held >= Updater.Current) return false;
        Log.Write($"port {_settings.Port} held by older {held.ToString(3)} ({ex.Message}) — closing it");
        // Closing nothing means there is nothing to retry, so the filter declines.
        if (SelfInstall.CloseOthers(keepInstalled: true, newest: Updater.Current) == 0) return false;
        // Gives the closed copy time to release the port before the second Start.
        Thread.Sleep(1_200);
        return true;
    }

    bool NewerCopyServes()
    {
        var held = PortVersion();
        return held is not null && held >= Updater.Current;
    }

    /// <summary>The webview must be created, navigated and disposed on the UI thread.</summary>
    Task PrintOnUiThread(PrintJob job)
    {
        // Lets a server thread await a job that runs on the UI thread. The posted lambda is async
        // void, so every exception is caught inside it and handed to the task.
        var tcs = new TaskCompletionSource();
        _ui.Post(async _ =>
        {
            try { await _printer.PrintAsync(job, _settings.DefaultPrinter); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        }, null);
        return tcs.Task;
    }

    void ShowCounter()
    {
        // Three states for the first line: unregistered (no access key), registered but not a
        // counter, or the counter and store, with names preferred over ids.
        var c = _settings.Counter;
        bool registered = !string.IsNullOrWhiteSpace(_settings.AccessKey);
        var line = !registered ? NotRegistered
            : c is null ? "PC registered · not a counter"
            : $"Counter: {c.Name ?? c.CounterId} · {c.StoreName ?? c.StoreId}";
        // Registered, the tray shows the last check-in result.
        string? online = null;
        if (registered)
        {
            var lastOk = _checkIn.LastOkUtc;
            // Online wins; otherwise the last good check-in in local time, e.g. "Offline — last
            // seen 02:05 PM".
            online = _checkIn.Online ? "Online" : lastOk is { } o ? $"Offline — last seen {o.ToLocalTime():hh:mm tt}" : "Offline — not checked in yet";
        }
        var support = _support?.Current;
        string? supportLine = support is null ? null
            : support.Watching ? $"{support.TechnicianName ?? "FenneRa support"} is watching this screen · code {support.Code}"
            : $"Sharing with FenneRa support · code {support.Code}";
        // Version, then the counter line, then the online and support lines only when they are
        // present.
        var tip = $"FenneRa Print Utility {PrintServer.Version}\n{line}{(online is null ? "" : "\n" + online)}{(supportLine is null ? "" : "\n" + supportLine)}";
        try
        {
            if (_counterLine is not null) _counterLine.Text = line;
            if (_onlineLine is not null) { _onlineLine.Text = online ?? ""; _onlineLine.Visible = online is not null; }
            if (_supportLine is not null) { _supportLine.Text = supportLine ?? ""; _supportLine.Visible = supportLine is not null; }
            if (_supportStart is not null) _supportStart.Visible = supportLine is null;
            if (_supportStop is not null) _supportStop.Visible = supportLine is not null;
            // A 150-character tip keeps its first 127 characters.
            _tray.Text = tip.Length > 127 ? tip[..127] : tip;   // NotifyIcon tooltips cap at 127 chars
        }
        catch { }
    }

    ContextMenuStrip BuildMenu()
    {
        // Version first: "is it running" always includes "which build".
        var menu = new ContextMenuStrip();
        // Disabled items act as read-only labels.
        menu.Items.Add(new ToolStripMenuItem($"FenneRa Print Utility {PrintServer.Version} · port {_settings.Port}") { Enabled = false });
        // Which counter — read live each time the menu opens.
        _counterLine = new ToolStripMenuItem(NotRegistered) { Enabled = false };
        _onlineLine = new ToolStripMenuItem("") { Enabled = false, Visible = false };
        _supportLine = new ToolStripMenuItem("") { Enabled = false, Visible = false, ForeColor = Color.FromArgb(0xB7, 0x1C, 0x1C) };
        menu.Items.Add(_counterLine);
        menu.Items.Add(_onlineLine);
        menu.Items.Add(_supportLine);
        // Runs on every open, so the status lines are fresh; a second Opening handler below
        // rebuilds the printer list.
        menu.Opening += (_, _) => ShowCounter();
        menu.Items.Add(new ToolStripSeparator());
        _supportStart = new ToolStripMenuItem("Let FenneRa support see my screen…");
        _supportStart.Click += async (_, _) =>
        {
            // Null means the session started; otherwise the text explains why not and is shown to
            // the user.
            var denial = await _support.StartAsync();
            if (denial is not null) MessageBox.Show(denial, "FenneRa support", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        menu.Items.Add(_supportStart);
        _supportStop = new ToolStripMenuItem("Stop sharing with FenneRa support") { Visible = false };
        _supportStop.Click += async (_, _) => await _support.StopAsync();
        menu.Items.Add(_supportStop);
        menu.Items.Add(new ToolStripSeparator());

        var printers = new ToolStripMenuItem("Default printer");
        menu.Opening += (_, _) =>
        {
            // Rebuilt each time the menu opens, so newly installed printers appear; each click
            // handler captures its own printer name.
            printers.DropDownItems.Clear();
            foreach (var (name, isDefault) in HtmlPrinter.InstalledPrinters())
            {
                var item = new ToolStripMenuItem(name + (isDefault ? "  (Windows default)" : "")) { Checked = name == _settings.DefaultPrinter };
                item.Click += (_, _) =>
                {
                    // PrintOnUiThread reads DefaultPrinter at print time, so the next job uses the
                    // new choice.
                    _settings.DefaultPrinter = name;
                    _settings.Save();
                    Log.Write("default printer → " + name);
                };
                printers.DropDownItems.Add(item);
            }
            var auto = new ToolStripMenuItem("Use the Windows default") { Checked = string.IsNullOrEmpty(_settings.DefaultPrinter) };
            // Null DefaultPrinter means "use the Windows default", which is also what the check
            // mark above tests for.
            auto.Click += (_, _) => { _settings.DefaultPrinter = null; _settings.Save(); };
            printers.DropDownItems.Add(new ToolStripSeparator());
            printers.DropDownItems.Add(auto);
        };
        menu.Items.Add(printers);

        var startWithWindows = new ToolStripMenuItem("Start with Windows") { Checked = _settings.AutoStart, CheckOnClick = true };
        // CheckOnClick flips Checked, which raises this event; the choice is saved and applied to
        // both the Run value and the logon task.
        startWithWindows.CheckedChanged += (_, _) => { _settings.AutoStart = startWithWindows.Checked; _settings.Save(); AutoStart.Apply(startWithWindows.Checked); };
        menu.Items.Add(startWithWindows);

        var test = new ToolStripMenuItem("Print a test page");
        test.Click += async (_, _) =>
        {
            try
            {
                var job = new PrintJob
                {
                    Html = "<html><body style='font-family:Arial'><h2>FenneRa Print Utility</h2><p>Test page from the tray menu.</p></body></html>",
                    Title = "test page",
                };
                // Called directly because a click handler already runs on the UI thread the
                // webview needs.
                await _printer.PrintAsync(job, _settings.DefaultPrinter);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Test page", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        menu.Items.Add(test);

        var autoUpdate = new ToolStripMenuItem("Update automatically") { Checked = _settings.AutoUpdate, CheckOnClick = true };
        autoUpdate.CheckedChanged += (_, _) => { _settings.AutoUpdate = autoUpdate.Checked; _settings.Save(); };
        menu.Items.Add(autoUpdate);
        var check = new ToolStripMenuItem("Check for updates now");
        check.Click += async (_, _) =>
        {
            // silent: false asks for a message; a non-empty one is shown as a balloon.
            var msg = await _updater.CheckAndApplyAsync(silent: false);
            if (!string.IsNullOrEmpty(msg)) _tray.ShowBalloonTip(3000, "FenneRa Print Utility", msg, ToolTipIcon.Info);
        };
        menu.Items.Add(check);
        var log = new ToolStripMenuItem("Open the log");
        log.Click += (_, _) =>
        {
            try
            {
                // Makes sure a file exists for the shell to open; failures are ignored.
                Directory.CreateDirectory(UtilitySettings.Dir);
                if (!File.Exists(UtilitySettings.LogPath)) File.WriteAllText(UtilitySettings.LogPath, "");
                Process.Start(new ProcessStartInfo(UtilitySettings.LogPath) { UseShellExecute = true });
            }
            catch { }
        };
        menu.Items.Add(log);
        menu.Items.Add(new ToolStripSeparator());
        var quit = new ToolStripMenuItem("Quit");
        quit.Click += (_, _) => Exit();
        menu.Items.Add(quit);
        return menu;
    }

    /// <summary>
    /// Each shutdown step is wrapped in its own try, so a failing step does not stop the ones after
    /// it. The support stop waits at most 3 seconds.
    /// </summary>
    void Exit()
    {
        // End a running support session first, under a short deadline.
        try { if (_support.Current is not null) _support.StopAsync().Wait(3_000); } catch { }
        // Release the port and the background workers — but never let a failure stop the
        // user getting out.
        try { _server.Stop(); } catch { }
        try { _checkIn?.Stop(); } catch { }
        try { _sharing?.Stop(); } catch { }
        // Hiding before disposing takes the icon out of the notification area.
        _tray.Visible = false;
        _tray.Dispose();
        _printer.Dispose();
        // A copy that stands down does so from the constructor, before any message loop runs that
        // ExitThread could end.
        if (Application.MessageLoop) ExitThread(); else Environment.Exit(0);
    }
}

/// <summary>Start with Windows — per user, no admin.</summary>
internal static class AutoStart
{
    /// <summary>
    /// Under HKCU, so writing it needs no admin rights.
    /// </summary>
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "MelraTia";

    /// <summary>
    /// Two independent mechanisms, each in its own try, so a failure in one is logged and the other
    /// still runs.
    /// </summary>
    public static void Apply(bool on)
    {
        var exe = Environment.ProcessPath ?? Application.ExecutablePath;
        try
        {
            // Neither call may give a key back; then there is nothing to set.
            using var rk = Registry.CurrentUser.OpenSubKey(Key, writable: true) ?? Registry.CurrentUser.CreateSubKey(Key);
            if (rk == null) return;
            // Quoted so a path with spaces is read as one command.
            if (on) rk.SetValue(Name, "\"" + exe + "\"");
            else if (rk.GetValue(Name) != null) rk.DeleteValue(Name);
        }
        catch (Exception ex) { Log.Write("autostart (run key): " + ex.Message); }

        try
        {
            if (on) RegisterTask(exe);
            else RunSchtasks($@"/Delete /TN ""{TaskName}"" /F");
        }
        catch (Exception ex) { Log.Write("autostart (task): " + ex.Message); }
    }

    /// <summary>A logon task: IgnoreNew stops a second instance, and the restart-on-failure
    /// policy means a crashed instance comes back on its own.</summary>
    static void RegisterTask(string exe)
    {
        // Domain-qualified user name, used as both the trigger's and the principal's user.
        var user = Environment.UserDomainName + "\\" + Environment.UserName;
        // Starts 20 seconds after logon, has no run-time limit (PT0S) and restarts every minute up
        // to 999 times. Escape protects XML special characters in the user and exe path.
        var xml = $@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.4"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo><Description>Keeps the FenneRa Print Utility running so bills and labels print from FenneRa.</Description></RegistrationInfo>
  <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>{System.Security.SecurityElement.Escape(user)}</UserId><Delay>PT20S</Delay></LogonTrigger></Triggers>
  <Principals><Principal id=""Author""><UserId>{System.Security.SecurityElement.Escape(user)}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>false</AllowHardTerminate>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle>
    <WakeToRun>false</WakeToRun>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <Priority>5</Priority>
    <RestartOnFailure><Interval>PT1M</Interval><Count>999</Count></RestartOnFailure>
  </Settings>
  <Actions Context=""Author""><Exec><Command>{System.Security.SecurityElement.Escape(exe)}</Command></Exec></Actions>
</Task>";
        var xmlPath = Path.Combine(UtilitySettings.Dir, "logon-task.xml");
        Directory.CreateDirectory(UtilitySettings.Dir);
        // Written as UTF-16 to match the encoding declared in the XML header.
        File.WriteAllText(xmlPath, xml, System.Text.Encoding.Unicode);
        // Rewrite only when the path changed or the task is missing.
        var stamp = Path.Combine(UtilitySettings.Dir, "logon-task.exe");
        // The stamp holds the exe path last registered; the same path plus an existing task means
        // nothing to do.
        if (File.Exists(stamp) && File.ReadAllText(stamp) == exe && TaskExists()) return;
        RunSchtasks($@"/Create /TN ""{TaskName}"" /XML ""{xmlPath}"" /F");
        File.WriteAllText(stamp, exe);
        Log.Write("logon task registered (restart on failure, no time limit)");
    }

    const string TaskName = "FenneRa Print Utility";

    static bool TaskExists()
    {
        // schtasks exits 0 when the named task exists; any exception also counts as missing.
        try { return RunSchtasks($@"/Query /TN ""{TaskName}""") == 0; }
        catch { return false; }
    }

    static int RunSchtasks(string args)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Standard error is read to the end before the wait, and the wait is limited to 15
        // seconds.
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit(15_000);
        // Query failures are expected when the task is absent, so only other commands are logged,
        // each by its first word, e.g. "/Create".
        if (p.ExitCode != 0 && !args.StartsWith("/Query"))
            Log.Write($"schtasks {args.Split(' ')[0]} → {p.ExitCode}: {err.Trim()}");
        return p.ExitCode;
    }
}
