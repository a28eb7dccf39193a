/*
 * Platform-free RGBA colour stored as doubles, with helpers that build one from bytes, swap its
 * alpha, or blend it linearly with another; the colorway palettes are assembled from these.
 */
namespace CylaTix.Core;

/// <summary>
/// Platform-free colour sample (0..1 space). Host maps to <c>SKColor</c> / <c>Color</c>.
/// </summary>
public readonly record struct ThemeColor(double Red, double Green, double Blue, double Alpha = 1.0)
{
    public static ThemeColor FromBytes(byte r, byte g, byte b, double alpha = 1.0) =>
        new(r / 255.0, g / 255.0, b / 255.0, alpha);

    public readonly ThemeColor WithOpacity(double newAlpha) => this with { Alpha = newAlpha };

    /// <summary>
    /// Clamps mix to 0..1, so 0 returns this colour and 1 returns other; alpha is blended too.
    /// </summary>
    public readonly ThemeColor Mixed(double mix, ThemeColor other)
    {
        var m = Math.Clamp(mix, 0, 1);
        return new ThemeColor(
            Lerp(Red, other.Red, m), Lerp(Green, other.Green, m), Lerp(Blue, other.Blue, m),
            Lerp(Alpha, other.Alpha, m));
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    public static readonly ThemeColor White = new(1, 1, 1, 1);
    public static readonly ThemeColor Black = new(0, 0, 0, 1);
}
