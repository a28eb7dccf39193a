using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CylaTix.Core
{
    /// <summary>
    /// Intra-session per-segment language switching (mixed-language dictation)
    /// — the pure helpers behind it.
    /// </summary>
    public static class LanguageMixing
    {
        /// <summary>Which ear a window's text belongs to — one shared decoder's
        /// output can't be filtered per script (a mixed-script BPE token
        /// belongs to neither half cleanly), so attribution is at the
        /// window's consensus text.</summary>
        public enum Family { Latin, Cjk }

        /// <summary>Classify one window's consensus text from its DUAL
        /// observations: the Parakeet reading (always present) and the second
        /// ear's reading (null when there is none).
        ///
        /// The window is Cjk when the witness reads as material CJK (at least
        /// four CJK characters, outnumbering Latin letters) while Parakeet is
        /// unsure: low confidence, fewer than six Latin letters, or more CJK
        /// than Latin. It is Latin when Parakeet is not low-confidence and
        /// reads at least six Latin letters and no CJK. Otherwise null.</summary>
        public static Family? ClassifyWindow(string parakeetText, float? parakeetConf, string? witnessText)
        {
            var pc = MixedLanguageRouting.ScriptCounts(parakeetText);
            int pa = pc.Latin, pk = pc.Cjk;
            if (witnessText is not null)
            {
                var wc = MixedLanguageRouting.ScriptCounts(witnessText);
                int wa = wc.Latin, wk = wc.Cjk;
                // The witness is an utterance-level model and easily
                // hallucinates CJK onto a Latin-dominant Parakeet window — so
                // CJK is only claimed against Parakeet when Parakeet itself reads as
                // unsure or mixed.
                bool witnessCjkGrain = wk >= 4 && wk > wa;
                // A null confidence does not match "< 0.6f", so a missing confidence alone never
                // marks Parakeet unsure.
                bool parakeetUnsure = parakeetConf is < 0.6f || pa < 6 || pk > pa;
                if (witnessCjkGrain && parakeetUnsure) return Family.Cjk;
            }
            // A null confidence counts as confident here. For example, "hello world" gives 10
            // Latin letters and 0 CJK, so the result is Latin.
            if (parakeetConf is null or >= 0.6f && pa >= 6 && pk == 0)
                return Family.Latin;
            return null; // unsure: inherit the session's family
        }

        /// <summary>Resolve a window-vote run into a segment family: the
        /// majority of the votes that carry a family; no votes or a tie keep
        /// the session family. Votes with no Latin/CJK signal are IGNORED
        /// rather than diluting. Leaving the session family takes two
        /// agreeing windows, or a run of at most two windows whose given
        /// votes all agree. Pure.</summary>
        public static Family SegmentFamily(IReadOnlyList<Family?> votes, Family sessionFamily)
        {
            // Null votes are dropped. They count neither toward the majority nor toward the tie
            // check.
            var given = votes.Where(v => v.HasValue).Select(v => v!.Value).ToList();
            if (given.Count == 0) return sessionFamily;
            int cjk = given.Count(v => v == Family.Cjk);
            int latin = given.Count - cjk;
            Family chosen;
            if (cjk > latin) chosen = Family.Cjk;
            else if (latin > cjk) chosen = Family.Latin;
            else return sessionFamily;
            if (chosen == sessionFamily) return sessionFamily;
            int chosenVotes = chosen == Family.Cjk ? cjk : latin;
            // A single winning vote switches only in short runs. With session Latin, [Cjk, null]
            // gives Cjk, but [Cjk, null, null] stays Latin, and [Cjk, Latin] ties and stays Latin.
            if (chosenVotes < 2)
                return votes.Count <= 2 && given.Count == chosenVotes ? chosen : sessionFamily;
            return chosen;
        }

        /// <summary>The display label for a window vote — the language a
        /// Family vote carries: the session code for the session's ear, the
        /// witness text's OWN mix-aware label for its companion. Pure.</summary>
        public static string? WindowLabel(Family? vote, string? witnessText, string sessionLanguageCode)
            => vote switch
            {
                Family.Latin => sessionLanguageCode,
                Family.Cjk => MixedLanguageRouting.LanguageLabel(witnessText ?? "", sessionLanguageCode),
                _ => null,
            };
    }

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

            // Despite the name, ja and ko sessions also count here, so Latin text in them is
            // labelled "en".
            bool sessionIsChinese = sessionLanguageCode is "zh" or "yue" or "ja" or "ko";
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
            return sessionIsChinese ? "en" : sessionLanguageCode;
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
