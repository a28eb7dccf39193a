/*
 * Immutable RGBA color stored as doubles, with helpers that derive copies with scaled alpha or
 * blended channels.
 */
namespace CylaTix.Core;

public readonly record struct ThemeColor(double R, double G, double B, double A = 1.0)
{
    public static readonly ThemeColor White = new(1, 1, 1);
    public static readonly ThemeColor Black = new(0, 0, 0);

    /// <summary>
    /// Multiplies the existing alpha, so 0.5 with opacity 0.5 gives 0.25.
    /// </summary>
    public ThemeColor WithOpacity(double opacity) => this with { A = A * opacity };

    /// <summary>
    /// Lerps every channel, alpha included; fraction 0 keeps this color and 1 gives other.
    /// </summary>
    public ThemeColor Mixed(double fraction, ThemeColor other) => new(
        R + (other.R - R) * fraction,
        G + (other.G - G) * fraction,
        B + (other.B - B) * fraction,
        A + (other.A - A) * fraction);

    public static ThemeColor FromBytes(int r, int g, int b) =>
        new(r / 255.0, g / 255.0, b / 255.0);
}
