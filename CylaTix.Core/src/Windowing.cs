namespace CylaTix.Core;

/// <summary>
/// Windowed transcription: a recording over SinglePassCapSeconds is transcribed
/// as WindowSeconds windows overlapping by WindowOverlapSeconds, and the window
/// texts are stitched at the overlap seam.
/// </summary>
public static class Windowing
{
    /// <summary>Under this, the whole recording is one ordinary single pass.</summary>
    public const double SinglePassCapSeconds = 22;
    /// <summary>
    /// Windows start every 18 - 4 = 14 seconds, so consecutive windows share 4 seconds of audio for
    /// the stitch to anchor on.
    /// </summary>
    public const double WindowSeconds = 18;
    public const double WindowOverlapSeconds = 4;

    /// <summary>
    /// Greedy text-block stitch. Each next block is dropped of its leading
    /// overlap at the first >=3-word anchor run matching the previous block's
    /// trailing words exactly (case-insensitive, leading and trailing .,!?;:"'
    /// stripped per word); no anchor within the last 16 words -> plain join.
    /// </summary>
    public static string StitchWindows(IReadOnlyList<string> pieces)
    {
        // Empty input yields an empty string; a single piece comes back unchanged.
        if (pieces.Count == 0) return "";
        var accumulated = pieces[0];
        for (int i = 1; i < pieces.Count; i++)
            accumulated = StitchPair(accumulated, pieces[i]);
        return accumulated;
    }

    public static string StitchPair(string a, string b)
    {
        // Splitting only on spaces means tabs and newlines stay inside words, and runs of spaces
        // collapse to one on the anchored path.
        var aWords = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var bWords = b.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var anchor = FindAnchor(aWords, bWords);
        // With no anchor both pieces are joined as they stand, so any overlap words appear twice.
        if (anchor is null) return a + " " + b;
        return string.Join(" ", aWords[..anchor.Value.AEnd].Concat(bWords[anchor.Value.BEnd..]));
    }

    private static string Norm(string w) => w.ToLowerInvariant().Trim('.', ',', '!', '?', ';', ':', '"', '\'');

    private static (int AEnd, int BEnd)? FindAnchor(string[] aWords, string[] bWords)
    {
        // Only the last 16 words of A and the first 16 of B are searched, keeping the scan at most
        // 16 × 16 start pairs.
        int aTailCount = Math.Min(aWords.Length, 16);
        int bHeadCount = Math.Min(bWords.Length, 16);
        var aTail = aWords[^aTailCount..].Select(Norm).ToArray();
        var bHead = bWords[..bHeadCount].Select(Norm).ToArray();
        (int AStart, int BStart, int Len)? best = null;
        for (int i = 0; i < aTail.Length; i++)
        {
            for (int j = 0; j < bHead.Length; j++)
            {
                int k = 0;
                // Words that normalise to empty, such as a lone quote, never extend a run, so
                // punctuation alone cannot form an anchor.
                while (i + k < aTail.Length && j + k < bHead.Length
                       && aTail[i + k].Length > 0 && aTail[i + k] == bHead[j + k])
                    k++;
                // The earliest start in B wins and, at equal start, the longest run; e.g. runs at
                // B index 2 and 5 pick index 2 whatever their lengths.
                if (k >= 3 && (best is null || j < best.Value.BStart
                               || (j == best.Value.BStart && k > best.Value.Len)))
                    best = (i, j, k);
            }
        }
        if (best is null) return null;
        // A is kept through the end of the anchor run and B resumes right after
        // it, so the run appears only once at the seam.
        return (aWords.Length - aTailCount + best.Value.AStart + best.Value.Len,
                best.Value.BStart + best.Value.Len);
    }

    // MARK: - Timed word stitch

    public readonly record struct TimedWord(string Word, double Start, double End);

    /// <summary>
    /// One window's decode as word units: the decoder's BPE tokens (U+2581 = word
    /// start) with their per-token start timestamps, shifted by the window's
    /// offset into whole-recording time. A word's span runs from its first
    /// token's start to the latest end of its tokens.
    /// </summary>
    public static List<TimedWord> WordUnitsFromTokens(
        IReadOnlyList<string> tokens,
        IReadOnlyList<float> timestamps,
        IReadOnlyList<float>? durations,
        double offsetSeconds)
    {
        var units = new List<TimedWord>();
        // Every token needs a start time, so too few timestamps returns no words at all rather
        // than a partial list.
        if (tokens.Count == 0 || timestamps.Count < tokens.Count) return units;
        string word = "";
        double wordStart = 0, wordEnd = 0;
        double EndOf(int i)
        {
            // The token's own reported duration when the decoder supplies one;
            // else the next token's start (at most 600 ms on), else a 240 ms default.
            double start = timestamps[i];
            // A non-positive duration counts as missing; a next start at or before this one falls
            // through to the 240 ms default.
            if (durations is not null && durations.Count > i && durations[i] > 0)
                return start + durations[i];
            if (i + 1 < timestamps.Count && timestamps[i + 1] > start)
                return Math.Min(timestamps[i + 1], start + 0.600);
            return start + 0.240;
        }
        void Flush()
        {
            if (word.Length > 0)
                units.Add(new TimedWord(word, offsetSeconds + wordStart, offsetSeconds + wordEnd));
            word = "";
        }
        for (int i = 0; i < tokens.Count; i++)
        {
            var tok = tokens[i];
            bool leadsWord = tok.Length > 0 && tok[0] == '\u2581';
            var body = leadsWord ? tok.TrimStart('\u2581') : tok;
            // A token without the word-start mark that arrives while no word is open still begins
            // a new word, so the first token is never lost.
            if (leadsWord || word.Length == 0)
            {
                Flush();
                word = body;
                wordStart = timestamps[i];
                wordEnd = EndOf(i);
            }
            else
            {
                word += body;
                // Max keeps the word end from moving backward when a later token's end estimate is
                // shorter.
                wordEnd = Math.Max(wordEnd, EndOf(i));
            }
        }
        Flush();
        // A word made only of the start mark has an empty body; Flush already skips those, and
        // this drops any that remain.
        units.RemoveAll(u => u.Word.Length == 0);
        return units;
    }

    /// <summary>
    /// Stitches the windows' timed words at the same text anchor as StitchWindows:
    /// the accumulated words are cut after the anchor run and the next window
    /// resumes right after it. Without an anchor the window is appended whole.
    /// </summary>
    public static List<TimedWord> StitchWindowsTimed(IReadOnlyList<List<TimedWord>> pieces)
    {
        var accumulated = new List<TimedWord>();
        foreach (var piece in pieces)
        {
            if (accumulated.Count == 0)
            {
                accumulated.AddRange(piece);
                continue;
            }
            var aWords = accumulated.Select(u => u.Word).ToArray();
            var bWords = piece.Select(u => u.Word).ToArray();
            var anchor = FindAnchor(aWords, bWords);
            if (anchor is null)
            {
                accumulated.AddRange(piece);
                continue;
            }
            // AEnd indexes the whole accumulated list because FindAnchor adds back the untrimmed
            // prefix of A.
            accumulated.RemoveRange(anchor.Value.AEnd, accumulated.Count - anchor.Value.AEnd);
            // B's words up to and including the anchor are dropped, so the anchor keeps A's
            // timestamps.
            accumulated.AddRange(piece.Skip(anchor.Value.BEnd));
        }
        return accumulated;
    }
}
