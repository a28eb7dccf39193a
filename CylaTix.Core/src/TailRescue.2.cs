using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaTix.Core;

/// <summary>
/// TAIL-RESCUE — recovering the dictated tail a live cap truncated: the visible
/// live text is compared with a re-transcript of the same capture, and the words
/// the live read missed are spliced onto it.
/// </summary>
public static class TailRescue
{
    public const int AgreedExtensionCap = 20;

    public enum Agreement
    {
        Stable,     // the visible text is consistent with the re-transcript's read
        Stripped,   // the visible tail was evidence-stripped to the anchored prefix
        Unanchored, // disagreement with no anchor — safe empty splice
    }

    /// <summary>
    /// True when the capture ends in a short burst of sound that follows a quiet
    /// run of at least ten windows (100 ms windows at 16 kHz, trailing silence
    /// ignored).
    /// </summary>
    public static bool HasIsolatedTrailingBurst(float[] samples)
    {
        // 1600 samples is one 100 ms window at 16 kHz; fewer than 25 windows (2.5 s) never counts
        // as a burst.
        int windows = samples.Length / 1600;
        if (windows < 25) return false;
        var m = new float[windows];
        for (int i = 0; i < windows; i++) m[i] = RampCompensation.Mean(samples.AsSpan(i * 1600, 1600));
        int t = windows - 1;
        // trailing-QUIET prefix first (end-silence excluded)
        while (t >= 0 && m[t] < 0.006f) t--;
        if (t < 0) return false;
        int quietEnd = t;
        while (t >= 0 && m[t] >= 0.006f) t--;
        // A trailing loud run longer than 15 windows (1.5 s) is speech, not a burst.
        if (quietEnd - t > 15) return false; // a long trailing burst: not the ghost shape
        int qrun = 0;
        while (t >= 0 && m[t] < 0.006f) { qrun++; t--; }
        // t >= 0 requires sound before the quiet run, so a quiet-from-the-start capture does not
        // count.
        return qrun >= 10 && t >= 0; // a real burst must directly precede the quiet
    }

    // ASR-noise tolerance shared by agreement and the ending anchor: words are
    // compared lower-cased with everything but letters and digits removed.
    internal static string NormWord(string w) =>
        new((from c in w.ToLowerInvariant() where char.IsLetterOrDigit(c) select c).ToArray());

    public static bool NearNeighborNorm(string a, string b)
    {
        if (a == b) return true;
        if (a.Length < 3 || b.Length < 3 || Math.Abs(a.Length - b.Length) > 1) return false;
        return FuzzyDictionary.EditDistance(a, b, 1) <= 1;
    }

    public static string[] TrailingWords(string text, int afterWordCount)
    {
        var all = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return afterWordCount < 0 || all.Length <= afterWordCount ? Array.Empty<string>() : all[afterWordCount..];
    }

    public static bool TailExtensionsAgree(string[] a, string[] b)
    {
        if (a.Length == 0 || a.Length != b.Length) return false;
        return a.Zip(b).All(p => NearNeighborNorm(NormWord(p.First), NormWord(p.Second)));
    }

    /// <summary>
    /// Does the FULL re-transcript end with two words that also appear (as near
    /// neighbors) somewhere in the visible tail? Offset 0 returns Stable; when
    /// the match only lands after dropping 1..6 ending words of the full text,
    /// the full text is cut after its boundary word and returned as Stripped;
    /// otherwise Unanchored.
    /// </summary>
    public static Agreement TrailingAgreement(string full, string tail, out string? stripped)
    {
        static string[] Norm(IEnumerable<string> ws) =>
            ws.Select(w => new string(w.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray())).ToArray();
        stripped = null;
        var fullWords = full.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var tailWords = tail.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var tailNorm = Norm(tailWords);
        var fullNorm = Norm(fullWords);
        static bool EndingSupported(int k, string[] fullN, string[] tailN)
        {
            int bodyEnd = fullN.Length - k;
            // An ending needs two body words before the dropped k words; with fewer there is
            // nothing to compare.
            if (bodyEnd < 2) return false;
            var win = fullN[(bodyEnd - 2)..bodyEnd];
            // Scans from the latest tail position backwards, so the match nearest the end of the
            // tail wins; i stops at Length - 2 so the two-word window always fits.
            for (int i = tailN.Length - 2; i >= 0; i--)
                if (tailN.Skip(i).Zip(win).All(p => NearNeighborNorm(p.First, p.Second))) return true;
            return false;
        }

        // Too few words to judge counts as agreement, so nothing is stripped.
        if (fullNorm.Length < 3 || tailNorm.Length < 2) return Agreement.Stable; // the short-tail floor
        if (EndingSupported(0, fullNorm, tailNorm)) return Agreement.Stable;
        // Offsets run 1..6 but never past Length - 2, so the two-word window always exists; a
        // 5-word text tries offsets 1 to 3.
        for (int offset = 1; offset <= System.Math.Min(6, fullNorm.Length - 2); offset++)
        {
            if (!EndingSupported(offset, fullNorm, tailNorm)) continue;
            // strip only after a supported ending, at the boundary body word's
            // own position.
            var boundary = fullWords[fullWords.Length - (offset + 1)];
            // The cut is located by counting the raw words before the boundary word, so a later
            // copy of it (among the dropped words, or inside one, such as "to" in "Toronto") is
            // never taken for it.
            int cut = System.Text.RegularExpressions.Regex.Match(full, @"^\s*(\S+\s+){" + (fullWords.Length - (offset + 1)) + "}").Length;
            // Keeps everything up to and including the boundary word, so the offset words after it
            // are dropped.
            stripped = full[..(cut + boundary.Length)];
            return Agreement.Stripped;
        }
        return Agreement.Unanchored;
    }

    /// <summary>
    /// Finds the longest run of the body's last words inside the tail and appends
    /// the tail words after it (at most <paramref name="cap"/>), keeping the body's
    /// ending punctuation. Returns null when nothing anchors.
    /// </summary>
    public static string? Merge(string full, string tail, int cap = 8)
    {
        static string[] Norm(IEnumerable<string> words) =>
            words.Select(w => new string(w.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray())).ToArray();

        var body = full.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var t = tail.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var bodyW = Norm(body);
        var tailWords = Norm(t);
        if (bodyW.Length < 2 || tailWords.Length < 3) return null;
        // Tries the longest anchor first; i stays below the tail length so at least one tail word
        // can follow the anchor.
        for (int i = Math.Min(bodyW.Length, tailWords.Length - 1); i >= 2; i--)
        {
            var anchor = bodyW[^i..];
            int found = -1;
            // Searches from the end of the tail, so the last occurrence of the anchor is used.
            for (int k = tailWords.Length - i; k >= 0; k--)
            {
                if (tailWords[k..(k + i)].SequenceEqual(anchor)) { found = k; break; }
            }
            if (found < 0) continue;
            var suffixRaw = t[(found + i)..];
            // An anchor that leaves no words, or more than cap words, rejects the merge outright
            // instead of trying a shorter anchor.
            if (suffixRaw.Length == 0 || suffixRaw.Length > cap) return null;
            string head = full;
            string tailPunct = "";
            // Moves a final period, question or exclamation mark from the body to the end of the
            // merged text, unless the appended words already end in one.
            if (head.Length > 0 && ".!?".Contains(head[^1])) { tailPunct = head[^1].ToString(); head = head[..^1]; }
            var merged = head + " " + string.Join(" ", suffixRaw);
            if (merged.Length > 0 && !".!?".Contains(merged[^1])) merged += tailPunct;
            return merged;
        }
        return null;
    }

    /// <summary>
    /// Front-anchor splice with SUBSTITUTION: leaves out the body's last one or
    /// two words, matches at least three of the words before them (normalized and
    /// EXACT, longest first) against the re-read, and replaces everything from
    /// that point with the re-read's remaining words (more than the words left
    /// out, at most eight).
    ///
    /// Returns: the merged display text and the replaced body text, or null when
    /// no anchor lands.
    /// </summary>
    public static (string Displayed, string PastePrefix)? MergeSubstituting(string full, string tail)
    {
        static string Norm(string word) => new((from c in word.ToLowerInvariant() where char.IsLetterOrDigit(c) select c).ToArray());
        var body = full.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var t = tail.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var bodyW = body.Select(Norm).ToArray();
        var tailWords = t.Select(Norm).ToArray();
        // body word start offsets in `full` (whitespace-joined, as split order)
        var offsets = new List<int>();
        // Records where each word starts so the cut below can land on a word boundary in the raw
        // text; the count must equal the split word count or offsets would not line up.
        for (int i = 0; i < full.Length; i++)
            if (!char.IsWhiteSpace(full[i]) && (i == 0 || char.IsWhiteSpace(full[i - 1]))) offsets.Add(i);
        if (offsets.Count != body.Length) return null;
        // skip is the number of body words left out of the anchor; those words are replaced by the
        // re-read.
        for (int skip = 1; skip <= 2; skip++)
        {
            int bodyEnd = bodyW.Length - skip;
            // The anchor needs at least three body words before the skipped ones.
            if (bodyEnd < 3) continue;
            // At least one tail word must remain after the anchor.
            int longest = Math.Min(bodyEnd, tailWords.Length - 1);
            if (longest < 3) continue;
            for (int n = longest; n >= 3; n--)
            {
                var anchor = bodyW[(bodyEnd - n)..bodyEnd];
                int found = -1;
                for (int j = tailWords.Length - n; j >= 0; j--)
                {
                    if (tailWords[j..(j + n)].SequenceEqual(anchor)) { found = j; break; }
                }
                if (found < 0) continue;
                var suffix = t[(found + n)..];
                // The suffix must hold more words than were skipped, so the splice extends the
                // text, and at most eight; otherwise try a shorter anchor.
                if (suffix.Length <= skip || suffix.Length > 8) continue;
                int cut = offsets[bodyEnd];
                var head = full[..cut].TrimEnd();
                // PastePrefix is the raw body text that the suffix replaces, from the first
                // skipped word to the end.
                string paste = full[cut..];
                var merged = head + " " + string.Join(" ", suffix);
                // Keeps the body's final punctuation only when the appended words do not end in
                // one.
                if (merged.Length > 0 && !".!?".Contains(merged[^1]) && full.Length > 0 && ".!?".Contains(full[^1]))
                    merged += full[^1];
                return (merged, paste);
            }
        }
        return null;
    }
}
