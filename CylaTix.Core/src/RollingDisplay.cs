using System.Globalization;

namespace CylaTix.Core;

/// <summary>
/// The streaming card's timer line.
/// </summary>
public static class RollingDisplay
{
    public const double TimerAfterSeconds = 45;

    /// <summary>
    /// The readable timer is hidden under 45 seconds.
    /// </summary>
    public static bool TimerVisible(double elapsed) => elapsed >= TimerAfterSeconds;

    /// <summary>Minute-second (hour once elapsed time crosses an hour) with
    /// an invariant word count, separated by a middot.</summary>
    public static string TimerLine(double elapsed, int words)
    {
        // Fractions are truncated, so 59.9 s shows 0:59.
        var wholeSeconds = (int)elapsed;
        var clock = wholeSeconds >= 3600
            ? $"{wholeSeconds / 3600}:{wholeSeconds % 3600 / 60:00}:{wholeSeconds % 60:00}"
            : $"{wholeSeconds / 60}:{wholeSeconds % 60:00}";
        if (words <= 0)
            return clock;
        // N0 with the invariant culture gives comma grouping, e.g. 1234 words shows "1,234 words".
        var count = words.ToString("N0", CultureInfo.InvariantCulture);
        return clock + " · " + count + " " + (words == 1 ? "word" : "words");
    }
}
