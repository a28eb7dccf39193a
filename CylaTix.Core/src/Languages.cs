using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CylaTix.Core
{
    /// <summary>
    /// Language metadata: the supported locales and helpers over them.
    /// </summary>
    public static class Languages
    {
        public static readonly LanguageOption[] All =
        {
            new("en-US", "English"),
            new("bg-BG", "Bulgarian (Български)"),
            new("hr-HR", "Croatian (Hrvatski)"),
            new("cs-CZ", "Czech (Čeština)"),
            new("da-DK", "Danish (Dansk)"),
            new("nl-NL", "Dutch (Nederlands)"),
            new("et-EE", "Estonian (Eesti)"),
            new("fi-FI", "Finnish (Suomi)"),
            new("fr-FR", "French (Français)"),
            new("de-DE", "German (Deutsch)"),
            new("el-GR", "Greek (Ελληνικά)"),
            new("hu-HU", "Hungarian (Magyar)"),
            new("it-IT", "Italian (Italiano)"),
            new("lv-LV", "Latvian (Latviešu)"),
            new("lt-LT", "Lithuanian (Lietuvių)"),
            new("mt-MT", "Maltese (Malti)"),
            new("pl-PL", "Polish (Polski)"),
            new("pt-PT", "Portuguese (Português)"),
            new("ro-RO", "Romanian (Română)"),
            new("ru-RU", "Russian (Русский)"),
            new("sk-SK", "Slovak (Slovenčina)"),
            new("sl-SI", "Slovenian (Slovenščina)"),
            new("es-ES", "Spanish (Español)"),
            new("sv-SE", "Swedish (Svenska)"),
            new("uk-UA", "Ukrainian (Українська)"),
            new("zh-CN", "Chinese, Simplified (中文（简体）)"),
        };

        /// <summary>
        /// Any locale id with a "zh" prefix matches, in any letter case.
        /// </summary>
        public static bool UsesSenseVoice(string localeId)
            => localeId.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

        public static string CleanerCode(string localeId)
        {
            var dash = localeId.IndexOf('-');
            // "pt-PT" gives "pt". An id with no dash, or one starting with a dash, is used whole.
            var lang = dash > 0 ? localeId[..dash] : localeId;
            return lang.ToLowerInvariant();
        }

        /// <summary>Display label for a locale, falling back to the raw id for
        /// unknowns.</summary>
        public static string DisplayName(string localeId)
            => All.FirstOrDefault(l => string.Equals(l.LocaleId, localeId, StringComparison.OrdinalIgnoreCase))?.DisplayName
               ?? localeId;

        /// <summary>Resolve a stored locale id to the canonical id in All,
        /// defaulting to en-US for unknowns.</summary>
        public static string Normalize(string localeId)
            => All.Any(l => string.Equals(l.LocaleId, localeId, StringComparison.OrdinalIgnoreCase))
                ? All.First(l => string.Equals(l.LocaleId, localeId, StringComparison.OrdinalIgnoreCase)).LocaleId
                : "en-US";
    }

    /// <summary>Pure script-based decision helpers for mixed-language
    /// dictation routing: the English ear rule and the CJK ear rule.</summary>
    public static class MixedLanguageRouting
    {
        /// <summary>Count Latin-script and CJK letters. Punctuation,
        /// whitespace and digits count in neither bucket; letters at or
        /// above U+0250 that are not CJK stay unclaimed.</summary>
        public static (int Latin, int Cjk) ScriptCounts(string text)
        {
            int latin = 0, cjk = 0;
            foreach (var rune in text.EnumerateRunes())
            {
                var c = rune.Value;
                // CJK covers Han ideographs, kana and Hangul, so Japanese and Korean text also
                // counts as CJK.
                if (c is >= 0x3400 and <= 0x9FFF   // Unified Ideographs Ext A + CJK
                      or >= 0xF900 and <= 0xFAFF   // Compatibility Ideographs
                      or >= 0x20000 and <= 0x2FA1F // Extensions B-F + Compat Supp
                      or >= 0x3040 and <= 0x30FF   // Hiragana + Katakana
                      or >= 0xAC00 and <= 0xD7AF   // Hangul Syllables
                      or >= 0x1100 and <= 0x11FF)  // Hangul Jamo
                {
                    cjk++;
                }
                else if (Rune.IsLetter(rune) && c < 592)
                {
                    latin++;
                }
            }
            return (latin, cjk);
        }

        /// <summary>The English ear signal: at least six Latin letters,
        /// outnumbering CJK eightfold.</summary>
        public static bool ShouldRouteToEnglishEar(string text)
        {
            var (latin, cjk) = ScriptCounts(text);
            if (latin < 6) return false;
            // The ratio must hold at eight to one. For example, 16 Latin with 2 CJK passes (16 >=
            // 16), 15 with 2 fails, and any 6+ Latin with no CJK passes.
            return latin >= cjk * 8;
        }

        /// <summary>The mirror signal for the CJK ear: at least two CJK
        /// characters, outnumbering Latin letters.</summary>
        public static bool ShouldRouteToCJKEar(string text)
        {
            var (latin, cjk) = ScriptCounts(text);
            if (cjk < 2) return false;
            return cjk > latin;
        }

        /// <summary>Adoption valve: the English ear's text replaces the
        /// original read only when it is (a) non-empty and free of CJK and
        /// (b) at least half the original's word count.</summary>
        public static bool EnglishEarWins(string original, string second)
        {
            var t = second.Trim();
            if (t.Length == 0) return false;
            if (ScriptCounts(t).Cjk != 0) return false;
            var originalWordCount = WordCount(original);
            // Half the word count suffices. With a 9-word original, 5 words pass (10 >= 9) and 4
            // fail. An empty original accepts any non-empty read that has no CJK.
            return WordCount(t) * 2 >= originalWordCount;
        }

        /// <summary>Adoption valve for the CJK ear — the mirror of
        /// <see cref="EnglishEarWins"/>: the second ear's read must hold at
        /// least two CJK characters, outnumbering Latin letters.</summary>
        public static bool CjkEarWins(string second)
        {
            var t = second.Trim();
            if (t.Length == 0) return false;
            var (latin, cjk) = ScriptCounts(t);
            return cjk >= 2 && cjk > latin;
        }

        /// <summary>
        /// A null separator splits on any whitespace, and removing empty entries ignores runs of
        /// spaces.
        /// </summary>
        private static int WordCount(string text)
            => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

        /// <summary>Dominant language a segment's text actually belongs to,
        /// for on-screen tagging. Hangul leading the CJK counts is Korean;
        /// any kana is Japanese; Hanzi that is not outweighed by Latin is the
        /// session's zh/yue, else zh. Latin-led or script-less text is "en"
        /// in a CJK session and the session's language otherwise.</summary>
        public static string LanguageLabel(string text, string sessionLanguageCode)
        {
            int hangul = 0, kana = 0, hanzi = 0;
            foreach (var rune in text.EnumerateRunes())
            {
                var c = rune.Value;
                if (c is >= 0xAC00 and <= 0xD7AF or >= 0x1100 and <= 0x11FF) hangul++;
                else if (c is >= 0x3040 and <= 0x30FF) kana++;
                else if (c is >= 0x3400 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x2FA1F) hanzi++;
            }

            var (latin, cjk) = ScriptCounts(text);

            // ja and ko sessions also count here, so Latin text in them is labelled "en".
            bool sessionIsCjk = sessionLanguageCode is "zh" or "yue" or "ja" or "ko";
            // A tie between Hangul and kana or Hanzi resolves to Korean, because this test runs
            // first.
            if (hangul > 0 && hangul >= kana && hangul >= hanzi) return "ko";
            if (kana > 0) return "ja";
            // By this point kana is zero, but cjk still includes Hangul, so Hangul plus Hanzi
            // together can outweigh Latin.
            if (hanzi > 0 && (hanzi >= latin || cjk > latin))
                return sessionLanguageCode is "zh" or "yue"
                    ? sessionLanguageCode
                    : "zh";
            return sessionIsCjk ? "en" : sessionLanguageCode;
        }

        /// <summary>Map a <see cref="LanguageLabel"/> result back to a
        /// locale identifier for cleaning a segment: the session's own exact
        /// locale when the label matches the session, else a default locale
        /// for the label's language, or the label itself for unknowns.
        /// </summary>
        public static string CleaningLocaleID(string label, string sessionLanguageCode, string sessionLocaleID)
        {
            // A label matching the session code returns the session's exact locale, keeping its
            // region rather than the default region below.
            if (label == sessionLanguageCode) return sessionLocaleID;
            string mapped;
            switch (label)
            {
                case "en": mapped = "en-US"; break;
                case "zh": mapped = "zh-CN"; break;
                case "ja": mapped = "ja-JP"; break;
                case "ko": mapped = "ko-KR"; break;
                case "yue": mapped = "zh-HK"; break;
                // Unmapped labels, such as a session code like "fr", are returned as they are, not
                // as a full locale.
                default: mapped = label; break;
            }
            return mapped;
        }
    }
}
