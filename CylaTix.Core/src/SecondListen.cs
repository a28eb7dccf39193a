/*
 * Pure helpers that compare a main word sequence with a second witness word sequence. Text is
 * first reduced to lowercase letter-and-digit words. Time spans around overlapping window seams
 * are then marked, and prefix/suffix trimming plus function-word insertion checks decide which
 * side's wording to keep there. Spelling-level tests judge whether two words sound alike or are
 * near copies, and single-word verdicts are applied to a token while keeping its punctuation and
 * capital. Nothing is shared but the two static word sets, which nothing here modifies, so calls
 * may come in any order.
 */
namespace CylaTix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
public static class SecondListen
{
    /// <summary>
    /// Seconds on each side of an overlap's midpoint that SeamRegions marks as seam; an overlap
    /// centred at 11 s yields 9.5–12.5 s.
    /// </summary>
    public const double SeamHalfWidth = 1.5;
    /// <summary>
    /// Words that FunctionWordExtras accepts as insertions and IsShortToken counts as short;
    /// entries are lowercase with no punctuation, matching NormalizeWord output, so they're appears
    /// as theyre.
    /// </summary>
    public static readonly HashSet<string> SmallFunctionWords = ["a", "an", "the", "and", "or", "but", "of", "to", "in",
        "on", "at", "is", "are", "was", "were", "be", "it", "its", "as", "by", "for", "our", "than", "then", "that",
        "this", "these", "those", "his", "her", "their", "theyre", "we", "you", "i", "um", "uh", "so", "if"];
    /// <summary>
    /// Acknowledgement forms that IsShortToken counts as short; FunctionWordExtras does not accept
    /// them as insertions.
    /// </summary>
    public static readonly HashSet<string> PoliteShortForms = ["okay", "ok", "yeah", "yes", "thanks", "cool", "mm",
        "hmm", "mmhmm"];
    /// <summary>
    /// Any single letter or digit counts as short, longer tokens must be in one of the two sets,
    /// and an empty token never counts.
    /// </summary>
    public static bool IsShortToken(string normalized) => normalized.Length switch
    {
        0 => false,
        1 => true,
        _ => SmallFunctionWords.Contains(normalized) || PoliteShortForms.Contains(normalized),
    };
    /// <summary>
    /// Multiplies frame count by frame length: 10 frames of 0.02 s give 0.2 s, which meets the 0.18
    /// s default.
    /// </summary>
    public static bool SustainedSpeech(int voicedFrames, double frameSeconds, double minSeconds = 0.18) =>
        voicedFrames * frameSeconds >= minSeconds;
    /// <summary>
    /// True only when main added at least one word, every added word is short, the witness heard
    /// nothing and there was no sustained voicing; an empty extras list gives false.
    /// </summary>
    public static bool ShortTokenUnwitnessed(IReadOnlyList<string> mainExtras, bool witnessHeardAny,
        bool sustainedVoiced) => mainExtras.Count > 0 && mainExtras.All(IsShortToken) && !witnessHeardAny
        && !sustainedVoiced;
    /// <summary>
    /// Splits on every character that is not a letter or digit, so "Don't stop!" becomes don, t,
    /// stop; empty text gives an empty array.
    /// </summary>
    public static string[] NormalizeWords(string text)
    {
        List<string> words = [];
        StringBuilder current = new();
        string lowered = text.ToLowerInvariant();
        for (int i = 0; i < lowered.Length; i++)
        {
            char ch = lowered[i];
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(ch);
            }
            else if (current.Length > 0)
            {
                words.Add(current.ToString());
                current.Clear();
            }
        }
        if (current.Length > 0)
        {
            words.Add(current.ToString());
        }
        return words.ToArray();
    }
    /// <summary>
    /// Unlike NormalizeWords this drops inner punctuation instead of splitting on it, so Don't
    /// becomes dont.
    /// </summary>
    public static string NormalizeWord(string word) => new(word.ToLowerInvariant()
        .Where(char.IsLetterOrDigit).ToArray());
    /// <summary>
    /// Rewrites ck, ph, gh and wh, then c, before dropping vowels, y and apostrophes; ck must be
    /// handled before c or it would become kk. Both there and their reduce to thr.
    /// </summary>
    public static string Skeleton(string word) => new(word.ToLowerInvariant().Replace("ck", "k")
        .Replace("ph", "f").Replace("gh", "").Replace("wh", "w").Replace("c", "k")
        .Where(ch => !"aeiouy'".Contains(ch)).ToArray());
    /// <summary>
    /// True for two different words with equal skeletons, as there and their; identical words are
    /// not twins, and words whose skeleton is empty, such as a and I, never match.
    /// </summary>
    public static bool SoundTwin(string a, string b)
    {
        string left = NormalizeWord(a);
        string right = NormalizeWord(b);
        if (left.Length == 0 || right.Length == 0 || left == right)
        {
            return false;
        }
        string leftSkeleton = Skeleton(left);
        string rightSkeleton = Skeleton(right);
        return leftSkeleton.Length > 0 && rightSkeleton.Length > 0 && leftSkeleton == rightSkeleton;
    }
    /// <summary>
    /// Starts are sorted so each new region only needs comparing with the last one. With a 2 s
    /// overlap over 30 s, starts 10 and 12 give midpoints 11 and 13, regions 9.5–12.5 and
    /// 11.5–14.5, which merge into 9.5–14.5.
    /// </summary>
    public static List<(double Start, double End)> SeamRegions(IEnumerable<double> windowStarts, double overlapSeconds,
        double duration)
    {
        List<(double, double)> regions = [];
        foreach (double start in windowStarts.OrderBy(s => s))
        {
            // A window starting within 0.2 s of the end adds no region.
            if (duration - start <= 0.2)
            {
                continue;
            }
            double end = Math.Min(start + overlapSeconds, duration);
            double mid = (start + end) / 2;
            (double RegionStart, double RegionEnd) region = (Math.Max(0, mid - SeamHalfWidth),
                Math.Min(duration, mid + SeamHalfWidth));
            // A region that overlaps or touches the previous one extends it instead of adding an
            // entry.
            if (regions.Count > 0 && region.RegionStart <= regions[^1].Item2)
            {
                regions[^1] = (regions[^1].Item1, Math.Max(regions[^1].Item2, region.RegionEnd));
            }
            else
            {
                regions.Add(region);
            }
        }
        return regions;
    }
    /// <summary>
    /// Checks run in order, so equal lists, including two empty ones, agree before any emptiness
    /// test. When one side only adds small function words, that side wins only if the extra words
    /// were voiced; otherwise the side without them wins. Any other difference goes to the witness.
    /// </summary>
    public static SeamVerdictKind SeamVerdict(IReadOnlyList<string> main, IReadOnlyList<string> witness,
        bool mainExtrasVoiced, bool witnessExtrasVoiced)
    {
        if (main.SequenceEqual(witness))
        {
            return SeamVerdictKind.Agree;
        }
        if (witness.Count == 0)
        {
            return SeamVerdictKind.KeepMain;
        }
        if (main.Count == 0)
        {
            return witnessExtrasVoiced ? SeamVerdictKind.TakeWitnessPresence : SeamVerdictKind.KeepMain;
        }
        // Witness equals main plus inserted function words.
        if (FunctionWordExtras(witness, main) is not null)
        {
            return witnessExtrasVoiced ? SeamVerdictKind.TakeWitnessPresence : SeamVerdictKind.KeepMain;
        }
        // Main equals witness plus inserted function words.
        if (FunctionWordExtras(main, witness) is not null)
        {
            return mainExtrasVoiced ? SeamVerdictKind.KeepMainPresence : SeamVerdictKind.TakeWitness;
        }
        return SeamVerdictKind.TakeWitness;
    }
    /// <summary>
    /// Returns half-open ranges between the common prefix and suffix. Main a b c d against witness
    /// a x d gives prefix 1 and suffix 1, so main 1..3 and witness 1..2; equal lists give empty
    /// ranges.
    /// </summary>
    public static (
        (int Start, int End) MainRange,
        (int Start, int End) WitnessRange) DisputedMiddle(IReadOnlyList<string> main, IReadOnlyList<string> witness)
    {
        int prefix = 0;
        while (prefix < Math.Min(main.Count, witness.Count) && main[prefix] == witness[prefix])
        {
            prefix++;
        }
        int suffix = 0;
        // The suffix is capped so it never reuses words already counted in the shorter list's
        // prefix.
        while (suffix < Math.Min(main.Count, witness.Count) - prefix
            && main[main.Count - 1 - suffix] == witness[witness.Count - 1 - suffix])
        {
            suffix++;
        }
        return ((prefix, main.Count - suffix), (prefix, witness.Count - suffix));
    }
    /// <summary>
    /// Returns the indices in longer of inserted function words when longer is shorter with only
    /// such words added, else null. Matching is greedy: go to the store against go store yields 1
    /// and 2. An unmatched content word, or a shorter word left unmatched, gives null.
    /// </summary>
    public static List<int>? FunctionWordExtras(IReadOnlyList<string> longer, IReadOnlyList<string> shorter)
    {
        if (longer.Count <= shorter.Count)
        {
            return null;
        }
        List<int> extras = [];
        int cursor = 0;
        for (int i = 0; i < longer.Count; i++)
        {
            if (cursor < shorter.Count && longer[i] == shorter[cursor])
            {
                cursor++;
            }
            else if (SmallFunctionWords.Contains(longer[i]))
            {
                extras.Add(i);
            }
            else
            {
                return null;
            }
        }
        return cursor == shorter.Count && extras.Count > 0 ? extras : null;
    }
    /// <summary>
    /// Compares normalized word sequences, so case and punctuation differences do not count.
    /// </summary>
    public static bool RecoveryMatchesDelivered(string recovered, string delivered) =>
        NormalizeWords(recovered).SequenceEqual(NormalizeWords(delivered));
    public enum CollapsePairKind
    {
        Agree,
        KeepBoth,
        Refuse,
    }
    public enum SeamVerdictKind
    {
        Agree,
        KeepMain,
        KeepMainPresence,
        TakeWitness,
        TakeWitnessPresence,
    }
    /// <summary>
    /// Agree and Refuse carry empty words and index -1; only KeepBoth fills First, Second and
    /// MatchIndex.
    /// </summary>
    public readonly record struct CollapsePairResult(CollapsePairKind Kind, string First, string Second, int MatchIndex)
    {
        public static readonly CollapsePairResult Agree = new(CollapsePairKind.Agree, "", "", -1);
        public static readonly CollapsePairResult Refuse = new(CollapsePairKind.Refuse, "", "", -1);
        public static CollapsePairResult KeepBoth(string first, string second, int matchIndex) =>
            new(CollapsePairKind.KeepBoth, first, second, matchIndex);
    }
    /// <summary>
    /// Words that normalize to nothing are dropped first. A witness with no words, or only the pair
    /// word, agrees; exactly two different witness words, one of them the pair word, keep both with
    /// MatchIndex marking it, as the against the then giving 0; anything else refuses.
    /// </summary>
    public static CollapsePairResult CollapsePairVerdict(string pairWord, IReadOnlyList<string> witnessWords)
    {
        string pair = NormalizeWord(pairWord);
        List<string> witness = [.. witnessWords.Select(NormalizeWord).Where(w => w.Length > 0)];
        if (pair.Length == 0)
        {
            return CollapsePairResult.Refuse;
        }
        if (witness.Count == 0 || witness.All(w => w == pair))
        {
            return CollapsePairResult.Agree;
        }
        if (witness.Count == 2 && witness[0] != witness[1])
        {
            if (witness[0] == pair)
            {
                return CollapsePairResult.KeepBoth(witness[0], witness[1], 0);
            }
            if (witness[1] == pair)
            {
                return CollapsePairResult.KeepBoth(witness[0], witness[1], 1);
            }
        }
        return CollapsePairResult.Refuse;
    }
    /// <summary>
    /// Splits token into leading punctuation, a core of letters, digits and apostrophes, and
    /// trailing punctuation, then puts word in place of the core. Punctuation between core
    /// characters joins the core, so for co-op, only the comma is kept. A capital first core letter
    /// capitalizes word: Hello, with hi gives Hi,.
    /// </summary>
    public static string ReplacingWordCore(string token, string word)
    {
        string leading = "";
        string core = "";
        string trailing = "";
        bool seenCore = false;
        foreach (char ch in token)
        {
            if (char.IsLetterOrDigit(ch) || ch == '\'' || ch == '’')
            {
                if (trailing.Length > 0)
                {
                    core += trailing;
                    trailing = "";
                }
                core += ch;
                seenCore = true;
            }
            else if (seenCore)
            {
                trailing += ch;
            }
            else
            {
                leading += ch;
            }
        }
        // A token without letters, digits or apostrophes is returned unchanged.
        if (core.Length == 0)
        {
            return token;
        }
        string body = word;
        if (core.Length > 0 && char.IsUpper(core[0]) && body.Length > 0)
        {
            body = char.ToUpperInvariant(body[0]) + body[1..];
        }
        return leading + body + trailing;
    }
    /// <summary>
    /// True for equal strings, one substitution at equal length, or one insertion when lengths
    /// differ by exactly one, as cat and cart.
    /// </summary>
    public static bool WithinOneEdit(string a, string b)
    {
        if (a == b)
        {
            return true;
        }
        if (a.Length == b.Length)
        {
            int mismatches = 0;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i] && ++mismatches > 1)
                {
                    return false;
                }
            }
            return true;
        }
        (string longer, string shorter) = a.Length < b.Length ? (b, a) : (a, b);
        if (longer.Length - shorter.Length != 1)
        {
            return false;
        }
        int i1 = 0;
        int i2 = 0;
        bool skipped = false;
        // Skips at most one character of longer; a leftover final character of longer is that one
        // insertion and still gives true.
        while (i1 < shorter.Length && i2 < longer.Length)
        {
            if (shorter[i1] == longer[i2])
            {
                i1++;
                i2++;
                continue;
            }
            if (skipped)
            {
                return false;
            }
            skipped = true;
            i2++;
        }
        return true;
    }
    /// <summary>
    /// Both words need six or more characters. A shared five-character start suffices, as recording
    /// and recorded; otherwise lengths may differ by at most two and the edit distance must be at
    /// most two, as garden and harden at distance 1.
    /// </summary>
    public static bool NearEcho(string a, string b)
    {
        if (a.Length < 6 || b.Length < 6)
        {
            return false;
        }
        int common = 0;
        while (common < a.Length && common < b.Length && a[common] == b[common])
        {
            common++;
        }
        if (common >= 5)
        {
            return true;
        }
        if (Math.Abs(a.Length - b.Length) > 2)
        {
            return false;
        }
        int[] previous = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }
        for (int i = 1; i <= a.Length; i++)
        {
            int[] current = new int[b.Length + 1];
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1),
                    previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
            // Row minimums never decrease, so once every entry exceeds 2 the final distance cannot
            // come back to 2.
            if (current.Min() > 2)
            {
                return false;
            }
            previous = current;
        }
        return previous[b.Length] <= 2;
    }
    /// <summary>
    /// Equality covers words under six characters, which NearEcho always rejects.
    /// </summary>
    public static bool SeamOverlapEcho(string a, string b) => a == b || NearEcho(a, b);
}
