/*
 * Starts the tray utility: a relocation step may end the run first, and a named mutex lets only
 * the first instance continue. Handlers log UI-thread, AppDomain and unobserved task exceptions
 * before the tray context runs the message loop.
 */
namespace FenneRa.PrintUtility;

internal static class Program
{
    private const string MutexName = "FenneRa.PrintUtility.SingleInstance";

    [STAThread]
    private static void Main(string[] args)
    {
        if (SelfInstall.Relocate(args)) return;

        using var single = new Mutex(initiallyOwned: true, MutexName, out bool isFirst);
        if (!isFirst) { Log.Write("second instance at start — exiting quietly"); return; }

        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Log.Write("unhandled (UI): " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("unhandled: " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write("unobserved: " + e.Exception); e.SetObserved(); };

        Application.Run(new TrayContext());
    }
}
