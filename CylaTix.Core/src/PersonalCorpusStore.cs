using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CylaTix.Core;

/// <summary>
/// Learned phrase corrections: which pairs may seed rewrites, how they are
/// applied to a transcript, and their JSON persistence.
/// </summary>
public static class PersonalCorpusStore
{
    public const int SeedArmingEvidence = 3;

    /// <summary>
    /// Rewrites 2–4 word heard phrases to their corrected form at paste time.
    /// Whole-phrase match on lowercased word components separated only by
    /// whitespace, never overlapping an earlier rewrite; the first word's
    /// leading capital carries over. Seeds whose corrected side contains a
    /// number word, or whose heard side contains an excluded word, are
    /// skipped. Returns the text and each fired rewrite's (before → after).
    /// </summary>
    public static (string Text, List<(string Before, string After)> Fired)
        ApplyPhraseSeeds(string text,
                         IReadOnlyList<(string Heard, string Corrected)> seeds,
                         ISet<string>? exclusions = null)
    {
        var fired = new List<(string, string)>();
        if (string.IsNullOrEmpty(text) || seeds.Count == 0) return (text, fired);
        // The curly apostrophe counts as a word character, so "don’t" is one component.
        static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '\'' || c == '\u2019';
        var excl = new HashSet<string>(
            (exclusions ?? new HashSet<string>()).Select(e => e.ToLowerInvariant()),
            StringComparer.Ordinal);
        // Components: maximal identifier runs with their offsets; a word
        // boundary exists ONLY as whitespace BETWEEN adjacent components.
        var comp = new List<(int Off, int Len, string Text)>();
        for (int i = 0; i < text.Length;)
        {
            if (IsIdentChar(text[i]))
            {
                int j = i;
                while (j < text.Length && IsIdentChar(text[j])) j++;
                comp.Add((i, j - i, text.Substring(i, j - i)));
                i = j;
            }
            else i++;
        }
        // Any non-whitespace between components, such as a hyphen or a comma, stops a phrase from
        // spanning them.
        bool WhitespaceOnlyBetween(int a, int b)
        {
            int endA = comp[a].Off + comp[a].Len;
            for (int x = endA; x < comp[b].Off; x++)
                if (!char.IsWhiteSpace(text[x])) return false;
            return true;
        }
        // Component indices already rewritten cannot match again, so seeds earlier in the list
        // take precedence over later ones.
        var taken = new HashSet<int>();
        var raw = new List<(int Start, int End, string Rep)>();
        foreach (var (heard, corrected) in seeds)
        {
            var words = heard.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || words.Length > 4) continue;
            if (corrected.ToLowerInvariant() == heard.ToLowerInvariant()) continue;
            // A number word on the corrected side would remap numerals
            // spoken nearby.
            var cWords = corrected.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Seeds are compared against lowercased words split on single spaces.
            if (cWords.Any(NumberWordsForSeeds.Contains)) continue;
            if (words.Any(excl.Contains)) continue;
            int n = comp.Count;
            for (int k = 0; k + words.Length <= n; k++)
            {
                int lastIdx = k + words.Length - 1;
                bool linked = true;
                for (int t = 0; t < words.Length && linked; t++)
                {
                    // Matching is against the lowercased component text, so case in the transcript
                    // never blocks a match.
                    if (taken.Contains(k + t) || comp[k + t].Text.ToLowerInvariant() != words[t]) { linked = false; break; }
                    if (t < words.Length - 1 && !WhitespaceOnlyBetween(k + t, k + t + 1))
                        linked = false;
                }
                if (!linked) continue;
                // A phrase directly followed by "out" or "back" is its own
                // name and stays as it is.
                if (lastIdx + 1 < n && WhitespaceOnlyBetween(lastIdx, lastIdx + 1))
                {
                    var next = comp[lastIdx + 1].Text.ToLowerInvariant();
                    if (next == "out" || next == "back") continue;
                }
                // The span runs from the first component's start to the last component's end, so
                // the inner whitespace is replaced along with the words.
                int s = comp[k].Off, e = comp[lastIdx].Off + comp[lastIdx].Len;
                // word-component first-letter case transfer (host's own rule)
                string rep = char.IsUpper(comp[k].Text[0]) && corrected.Length > 0
                    ? char.ToUpperInvariant(corrected[0]) + corrected.Substring(1)
                    : corrected;
                raw.Add((s, e, rep));
                // The fired list records the exact original span text, not the seed's heard form.
                fired.Add((text.Substring(s, e - s), rep));
                for (int j = k; j <= lastIdx; j++) taken.Add(j);
                // The loop's k++ resumes just after the rewritten span.
                k = lastIdx; // continue after the span
            }
        }
        if (raw.Count == 0) return (text, fired);
        // Reassemble rightmost-first (pairwise-disjoint spans keep the
        // host's boundaries, whitespace, and surroundings intact).
        var sb = new StringBuilder(text);
        // Edits are applied from the highest offset down, so earlier offsets stay valid while the
        // text changes length.
        foreach (var w in raw.OrderByDescending(e => e.Start))
        {
            sb.Remove(w.Start, w.End - w.Start);
            sb.Insert(w.Start, w.Rep);
        }
        return (sb.ToString(), fired);
    }

    /// <summary>
    /// A lone letter is not a lone homophone: a bare single-letter heard side
    /// should not become a standalone rewrite.
    /// </summary>
    public static bool LoneLetterPair(string heard) =>
        heard.Trim().Length == 1 && char.IsLetter(heard.Trim()[0]);

    /// <summary>
    /// A side is a letter run when it is 2–4 letters and is all caps, a
    /// spoken letter name, or has no vowel.
    /// </summary>
    private static bool LooksLikeLetterRunSide(string s)
    {
        var t = s.Trim();
        if (t.Length < 2 || t.Length > 4 || !t.All(char.IsLetter)) return false;
        if (t == t.ToUpperInvariant()) return true;
        if (LetterNameTokens.Contains(t.ToLowerInvariant())) return true;
        // A vowel-less run such as "mr" counts as a letter run.
        return !t.ToLowerInvariant().Any("aeiouy".Contains);
    }

    /// <summary>
    /// True when both sides of a pair are letter runs ("ai" → "AI").
    /// </summary>
    public static bool LetterRunPair(string a, string b) =>
        LooksLikeLetterRunSide(a) && LooksLikeLetterRunSide(b);

    private static readonly HashSet<string> NumberWordsForSeeds =
        new(StringComparer.Ordinal)
        {
            "zero","one","two","three","four","five","six","seven","eight","nine",
            "ten","eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen",
            "eighteen","nineteen","twenty","thirty","forty","fifty","sixty","seventy",
            "eighty","ninety","hundred","thousand","million","billion",
        };

    private static readonly HashSet<string> LetterNameTokens =
        new(StringComparer.Ordinal)
        {
            "em", "en", "el", "ar", "es", "ex", "ef",
            "ju", "kay", "cue", "dee", "bee", "cee", "gee", "pee", "tee", "vee", "zee", "zed",
        };

    /// <summary>Seed pairs: no lone letters, letter-run pairs only with
    /// enough evidence, armed by evidence or an active enrollment, and a
    /// common-word heard side needs evidence plus enrollment sightings of
    /// at least 3.</summary>
    public static List<(string Heard, string Corrected)> SeedPairs(
        IEnumerable<VoicePair> pairs) =>
        pairs
            .Where(p => !LoneLetterPair(p.Heard) &&
                        (!LetterRunPair(p.Heard, p.Corrected) || p.EvidenceCount >= 3))
            .Where(p => VoiceProfileLedger.EnrollmentArms(p) || p.EvidenceCount >= 3)
            .Where(p => !CommonWords.Set.Contains(p.Heard.ToLowerInvariant()) ||
                        p.EvidenceCount + (p.EnrollmentSightings ?? 0) >= 3)
            .Select(p => (Heard: p.Heard, Corrected: p.Corrected))
            .ToList();

    public static List<VoicePair> LoadPairs(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<VoicePair>();
        // Malformed JSON makes Parse throw. The literal "null" yields a null root and so an empty
        // list.
        var root = JsonNode.Parse(json);
        // Bare array, or { "pairs": [...] } (VoiceProfileLedger's envelope).
        JsonArray? arr = root as JsonArray
            ?? (root as JsonObject)?["pairs"] as JsonArray;
        if (arr == null) return new List<VoicePair>();
        return arr.Deserialize<List<VoicePair>>() ?? new List<VoicePair>();
    }

    /// <summary>
    /// Null properties are left out of the output instead of being written as null.
    /// </summary>
    public static string SavePairs(IEnumerable<VoicePair> pairs) =>
        JsonSerializer.Serialize(pairs.ToList(),
            new JsonSerializerOptions { WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization
                    .JsonIgnoreCondition.WhenWritingNull });
}
