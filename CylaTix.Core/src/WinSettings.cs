/*
 * Persists app settings as a flat JSON object in settings.json, and each typed property reads or
 * writes one key. Every read parses the whole file again, and every write loads, updates and
 * rewrites it, so no value is cached between calls. Booleans are stored as the strings "true" and
 * "false" and compared case-insensitively; each property's comparison decides what an unrecognised
 * value means. Errors are swallowed, so reads fall back to defaults and failed writes are silently
 * dropped. Several properties hand raw strings to SettingsRules, HotkeyOptions,
 * DictationTriggerOptions and Colorways, which do the parsing and supply the defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CylaTix.Core;

/// <summary>
/// Settings at <c>%APPDATA%\CylaTix\settings.json</c>.
/// Every key is optional; missing keys take defaults.
/// </summary>
public static class WinSettings
{
    private static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    /// <summary>Fires after a setting is saved, on the thread that saved it (the tray follows it).</summary>
    public static event Action? Changed;

    /// <summary>
    /// Returns null when the file, the key or its value is absent, or when the file cannot be read
    /// or parsed, so callers can tell an unset key from a set one. Values arrive as JsonElement,
    /// whose ToString gives the text of a string value.
    /// </summary>
    private static string ReadKeyOrNull(string key)
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var obj = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(FilePath));
                if (obj != null && obj.TryGetValue(key, out var v)) return v?.ToString();
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Does the same lookup as ReadKeyOrNull, but a missing key, a JSON null value or any read
    /// failure returns fallback.
    /// </summary>
    private static string ReadKey(string key, string fallback)
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var obj = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(FilePath));
                if (obj != null && obj.TryGetValue(key, out var v)) return v?.ToString() ?? fallback;
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Read-modify-write: every other key in the file is kept. If the existing file fails to parse,
    /// the write and the Changed event are both skipped.
    /// </summary>
    private static void WriteKey(string key, string value)
    {
        try
        {
            var obj = new Dictionary<string, object?>();
            if (File.Exists(FilePath))
                obj = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(FilePath)) ?? new();
            // Every value is stored as a JSON string, booleans and numbers included.
            obj[key] = value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
            // Changed fires only after the file write returns, so handlers that re-read settings
            // see the new value.
            Changed?.Invoke();
        }
        catch { }
    }

    /// <summary>BCP-47 identifier like "en-US" or "he-IL".</summary>
    public static string LocaleID
    {
        // Does the same lookup as ReadKey, with en-US as the fallback.
        get
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var obj = JsonSerializer.Deserialize<Dictionary<string, object?>>(json);
                    if (obj != null && obj.TryGetValue("localeID", out var v)) return v?.ToString() ?? "en-US";
                }
            }
            catch { }
            return "en-US";
        }
        set
        {
            try
            {
                var obj = new Dictionary<string, object?>();
                if (File.Exists(FilePath))
                    obj = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(FilePath)) ?? new();
                // Writes the same way WriteKey does, but does not raise Changed.
                obj["localeID"] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }

    public static string CountryPack { get => ReadKey("countryPack", ""); set => WriteKey("countryPack", value); }
    /// <summary>
    /// Default-on flags test for inequality with "false": only an explicit false turns them off, so
    /// an unrecognised value such as "yes" reads as true.
    /// </summary>
    public static bool AutoUpdate { get => !string.Equals(ReadKey("autoUpdate", "true"), "false", StringComparison.OrdinalIgnoreCase); set => WriteKey("autoUpdate", value ? "true" : "false"); }
    /// <summary>Client-side mirror of the per-device beta-tester state.</summary>
    public static bool TesterActive { get => string.Equals(ReadKey("testerActive", "false"), "true", StringComparison.OrdinalIgnoreCase); set => WriteKey("testerActive", value ? "true" : "false"); }

    /// <summary>
    /// Kept as a string, with the text "0" as its default.
    /// </summary>
    public static string PunctuationCoachShown { get => ReadKey("punctuationCoachShown", "0"); set => WriteKey("punctuationCoachShown", value); }
    public static string LastRunVersion { get => ReadKey("lastRunVersion", ""); set => WriteKey("lastRunVersion", value); }

    /// <summary>
    /// The filler, stutter and repeat switches return whatever SettingsRules decides from the raw
    /// value; an unset key is passed as null.
    /// </summary>
    public static bool RemoveFillers { get => SettingsRules.ResolveFillers(ReadKeyOrNull("removeFillers")); set => WriteKey("removeFillers", value ? "true" : "false"); }
    /// <summary>Resolved against the legacy removeFillers key when unset.</summary>
    public static bool RemoveStutters { get => SettingsRules.ResolveStutters(ReadKeyOrNull("removeStutters"), ReadKeyOrNull("removeFillers")); set => WriteKey("removeStutters", value ? "true" : "false"); }
    public static bool RemoveRepeats { get => SettingsRules.ResolveRepeats(ReadKeyOrNull("removeRepeats")); set => WriteKey("removeRepeats", value ? "true" : "false"); }
    /// <summary>
    /// Default-off flags need an exact, case-insensitive "true"; anything else, such as "1", reads
    /// as false.
    /// </summary>
    public static bool MixLanguages { get => string.Equals(ReadKey("mixLanguages", "false"), "true", StringComparison.OrdinalIgnoreCase); set => WriteKey("mixLanguages", value ? "true" : "false"); }
    public static bool LearnCorrections { get => !string.Equals(ReadKey("learnCorrections", "true"), "false", StringComparison.OrdinalIgnoreCase); set => WriteKey("learnCorrections", value ? "true" : "false"); }

    public static bool TranslationModeOn { get => string.Equals(ReadKey("translationModeOn", "false"), "true", StringComparison.OrdinalIgnoreCase); set => WriteKey("translationModeOn", value ? "true" : "false"); }
    public static string TranslationTarget { get => ReadKey("translationTarget", ""); set => WriteKey("translationTarget", value); }
    public static bool AiFormatting { get => string.Equals(ReadKey("aiFormatting", "false"), "true", StringComparison.OrdinalIgnoreCase); set => WriteKey("aiFormatting", value ? "true" : "false"); }

    public static bool PauseParagraphs { get => !string.Equals(ReadKey("pauseParagraphs", "true"), "false", StringComparison.OrdinalIgnoreCase); set => WriteKey("pauseParagraphs", value ? "true" : "false"); }
    public static double ParagraphPauseSeconds
    {
        // An unset key reaches ResolvePauseSeconds as null.
        get => SettingsRules.ResolvePauseSeconds(ReadKeyOrNull("paragraphPauseSeconds"));
        // The setter clamps first, then writes at most two decimals with the invariant culture: a
        // clamped 1.234 is stored as "1.23" and 1.5 as "1.5", whatever the user's locale.
        set => WriteKey("paragraphPauseSeconds", SettingsRules.ClampPauseSeconds(value).ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Hotkey, trigger and colorway round-trip through their own parse and store helpers, which
    /// receive null when the key is unset.
    /// </summary>
    public static HotkeyChoice Hotkey { get => HotkeyOptions.Parse(ReadKeyOrNull("hotkey")); set => WriteKey("hotkey", HotkeyOptions.Stored(value)); }

    /// <summary>Toggle-to-talk or press-and-hold push-to-talk.</summary>
    public static DictationTrigger Trigger { get => DictationTriggerOptions.Parse(ReadKeyOrNull("dictationTrigger")); set => WriteKey("dictationTrigger", DictationTriggerOptions.Stored(value)); }

    /// <summary>The UI colorway.</summary>
    public static Colorway ColorwaySetting { get => Colorways.Parse(ReadKeyOrNull("colorway")); set => WriteKey("colorway", Colorways.StoredId(value)); }
    public static bool ColorwayDarkMode { get => string.Equals(ReadKey("colorwayDarkMode", "false"), "true", StringComparison.OrdinalIgnoreCase); set => WriteKey("colorwayDarkMode", value ? "true" : "false"); }
    /// <summary>Light/dark follows Windows app theme when true; the explicit picker otherwise (the default).</summary>
    public static bool MatchSystemAppearance { get => string.Equals(ReadKey("matchSystemAppearance", "false"), "true", StringComparison.OrdinalIgnoreCase); set => WriteKey("matchSystemAppearance", value ? "true" : "false"); }
    public static bool HasOnboarded { get => string.Equals(ReadKey("hasOnboarded", "false"), "true", StringComparison.OrdinalIgnoreCase); set => WriteKey("hasOnboarded", value ? "true" : "false"); }

    /// <summary>
    /// Reading properties never creates settings.json; only a successful setter write does.
    /// </summary>
    public static bool FileExists => File.Exists(FilePath);
}
