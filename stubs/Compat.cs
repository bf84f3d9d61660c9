// Stand-in for two .NET 8 members that net48 lacks, compiled into MelraTia.exe:
// Application.SetHighDpiMode / HighDpiMode (a .NET Core Windows Forms member), and
// Environment.ProcessPath / ProcessId. Polyfill's ProcessPath names the process's main module,
// which under Mono is the runtime itself; this one names the program's own file, which on Windows
// is the same file and under Mono is MelraTia.exe, so self-install copies the right one.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class CompatPolyfill
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    extension(Application)
    {
        /// <summary>Windows 10's DPI_AWARENESS_CONTEXT values run -1 (unaware) to -5 (GDI scaled), in
        /// the enum's order; anywhere else the mode stays as it is and false is answered.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            if (!OperatingSystem.IsWindows()) return false;
            try { return SetProcessDpiAwarenessContext(new IntPtr(-(int)mode - 1)); }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    extension(Environment)
    {
        public static int ProcessId
        {
            get { using var self = Process.GetCurrentProcess(); return self.Id; }
        }

        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location is { Length: > 0 } path ? path : null;
    }
}
