/*
 * Keeps device settings as one flat JSON object in settings.json. Each getter rereads and parses
 * the whole file, and each setter rereads it, replaces one key and rewrites the file indented, so
 * nothing is cached between calls. Values are written as strings, with booleans as "true" or
 * "false", and read back through ToString. Booleans that default on test for "false" and those
 * that default off test for "true", so any unrecognised text falls to the default. Some settings
 * hand the raw string, or null when absent, to SettingsRules, HotkeyOptions,
 * DictationTriggerOptions or Colorways, which decide the value and default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CylaTix.Core
{
    /// <summary>
    /// Device settings, kept as key/value pairs in settings.json under AppPaths.Root.
    /// A missing or unreadable file falls back to each setting's default, and a failed
    /// write is ignored.
    /// </summary>
    public static class WinSettings
    {
        /// <summary>
        /// Recomputed on each access, so it follows AppPaths.Root as it is at call time.
        /// </summary>
        static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

        /// <summary>
        /// Gives null for a missing file, missing key, JSON null or unreadable file alike, leaving
        /// the caller's resolver to apply its own default.
        /// </summary>
        static string ReadKeyOrNull(string key)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                    // Values arrive as JsonElement; ToString gives a string's text without quotes
                    // and a JSON boolean as "True" or "False", which the case-insensitive checks
                    // below still match.
                    if (d != null && d.TryGetValue(key, out var v)) return v?.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Like ReadKeyOrNull, except every null outcome, including a key stored as JSON null,
        /// becomes the fallback.
        /// </summary>
        static string ReadKey(string key, string fallback)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                    if (d != null && d.TryGetValue(key, out var v)) return v?.ToString() ?? fallback;
                }
            }
            catch { }
            return fallback;
        }

        static void WriteKey(string key, string value)
        {
            try
            {
                var d = new Dictionary<string, object>();
                // An unparsable file throws here, so the whole write is skipped rather than
                // replacing the file with a single key.
                if (File.Exists(FilePath))
                    d = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath))
                        ?? new Dictionary<string, object>();
                // Other keys are kept as they were read and written back unchanged.
                d[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// The code of the chosen country pack. Empty when none has been chosen.
        /// </summary>
        public static string CountryPack
        {
            get => ReadKey("countryPack", "");
            set => WriteKey("countryPack", value);
        }

        public static bool AutoUpdate
        {
            // On unless the stored text is "false" in any case; a value such as "no" still reads
            // as true.
            get => !ReadKey("autoUpdate", "true").Equals("false", StringComparison.OrdinalIgnoreCase);
            set => WriteKey("autoUpdate", value ? "true" : "false");
        }

        /// <summary>True while opted into tester checks.</summary>
        public static bool TesterActive
        {
            // Off unless the stored text is exactly "true", ignoring case.
            get => ReadKey("testerActive", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
            set => WriteKey("testerActive", value ? "true" : "false");
        }

        /// <summary>"0" while the coach has not shown yet.</summary>
        public static string PunctuationCoachShown
        {
            // A string rather than a bool, so values other than "0" round-trip as written.
            get => ReadKey("punctuationCoachShown", "0");
            set => WriteKey("punctuationCoachShown", value);
        }

        public static string LastRunVersion
        {
            get => ReadKey("lastRunVersion", "");
            set => WriteKey("lastRunVersion", value);
        }

        public static bool RemoveFillers
        {
            // Null when absent, so SettingsRules chooses the default.
            get => SettingsRules.ResolveFillers(ReadKeyOrNull("removeFillers"));
            set => WriteKey("removeFillers", value ? "true" : "false");
        }

        public static bool RemoveStutters
        {
            // The stutters value also depends on the stored fillers value, passed alongside.
            get => SettingsRules.ResolveStutters(ReadKeyOrNull("removeStutters"), ReadKeyOrNull("removeFillers"));
            set => WriteKey("removeStutters", value ? "true" : "false");
        }

        public static bool RemoveRepeats
        {
            get => SettingsRules.ResolveRepeats(ReadKeyOrNull("removeRepeats"));
            set => WriteKey("removeRepeats", value ? "true" : "false");
        }

        /// <summary>Mid-utterance language scan. Off by default.</summary>
        public static bool MixLanguages
        {
            get => ReadKey("mixLanguages", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
            set => WriteKey("mixLanguages", value ? "true" : "false");
        }

        /// <summary>The translation-mode switch. Off by default.</summary>
        public static bool TranslationModeOn
        {
            get => ReadKey("translationModeOn", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
            set => WriteKey("translationModeOn", value ? "true" : "false");
        }

        /// <summary>The language translation mode converts to, as the user typed it.</summary>
        public static string TranslationTarget
        {
            get => ReadKey("translationTarget", "");
            set => WriteKey("translationTarget", value);
        }

        public static bool AiFormatting
        {
            get => ReadKey("aiFormatting", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
            set => WriteKey("aiFormatting", value ? "true" : "false");
        }

        /// <summary>On by default.</summary>
        public static bool PauseParagraphs
        {
            get => !ReadKey("pauseParagraphs", "true").Equals("false", StringComparison.OrdinalIgnoreCase);
            set => WriteKey("pauseParagraphs", value ? "true" : "false");
        }

        public static double ParagraphPauseSeconds
        {
            get => SettingsRules.ResolvePauseSeconds(ReadKeyOrNull("paragraphPauseSeconds"));
            // Clamped before storing and written in invariant culture with at most two decimals:
            // 1.5 is stored as "1.5" and 2 as "2".
            set => WriteKey("paragraphPauseSeconds", SettingsRules.ClampPauseSeconds(value).ToString("0.##", CultureInfo.InvariantCulture));
        }

        public static HotkeyChoice Hotkey
        {
            get => HotkeyOptions.Parse(ReadKeyOrNull("hotkey"));
            // HotkeyOptions.Stored supplies the text form that Parse reads back.
            set => WriteKey("hotkey", HotkeyOptions.Stored(value));
        }

        public static DictationTrigger Trigger
        {
            get => DictationTriggerOptions.Parse(ReadKeyOrNull("dictationTrigger"));
            set => WriteKey("dictationTrigger", DictationTriggerOptions.Stored(value));
        }

        /// <summary>The colourway, stored by its id.</summary>
        public static Colorway ColorwaySetting
        {
            get => Colorways.Parse(ReadKeyOrNull("colorway"));
            set => WriteKey("colorway", Colorways.StoredId(value));
        }

        public static bool ColorwayDarkMode
        {
            get => ReadKey("colorwayDarkMode", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
            set => WriteKey("colorwayDarkMode", value ? "true" : "false");
        }

        /// <summary>Off by default.</summary>
        public static bool MatchSystemAppearance
        {
            get => ReadKey("matchSystemAppearance", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
            set => WriteKey("matchSystemAppearance", value ? "true" : "false");
        }

        public static bool HasOnboarded
        {
            get => ReadKey("hasOnboarded", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
            set => WriteKey("hasOnboarded", value ? "true" : "false");
        }

        /// <summary>
        /// True once the settings file is present on disk.
        /// </summary>
        public static bool FileExists => File.Exists(FilePath);
        /// <summary>The locale identifier, like "fi" or "en-US".
        /// Absent falls back to "en-US".</summary>
        public static string LocaleID
        {
            // Same read as ReadKey with "en-US" as the fallback, so an absent, null or unreadable
            // value all give "en-US".
            get
            {
                try
                {
                    if (File.Exists(FilePath))
                    {
                        var d = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                        if (d != null && d.TryGetValue("localeID", out var v)) return v?.ToString() ?? "en-US";
                    }
                }
                catch { }
                return "en-US";
            }
            set
            {
                // Same read, update, rewrite sequence as WriteKey, skipped entirely if the
                // existing file cannot be parsed.
                try
                {
                    var d = new Dictionary<string, object>();
                    if (File.Exists(FilePath))
                        d = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath))
                            ?? new Dictionary<string, object>();
                    d["localeID"] = value;
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch { }
            }
        }

    }
}
