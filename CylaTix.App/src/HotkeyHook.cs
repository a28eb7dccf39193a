using System.Diagnostics;
using System.Runtime.InteropServices;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>System-wide hold-to-talk hotkey plus keyboard presence tracking.
/// A low-level keyboard hook (WH_KEYBOARD_LL) with Right Ctrl as the default
/// trigger. The hotkey keystroke itself is passed on to the next hook; only the
/// hands-free Space chord and a consumed Escape are swallowed. The same
/// callback records the last keydown tick. The callback is the single source of
/// truth for the key's up/down state and raises every event directly.</summary>
public sealed class HotkeyHook : IDisposable
{
    /// <summary>Hotkey key-down timestamp (Stopwatch ticks). Written from the
    /// hook callback.</summary>
    public static long LastKeyDownTicks;

    private const int VK_SPACE = 0x20;

    /// <summary>Set by the app: consumes a bare Escape keydown system-wide while
    /// a keyboard-edit countdown is live. False = let it pass.</summary>
    public Func<bool>? EscapeConsumer;
    private const int VK_ESCAPE = 0x1B;
    private const int LLKHF_INJECTED = 0x10;
    private Win32.LowLevelKeyboardProc _proc = null!;
    private nint _hook = nint.Zero;
    /// <summary>
    /// This is only touched from the hook callback, which Windows runs on the thread that installed
    /// the hook.
    /// </summary>
    private bool _isDown;

    /// <summary>Virtual-key code of the configurable hold-to-talk trigger key.
    /// Default 0xA3 = Right Ctrl. Read from the hook callback on every message;
    /// written from the UI thread.</summary>
    public volatile int HotkeyVirtualKey = Win32.VK_RCONTROL;

    /// <summary>Physical keyboard traffic that is NOT the hotkey, a modifier or
    /// Escape: the owner has its hands on the keyboard.</summary>
    public event Action? RealTypingSeen;

    /// <summary>The hotkey key went down.</summary>
    public event Action? HotkeyDown;

    /// <summary>The hotkey key came up.</summary>
    public event Action? HotkeyUp;

    /// <summary>The hands-free chord came down: Space while the hotkey is held.</summary>
    public event Action? HandsFreeChord;

    /// <summary>Install the hook. Must be called on the UI thread.</summary>
    public void Install()
    {
        if (!OperatingSystem.IsWindows()) return;

        _proc = Callback; // keep a GC-rooted delegate alive
        // Thread id 0 makes this a global low-level hook, and the callback only runs while the
        // installing thread pumps messages.
        _hook = Win32.SetWindowsHookExW(Win32.WH_KEYBOARD_LL, _proc, Win32.GetModuleHandleW(null), 0);
        DiagLog.Log(_hook == nint.Zero
            ? $"hotkey: hook install FAILED ({Marshal.GetLastWin32Error()})"
            : $"hotkey: low-level hook installed (vk 0x{HotkeyVirtualKey:X2})");
    }

    // Modifier keys (and Caps Lock) are not counted as typing: holding one is
    // how the keys are reached, and the default trigger is itself a modifier.
    // Every other key counts.
    private static readonly int[] ModifierKeys =
        { 0x10, 0x11, 0x12, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C, 0x14 };

    private nint Callback(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode must go straight to CallNextHookEx without being processed.
        if (nCode >= 0)
        {
            var kb = Marshal.PtrToStructure<Win32.KBDLLHOOKSTRUCT>(lParam);
            int msg = wParam.ToInt32();
            bool injected = (kb.flags & LLKHF_INJECTED) != 0;

            // Hands-free hold: Space pressed WHILE the hotkey is held flips
            // release-ends into press-ends-talking-continues. The Space is
            // swallowed and is exempt from the typing sample, because the
            // gesture must not count as "the user typed". Own SendInput passes
            // through as "injected": exempt.
            if (!injected && _isDown && kb.vkCode == VK_SPACE &&
                (msg == Win32.WM_KEYDOWN || msg == Win32.WM_SYSKEYDOWN))
            {
                // This fires on every Space keydown while held, auto-repeat included, and the
                // Space key-up is not matched here, so it passes through.
                HandsFreeChord?.Invoke();
                // A nonzero return without calling CallNextHookEx keeps the key from later hooks
                // and the focused window.
                return 1;
            }

            // Injected flags are not checked here, so a synthesized press of the trigger also
            // changes the held state.
            if (kb.vkCode == HotkeyVirtualKey)
            {
                if (msg == Win32.WM_KEYDOWN || msg == Win32.WM_SYSKEYDOWN)
                {
                    // Auto-repeat sends repeated keydowns while the key is held, so the event and
                    // timestamp come only from the first one.
                    if (!_isDown)
                    {
                        _isDown = true;
                        LastKeyDownTicks = Stopwatch.GetTimestamp();
                        HotkeyDown?.Invoke();
                    }
                }
                else if (msg == Win32.WM_KEYUP || msg == Win32.WM_SYSKEYUP)
                {
                    // Always mirror the key's up-state.
                    _isDown = false;
                    // This is raised on every up message, even when no matching down was seen.
                    HotkeyUp?.Invoke();
                }
            }
            else if (!injected && (msg == Win32.WM_KEYDOWN || msg == Win32.WM_SYSKEYDOWN))
            {
                // Our own synthesized Escape is marked injected and passes
                // through; a PHYSICAL bare Escape during a live keyboard-edit
                // countdown is consumed here, system-wide.
                if (kb.vkCode == VK_ESCAPE && (EscapeConsumer?.Invoke() ?? false))
                    return 1;
                // Real keyboard traffic (modifiers and Escape excepted): the
                // user's hands are on the keyboard.
                if (Array.IndexOf(ModifierKeys, kb.vkCode) < 0 && kb.vkCode != VK_ESCAPE)
                    RealTypingSeen?.Invoke();
            }
        }
        // Everything else, the hotkey itself included, continues down the hook chain.
        return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose a no-op.
        if (_hook != nint.Zero)
        {
            Win32.UnhookWindowsHookEx(_hook);
            _hook = nint.Zero;
        }
    }
}
