namespace CylaTix.Core;

/// <summary>
/// Align-and-resolve for the reading helper.
///
/// The final text is authoritative; the model's per-segment words are evidence
/// for timing. Words are compared by a NORMALIZED form (lowercased, edge
/// punctuation stripped) and aligned by edit distance; only exact matches of
/// the normalized forms give a final word its timing. Inserted, deleted and
/// substituted words are walked but carry no timing.
/// </summary>
public static class KaraokeAlign
{
    public enum AlignOp { Match, Sub, Del, Ins }

    /// A model word with its position in seconds on the merged clip-local line.
    public readonly record struct HeardWord(string Word, double Start, double End, float Confidence = 1f);

    /// One step of the final-words → heard-words alignment. R is the final-word
    /// index, H the heard-word index; either is null for an insertion/deletion
    /// (which contribute no timing but must be walked).
    public readonly record struct AlignStep(AlignOp Op, int? R, int? H);

    /// <summary>
    /// Levenshtein table over whole words, O(n·m) time and memory. An empty refWords gives all Ins
    /// steps, an empty hyp all Del steps.
    /// </summary>
    public static List<AlignStep> Align(IReadOnlyList<string> refWords, IReadOnlyList<string> hyp)
    {
        var n = refWords.Count;
        var m = hyp.Count;
        var dp = new int[n + 1, m + 1];
        for (var i = 0; i <= n; i++) dp[i, 0] = i;
        for (var j = 0; j <= m; j++) dp[0, j] = j;
        for (var i = 1; i <= n; i++)
        for (var j = 1; j <= m; j++)
        {
            // Ordinal, case-sensitive comparison, so callers pass normalized keys.
            var cost = refWords[i - 1] == hyp[j - 1] ? 0 : 1;
            dp[i, j] = Math.Min(Math.Min(dp[i - 1, j - 1] + cost, dp[i - 1, j] + 1), dp[i, j - 1] + 1);
        }
        var steps = new List<AlignStep>();
        var ii = n;
        var jj = m;
        while (ii > 0 || jj > 0)
        {
            // The diagonal is tried first, so on equal cost a word pair becomes a Match or Sub
            // rather than a Del plus an Ins.
            if (ii > 0 && jj > 0 && dp[ii, jj] == dp[ii - 1, jj - 1] + (refWords[ii - 1] == hyp[jj - 1] ? 0 : 1))
            {
                steps.Add(new AlignStep(refWords[ii - 1] == hyp[jj - 1] ? AlignOp.Match : AlignOp.Sub, ii - 1, jj - 1));
                ii--;
                jj--;
            }
            else if (ii > 0 && dp[ii, jj] == dp[ii - 1, jj] + 1)
            {
                steps.Add(new AlignStep(AlignOp.Del, ii - 1, null));
                ii--;
            }
            else
            {
                steps.Add(new AlignStep(AlignOp.Ins, null, jj - 1));
                jj--;
            }
        }
        // The backtrace runs from the end, so reversing gives steps in reading order with R and H
        // ascending.
        steps.Reverse();
        return steps;
    }

    /// Matching key for a word token: lowercased, edge punctuation out,
    /// apostrophes and inner hyphens kept so contractions and hyphenated
    /// compounds stay distinct.
    public static string Normalized(string token)
    {
        // Example: "(Hello!)" gives "hello", "'em," gives "'em", "well-known." gives "well-known".
        // A token of only punctuation gives "".
        var chars = token.Trim();
        var start = 0;
        var end = chars.Length;
        while (start < end && !char.IsLetterOrDigit(chars[start]))
        {
            // A leading apostrophe ends the strip so an elided start is kept; other leading marks,
            // hyphens included, are removed.
            if (chars[start] == '\'') break;
            start++;
        }
        while (end > start && !char.IsLetterOrDigit(chars[end - 1]) && chars[end - 1] != '\'') end--;
        return chars[start..end].ToLowerInvariant();
    }

    /// <summary>
    /// A null separator splits on any whitespace. Sidecar Words and Matches both rely on this exact
    /// split.
    /// </summary>
    public static List<string> Words(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();

    /// Concatenated model streams, each shifted by the summed durations of the
    /// clips before it: one clip-local timeline, word order kept.
    public static List<HeardWord> MergedClipWords(
        IReadOnlyList<IReadOnlyList<HeardWord>> streams,
        IReadOnlyList<double> clipSeconds)
    {
        var merged = new List<HeardWord>();
        var offset = 0.0;
        for (var i = 0; i < streams.Count; i++)
        {
            foreach (var w in streams[i])
                merged.Add(new HeardWord(w.Word, w.Start + offset, w.End + offset, w.Confidence));
            // The offset is added after the stream, so stream i is shifted by the sum of the
            // durations before it. Example: durations 3.0 and 2.5 shift the third stream by 5.5. A
            // missing duration counts as 0.
            offset += i < clipSeconds.Count ? clipSeconds[i] : 0;
        }
        return merged;
    }

    /// Maps each final-text word index to the heard word that sounded it,
    /// as (start, end). Null = timing unknown for that word (never matched).
    public static (double Start, double End)?[] Spans(IReadOnlyList<string> finalWords, IReadOnlyList<HeardWord> heard)
    {
        var final = finalWords.Select(Normalized).ToList();
        // Heard words that normalize to "" are dropped, so H indexes usable, not heard.
        var usable = heard.Where(h => Normalized(h.Word).Length > 0).ToList();
        var usableNorms = usable.Select(h => Normalized(h.Word)).ToList();
        var spans = new (double, double)?[finalWords.Count];
        if (usableNorms.Count == 0 || final.Count == 0)
            return spans;
        foreach (var step in Align(final, usableNorms))
            if (step.Op == AlignOp.Match && step.R is { } r && step.H is { } h && final[r].Length > 0)
            {
                var w = usable[h];
                // The end is clamped so a word with End < Start gets zero length instead of a
                // negative one.
                spans[r] = (w.Start, Math.Max(w.Start, w.End));
            }
        return spans;
    }

    /// (finalWordIndex, lockStart) for every matched word, ordered by lock time
    /// then word index. This is the lock-time table the app searches.
    public static List<(int Index, double At)> MatchedStarts((double, double)?[] spans)
    {
        var table = new List<(int, double)>();
        for (var i = 0; i < spans.Length; i++)
            if (spans[i] is { } s) table.Add((i, s.Item1));
        // Heard times need not rise with word order, so the table is sorted. Ties go by index so
        // the order is deterministic.
        return table.OrderBy(x => x.Item2).ThenBy(x => x.Item1).ToList();
    }

    /// The word current at t = the last lock whose start is at or before t, as a
    /// binary search over the lock-ordered table.
    public static int? CurrentIndex(double t, IReadOnlyList<(int Index, double At)> table)
    {
        // Before the first lock no word is current.
        if (table.Count == 0 || t < table[0].At)
            return null;
        var lo = 0;
        var hi = table.Count - 1;
        while (lo < hi)
        {
            // The upper middle is needed because lo = mid would never advance when hi = lo + 1.
            // Example: lo 0, hi 1 gives mid 1.
            var mid = (lo + hi + 1) / 2;
            if (table[mid].At <= t) lo = mid; else hi = mid - 1;
        }
        // Among locks with equal times, the highest word index wins.
        return table[lo].Index;
    }

    /// The underline classes. Words with digits, shorter than three characters,
    /// heard as such, or heard as two adjacent words joined are skipped. Of the
    /// rest, fixed words appear in the cleaned heard text; suspects appear in
    /// neither heard text.
    public static (HashSet<int> Fixed, HashSet<int> Suspects) ClassifyWords(
        IReadOnlyList<string> finalWords,
        HashSet<string> heardNorms,
        HashSet<string> cleanedHeardNorms,
        HashSet<string>? heardPairNorms = null)
    {
        var fixedSet = new HashSet<int>();
        var suspects = new HashSet<int>();
        for (var i = 0; i < finalWords.Count; i++)
        {
            var word = finalWords[i];
            // The digit test runs on the raw word, before normalizing.
            if (word.Any(char.IsDigit))
                continue;
            var norm = Normalized(word);
            if (norm.Length < 3 || heardNorms.Contains(norm))
                continue;
            // Hyphens are removed so "ice-cream" meets the heard pair "ice" + "cream" joined as
            // "icecream".
            if (heardPairNorms != null && heardPairNorms.Contains(norm.Replace("-", "")))
                continue;
            if (cleanedHeardNorms.Contains(norm))
                fixedSet.Add(i);
            else
                suspects.Add(i);
        }
        return (fixedSet, suspects);
    }

    /// Words without digits and at least three characters long that the
    /// alignment gave no heard span.
    public static HashSet<int> SpanlessSuspects((double, double)?[] spans, IReadOnlyList<string> finalWords)
    {
        var result = new HashSet<int>();
        for (var i = 0; i < spans.Length && i < finalWords.Count; i++)
        {
            if (spans[i] != null)
                continue;
            var word = finalWords[i];
            if (!word.Any(char.IsDigit) && Normalized(word).Length >= 3)
                result.Add(i);
        }
        return result;
    }

    /// Survivability threshold for the highlighting: any match at all on a
    /// one-word line; otherwise max(2, ceil(n/4)).
    public static bool WorthShowing(int matched, int totalFinalWords) =>
        totalFinalWords > 0 && matched >= (totalFinalWords == 1 ? 1 : Math.Max(2, (totalFinalWords + 3) / 4));
}
