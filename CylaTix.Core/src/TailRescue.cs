namespace CylaTix.Core;


public static class TailRescue
{
    public const int AgreedExtensionCap = 20;

    /// True when the recording ends in a short, isolated loud burst — such as a
    /// listener clapping at the tail end — after a silent gap: the last loud run
    /// spans at most 15 chunks of 1600 samples and is preceded by at least 10
    /// quiet chunks that do not reach back to the start of the recording.
    public static bool HasIsolatedTrailingBurst(float[] samples)
    {
        // Samples past the last whole 1600-sample chunk are ignored, and recordings under 25
        // chunks never count as ending in a burst.
        var chunks = samples.Length / 1600;
        if (chunks < 25) return false;
        var means = new float[chunks];
        for (var c = 0; c < chunks; c++)
            means[c] = RampCompensation.Mean(samples.AsSpan(c * 1600, 1600));
        // burstMax caps how many loud chunks the final run may span. After the next loop, end -
        // start is that count, because start stops one chunk before the run or at -1.
        const float loud = 0.006f, burstMax = 15;
        var end = chunks - 1;
        while (end >= 0 && means[end] < loud) end--;
        // A recording that is quiet throughout has no burst.
        if (end < 0) return false;
        var start = end;
        while (start >= 0 && means[start] >= loud) start--;
        if (end - start > burstMax) return false;
        var quiet = 0;
        for (; start >= 0 && means[start] < loud; start--) quiet++;
        // Requiring start >= 0 means something loud must come before the quiet gap, so a recording
        // that is silent until the burst is not flagged.
        return quiet >= 10 && start >= 0;
    }

    /// Two normalised words are near neighbours when they are equal, or when both
    /// have at least three characters, differ in length by at most one and are at
    /// most one edit apart.
    public static bool NearNeighborNorm(string a, string b) =>
        a == b || a.Length >= 3 && b.Length >= 3 &&
        Math.Abs(a.Length - b.Length) <= 1 && FuzzyDictionary.EditDistance(a, b, 1) <= 1;

    /// The whitespace-split words after the first `afterWordCount` (the words appended
    /// after a rendering's own last word) — empty when the rendering is not longer.
    public static string[] TrailingWords(string text, int afterWordCount)
    {
        // A null separator array splits on any whitespace and drops empty entries.
        var words = text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // A negative count also yields an empty array.
        return afterWordCount >= 0 && words.Length > afterWordCount
            ? words[afterWordCount..] : [];
    }

    /// Two renderings' appended tails agree word by word (near-neighbour fuzziness).
    public static bool TailExtensionsAgree(string[] a, string[] b) =>
        a.Length > 0 && a.Length == b.Length &&
        a.Zip(b).All(p => NearNeighborNorm(NormalizeWord(p.First), NormalizeWord(p.Second)));

    /// <summary>
    /// Stable means keep the full reading. Stripped means use the shortened text. Unanchored means
    /// the tail gives no support to cut at.
    /// </summary>
    public enum Agreement { Stable, Stripped, Unanchored }

    /// Whether, and how, the utterance's full-duration reading agrees with the tail
    /// reading (never invents a transcript — it strips, or it refuses).
    public static Agreement TrailingAgreement(string full, string tail, out string? stripped)
    {
        string Norm(string w) => new(w.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        stripped = null;
        var fullRaw = full.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        var tailNorm = tail.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
            .Select(Norm).ToArray();
        var fullNorm = fullRaw.Select(Norm).ToArray();
        // The rescue strips at WORD boundaries — without two trailing words the appended tail cannot be detected or removed honestly.
        if (fullNorm.Length < 3 || tailNorm.Length < 2) return Agreement.Stable;
        var guardEnd = fullNorm.Length - 1;
        // Whether the word pair ending `omitted` words before the end of the full
        // reading appears, near-neighbour equal, somewhere in the tail reading.
        bool EndingSupported(int omitted)
        {
            // The pair is the two words ending at guardEnd - omitted. For example, with 5 words
            // and omitted = 2, it is indices 1 and 2, and index 2 becomes the cut.
            var guardStart = guardEnd - omitted - 1;
            if (guardStart < 0) return false;
            var pair = fullNorm[guardStart..(guardStart + 2)];
            // The pair may match anywhere in the tail reading, not only at its end.
            for (var i = tailNorm.Length - 2; i >= 0; i--)
                if (tailNorm[i..(i + 2)].Zip(pair).All(p => NearNeighborNorm(p.First, p.Second)))
                    return true;
            return false;
        }
        // The final pair agrees: nothing to strip.
        if (EndingSupported(0)) return Agreement.Stable;
        // Otherwise strip the unsupported trailing words (up to six) back to the
        // last pair the tail reading supports.
        for (var omitted = 1; omitted <= Math.Min(6, fullNorm.Length - 2); omitted++)
            if (EndingSupported(omitted))
            {
                var cut = guardEnd - omitted; // the last supported word
                // The cut is located at the cut-th raw word of the original text (not a later copy
                // of it, such as "to" in "Toronto"), so the kept part retains its own spacing and
                // punctuation.
                var at = System.Text.RegularExpressions.Regex.Match(full, @"^\s*(\S+\s+){" + cut + "}").Length;
                stripped = full[..(at + fullRaw[cut].Length)];
                return Agreement.Stripped;
            }
        return Agreement.Unanchored;
    }

    /// Appends the tail rendering's words that follow the longest shared ending
    /// (at least two words) of the full transcript, keeping the original's closing
    /// punctuation at the end. Returns null when no shared ending is found or the
    /// appended part is empty or longer than `cap` words.
    public static string? Merge(string full, string tail, int cap = 8)
    {
        string Norm(string word) => new(word.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        var fullWords = full.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        var tailWords = tail.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        var fullNorm = fullWords.Select(Norm).ToArray();
        var tailNorm = tailWords.Select(Norm).ToArray();
        if (fullNorm.Length < 2 || tailNorm.Length < 3) return null;
        // The longest ending is tried first. Capping it at tail length minus one leaves at least
        // one tail word that can be appended.
        for (var size = Math.Min(fullNorm.Length, tailNorm.Length - 1); size >= 2; size--)
        {
            var ending = fullNorm[^size..];
            var pos = -1;
            // Scanning backwards makes the latest occurrence in the tail reading win.
            for (var at = tailNorm.Length - size; at >= 0; at--)
                if (tailNorm[at..(at + size)].SequenceEqual(ending)) { pos = at; break; }
            if (pos < 0) continue;
            var appended = tailWords[(pos + size)..];
            // A match whose continuation is empty or too long ends the search; shorter endings are
            // not tried.
            if (appended.Length == 0 || appended.Length > cap) return null;
            var body = full;
            var closing = "";
            if (body.Length > 0 && ".!?".Contains(body[^1]))
            {
                closing = body[^1].ToString();
                body = body[..^1];
            }
            var merged = body + " " + string.Join(" ", appended);
            if (merged.Length > 0 && !".!?".Contains(merged[^1]))
                merged += closing;
            return merged;
        }
        return null;
    }

    /// Tail-rescue merge: replaces the last one or two words of a truncated
    /// full-duration transcript by the tail rendering's continuation after a shared
    /// anchor of at least three words (more words than replaced, at most eight).
    /// Returns the merged text and the replaced suffix, or null when the renderings
    /// share no such anchor.
    public static (string Text, string Replaced)? MergeSubstituting(string full, string tail)
    {
        string Norm(string word) => new(word.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        var raw = full.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        var tailWords = tail.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        var fullNorm = raw.Select(Norm).ToArray();
        var tailNorm = tailWords.Select(Norm).ToArray();
        // Offset of each whitespace-delimited word start in full.
        var tokenOffsets = new List<int>();
        // These offsets are counted independently of Split, and the guard below refuses the merge
        // when the two counts differ, because the offsets are indexed by word.
        for (var i = 0; i < full.Length; i++)
            if (!char.IsWhiteSpace(full[i]) && (i == 0 || char.IsWhiteSpace(full[i - 1])))
                tokenOffsets.Add(i);
        if (tokenOffsets.Count != raw.Length) return null;
        for (var omitted = 1; omitted <= 2; omitted++)
        {
            var anchorEnd = fullNorm.Length - omitted; // exclusive end of the anchor
            // The anchor needs at least three words before the replaced ones.
            if (anchorEnd < 3) continue;
            // Capping at tail length minus one guarantees at least one tail word after the anchor.
            var maxStart = Math.Min(anchorEnd, tailNorm.Length - 1);
            if (maxStart < 3) continue;
            for (var s = maxStart; s >= 3; s--)
            {
                var anchor = fullNorm[(anchorEnd - s)..anchorEnd];
                var pos = -1;
                for (var matchPos = tailNorm.Length - s; matchPos >= 0; matchPos--)
                    if (tailNorm[matchPos..(matchPos + s)].SequenceEqual(anchor)) { pos = matchPos; break; }
                if (pos < 0) continue;
                var tailTokens = tailWords[(pos + s)..];
                // The continuation must be longer than what it replaces and at most eight words.
                // Otherwise a shorter anchor is tried.
                if (tailTokens.Length <= omitted || tailTokens.Length > 8) continue;
                // For example, full "we met at the sta" with tail "met at the station today" gives
                // anchor "met at the", suffix "sta" and text "we met at the station today".
                var prefix = full[..tokenOffsets[anchorEnd]].TrimEnd();
                var suffix = full[tokenOffsets[anchorEnd]..];
                var merged = prefix + " " + string.Join(" ", tailTokens);
                if (merged.Length > 0 && !".!?".Contains(merged[^1])
                    && full.Length > 0 && ".!?".Contains(full[^1]))
                    merged += full[^1]; // keep the original's closing punctuation
                return (merged, suffix);
            }
        }
        return null;
    }

    internal static string NormalizeWord(string w) =>
        new(w.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
