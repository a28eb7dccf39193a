/*
 * Turns stored setting strings into effective cleanup switches and a pause length, falling back to
 * fixed defaults whenever a value is missing or unreadable.
 */
namespace CylaTix.Core;

using System;
using System.Globalization;
public static class SettingsRules
{
    public const bool FillersDefault = true;
    public const bool RepeatsDefault = false;
    public const bool StuttersDefault = true;
    /// <summary>
    /// The stutter cleanup the user has switched on. A user who never chose it inherits their stored
    /// filler choice; with neither stored, the default applies.
    /// </summary>
    public static bool ResolveStutters(string? storedStutters, string? storedFillers) =>
        TryParse(storedStutters, out bool stutters) ? stutters
        : TryParse(storedFillers, out bool fillers) ? fillers
        : StuttersDefault;
    public static bool ResolveFillers(string? stored) => TryParse(stored, out bool value) ? value : FillersDefault;
    public static bool ResolveRepeats(string? stored) => TryParse(stored, out bool value) ? value : RepeatsDefault;
    /// <summary>
    /// NaN becomes 3.0 and other values are held to 2.0–5.0 seconds, so 7 gives 5.0 and infinities
    /// give the nearest bound.
    /// </summary>
    public static double ClampPauseSeconds(double value) =>
        double.IsNaN(value) ? 3.0 : Math.Min(5.0, Math.Max(2.0, value));
    /// <summary>
    /// Parses with the invariant culture so 2.5 reads the same in every locale; unparseable text
    /// gives 3.0.
    /// </summary>
    public static double ResolvePauseSeconds(string? stored) =>
        double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? ClampPauseSeconds(value) : 3.0;
    /// <summary>
    /// Only true or false, in any letter case, count as stored; text such as 1 or yes reports
    /// nothing stored, so callers use their default.
    /// </summary>
    static bool TryParse(string? stored, out bool value)
    {
        value = false;
        if (string.IsNullOrEmpty(stored))
        {
            return false;
        }
        if (stored.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            value = true;
            return true;
        }
        if (stored.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            value = false;
            return true;
        }
        return false;
    }
}
