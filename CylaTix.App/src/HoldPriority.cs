using System.Diagnostics;
using System.Runtime.InteropServices;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>While the hold-to-talk key is down and we are capturing, we want the
/// process schedulable at higher priority and have the Windows timer quantum
/// dropped to 1 ms — so a keystroke arriving mid-capture is not competing with
/// whatever else this machine is doing, and so the paste that has to follow is
/// not delayed by a 15.6 ms scheduler tick.
///
/// <para>Two small, reversible instruments: a high-resolution timer period and
/// the process priority class. Both are bracketed, and a watchdog is armed:
/// key-down raises them, key-up (or the watchdog's 120 s ceiling) lowers
/// them.</para></summary>
public static class HoldPriority
{
    private static readonly object Lock = new();
    private static bool _held;
    private static System.Threading.Timer? _watchdog;

    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    /// <summary>Raise the priority from key-down.</summary>
    public static void Begin()
    {
        // One lock guards both raise and lower, so a watchdog End on a pool thread cannot
        // interleave with a key-down Begin.
        lock (Lock)
        {
            // A repeated Begin without End is a no-op, so timeBeginPeriod(1) is never stacked and
            // one End always undoes one Begin.
            if (_held) return;
            _held = true;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
                    timeBeginPeriod(1);
                }
                DiagLog.Log("hold activity: above-normal priority + 1 ms timers from the key-down");
            }
            catch (Exception ex)
            {
                DiagLog.Log($"hold activity: could not raise priority ({ex.Message})");
            }
        }
    }

    /// <summary>Arm the watchdog for this capture. Safe to call on every key-down.</summary>
    public static void ArmWatchdog()
    {
        lock (Lock)
        {
            // Each key-down replaces the previous timer, restarting the 120 s countdown rather
            // than stacking timers.
            _watchdog?.Dispose();
            _watchdog = new System.Threading.Timer(
                _ => End("watchdog"),
                null,
                TimeSpan.FromSeconds(120),
                System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Lower the priority on key-up or the watchdog's ceiling (whichever comes first).</summary>
    public static void End(string reason)
    {
        lock (Lock)
        {
            // The timer is cancelled even when nothing is held, so a watchdog armed without Begin
            // is also cleared.
            _watchdog?.Dispose();
            _watchdog = null;
            // A key-up arriving after the watchdog already fired returns here, keeping
            // timeEndPeriod(1) to at most one call per Begin.
            if (!_held) return;
            _held = false;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // This undoes Begin in reverse order, with the same 1 ms value that
                    // timeBeginPeriod received.
                    timeEndPeriod(1);
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
                }
                DiagLog.Log($"hold activity: ended ({reason})");
            }
            catch (Exception ex)
            {
                DiagLog.Log($"hold activity: could not restore priority ({ex.Message})");
            }
        }
    }
}
