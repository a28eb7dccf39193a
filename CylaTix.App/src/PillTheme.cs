using Avalonia.Media;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>The HUD pill colours: fill, foreground and a dimmed
/// foreground, taken from the active colorway.</summary>
public static class PillTheme
{
    /// <summary>
    /// Defaults shown until the first Apply.
    /// </summary>
    public static Color Fill = Color.FromArgb(235, 26, 26, 30); // surface dark
    public static Color Foreground = Colors.White;
    public static Color Dim = Color.FromArgb(160, 255, 255, 255);

    /// <summary>bar = colorway's bar_fill, waveform = foreground, bar_text at
    /// 72 % = dim — resolved once per Refresh so every HUD paint reuses the
    /// same colours.</summary>
    public static void Apply(ColorwayPalette palette)
    {
        Fill = Theming.ToColor(palette.BarFill);
        Foreground = Theming.ToColor(palette.Waveform);
        // Dim is bar text at 72 % opacity rather than the waveform colour.
        Dim = Theming.ToColor(palette.BarText.WithOpacity(0.72));
    }
}
