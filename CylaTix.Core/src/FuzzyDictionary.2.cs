using System.Text.RegularExpressions;

namespace CylaTix.Core;

/// <summary>
/// Ordered replacement engine. Each enabled dictionary entry runs one
/// case-insensitive whole-word regex replacement, entries with more spoken
/// words first (ties keep dictionary order), with an optional gate:
/// gate="beforeNumber" only fires when a digit or number word follows.
///
/// After the exact pass, a window-based fuzzy sweep matches runs of tokens
/// against the ungated entries so misrecognized phrases still get their
/// written form. A single protected common word is never fuzzed into an
/// entry, and a result with a domain-like extension only fuzzes beside
/// domain evidence. A last pass drops an extension that was spoken again
/// right after a domain result.
/// </summary>
public static class FuzzyDictionary
{
    public static string Apply(string input, IReadOnlyList<DictionaryEntry> dictionary)
    {
        var s = input;
        // The index is captured before sorting so entries with the same word count keep dictionary
        // order. That way a longer phrase replaces its text before a shorter phrase inside it can
        // split it.
        foreach (var e in dictionary.Select((e, originalIndex) => (e, originalIndex))
            .OrderByDescending(t => t.e.Spoken.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length)
            .ThenBy(t => t.originalIndex).Select(t => t.e)
            .Where(e => e.Enabled))
        {
            var escaped = Regex.Escape(e.Spoken);
            // The lookahead only checks for a following number and doesn't consume it. Tens words
            // have no trailing \b, so "twentyone" also counts.
            var pattern = @"(?i)\b"
                + escaped + @"\b"
                + (e.Gate == "beforeNumber"
                    ? @"(?=\s+(?:\d|zero\b|one\b|two\b|three\b|four\b|five\b|six\b|seven\b|eight\b|nine\b|ten\b|eleven\b|twelve\b|thirteen\b|fourteen\b|fifteen\b|sixteen\b|seventeen\b|eighteen\b|nineteen\b|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety))"
                    : "");
            // '$' is a formatting character in .NET replacement strings
            // ("$1" = group 1), so escape literals.
            s = Regex.Replace(s, pattern, e.Replacement.Replace("$", "$$"));
        }

        // How many enabled entries share each normalized result.
        var resultCounts = new Dictionary<string, int>();
        foreach (var e in dictionary.Where(e => e.Enabled))
        {
            var normalized = Normalized(e.Replacement);
            // Entries whose results differ only in case or punctuation count as the same result
            // here.
            resultCounts[normalized] = resultCounts.GetValueOrDefault(normalized) + 1;
        }

        // Fuzzy candidates: enabled, ungated entries whose spoken form has at
        // least six letters or digits.
        var candidates = dictionary
            .Where(e => e.Enabled && e.Gate == null && Normalized(e.Spoken).Length >= 6)
            .ToList();
        var preferredResult = candidates
            .Select(e => string.Equals(e.Spoken, e.Replacement, StringComparison.OrdinalIgnoreCase) &&
                !e.Replacement.Contains(' ') &&
                e.Replacement == e.Replacement.ToLowerInvariant() &&
                e.Replacement.All(char.IsLetter))
            .ToList();
        var highCoverageResult = candidates
            .Select(e => resultCounts.GetValueOrDefault(Normalized(e.Replacement)) >= 2)
            .ToList();
        var extensionGates = candidates
            .Select(e => ExtensionTail(e.Replacement))
            .ToList();
        s = FuzzySweep(candidates, preferredResult, extensionGates, highCoverageResult, s);

        // A domain result followed by its own extension as a separate word
        // ("name.com com") keeps only the result.
        foreach (var e in dictionary.Where(e => e.Enabled))
        {
            var replacement = e.Replacement;
            var dot = replacement.LastIndexOf('.');
            if (dot <= 0) continue;
            var tail = replacement[(dot + 1)..];
            if (tail.Length < 2 || tail.Length > 4 || !tail.All(char.IsLetterOrDigit)) continue;
            // The result must match exactly, case included, while the repeated extension matches
            // in any case. For example, "name.com COM" becomes "name.com".
            s = Regex.Replace(s,
                Regex.Escape(replacement) + @"[ \t]+(?i:" + Regex.Escape(tail) + @")\b",
                replacement.Replace("$", "$$"));
        }
        return s;
    }

    /// <summary>
    /// Keeps only lowercased letters and digits, so "CylaTix.com" becomes "cylatixcom".
    /// </summary>
    internal static string Normalized(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    internal static string StrippingTrailingSentenceMarks(string s)
    {
        var end = s.Length;
        while (end > 0 && ".?!,;:".Contains(s[end - 1])) end--;
        return s[..end];
    }

    internal static bool IsProtectedSingleWord(string original)
    {
        if (IsProtectedCommonWord(original)) return true;
        // Any English dictionary word of four or more letters is protected.
        var n = Normalized(original);
        return n.Length >= 4 && EnglishWords.Set.Contains(n);
    }

    internal static bool IsProtectedCommonWord(string original)
    {
        if (CommonWords.Set.Contains(Normalized(original))) return true;
        // Apostrophe stems: "don't"/"don’t"/"doesn't"/"Can't" protect too.
        var apostrophe = original.IndexOfAny(['\'', '’']);
        if (apostrophe < 0) return false;
        var stem = Normalized(original[..apostrophe]);
        if (stem.Length == 0) return false;
        if (CommonWords.Set.Contains(stem)) return true;
        // The stem check covers apostrophe forms: "can't" gives "can", while "don't" and "doesn't"
        // drop the trailing n to give "do" and "does".
        return stem.EndsWith("n") && CommonWords.Set.Contains(stem[..^1]);
    }

    // Levenshtein distance that gives up early: once every entry of a row
    // exceeds `limit`, it returns limit+1.
    internal static int EditDistance(string a, string b, int limit)
    {
        // The length difference is a lower bound on the distance, so a larger gap can't come
        // within the limit.
        if (Math.Abs(a.Length - b.Length) > limit) return limit + 1;
        var prev = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var cur = new int[b.Length + 1];
            cur[0] = i;
            var best = cur[0];
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                best = Math.Min(best, cur[j]);
            }
            // The minimum of a row never decreases in later rows, so once it passes the limit the
            // final distance must too.
            if (best > limit) return limit + 1;
            prev = cur;
        }
        return prev[b.Length];
    }

    // The extension of a result: the text after its last '.', when that dot
    // is not the first character and the tail is 2–4 letters or digits
    // (.com/.net/.org/.io/...); otherwise null.
    internal static string? ExtensionTail(string replacement)
    {
        var dot = replacement.LastIndexOf('.');
        if (dot <= 0) return null;
        var tail = replacement[(dot + 1)..];
        // "name.com" yields "com". "v1.2" yields null because its tail is one character, and ".io"
        // yields null because the dot comes first.
        return tail.Length is >= 2 and <= 4 && tail.All(char.IsLetterOrDigit) ? tail : null;
    }

    private static string FuzzySweep(
        List<DictionaryEntry> entries,
        List<bool> preferred,
        List<string?> extensionGates,
        List<bool> addressOnly,
        string text)
    {
        static char? FirstAlnum(string value)
        {
            var lowered = value.ToLowerInvariant();
            foreach (var ch in lowered)
                if (char.IsLetterOrDigit(ch)) return ch;
            return null;
        }

        if (entries.Count == 0) return text;

        // Tokens are whitespace-separated runs starting at a letter or digit.
        // A run holding a known domain extension is cut down to its name part
        // and marked as TLD; a name right after '@' is also marked as
        // address-hinted. Domain runs with a dot or '@' but no usable name are
        // dropped.
        var tokens = new List<(string Text, int Start, int Length, bool TLD, bool AtHinted)>();
        {
            var i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && !char.IsLetterOrDigit(text[i])) i++;
                if (i >= text.Length) break;
                var runEnd = i;
                while (runEnd < text.Length && !char.IsWhiteSpace(text[runEnd])) runEnd++;
                var run = text[i..runEnd];

                var domain = Regex.Match(run,
                    @"\.(?:com|net|org|io|co|ai|app|dev|edu|gov|me|us|uk)(?![A-Za-z0-9])",
                    RegexOptions.IgnoreCase);
                if (domain.Success)
                {
                    var domainIndex = domain.Index;
                    var firstToken = run[..domainIndex];
                    // "name.com" gives the token "name", flagged TLD, at the run's own start.
                    if (domainIndex > 0 && !firstToken.Contains('.') && !firstToken.Contains('@'))
                        tokens.Add((firstToken, i, domainIndex, true, false));
                    else if (firstToken.LastIndexOf('@') is var atIndex and >= 0)
                    {
                        var host = firstToken[(atIndex + 1)..];
                        if (host.Length > 0 && !host.Contains('.'))
                            tokens.Add((host, i + atIndex + 1, host.Length, true, true));
                    }
                    // Other domain runs, such as "a.b.com" or "@x.y.com", add no token, so they
                    // can never be fuzzed.
                    i = runEnd;
                }
                else
                {
                    tokens.Add((run, i, runEnd - i, false, false));
                    i = runEnd;
                }
            }
        }

        // Candidates indexed by the first alphanumeric character of their
        // spoken form or result, and separately by that of their result.
        var candidatesByFirstChar = new Dictionary<char, List<int>>();
        var candidatesByResultFirstChar = new Dictionary<char, List<int>>();
        for (var k = 0; k < entries.Count; k++)
        {
            var keys = new HashSet<char>();
            // An entry is indexed under both first characters, and under only one list entry when
            // they are equal.
            if (FirstAlnum(entries[k].Spoken) is { } a) keys.Add(a);
            if (FirstAlnum(entries[k].Replacement) is { } b) keys.Add(b);
            foreach (var c in keys)
            {
                if (!candidatesByFirstChar.TryGetValue(c, out var list)) candidatesByFirstChar[c] = list = [];
                list.Add(k);
            }
            if (FirstAlnum(entries[k].Replacement) is { } r)
            {
                if (!candidatesByResultFirstChar.TryGetValue(r, out var list)) candidatesByResultFirstChar[r] = list = [];
                list.Add(k);
            }
        }
        var empty = new List<int>();

        var edits = new List<(int Start, int Length, string Replacement)>();
        var consumedCount = new Dictionary<int, int>();
        // Caps how often a single entry can be fuzzed in one text, so one loose entry can't
        // rewrite a whole document.
        var maxWindows = 20;
        var j = 0;
        while (j < tokens.Count)
        {
            var hintCandidates = FirstAlnum(tokens[j].Text) is { } tokenFirst && candidatesByResultFirstChar.TryGetValue(tokenFirst, out var hinted)
                ? hinted
                : empty;
            var candidates = FirstAlnum(tokens[j].Text) is { } ch2 && candidatesByFirstChar.TryGetValue(ch2, out var list)
                ? list
                : empty;

            // A window that already reads as an entry's result (ignoring
            // trailing sentence marks) is skipped whole.
            var exactLength = 0;
            // An exact result is consumed so later entries can't fuzz text that already reads
            // correctly.
            foreach (var k in hintCandidates)
            {
                // Window length comes from the result's word count, not the spoken form's, since
                // the text already shows the written form.
                var windowLength = entries[k].Replacement.Split(' ').Length;
                if (j + windowLength > tokens.Count) continue;
                var window = string.Join(" ", tokens.Skip(j).Take(windowLength).Select(t => t.Text));
                if (window == entries[k].Replacement ||
                    StrippingTrailingSentenceMarks(window) == entries[k].Replacement)
                {
                    j += windowLength;
                    exactLength = windowLength;
                    break;
                }
            }
            if (exactLength > 0) continue;

            (int Index, int Length, int Distance)? best = null;
            foreach (var k in candidates)
            {
                if ((consumedCount.GetValueOrDefault(k)) >= maxWindows) continue;
                if (BestFuzzyWindow(entries[k], tokens, j, preferred[k]) is var window && window != null)
                {
                    var (windowLength, windowDistance) = window.Value;

                    // Extension gate: a result with a 2–4 character extension
                    // only fuzzes beside domain evidence — a window token with
                    // an interior dot, or the token right after the window
                    // being the extension itself.
                    if (extensionGates[k] is { } ext)
                    {
                        // The last character is excluded so a sentence-ending '.' doesn't count as
                        // an interior dot.
                        var windowInterior = tokens.Skip(j).Take(windowLength).Any(t =>
                            t.Text.Length > 1 && t.Text[..^1].Contains('.'));
                        var endPos = j + windowLength;
                        var trailing = endPos < tokens.Count &&
                            string.Equals(new string(tokens[endPos].Text.Where(char.IsLetterOrDigit).ToArray()),
                                          ext, StringComparison.OrdinalIgnoreCase);
                        if (!windowInterior && !trailing) continue;
                    }

                    // A single protected window word never fuzzes into an entry
                    // without an extension; address-only candidates need a TLD
                    // or address-hinted token in the window.
                    if (windowLength == 1 && extensionGates[k] == null && IsProtectedSingleWord(tokens[j].Text)) continue;
                    if (k < addressOnly.Count && addressOnly[k] && !tokens.Skip(j).Take(windowLength).Any(t => t.TLD || t.AtHinted))
                        continue;
                    // Lower distance wins. On a tie, the longer window wins; on a further tie, the
                    // earlier entry keeps the match.
                    if (best == null || windowDistance < best.Value.Distance ||
                        (windowDistance == best.Value.Distance && windowLength > best.Value.Length))
                        best = (k, windowLength, windowDistance);
                }
            }

            if (best != null)
            {
                var (k, windowLength, distance) = best.Value;
                var entry = entries[k];
                var windowTokens = tokens.Skip(j).Take(windowLength).ToList();

                {
                    // The matched region starts at the window start and keeps
                    // the last token's trailing non-alphanumerics (sentence
                    // marks). A window with a domain token gets the lowercased
                    // result without symbols other than '-'.
                    var start = windowTokens[0].Start;
                    var matchedEnd = windowTokens[^1].Start + windowTokens[^1].Length;
                    // For example, a last token "nam." keeps "." after the inserted result.
                    var trailingRun = new string(windowTokens[^1].Text.Reverse().TakeWhile(c => !char.IsLetterOrDigit(c)).Reverse().ToArray());
                    // Domain pieces are joined lowercase without spaces, so a result "CylaTix"
                    // beside ".com" is written as "cylatix".
                    var joinForm = windowTokens.Any(t => t.TLD)
                        ? new string(entry.Replacement.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray())
                        : entry.Replacement;
                    edits.Add((start, matchedEnd - start, joinForm + trailingRun));
                    consumedCount[k] = (consumedCount.GetValueOrDefault(k)) + 1;
                    j += windowLength;
                }
            }
            else
            {
                j++;
            }
        }

        if (edits.Count == 0) return text;
        var result = text;
        // Edits are collected in ascending start order and never overlap, because j always moves
        // past a matched window. Applying them from the end keeps every earlier Start offset valid
        // in the changing string.
        foreach (var (start, length, replacement) in edits.AsEnumerable().Reverse())
            result = result[..start] + replacement + result[(start + length)..];
        return result;
    }

    private static (int Length, int Distance)? BestFuzzyWindow(
        DictionaryEntry entry,
        List<(string Text, int Start, int Length, bool TLD, bool AtHinted)> tokens,
        int start,
        bool preferredResult)
    {
        var spoken = Normalized(entry.Spoken);
        var result = Normalized(entry.Replacement);
        if (spoken.Length < 6) return null;
        var spokenBudget = Math.Max(1, spoken.Length / 3);
        var resultBudget = Math.Max(1, result.Length / 3) + (preferredResult ? 1 : 0);
        // The word count comes from the raw spoken text split on single spaces.
        var expectedTokens = entry.Spoken.Split(' ').Length;

        (int LengthRank, int Length, int Distance)? best = null;

        // Windows one token shorter than, as long as, and one token longer
        // than the spoken phrase; the lowest distance wins, ties prefer the
        // longer window.
        foreach (var windowLength in new[] { expectedTokens - 1, expectedTokens, expectedTokens + 1 })
        {
            if (windowLength < 1 || start + windowLength > tokens.Count) continue;
            var window = tokens.Skip(start).Take(windowLength).ToList();
            // An address host joined with neighbouring words would swallow text outside the
            // address.
            if (windowLength >= 2 && window.Any(t => t.AtHinted)) continue;
            // A window may not span a sentence end; only its last token may carry '.', '?' or '!'.
            if (windowLength >= 2 && window.Take(windowLength - 1).Any(t =>
                    t.Text.Length > 0 && t.Text[^1] is '.' or '?' or '!')) continue;
            var candidate = string.Join(" ", window.Select(t => t.Text));
            var normalized = Normalized(candidate);
            // Windows with fewer than 4 letters or digits carry too little evidence to compare.
            if (normalized.Length < 4) continue;
            // This is a quick length filter. The window survives if it is close in length to
            // either the phrase or the result.
            if (Math.Abs(normalized.Length - spoken.Length) > spokenBudget &&
                Math.Abs(normalized.Length - result.Length) > resultBudget) continue;
            // A candidate must share the opening letter of the phrase or of
            // its result...
            if (normalized.Length == 0 || spoken.Length == 0) continue;
            if (normalized[0] != spoken[0] && !(result.Length > 0 && normalized[0] == result[0])) continue;
            // ...must not be a shorter piece of the result...
            if (normalized.Length < result.Length && result.Contains(normalized)) continue;
            // ...and must not contain the whole result or phrase plus more,
            // unless it is a single TLD token.
            if (!(window.Count == 1 && window[0].TLD) &&
                ((normalized.Length > result.Length && normalized.Contains(result)) ||
                 (normalized.Length > spoken.Length && normalized.Contains(spoken)))) continue;
            // Text that already equals the result needs no edit.
            if (candidate == entry.Replacement ||
                StrippingTrailingSentenceMarks(candidate) == entry.Replacement) continue;
            var parts = window.Select(t => t.Text)
                .Select(t => (NormalizedWord: Normalized(t), Original: t))
                .Where(p => p.NormalizedWord.Length > 0)
                .ToList();
            var sourceParts = entry.Spoken.Split(' ').Select(Normalized).ToList();
            int? saveDistance = null;

            if (parts.Count == sourceParts.Count && parts.Count >= 1)
            {
                var wordDistance = 0;
                var hasProtectedChange = false;
                var hasSameOpeningWord = false;
                for (var index = 0; index < parts.Count; index++)
                {
                    var wordCandidateBudget = Math.Max(resultBudget, spokenBudget);
                    var distance = EditDistance(parts[index].NormalizedWord, sourceParts[index], wordCandidateBudget);
                    // A single-word window may not change a protected word at all. In a multi-word
                    // window, each protected word may differ by up to 2 edits.
                    var allowedWordDistance = parts.Count == 1 ? 0 : 2;
                    // A protected common word that changes too much is never
                    // enough evidence.
                    if (IsProtectedCommonWord(parts[index].Original) && distance > allowedWordDistance)
                    {
                        hasProtectedChange = true;
                        break;
                    }
                    // At least one word of 4 or more characters must be within 1 edit, or a window
                    // made only of protected words is rejected below.
                    if (Math.Max(parts[index].NormalizedWord.Length, sourceParts[index].Length) >= 4 &&
                        distance <= 1) hasSameOpeningWord = true;
                    wordDistance += distance;
                }

                if (!hasProtectedChange && !hasSameOpeningWord && parts.All(p => IsProtectedCommonWord(p.Original))) hasProtectedChange = true;
                // The word-by-word sum is tried first; the whole-string distance is the fallback
                // when that sum is over budget.
                if (!hasProtectedChange && wordDistance <= Math.Max(spokenBudget, resultBudget))
                    saveDistance = wordDistance;
                // Comparing whole strings lets a phrase split at different word boundaries still
                // match, such as "cylatix" against "fab ledflow".
                if (saveDistance is null && !hasProtectedChange)
                {
                    var spokenBounded = EditDistance(normalized, spoken, spokenBudget);
                    var resultBounded = EditDistance(normalized, result, resultBudget);
                    if (spokenBounded <= spokenBudget || resultBounded <= resultBudget)
                        saveDistance = Math.Min(spokenBounded, resultBounded);
                }
            }
            else
            {
                // A count-mismatched window is compared as a whole, but only
                // when it opens like the phrase, is not made of protected
                // words, has no protected word at either end, and is not just
                // a cut-off start of the phrase or its result.
                var hasSameOpeningWord = normalized.Length > 0 && spoken.Length > 0 && normalized[0] == spoken[0];
                var allTokensProtected = parts.Count > 0 && parts.All(p => IsProtectedCommonWord(p.Original));
                // When the counts differ, a protected word at either end most likely belongs to
                // the surrounding sentence rather than the phrase.
                var protectedEdge = parts.Count != sourceParts.Count &&
                    ((parts.Count > 0 && IsProtectedCommonWord(parts[0].Original)) ||
                     (parts.Count > 0 && IsProtectedCommonWord(parts[^1].Original)));
                var matchesPrefix = false;
                if (parts.Count < sourceParts.Count)
                {
                    var prefix = string.Concat(sourceParts.Take(parts.Count));
                    // A window that is within 1 edit of the phrase's first words is an unfinished
                    // phrase, not a mishearing.
                    if (EditDistance(normalized, prefix, 1) <= 1) matchesPrefix = true;
                }
                var normalizedReplacementParts = entry.Replacement.Split(' ').Select(Normalized).Where(w => w.Length > 0).ToList();
                if (parts.Count < normalizedReplacementParts.Count)
                {
                    var prefix = string.Concat(normalizedReplacementParts.Take(parts.Count));
                    if (EditDistance(normalized, prefix, 1) <= 1) matchesPrefix = true;
                }
                if (!allTokensProtected &&
                    !protectedEdge &&
                    !matchesPrefix &&
                    hasSameOpeningWord)
                {
                    // Unlike the equal-count branch, this budget gets no extra allowance from the
                    // per-entry flag.
                    var spokenBudgetForWindow = Math.Max(1, spoken.Length / 3);
                    var resultBudgetForWindow = Math.Max(1, result.Length / 3);
                    var spokenBounded = EditDistance(normalized, spoken, spokenBudgetForWindow);
                    var resultBounded = EditDistance(normalized, result, resultBudgetForWindow);
                    if (spokenBounded <= spokenBudgetForWindow || resultBounded <= resultBudgetForWindow)
                        saveDistance = Math.Min(spokenBounded, resultBounded);
                }
            }

            if (saveDistance is int windowDistance)
            {
                if (best == null || windowDistance < best.Value.Distance ||
                    (windowDistance == best.Value.Distance && windowLength > best.Value.LengthRank))
                    best = (windowLength, windowLength, windowDistance);
            }
        }
        // LengthRank and Length are always equal here, so the window length is what is returned.
        return best is { } result2 ? (result2.LengthRank, result2.Distance) : null;
    }
}
