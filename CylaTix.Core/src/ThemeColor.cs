namespace CylaTix.Core;

/// Platform-neutral theme color with RGBA components in the range 0–1.
public readonly record struct ThemeColor(double R, double G, double B, double A = 1)
{
    /// <summary>
    /// This scales the current alpha rather than replacing it, so A 0.5 at opacity 0.5 gives 0.25.
    /// </summary>
    public ThemeColor WithOpacity(double opacity) => this with { A = A * opacity };

    /// Linear mix toward `other` by `fraction` (0 keeps this color, 1 uses `other`).
    public ThemeColor Mixed(double fraction, ThemeColor other) => new(
        R + (other.R - R) * fraction,
        G + (other.G - G) * fraction,
        B + (other.B - B) * fraction,
        A + (other.A - A) * fraction);

    /// <summary>
    /// Each byte is divided by 255, so 128 gives about 0.502. Alpha stays 1, and out-of-range
    /// inputs are not clamped.
    /// </summary>
    public static ThemeColor FromBytes(int r, int g, int b) => new(r / 255.0, g / 255.0, b / 255.0);

    public static readonly ThemeColor White = new(1, 1, 1);
    public static readonly ThemeColor Black = new(0, 0, 0);
}
