using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaTix.Core;

/// <summary>
/// Phonetic-first correction inference. Pairs come from the user editing
/// what was pasted. The lesson that must never be learned is a
/// common-word → common-word rewrite of more than one word.
/// </summary>
public static class CorrectionLearner
{
    /// <summary>
    /// Before/after extraction: the words of the pasted transcript that the
    /// user replaced in the field, and what they were replaced with.
    /// </summary>
    public static (string Heard, string Corrected)? Detect(string pasted, string fieldNow)
    {
        // An all-whitespace transcript or an empty field gives nothing to compare, so it returns
        // null instead of guessing.
        var trimmed = pasted.Trim();
        if (trimmed.Length == 0 || string.IsNullOrEmpty(fieldNow)) return null;
        // If the whole transcript is still in the field byte for byte, the user changed nothing
        // inside it. Any edits lie around it and are not corrections.
        if (fieldNow.Contains(trimmed, StringComparison.Ordinal))
            return null; // unfixed transcript; nothing to learn

        var pastedWords = Words(trimmed);
        if (pastedWords.Count < 1) return null;

        // The field may hold other text, so only the field window that best overlaps the pasted
        // words is diffed.
        var best = BestWindow(pastedWords, fieldNow);
        if (best == null) return null;

        // The shared prefix has length a. For example, "send it to john" against the window "send
        // it to jon" gives a = 3 and b = 0, so "john" is heard and "jon" is corrected.
        int a = 0;
        while (a < pastedWords.Count && a < best.Count && Same(pastedWords[a], best[a])) a++;
        // The suffix scan is bounded by Count - a on both lists, so prefix and suffix never
        // overlap and the GetRange lengths below are never negative.
        int b = 0;
        while (b < pastedWords.Count - a && b < best.Count - a &&
               Same(pastedWords[pastedWords.Count - 1 - b], best[best.Count - 1 - b])) b++;

        var heardWords = pastedWords.GetRange(a, pastedWords.Count - b - a);
        var correctWords = best.GetRange(a, best.Count - b - a);
        // Only a replacement of one to three words on each side counts. A larger differing middle
        // is treated as a rewrite, not a correction.
        if (heardWords.Count < 1 || heardWords.Count > 3 ||
            correctWords.Count < 1 || correctWords.Count > 3) return null;

        // Reject unless the shared prefix+suffix covers at least 80% of a
        // longer transcript.
        if (a + b < 0.8 * Math.Max(pastedWords.Count - 3, 1) && pastedWords.Count > 4) return null;

        bool heardCommon = heardWords.All(IsCommon);
        bool correctCommon = correctWords.All(IsCommon);
        bool phonetic = heardWords.Count == 1 && correctWords.Count == 1;
        // A one-word common-to-common pair is still allowed because it may be a homophone. Longer
        // common-word rewrites are exactly the lesson this class must never learn.
        if (heardCommon && correctCommon && !phonetic) return null; // the where/sweater trap

        var heard = string.Join(" ", heardWords);
        var correct = string.Join(" ", correctWords);
        if (heard == correct) return null;

        // When the last corrected word sits exactly where the paste's
        // remainder resumes, the diff is misaligned and teaches nothing.
        int suffixStart = pastedWords.Count - b;
        // This only applies when a suffix exists (b > 0). suffixStart is then the first pasted word
        // of that suffix.
        if (suffixStart < pastedWords.Count &&
            Same(correctWords[correctWords.Count - 1], pastedWords[suffixStart]))
            return null;

        // The prefix length a is where the replaced run starts in pastedWords, so it picks the
        // anchor word.
        return AnchorExpanded(heard, correct, pastedWords, a);
    }

    /// <summary>
    /// Repeated-correction inference: finds a short word run of the transcript
    /// that the user replaced with the same run at every occurrence, while
    /// all other words stay in order. Returns the pair and how many times
    /// the replacement was seen.
    /// </summary>
    public static (string Heard, string Corrected, int RepeatCount)? DetectRepeated(string pasted, string fieldNow)
    {
        // Words keep their case and are compared ordinally, so "Jon" and "jon" differ throughout.
        var pastedWords = Words(pasted.Trim());
        var fieldWords = Words(fieldNow);
        int n = pastedWords.Count;
        if (n < 2 || fieldWords.Count == 0) return null;

        // Each field position holding the first pasted word is a candidate alignment. If there are
        // none, position 0 is tried once.
        var starts = new List<int>();
        for (int s = 0; s < fieldWords.Count; s++)
            if (Same(fieldWords[s], pastedWords[0])) starts.Add(s);
        if (starts.Count == 0) starts.Add(0);

        // Only the first 24 candidates are tried, which bounds the work on fields that repeat the
        // first word often.
        foreach (int start in starts.Take(24))
        {
            int p = 0;
            while (p < n && start + p < fieldWords.Count && Same(pastedWords[p], fieldWords[start + p])) p++;
            // There must be at least one matching word, and the match must diverge before either
            // list runs out. Otherwise there is no replacement point.
            if (p >= n || start + p >= fieldWords.Count || p < 1) continue;

            // m1 is the combined run length, from 2 to 6. Shorter combinations are tried first,
            // and the first run that explains the whole transcript is returned.
            for (int m1 = 2; m1 <= 6; m1++)
            {
                for (int l1 = 1; l1 <= 3; l1++)
                {
                    int l2 = m1 - l1;
                    if (l2 < 1 || l2 > 3 || p + l1 > n || start + p + l2 > fieldWords.Count) continue;

                    var heardRun = pastedWords.GetRange(p, l1);
                    var correctRun = fieldWords.GetRange(start + p, l2);
                    if (heardRun.SequenceEqual(correctRun, StringComparer.Ordinal)) continue;

                    // The walk steps through both word lists together. Each occurrence of heardRun
                    // must map to correctRun, and every other word must match one-for-one, or this
                    // split is rejected.
                    int i = 0, j = start;
                    int repeats = 0;
                    bool consumed = true;
                    while (i < n)
                    {
                        if (i + l1 <= n && pastedWords.GetRange(i, l1).SequenceEqual(heardRun, StringComparer.Ordinal))
                        {
                            if (j + l2 > fieldWords.Count ||
                                !fieldWords.GetRange(j, l2).SequenceEqual(correctRun, StringComparer.Ordinal))
                            {
                                consumed = false;
                                break;
                            }
                            repeats++;
                            i += l1;
                            j += l2;
                        }
                        else
                        {
                            if (j >= fieldWords.Count || !Same(pastedWords[i], fieldWords[j]))
                            {
                                consumed = false;
                                break;
                            }
                            i++;
                            j++;
                        }
                    }
                    // Words left over in the field after the transcript is consumed are not
                    // checked.
                    if (!consumed || repeats < 1) continue;

                    var heardC = heardRun.All(IsCommon);
                    var correctC = correctRun.All(IsCommon);
                    bool phonetic = l1 == 1 && l2 == 1;
                    if (heardC && correctC && !phonetic) continue;

                    var anchored = AnchorExpanded(
                        string.Join(" ", heardRun),
                        string.Join(" ", correctRun),
                        pastedWords,
                        p);
                    return (anchored.Heard, anchored.Corrected, repeats);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A multi-word heard side made only of common words is prefixed on both
    /// sides with the transcript word before the run. Never expands before
    /// the very first pasted token.
    /// </summary>
    private static (string Heard, string Corrected) AnchorExpanded(
        string heard,
        string corrected,
        List<string> pastedWords,
        int runStart)
    {
        var hw = Words(heard);
        if (hw.Count < 2 || !hw.All(IsCommon) || runStart <= 0) return (heard, corrected);
        var anchor = pastedWords[runStart - 1];
        return (anchor + " " + heard, anchor + " " + corrected);
    }

    /// <summary>
    /// Classifies a pair: "vocabulary" unless both sides are common words,
    /// then "phonetic" for one-word sides sharing a skeleton, else "swap".
    /// </summary>
    public static string Classify(string heard, string corrected)
    {
        var h = Words(heard);
        var c = Words(corrected);
        if (!(h.All(IsCommon) && c.All(IsCommon))) return "vocabulary";
        if (h.Count == 1 && c.Count == 1 && Skeleton(h[0]) == Skeleton(c[0])) return "phonetic";
        return "swap";
    }

    /// <summary>Phonetic-skeleton key: common digraphs folded, vowels dropped.</summary>
    public static string Skeleton(string word)
    {
        var s = word.ToLowerInvariant();
        // Order matters here. "ck" is folded before "c" so it yields a single k, and "gh" is
        // dropped entirely. For example, "phone" becomes "fone" and then "fn".
        foreach (var (x, y) in new[] { ("ck", "k"), ("ph", "f"), ("gh", ""), ("wh", "w"), ("c", "k") })
            s = s.Replace(x, y);
        return new string(s.Where(ch => !"aeiouy'".Contains(ch)).ToArray());
    }

    /// <summary>
    /// True when the transcript, or a close window of it, is still in the field.
    /// </summary>
    public static bool Findable(string pasted, string fieldNow)
    {
        var trimmed = pasted.Trim();
        if (trimmed.Length == 0 || string.IsNullOrEmpty(fieldNow)) return false;
        if (fieldNow.Contains(trimmed, StringComparison.Ordinal))
            return true;
        return BestWindow(Words(trimmed), fieldNow) != null;
    }

    private static List<string> Words(string text)
    {
        var words = new List<string>();
        // A null separator array splits on any whitespace.
        foreach (var raw in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // Punctuation is stripped only at the edges, so inner apostrophes and hyphens stay
            // ("don't", "e-mail").
            var trimmed = Trim(raw, c => !char.IsLetterOrDigit(c) && c != '\'' && c != '-');
            if (trimmed.Length > 0) words.Add(trimmed);
        }
        return words;
    }

    private static string Trim(this string s, Func<char, bool> isTrimmable)
    {
        int start = 0, end = s.Length;
        while (start < end && isTrimmable(s[start])) start++;
        while (end > start && isTrimmable(s[end - 1])) end--;
        return s.Substring(start, end - start);
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.Ordinal);

    private static bool IsCommon(string word) =>
        CommonWords.Set.Contains(Trim(word.ToLowerInvariant(), c => !char.IsLetterOrDigit(c)));

    /// <summary>
    /// Best-overlap window of the field at the five lengths nearest |pasted|;
    /// null unless at least 60% of the pasted words are hit.
    /// </summary>
    private static List<string>? BestWindow(List<string> pastedWords, string field)
    {
        var fieldWords = Words(field);
        if (fieldWords.Count < 1) return null;

        var baseLength = pastedWords.Count;
        // Lengths below 1 are dropped, so a one-word transcript only tries windows of 1 to 3
        // words.
        var preferredLengths = new[] { baseLength - 2, baseLength - 1, baseLength, baseLength + 1, baseLength + 2 }
            .Where(x => x >= 1)
            .ToArray();

        (int hit, List<string> window)? best = null;
        var pastedSet = new HashSet<string>(pastedWords, StringComparer.Ordinal);
        foreach (var len in preferredLengths)
        {
            if (fieldWords.Count < len) continue;
            for (int start = 0; start <= fieldWords.Count - len; start++)
            {
                var window = fieldWords.GetRange(start, len);
                int hit = window.Count(pastedSet.Contains);
                // The comparison is strict, so on ties the earliest window of the shortest tried
                // length wins.
                if (best == null || hit > best.Value.hit) best = (hit, window);
            }
        }
        // At least 60% of the pasted words must be hit. For example, 5 pasted words need 3 hits.
        if (best == null || best.Value.hit < 0.6 * pastedWords.Count) return null;
        return best.Value.window;
    }
}
