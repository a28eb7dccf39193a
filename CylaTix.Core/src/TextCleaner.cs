using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CylaTix.Core;

/// <summary>
/// Spoken-language cleanup after decoding: fillers ("um", "uh"), stutters ("c… customer",
/// "k-k-capable", "ba… bake"), restart repeats ("that was… that was okay" — deliberate repeats such
/// as "very very", "had had" and "if it works, it works" stay), spoken punctuation ("comma",
/// "question mark") and, last, the user dictionary. Rules are keyed by the two-letter cleaner code
/// (<see cref="Languages.CleanerCode"/>): English gets them all; other languages get the
/// language-neutral ones (stutters, repeats, dictionary). Text is handled line by line as
/// space-separated tokens, so unspaced Chinese text passes through whole.
/// </summary>
public static class TextCleaner
{
    /// <summary>The host's living vocabulary (the platform spell checker): true for a word it
    /// knows. Null when not wired; the frozen word lists then stand alone.</summary>
    public static Func<string, bool>? LivingVocabulary;

    /// <summary>True when the last <see cref="Clean"/> or <see cref="CleanMixed"/> turned a spoken
    /// punctuation word into its mark.</summary>
    public static bool LastConvertedSpokenMark;

    private static readonly char[] TrailMarks = ".,;:!?…-—–".ToCharArray();
    private static readonly char[] EdgeChars = [.. TrailMarks, .. "\"'“”‘’()"];
    // First letters that start with the same sound: "k-k-capable", "s-s-certain".
    private static readonly string[] SameSound = { "ckq", "sc", "gj" };
    // A spoken mark word after one of these is the word itself ("put a comma here").
    private static readonly HashSet<string> Determiners = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "this", "that", "each", "every", "any", "no", "one", "another", "same",
        "whole", "my", "your", "his", "her", "its", "our", "their",
    };
    // Articles never double on purpose: "the the" is always a restart.
    private static readonly HashSet<string> NeverDoubled = new(StringComparer.Ordinal) { "the", "a", "an" };
    // A sound or half word repeated with hyphens before the full word: "k-k-capable", "ba-ba-bake".
    private static readonly Regex HyphenStutter =
        new(@"\b(?<f>\p{L}{1,2})(?:-\k<f>)+-(?<w>\p{L}{2,})", RegexOptions.IgnoreCase);

    /// <summary>Cleans one text under the rules of <paramref name="languageCode"/>. Never returns
    /// empty for non-empty input: a text that would clean away to nothing comes back as it was.</summary>
    public static string Clean(string text, bool removeFillers, string languageCode,
        IReadOnlyList<DictionaryEntry> dictionary, bool removeRepeats, bool removeStutters)
    {
        LastConvertedSpokenMark = false;
        return CleanOne(text, removeFillers, languageCode, dictionary, removeRepeats, removeStutters);
    }

    /// <summary>Cleans each segment under its own locale, so one language's rules never touch the
    /// other's words, then joins the segments as <see cref="ParagraphJoiner.Join"/> does.</summary>
    public static string CleanMixed(IReadOnlyList<(string Text, string LocaleId)> segments, bool removeFillers,
        IReadOnlyList<DictionaryEntry> dictionary, bool removeRepeats, bool removeStutters)
    {
        LastConvertedSpokenMark = false;
        return ParagraphJoiner.Join(segments.Select(s => CleanOne(s.Text, removeFillers,
            Languages.CleanerCode(s.LocaleId), dictionary, removeRepeats, removeStutters)).ToList());
    }

    /// <summary>A real English word or a regular inflection of one.</summary>
    public static bool IsRealEnglishWord(string lowerWord) => InflectionAdjudicator.RealEnglish(lowerWord);

    /// <summary>The number of vowel groups (a, e, i, o, u, y runs), a rough syllable count:
    /// "customer" gives 3, "rhythm" 1.</summary>
    public static int SyllableGroups(string word)
    {
        int groups = 0;
        bool inVowel = false;
        foreach (var c in word.ToLowerInvariant())
        {
            bool vowel = "aeiouy".Contains(c);
            if (vowel && !inVowel) groups++;
            inVowel = vowel;
        }
        return groups;
    }

    private static string CleanOne(string text, bool removeFillers, string languageCode,
        IReadOnlyList<DictionaryEntry> dictionary, bool removeRepeats, bool removeStutters)
    {
        bool english = languageCode == "en";
        string result = text;
        if (removeStutters)
            result = HyphenStutter.Replace(result, m =>
            {
                string f = m.Groups["f"].Value, w = m.Groups["w"].Value;
                if (!SameOnset(f.ToLowerInvariant(), w.ToLowerInvariant())) return m.Value;
                return char.IsUpper(f[0]) ? Capitalized(w) : w;
            });
        result = string.Join('\n', result.Split('\n')
            .Select(line => CleanLine(line, english, removeFillers, removeRepeats, removeStutters)));
        result = FuzzyDictionary.Apply(result, dictionary);
        return result.Trim().Length == 0 ? text : result;
    }

    private static string CleanLine(string line, bool english, bool removeFillers, bool removeRepeats, bool removeStutters)
    {
        var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        string before = string.Join(' ', t);

        if (removeFillers && english)
            for (int i = 0; i < t.Count; i++)
            {
                if (!InflectionAdjudicator.FillerWords.Contains(Bare(t[i]))) continue;
                // A sentence mark on the filler moves to the word before it; a comma pair around
                // it ("We, um, should") closes up.
                string trail = Trail(t[i]);
                int end = trail.IndexOfAny(new[] { '.', '?', '!' });
                if (i > 0 && end >= 0) t[i - 1] = StripTrail(t[i - 1]) + trail[end];
                else if (i > 0 && trail.StartsWith(',') && t[i - 1].EndsWith(',')) t[i - 1] = t[i - 1][..^1];
                Drop(t, i--);
            }

        // Right to left, so "b… b… bake" loses every broken start.
        if (removeStutters)
            for (int i = t.Count - 2; i >= 0; i--)
            {
                string f = Bare(t[i]), w = Bare(t[i + 1]);
                if (f.Length == 0 || w.Length <= f.Length || !f.All(char.IsLetter)) continue;
                bool broken = IsBroken(t[i]);
                // A lone letter is a stutter only when it is visibly broken off ("c… customer"):
                // deliberate letters ("vitamin c content") stay.
                bool stray = f.Length == 1 && broken && SameOnset(f, w);
                // A half word: the start of the next word, broken off ("ba… bake") or, in English,
                // no word itself ("cust customer"; "car carpet" stays).
                bool half = f.Length >= 2 && w.StartsWith(f, StringComparison.Ordinal) && (broken || english && !Known(f));
                if (stray || half) Drop(t, i);
            }

        if (removeRepeats)
            for (int i = 0; i < t.Count; i++)
                for (int n = Math.Min(5, (t.Count - i) / 2); n >= 1; n--)
                    if (IsRestart(t, i, n, english)) { Drop(t, i--, n); break; }

        if (english) ConvertSpokenMarks(t);

        string after = string.Join(' ', t);
        return after == before ? line : after;
    }

    /// <summary>The n tokens at i repeat right after themselves as a restart: the first copy runs
    /// on without punctuation (or breaks off: "that was… that was"), and is two words or more, or
    /// broken off, or an article. A comma between copies ("it works, it works") and a single
    /// doubled word ("very very", "had had") are deliberate.</summary>
    private static bool IsRestart(List<string> t, int i, int n, bool english)
    {
        for (int k = 0; k < n; k++)
        {
            string a = Bare(t[i + k]);
            if (a.Length == 0 || a != Bare(t[i + n + k])) return false;
            if (k < n - 1 && Trail(t[i + k]).Length > 0) return false;
        }
        string last = t[i + n - 1];
        if (IsBroken(last)) return true;
        if (Trail(last).Length > 0) return false;
        return n >= 2 || english && NeverDoubled.Contains(Bare(last));
    }

    /// <summary>"comma", "period"/"full stop", "question mark", "exclamation mark/point" become
    /// their mark on the word before. Not after a determiner ("a comma"), not at the start, and
    /// "period"/"full stop" only where a sentence can end (last word, before a mark or a capital).</summary>
    private static void ConvertSpokenMarks(List<string> t)
    {
        for (int i = 1; i < t.Count; i++)
        {
            string b = Bare(t[i]), b2 = i + 1 < t.Count ? Bare(t[i + 1]) : "";
            int len = b is "comma" or "period" ? 1
                : (b, b2) is ("full", "stop") or ("question", "mark") or ("exclamation", "mark" or "point")
                  && Trail(t[i]).Length == 0 ? 2 : 0;
            string prev = Bare(t[i - 1]);
            if (len == 0 || prev.Length == 0 || Determiners.Contains(prev)) continue;
            char mark = b switch { "comma" => ',', "question" => '?', "exclamation" => '!', _ => '.' };
            if (mark == '.' && (i >= 2 && Determiners.Contains(Bare(t[i - 2]))
                || i + len < t.Count && Trail(t[i + len - 1]).Length == 0 && !StartsUpper(t[i + len]))) continue;
            t[i - 1] = StripTrail(t[i - 1]) + mark;
            t.RemoveRange(i, len);
            LastConvertedSpokenMark = true;
            if (mark != ',' && i < t.Count) t[i] = Capitalized(t[i]);
            i--;
        }
    }

    /// <summary>Removes count tokens at i; when they opened a sentence, the token that now opens
    /// it takes the capital.</summary>
    private static void Drop(List<string> t, int i, int count = 1)
    {
        bool capital = StartsUpper(t[i]) && (i == 0 || ".!?".Contains(t[i - 1][^1]));
        t.RemoveRange(i, count);
        if (capital && i < t.Count) t[i] = Capitalized(t[i]);
    }

    /// <summary>Known to the word lists or to the living vocabulary.</summary>
    private static bool Known(string lower) => IsRealEnglishWord(lower) || LivingVocabulary?.Invoke(lower) == true;

    private static bool SameOnset(string fragment, string word) =>
        word.Length > fragment.Length && (word.StartsWith(fragment, StringComparison.Ordinal)
            || fragment.Length == 1 && SameSound.Any(g => g.Contains(fragment[0]) && g.Contains(word[0])));

    private static bool IsBroken(string token) => token.EndsWith('…') || token.EndsWith("..") || "-—–".Contains(token[^1]);

    private static string Bare(string token) => token.Trim(EdgeChars).ToLowerInvariant();

    private static string StripTrail(string token) => token.TrimEnd(TrailMarks);

    private static string Trail(string token) => token[StripTrail(token).Length..];

    private static bool StartsUpper(string token) => char.IsUpper(token.FirstOrDefault(char.IsLetter));

    private static string Capitalized(string token)
    {
        int at = token.ToList().FindIndex(char.IsLetter);
        return at < 0 ? token : token[..at] + char.ToUpperInvariant(token[at]) + token[(at + 1)..];
    }
}
