using System;
using System.Runtime.InteropServices;
using CylaTix.Core;

namespace CylaTix.App
{
    // Low-level keyboard hook for the push-to-talk hotkey (right Ctrl by default) and the hotkey+Space hands-free chord.
    public sealed class HotkeyHook : IDisposable
    {
        // Virtual keys we should never count as real typing - the modifiers we already listen for.
        private static readonly int[] ModifierKeys =
        [
            0x10, 0x11, 0x12,                  // shift ctrl alt
            0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, // left & right shift / ctrl / alt
            0x5B, 0x5C,                        // left & right windows
            0x14                               // caps
        ];

        private const int VK_ESCAPE = 0x1B;
        private const int VK_SPACE = 0x20;

        // KBDLLHOOKSTRUCT.flags bit set on events injected by another app (incl. our own simulated keystrokes). Without
        // excluding the injected ones, the keystrokes that type our transcription back out would show up as
        // real typing.
        private const int LLKHF_INJECTED = 0x10;

        public event Action? HotkeyDown;
        public event Action? HotkeyUp;
        public event Action? HandsFreeChord;
        public event Action? RealTypingSeen;

        /// <summary>
        /// Asked only on a real Escape keydown; returning true swallows the key.
        /// </summary>
        public Func<bool>? EscapeConsumer;

        /// <summary>
        /// Volatile because the hook thread reads it while other threads may change it.
        /// </summary>
        public volatile int HotkeyVirtualKey = Win32.VK_RCONTROL;

        private Win32.LowLevelKeyboardProc? _proc;
        private IntPtr _hook = IntPtr.Zero;
        private bool _isDown;

        public void Install()
        {
            // Elsewhere no hook is installed, so none of the events fire.
            if (!OperatingSystem.IsWindows()) return;
            // Keep the delegate in a field so the garbage collector can't reclaim it while native
            // code still calls it.
            _proc = Callback;
            _hook = Win32.SetWindowsHookExW(Win32.WH_KEYBOARD_LL, _proc, Win32.GetModuleHandleW(null), 0);
            DiagLog.Log(_hook == IntPtr.Zero
                ? $"hotkey: hook install FAILED ({Marshal.GetLastWin32Error()})"
                : $"hotkey: low-level hook installed (vk 0x{HotkeyVirtualKey:X2})");
        }

        private IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Negative codes must go straight to CallNextHookEx without processing.
            if (nCode >= 0)
            {
                // KBDLLHOOKSTRUCT layout: vkCode (DWORD), scanCode, flags, time, dwExtraInfo.
                var vkCode = Marshal.ReadInt32(lParam);
                // Offset 8 skips vkCode and scanCode (one DWORD each) to reach flags.
                var flags = Marshal.ReadInt32(lParam, 8);
                var msg = wParam.ToInt32();
                bool isDown = msg == Win32.WM_KEYDOWN || msg == Win32.WM_SYSKEYDOWN;
                bool isUp = msg == Win32.WM_KEYUP || msg == Win32.WM_SYSKEYUP;
                bool isInjected = (flags & LLKHF_INJECTED) != 0;

                // Space pressed while the hotkey is held = hands-free toggle chord. Suppress the Space so it
                // doesn't type into the focused app, then notify DictationController.
                if (!isInjected && _isDown && vkCode == VK_SPACE && isDown)
                {
                    HandsFreeChord?.Invoke();
                    // A nonzero return swallows the key, so later hooks and the focused app never
                    // see it.
                    return 1;
                }

                if (vkCode == HotkeyVirtualKey)
                {
                    if (isDown)
                    {
                        // Holding a key auto-repeats keydown, so this guard raises HotkeyDown
                        // once per physical press.
                        if (!_isDown)
                        {
                            _isDown = true;
                            HotkeyDown?.Invoke();
                        }
                    }
                    else if (isUp)
                    {
                        _isDown = false;
                        HotkeyUp?.Invoke();
                    }
                    // The hotkey itself is always passed on, never suppressed.
                    return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
                }

                if (!isInjected && isDown)
                {
                    if (vkCode == VK_ESCAPE
                        && EscapeConsumer is { } consume
                        && consume())
                    {
                        return 1;
                    }

                    // Escape never counts as typing, even when no consumer took it.
                    if (Array.IndexOf(ModifierKeys, vkCode) < 0 && vkCode != VK_ESCAPE)
                    {
                        RealTypingSeen?.Invoke();
                    }
                }
            }
            return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            if (_hook != IntPtr.Zero)
            {
                Win32.UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
            }
        }
    }
}
