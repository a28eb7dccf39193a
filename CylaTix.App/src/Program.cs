/*
 * Entry point. It holds a named mutex so that only one instance runs, hooks the crash journal's
 * rescue into both process exit and fatal startup errors, then runs Avalonia, which ends only on
 * an explicit shutdown call.
 */
using Avalonia;
using Avalonia.Controls;
using CylaTix.Core;
using System;

namespace CylaTix.App;

public static class Program
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced while the process runs.
    /// </summary>
    private static System.Threading.Mutex? _singleInstance;

    [STAThread]
    public static void Main(string[] args)
    {
        // If owned is false, another process already holds this name, so the app exits before
        // building any UI.
        _singleInstance = new System.Threading.Mutex(true, "CylaTix-single-instance", out var owned);
        if (!owned)
        {
            DiagLog.Log("single instance: another CylaTix is already running — exiting");
            return;
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => CrashJournal.Current?.RescueOnExit("process exit");
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception e)
        {
            DiagLog.Log($"fatal: {e}");
            CrashJournal.Current?.RescueOnExit("fatal error");
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
