using System.Runtime.InteropServices;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// While a hold is in progress, boost the process priority so the speech engine
/// isn't starved by whatever else the machine is doing (a game, a build).
/// Restored the moment the hold ends. This boost runs from the key-down, before any audio has
/// even been captured.
/// </summary>
public static class HoldPriority
{
    private static readonly object Lock = new();
    private static bool _held;
    private static System.Threading.Timer? _watchdog;

    // Bring the platform's scheduling granularity down to 1 ms for the hold's duration. Windows'
    // default timer resolution is ~15.6 ms; raising it for the hold's whole length keeps a capture
    // thread waiting on a short event from paying that latency. It is ended on resolve/abort.
    // Windows-only; a no-op on macOS/Linux.
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    public static void Begin()
    {
        lock (Lock)
        {
            // A second Begin while already held returns here, so timeBeginPeriod is called at most
            // once per hold and the single timeEndPeriod in End balances it.
            if (_held) return;
            _held = true;
            try
            {
                // AboveNormal, not High — High would starve everything else on the machine; this
                // hold is interactive and bounded, so "above normal, for a few seconds at most" is
                // the honest amount.
                if (OperatingSystem.IsWindows())
                {
                    System.Diagnostics.Process.GetCurrentProcess().PriorityClass =
                        System.Diagnostics.ProcessPriorityClass.AboveNormal;
                    // Each timeBeginPeriod(1) must be matched by exactly one timeEndPeriod(1); End
                    // is the only place that ends it, and only when _held was set.
                    timeBeginPeriod(1);
                }
                DiagLog.Log("hold activity: above-normal priority + 1 ms timers from the key-down");
            }
            catch (Exception ex) { DiagLog.Log("hold activity: could not raise priority (" + ex.Message + ")"); }
        }
    }

    /// <summary>Arm the safety rail that covers the hold — every hold MUST end: abandoned, its
    /// resolution never resolves and the 1 ms timer would run until the next hold.</summary>
    public static void ArmWatchdog()
    {
        lock (Lock)
        {
            // Re-arming replaces any earlier rail, so only the latest hold's 120 s countdown can
            // fire End.
            _watchdog?.Dispose();
            // One-shot: a period of InfiniteTimeSpan means the callback runs once, 120 s after
            // arming, unless End disposes it first.
            _watchdog = new System.Threading.Timer(_ => End("watchdog"), null,
                TimeSpan.FromSeconds(120), System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>The watchdog rail: called by every terminal site (resolve/abort/recover) so the
    /// boost is ALWAYS restored even if a code path forgot to end the hold.</summary>
    public static void End(string reason)
    {
        lock (Lock)
        {
            // A call onto a DISPOSED Timer is unspecified (may throw) — dispose-and-null under the
            // lock is the latch.
            _watchdog?.Dispose();
            _watchdog = null;
            // End is safe to call repeatedly from several terminal sites; after the first call
            // _held is false and later calls only clear the watchdog.
            if (!_held) return;
            _held = false;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // The period is ended before the priority is restored; a failure in either is
                    // logged and the hold stays released, since _held is already false.
                    timeEndPeriod(1);
                    System.Diagnostics.Process.GetCurrentProcess().PriorityClass =
                        System.Diagnostics.ProcessPriorityClass.Normal;
                }
                DiagLog.Log("hold activity: ended (" + reason + ")");
            }
            catch (Exception ex) { DiagLog.Log("hold activity: could not restore priority (" + ex.Message + ")"); }
        }
    }
}
