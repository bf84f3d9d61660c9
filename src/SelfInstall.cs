using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenneRa.PrintUtility;

/// <summary>
/// Installs the running copy into a folder of its own, starts THAT, and stops.
/// "Starts with Windows" is written by the installed copy when it starts.
/// </summary>
internal static class SelfInstall
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool DeleteFileW(string name);

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenneRa", "PrintUtility", "app");

    public static string InstalledExe => Path.Combine(InstallDir, "MelraTia.exe");

    /// <returns>true when this copy should exit — the installed one is running</returns>
    public static bool Relocate(string[] args)
    {
        try
        {
            // ProcessPath can be null, so the Windows Forms path is the fallback.
            var here = Environment.ProcessPath ?? Application.ExecutablePath;

            // --portable runs in place and does NOT write itself into %LOCALAPPDATA%.
            if (args.Contains("--portable", StringComparer.OrdinalIgnoreCase)) return false;

            // Compared as full paths, case-insensitively, because Windows paths are
            // case-insensitive and a relative or differently cased path must still match.
            if (string.Equals(Path.GetFullPath(here), Path.GetFullPath(InstalledExe),
                              StringComparison.OrdinalIgnoreCase))
            {
                // Running FROM the installed copy — clean up a swap that was left behind by
                // an update.
                CleanUpdateLeftover();
                return false;
            }

            var mine = VersionOf(here);
            var theirs = File.Exists(InstalledExe) ? VersionOf(InstalledExe) : null;

            var running = RunningInstalled();
            var silent = args.Any(a => a.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase)
                                    || a.Equals("/SILENT", StringComparison.OrdinalIgnoreCase)
                                    || a.Equals("--silent", StringComparison.OrdinalIgnoreCase));

            // The installed copy wins on a tie, so re-running the same installer only makes sure
            // the installed copy is running and never overwrites it.
            if (theirs != null && theirs >= mine)
            {
                // ALREADY THE NEWEST. Do NOT replace the installed copy; make sure it runs.
                CloseOthers(keepInstalled: true, newest: theirs);
                // Read again because CloseOthers may have just killed the installed copy when its
                // running version was older than its file on disk.
                running = RunningInstalled();
                if (running.Length == 0) StartInstalled();

                Log.Write($"self-install: {theirs} already installed, this file is {mine} — not replacing");
                if (!silent) ShowAlreadyInstalled(theirs, running.Length > 0);
                return true;
            }

            // An older copy may be running and locking the file this needs to replace.
            running = OtherCopies();

            if (silent)
            {
                // Kill and wait before copying, since a running copy locks the file being
                // overwritten; a copy that ignores this makes File.Copy throw and the catch below
                // runs this file in place.
                foreach (var p in running) { try { p.Kill(); p.WaitForExit(5000); } catch { } }

                Directory.CreateDirectory(InstallDir);
                File.Copy(here, InstalledExe, overwrite: true);
                Unblock(InstalledExe);
                StartMenuShortcut();
                StartInstalled();
                Log.Write($"self-install: {mine} copied to {InstalledExe} from {here} (silent)");
                return true;
            }

            ShowInstalling(here, mine, running);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("self-install failed, running from here: " + ex.Message);
            // Returning false keeps this process running the utility from its current location
            // instead of exiting.
            return false;   // carry on in place — a working utility beats a tidy one
        }
    }

    /// <summary>
    /// A tick per step, then the result.
    /// </summary>
    private static void ShowInstalling(string here, Version mine, Process[] running)
    {
        // Windows Forms is initialised here because this window runs before, and instead of, the
        // utility's own UI.
        ApplicationConfiguration.Initialize();

        var win = new InstallWindow(mine.ToString(3));
        win.Shown += async (_, _) =>
        {
            try
            {
                // The heavy part, off the UI thread.
                await Task.Run(() =>
                {
                    foreach (var p in running) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
                    Directory.CreateDirectory(InstallDir);
                    File.Copy(here, InstalledExe, overwrite: true);
                    Unblock(InstalledExe);
                    StartMenuShortcut();
                });
                // Ticked back on the UI thread after the await, so the window can be updated
                // directly.
                win.Tick(0, "Copied to this PC");

                StartInstalled();
                Log.Write($"self-install: {mine} copied to {InstalledExe} from {here}");

                // Wait for the installed copy to actually answer.
                var settings = UtilitySettings.Load();
                // Waits up to 25 for the installed copy to answer on the port from the saved
                // settings; not answering still counts as installed.
                bool answered = await InstallWindow.WaitForPing(settings.Port, 25);
                win.Tick(1, "Starts with Windows");

                if (answered) { win.Tick(2, "Running for FenneRa"); win.Done("Done. FenneRa in your browser notices by itself — nothing else to do."); }
                else win.Done(
                    "Installed, but it has not answered yet. Look for the FenneRa icon by the " +
                    "clock; if it is missing, open FenneRa Print Utility from the Start Menu.", ok: false);
            }
            catch (Exception ex)
            {
                Log.Write("self-install (window): " + ex.Message);
                win.Done("Could not install: " + ex.Message, ok: false);
            }
        };

        Application.Run(win);
    }

    /// <summary>
    /// Same version or older: do not replace (the installed copy may be the newer one),
    /// and answer here with what is actually going on.
    /// </summary>
    private static void ShowAlreadyInstalled(Version theirs, bool wasRunning)
    {
        ApplicationConfiguration.Initialize();

        var win = new InstallWindow(theirs.ToString(3));
        win.Shown += async (_, _) =>
        {
            win.Tick(0, "Already on this PC");
            win.Tick(1, "Starts with Windows");
            // A copy that was already running gets a short wait of 3; a freshly started one gets
            // 20 to come up.
            if (await InstallWindow.WaitForPing(UtilitySettings.Load().Port, wasRunning ? 3 : 20))
            {
                win.Tick(2, "Running for FenneRa");
                win.Done("Already running. Nothing to do — go back to FenneRa in your browser.");
            }
            else
                win.Done(
                    "Installed, but it has not answered yet. Look for the FenneRa icon by the " +
                    "clock; if it is missing, open FenneRa Print Utility from the Start Menu.", ok: false);
        };

        Application.Run(win);
    }

    public static Version VersionOf(string exe)
    {
        var info = FileVersionInfo.GetVersionInfo(exe);
        // FileVersionInfo parts can come back negative when the file has no version resource;
        // clamping keeps the Version constructor from throwing. Only three parts are kept, so
        // copies differing only in the revision number count as equal.
        return new Version(Math.Max(0, info.FileMajorPart),
                           Math.Max(0, info.FileMinorPart),
                           Math.Max(0, info.FileBuildPart));
    }

    /// <summary>
    /// Removes Windows' download mark (the Zone.Identifier stream).
    /// </summary>
    public static void Unblock(string path)
    {
        try
        {
            if (!DeleteFileW(path + ":Zone.Identifier"))
            {
                int err = Marshal.GetLastWin32Error();
                // Error 2 means the stream is absent, which is the normal state for a file that
                // was never downloaded.
                if (err != 2 /* ERROR_FILE_NOT_FOUND — already clean */)
                    Log.Write($"unblock {path}: error {err}");
            }
        }
        catch (Exception ex) { Log.Write($"unblock {path}: {ex.Message}"); }
    }

    /// <summary>Starts the copy written at InstallDir and returns.</summary>
    public static void StartInstalled()
    {
        Unblock(InstalledExe);
        // UseShellExecute is off so the installed file is started directly, with the install
        // folder as its working directory.
        Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = InstallDir });
    }

    /// <summary>
    /// Every other running copy of the utility, matched on the process name.
    /// </summary>
    public static Process[] OtherCopies()
    {
        var me = Environment.ProcessId;
        return Process.GetProcesses()
                      .Where(p =>
                      {
                          if (p.Id == me) return false;
                          // Matched by prefix, so a renamed download such as one with a suffix
                          // added by the browser is still found.
                          try { return p.ProcessName.StartsWith("MelraTia", StringComparison.OrdinalIgnoreCase); }
                          catch { return false; }
                      })
                      .ToArray();
    }

    /// <summary>The version of a RUNNING copy, read from its executable.</summary>
    private static Version? VersionOfProcess(Process p)
    {
        try
        {
            string? path = p.MainModule?.FileName;
            return path == null ? null : VersionOf(path);
        }
        catch { return null; }
    }

    /// <summary>
    /// Close the other running copies. With <paramref name="keepInstalled"/> set, the
    /// installed copy is spared if it is already the newest; any other copy is spared
    /// only if it is newer still.
    /// </summary>
    public static int CloseOthers(bool keepInstalled, Version? newest)
    {
        int closed = 0;
        foreach (var p in OtherCopies())
        {
            string? path = null;
            try { path = p.MainModule?.FileName; } catch { }
            var version = VersionOfProcess(p);

            bool isInstalled = path != null &&
                string.Equals(path, InstalledExe, StringComparison.OrdinalIgnoreCase);

            // The installed copy is spared only when its running version is at least the newest;
            // an installed process older than its file on disk is closed and restarted.
            if (keepInstalled && isInstalled && version is not null && version >= newest) continue;
            // A non-installed copy survives only when strictly newer; a copy whose version cannot
            // be read is always closed.
            if (!isInstalled && version is not null && version > newest) continue;

            try { p.Kill(); p.WaitForExit(5000); closed++; Log.Write("closed an older copy " + (version?.ToString(3) ?? "?") + " at " + (path ?? "?")); }
            catch { }
        }
        return closed;
    }

    private static Process[] RunningInstalled()
    {
        var me = Environment.ProcessId;
        // Only processes running exactly InstalledExe count; a same-named copy elsewhere does not.
        return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstalledExe))
                      .Where(p => p.Id != me)
                      .Where(p => { try { return string.Equals(p.MainModule?.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase); } catch { return false; } })
                      .ToArray();
    }

    private static void StartMenuShortcut()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FenneRa");
            Directory.CreateDirectory(dir);
            var lnk = Path.Combine(dir, "FenneRa Print Utility.lnk");

            // No COM interop package is needed for one shortcut.
            var sh = Type.GetTypeFromProgID("WScript.Shell");
            // Without the WScript.Shell COM class there is no shortcut, and installation still
            // goes on.
            if (sh == null) return;
            dynamic shell = Activator.CreateInstance(sh)!;
            dynamic s = shell.CreateShortcut(lnk);
            s.TargetPath = InstalledExe;
            s.WorkingDirectory = InstallDir;
            s.Description = "FenneRa Print Utility";
            s.Save();
        }
        catch (Exception ex) { Log.Write("start menu shortcut: " + ex.Message); }
    }

    private static void CleanUpdateLeftover()
    {
        try
        {
            // The swap file is only deleted from the installed copy, which is no longer running it
            // by then; a failed delete is ignored and retried on the next start.
            string swap = Path.Combine(InstallDir, "MelraTia.update.exe");
            if (File.Exists(swap)) File.Delete(swap);
        }
        catch { }
    }
}
