using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Media;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// Resolves the colorway palette + Refresh + the live system light/dark
/// watcher — centralized here once instead of per-view.
/// </summary>
public static class Theming
{
    /// <summary>
    /// Startup value, used until the first Refresh.
    /// </summary>
    public static ColorwayPalette Palette { get; private set; } = Colorways.ResolvedPalette(Colorway.Default, darkMode: true);

    public static event Action? Changed;

    /// <summary>Bridges the core's ThemeColor (0–1 channels) to Avalonia's
    /// Color struct at the UI boundary.</summary>
    public static Color ToColor(ThemeColor c)
    {
        // Channels outside 0–1 are clamped, and the byte cast truncates: 0.5 gives 127.5, which
        // becomes 127, and 1.2 gives 306, which clamps to 255.
        return Color.FromArgb(
            (byte)Math.Clamp(c.A * 255, 0, 255),
            (byte)Math.Clamp(c.R * 255, 0, 255),
            (byte)Math.Clamp(c.G * 255, 0, 255),
            (byte)Math.Clamp(c.B * 255, 0, 255));
    }

    public static SolidColorBrush Brush(ThemeColor c)
    {
        return new SolidColorBrush(ToColor(c));
    }

    /// <summary>"Match system" follows the OS; otherwise the default
    /// colorway is always dark and the others follow the dark-mode
    /// setting.</summary>
    public static void Refresh()
    {
        var colorway = CylaTix.Core.WinSettings.ColorwaySetting;
        var isDark = CylaTix.Core.WinSettings.MatchSystemAppearance
            ? SystemPrefersDark()
            : colorway == Colorway.Default || CylaTix.Core.WinSettings.ColorwayDarkMode;
        var palette = Colorways.ResolvedPalette(colorway, isDark);
        // Applied before the equality check, so the pill colours are always reapplied even when
        // Changed does not fire.
        PillTheme.Apply(palette);
        if (palette == Palette)
        {
            return;
        }

        Palette = palette;
        // Fires only when the palette actually differs. When called from the watcher, handlers run
        // on that background thread.
        Changed?.Invoke();
    }

    // Live system scheme (Windows flipped to light and the
    // app sat black — Refresh ran once at startup, never again). A watcher
    // thread blocks on RegNotifyChangeKeyValue over HKCU\…\Themes\Personalize
    // and reruns Refresh per change.
    private static Thread? _watcher;

    public static void StartSystemWatch()
    {
        // At most one watcher per process; later calls do nothing.
        if (!OperatingSystem.IsWindows() || _watcher is not null)
        {
            return;
        }

        // A background thread does not keep the process alive on exit.
        _watcher = new Thread(WatchLoop) { IsBackground = true, Name = "theme-watch" };
        _watcher.Start();
    }

    public static bool SystemPrefersDark()
    {
        // AppsUseLightTheme under HKCU\...\Personalize, read at the Win32
        // level. Default (key missing / unreadable): light wins.
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        if (RegOpenKeyExW(HKEY_CURRENT_USER, PersonalizeKey, 0, KEY_READ, out var key) != 0)
        {
            // Key not openable means light.
            return false;
        }

        try
        {
            uint size = 4;
            var buffer = new byte[4];
            // Dark only when the value reads as 0. A missing value, failed query or any nonzero
            // value means light.
            return RegQueryValueExW(key, "AppsUseLightTheme", IntPtr.Zero, out _, buffer, ref size) == 0
                && BitConverter.ToInt32(buffer, 0) == 0;
        }
        finally
        {
            RegCloseKey(key);
        }
    }

    private static void WatchLoop()
    {
        while (true)
        {
            // If the key cannot be opened, the loop retries once a minute.
            if (RegOpenKeyExW(HKEY_CURRENT_USER, PersonalizeKey, 0, KEY_READ, out var key) != 0)
            {
                Thread.Sleep(TimeSpan.FromMinutes(1));
                continue;
            }

            try
            {
                // Blocks until a value under Personalize changes.
                if (RegNotifyChangeKeyValue(key, false, REG_NOTIFY_CHANGE_LAST_SET,
                        IntPtr.Zero, false) == 0)
                {
                    DiagLog.Log("appearance: system light/dark flipped"
                        + (WinSettings.MatchSystemAppearance ? " — following it" : " (match-system off, ignoring)"));
                    // Any value change under the key lands here, not only AppsUseLightTheme;
                    // Refresh's palette comparison filters out no-op changes.
                    Refresh();
                }
            }
            catch
            {
                Thread.Sleep(TimeSpan.FromMinutes(1));
            }
            finally
            {
                RegCloseKey(key);
            }
        }
    }

    // advapi32 registry access, no WinUI dependency.
    private const string PersonalizeKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";
    private static readonly IntPtr HKEY_CURRENT_USER = new(unchecked((int)0x80000001));
    private const int KEY_READ = 0x20019, KEY_NOTIFY = 0x0010;
    private const int REG_NOTIFY_CHANGE_LAST_SET = 0x4;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyExW(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr result);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(IntPtr hKey, string valueName, IntPtr reserved, out int type, byte[] data, ref uint dataSize);

    [DllImport("advapi32.dll")]
    private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);

    [DllImport("advapi32.dll")]
    private static extern int RegCloseKey(IntPtr hKey);
}
