using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CylaTix.Core;

/// <summary>Apply user dictionary entries after spoken-language cleanup: an exact whole-word,
/// case-insensitive pass with longer phrases first, then a guarded fuzzy pass.</summary>
public static class FuzzyDictionary
{
    /// <summary>Phrase-stat accessor injected by the host. When it is not set, a phrase counts
    /// as never used.</summary>
    public static Func<string, int> PersonalUseCount;

    /// <summary>Phrase usage count for a spoken phrase: its unigram count for a one-word
    /// phrase, the weakest bigram link for a longer one. Lookups use lowercase text.</summary>
    public static int PhraseUseCount(string phrase, Func<string, int> unigram, Func<string, string, int> bigram)
    {
        // The split is on single spaces only, so tabs stay inside a word. An empty or one-word
        // phrase takes the unigram path.
        var words = phrase.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The unigram lookup receives the whole lowercased phrase, not the split word, so any
        // surrounding spaces are passed along.
        if (words.Length < 2) return unigram(phrase.ToLowerInvariant());
        int use = int.MaxValue;
        // The weakest adjacent pair bounds the phrase: bigram counts 12 and 3 for "a b c" give 3.
        // Two or more words always yield at least one pair, so int.MaxValue is never returned.
        for (int i = 0; i + 1 < words.Length; i++) use = Math.Min(use, bigram(words[i], words[i + 1]));
        return use;
    }

    /// <summary>True for a lone capitalized word of four or more letters (not all capitals)
    /// that the living vocabulary knows. Judged on the original token with its trailing
    /// punctuation removed: "Luna." still reads as a known name.</summary>
    public static bool IsCheckerKnownName(string original)
    {
        var bare = original.Trim().TrimEnd('.', ',', ';', ':', '!', '?', '"', '\'', ')');
        // Length is counted after stripping, and every character must be a letter, so digits,
        // hyphens and inner apostrophes disqualify the token.
        if (bare.Length < 4 || !char.IsUpper(bare[0]) || !bare.All(char.IsLetter)) return false;
        if (bare == bare.ToUpperInvariant()) return false; // an acronym, not a name
        // With no vocabulary delegate set, the comparison with true fails and no token counts as a
        // known name.
        return TextCleaner.LivingVocabulary?.Invoke(bare) == true;
    }

    /// <summary>
    /// The passes run in a fixed order: exact replacements, the fuzzy sweep, then tail collapse.
    /// The collapse runs last so it also tidies tails left beside fuzzy output.
    /// </summary>
    public static string Apply(string input, IReadOnlyList<DictionaryEntry> dictionary)
    {
        string text = input;
        // Exact pass.
        foreach (var e in dictionary.Select((e, originalIndex) => (e, originalIndex))
            .OrderByDescending(t => t.e.Spoken.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length)
            .ThenBy(t => t.originalIndex).Select(t => t.e).Where(e => e.Enabled))
        {
            // A \b next to a spoken form that begins or ends in a non-word character only matches
            // beside a word character. The tens words carry no \b, so "twenties" and "twenty-five"
            // also satisfy the gate.
            string pattern = "(?i)\\b" + Regex.Escape(e.Spoken) + "\\b" +
                (e.Gate == "beforeNumber" ? "(?=\\s+(?:\\d|zero\\b|one\\b|two\\b|three\\b|four\\b|five\\b|six\\b|seven\\b|eight\\b|nine\\b|ten\\b|eleven\\b|twelve\\b|thirteen\\b|fourteen\\b|fifteen\\b|sixteen\\b|seventeen\\b|eighteen\\b|nineteen\\b|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety))" : "");
            // "$" is doubled so a replacement such as "$1" is inserted literally rather than read
            // as a group reference. Each entry sees the output of earlier ones, so a replacement
            // can be matched again by a later, shorter spoken form.
            text = Regex.Replace(text, pattern, e.Replacement.Replace("$", "$$"));
        }

        // Fuzzy pass over enabled, ungated entries whose spoken form has at least six
        // letters or digits.
        var resultCounts = new Dictionary<string, int>();
        // Counted over all enabled entries, including gated and short ones. A normalized result
        // reached from two or more entries makes those entries address-only.
        foreach (var e in dictionary.Where(e => e.Enabled))
        {
            string k = Normalized(e.Replacement);
            resultCounts[k] = resultCounts.GetValueOrDefault(k) + 1;
        }
        // Gates apply only to the exact pass, so gated entries take no part in fuzzy matching.
        var fuzzyEntries = dictionary.Where(e => e.Enabled && e.Gate == null && Normalized(e.Spoken).Length >= 6).ToList();
        // These lists are indexed in step with fuzzyEntries. "preferred" marks self-mapping entries: spoken
        // equals replacement ignoring case, and the replacement is one lowercase all-letter word.
        var preferred = fuzzyEntries.Select(e => string.Equals(e.Spoken, e.Replacement, StringComparison.OrdinalIgnoreCase)
                                       && !e.Replacement.Contains(' ') && e.Replacement == e.Replacement.ToLowerInvariant()
                                       && e.Replacement.All(char.IsLetter)).ToList();
        var addressOnly = fuzzyEntries.Select(e => resultCounts.GetValueOrDefault(Normalized(e.Replacement)) >= 2).ToList();
        var extensionGates = fuzzyEntries.Select(e => ExtensionTail(e.Replacement)).ToList();
        text = FuzzySweep(fuzzyEntries, preferred, extensionGates, addressOnly, text);

        // Collapse an extension tail repeated after a replacement that already ends in it
        // ("site.com com" becomes "site.com").
        foreach (var e in dictionary.Where(e => e.Enabled))
        {
            string repl = e.Replacement;
            int lastDot = repl.LastIndexOf('.');
            // No dot, or only a leading dot as in ".net", means there is no tail.
            if (lastDot <= 0) continue;
            string tail = repl[(lastDot + 1)..];
            if (tail.Length < 2 || tail.Length > 4 || !tail.All(char.IsLetterOrDigit)) continue;
            // Only spaces and tabs may separate the repeat, and the replacement itself must match
            // case-sensitively. "site.com COM" collapses; "Site.com com" does not.
            text = Regex.Replace(text, Regex.Escape(repl) + @"[ \t]+(?i:" + Regex.Escape(tail) + @")\b",
                repl.Replace("$", "$$"));
        }
        return text;
    }

    /// <summary>
    /// "Pack-Rail!" becomes "packrail". Input with no letters or digits becomes empty.
    /// </summary>
    internal static string Normalized(string s) => new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Token text with trailing sentence punctuation removed.</summary>
    internal static string StrippingTrailingSentenceMarks(string s)
    {
        int end = s.Length;
        while (end > 0 && ".?!,;:".Contains(s[end - 1])) end--;
        return s.Substring(0, end);
    }

    /// <summary><see cref="IsProtectedCommonWord"/>, plus a word of four or more letters that
    /// the English word list contains.</summary>
    internal static bool IsProtectedSingleWord(string original)
    {
        if (IsProtectedCommonWord(original)) return true;
        string norm = Normalized(original);
        // Short dictionary words are left to the common-word list alone.
        return norm.Length >= 4 && EnglishWords.Set.Contains(norm);
    }

    internal static bool IsProtectedCommonWord(string original)
    {
        if (CommonWords.Set.Contains(Normalized(original))) return true;
        // Both straight and typographic apostrophes count, and the first one splits the word.
        int apostrophe = original.IndexOfAny(new[] { '\'', '’' });
        if (apostrophe < 0) return false;
        // The part before the apostrophe (that's, can't, we're, it's) decides.
        string prefix = Normalized(original[..apostrophe]);
        // A leading apostrophe leaves nothing to judge.
        if (prefix.Length == 0) return false;
        if (CommonWords.Set.Contains(prefix)) return true;
        // A negation such as "couldn't" keeps the protection of its base word.
        return prefix.EndsWith("n") && CommonWords.Set.Contains(prefix[..^1]);
    }

    /// <summary>
    /// Levenshtein distance with a cutoff. Any result above limit is reported as limit + 1, so
    /// callers only compare against limit: "kitten" to "sitting" with limit 1 gives 2.
    /// </summary>
    internal static int EditDistance(string a, string b, int limit)
    {
        // The length gap is a lower bound on the distance.
        if (Math.Abs(a.Length - b.Length) > limit) return limit + 1;
        var prev = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            var cur = new int[b.Length + 1];
            cur[0] = i;
            int minInRow = cur[0];
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                minInRow = Math.Min(minInRow, cur[j]);
            }
            // A row's minimum never falls in later rows, so once it exceeds limit the final cell
            // cannot return under it.
            if (minInRow > limit) return limit + 1;
            prev = cur;
        }
        return prev[b.Length];
    }

    /// <summary>The short extension tail of a replacement — two to four characters, purely
    /// alphanumeric, after a final `.` that is not the first character — used by the
    /// fuzzy-substitution extension gate; otherwise null.</summary>
    internal static string ExtensionTail(string replacement)
    {
        // Same rule as the tail collapse in Apply, so keep the two in step. "site.co.uk" gives
        // "uk".
        int lastDot = replacement.LastIndexOf('.');
        if (lastDot <= 0) return null;
        string tail = replacement[(lastDot + 1)..];
        if (tail.Length < 2 || tail.Length > 4 || !tail.All(char.IsLetterOrDigit)) return null;
        return tail;
    }

    static string FuzzySweep(List<DictionaryEntry> entries, List<bool> preferred, List<string> extensionGates, List<bool> addressOnly, string text)
    {
        char? FirstAlnum(string s) { s = s.ToLowerInvariant(); for (int k = 0; k < s.Length; k++) if (char.IsLetterOrDigit(s[k])) return s[k]; return null; }

        if (entries.Count == 0) return text;

        var tokens = new List<(string text, int start, int length, bool hasEmbeddedDot, bool hasEmailAt)>();
        int p = 0;
        // Tokens begin at a letter or digit and run to whitespace. Leading punctuation is skipped,
        // but trailing punctuation stays in the token text. start and length index the original
        // text.
        while (p < text.Length)
        {
            while (p < text.Length && !char.IsLetterOrDigit(text[p])) p++;
            if (p >= text.Length) break;
            int e = p;
            while (e < text.Length && !char.IsWhiteSpace(text[e])) e++;
            string raw = text[p..e];
            // A known top-level domain not followed by a letter or digit ends the token:
            // "navigate.com" yields the token "navigate", marked as a host.
            var host = Regex.Match(raw,
                @"\.(?:com|net|org|io|co|ai|app|dev|edu|gov|me|us|uk)(?![A-Za-z0-9])",
                RegexOptions.IgnoreCase);
            if (host.Success)
            {
                int before = host.Index;
                string left = raw[..before];
                if (before > 0 && !left.Contains('.') && !left.Contains('@'))
                    tokens.Add((left, p, before, true, false));
                else
                {
                    // For an e-mail address, the domain name after the last @ becomes the token.
                    int atIndex = left.LastIndexOf('@');
                    if (atIndex >= 0)
                    {
                        string mailbox = left[(atIndex + 1)..];
                        if (mailbox.Length > 0 && !mailbox.Contains('.'))
                            tokens.Add((mailbox, p + atIndex + 1, mailbox.Length, true, true));
                    }
                }
                p = e;
                continue;
            }
            tokens.Add((raw, p, e - p, false, false));
            p = e;
        }

        var candidates = new List<(int start, int length, string replacement)>();
        var entryUses = new int[entries.Count];
        // The counter spans the whole text given to this call.
        const int maxUsesPerEntry = 20;
        var entriesByFirstAlnum = new Dictionary<char, List<int>>();
        var resultsByFirstAlnum = new Dictionary<char, List<int>>();
        // Both maps hold entry indices. The first map keys an entry under the first character of
        // its spoken form and of its replacement, once per distinct character.
        for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            var starts = new HashSet<char>();
            if (FirstAlnum(entries[entryIndex].Spoken) is { } spokenStart) starts.Add(spokenStart);
            if (FirstAlnum(entries[entryIndex].Replacement) is { } replacementStart) starts.Add(replacementStart);
            foreach (char start in starts)
            {
                if (!entriesByFirstAlnum.TryGetValue(start, out var indices))
                    entriesByFirstAlnum[start] = indices = new List<int>();
                indices.Add(entryIndex);
            }

            // Entries indexed by the first letter or digit of their replacement.
            if (FirstAlnum(entries[entryIndex].Replacement) is { } resultStart)
            {
                if (!resultsByFirstAlnum.TryGetValue(resultStart, out var members))
                    resultsByFirstAlnum[resultStart] = members = new List<int>();
                members.Add(entryIndex);
            }
        }
        var noEntries = new List<int>();
        int i = 0;
        // A greedy left-to-right scan. After a rewrite the index jumps past the window, so
        // candidates never overlap and are collected in ascending start order.
        while (i < tokens.Count)
        {
            char? firstAlnum = FirstAlnum(tokens[i].text);
            var candidateSources = firstAlnum.HasValue && resultsByFirstAlnum.TryGetValue(firstAlnum.Value, out var atResult)
                ? atResult : noEntries;
            var bySpoken = firstAlnum.HasValue && entriesByFirstAlnum.TryGetValue(firstAlnum.Value, out var at)
                ? at : noEntries;
            bool continuation = false;
            foreach (int entryIndex in candidateSources)
            {
                var entry = entries[entryIndex];
                // The window count is the replacement's space-separated word count; an empty
                // replacement counts as one.
                int count = entry.Replacement.Split(' ').Length;
                if (i + count > tokens.Count) continue;
                string joined = string.Join(" ", tokens.Skip(i).Take(count).Select(t => t.text));
                if (joined == entry.Replacement || StrippingTrailingSentenceMarks(joined) == entry.Replacement)
                {
                    // Text that already reads as an entry's replacement is skipped whole.
                    i += count;
                    continuation = true;
                    break;
                }
            }
            if (!continuation)
            {
                int fuzzy = -1, fuzzyCount = 0, fuzzyScore = int.MaxValue;
                foreach (int entryIndex in bySpoken)
                {
                    // An entry stops matching after 20 rewrites in one call.
                    if (entryUses[entryIndex] >= maxUsesPerEntry) continue;
                    var window = BestFuzzyWindow(entries[entryIndex], tokens, i, preferred[entryIndex]);
                    if (window == null) continue;
                    var (count, score) = window.Value;
                    // A short extension-tail replacement needs a dotted token inside the window,
                    // or the following token must carry the tail exactly.
                    if (entryIndex < extensionGates.Count && extensionGates[entryIndex] is string tail)
                    {
                        // A dot counts only before a token's last character, so a sentence-ending
                        // "site." is not dotted.
                        bool dottedLeft = tokens.Skip(i).Take(count)
                            .Any(t => t.text.Length > 1 && t.text[..^1].Contains('.'));
                        int after = i + count;
                        // For example, "site com" satisfies the gate for the tail "com".
                        bool attached = after < tokens.Count
                            && string.Equals(new string(tokens[after].text.Where(char.IsLetterOrDigit).ToArray()),
                                tail, StringComparison.OrdinalIgnoreCase);
                        if (!dottedLeft && !attached) continue;
                    }
                    // A single protected word, or a known name at a nonzero distance, is not
                    // rewritten by a one-token window.
                    bool extensionWindow = entryIndex < extensionGates.Count && extensionGates[entryIndex] != null;
                    if (count == 1 && !extensionWindow &&
                        IsProtectedSingleWord(tokens[i].text)) continue;
                    if (count == 1 && !extensionWindow && score > 0 && IsCheckerKnownName(tokens[i].text)) continue;
                    // An entry whose spoken form is in the names pack needs at least two
                    // personal uses of its replacement before it may rewrite inexactly.
                    if (score > 0 &&
                        NamesPackSpoken.Contains(Normalized(entries[entryIndex].Spoken)) &&
                        (PersonalUseCount?.Invoke(entries[entryIndex].Replacement) ?? 0) < 2) continue;
                    // An address-only entry rewrites only inside a host or e-mail address.
                    if (entryIndex < addressOnly.Count && addressOnly[entryIndex] &&
                        !tokens.Skip(i).Take(count).Any(t => t.hasEmailAt || t.hasEmbeddedDot))
                        continue;
                    // Lowest score wins; on a tie, the wider window.
                    if (fuzzy < 0 || score < fuzzyScore || (score == fuzzyScore && count > fuzzyCount))
                    { fuzzy = entryIndex; fuzzyCount = count; fuzzyScore = score; }
                }
                if (fuzzy >= 0)
                {
                    var span = tokens.Skip(i).Take(fuzzyCount).ToList();
                    // Trailing marks of the last token are carried over: "sitee," becomes the
                    // replacement plus ",". For a host token the TLD lies outside the span and
                    // stays in place.
                    string punct = new string(span[^1].text.Reverse().TakeWhile(c => !char.IsLetterOrDigit(c)).Reverse().ToArray());

                    // Inside a host or address the replacement is lowercased and reduced to
                    // letters, digits and hyphens.
                    int spanStart = span[0].start;
                    int spanEnd = span[^1].start + span[^1].length;
                    string replacement = span.Any(t => t.hasEmbeddedDot) ? new string(entries[fuzzy].Replacement.ToLowerInvariant()
                        .Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()) : entries[fuzzy].Replacement;
                    candidates.Add((spanStart, spanEnd - spanStart, replacement + punct));
                    entryUses[fuzzy] += 1;
                    i += fuzzyCount;
                }
                else i++;
            }
        }

        if (candidates.Count == 0) return text;
        string result = text;
        // Applying from the end keeps earlier start offsets valid.
        foreach (var (start, length, replacement) in candidates.AsEnumerable().Reverse())
        {
            result = result[..start] + replacement + result[(start + length)..];
        }
        return result;
    }

    /// <summary>
    /// Tries windows one token shorter than, equal to, and one token longer than the spoken form.
    /// It returns the lowest distance, preferring the wider window on a tie, or null.
    /// </summary>
    static (int fuzzyWindow, int score)? BestFuzzyWindow(DictionaryEntry entry, List<(string text, int start, int length, bool hasEmbeddedDot, bool hasEmailAt)> tokens, int start, bool preferredResult)
    {
        string normSpoken = Normalized(entry.Spoken), normResult = Normalized(entry.Replacement);
        if (normSpoken.Length < 6) return null;
        // "navigate" normalizes to 8 characters, giving a tolerance of 8 / 3 = 2. The
        // six-character minimum also yields 2.
        int spokenTolerance = Math.Max(1, normSpoken.Length / 3);
        // A preferred entry allows one extra edit on the result side.
        int resultTolerance = Math.Max(1, normResult.Length / 3) + (preferredResult ? 1 : 0);
        int expected = entry.Spoken.Split(' ').Length;
        (int w, int s)? best = null;
        foreach (int window in new[] { expected - 1, expected, expected + 1 })
        {
            if (window < 1 || start + window > tokens.Count) continue;
            var slice = tokens.Skip(start).Take(window).ToList();
            // A multi-token window never spans an e-mail address.
            if (window >= 2 && slice.Any(t => t.hasEmailAt))
                continue;
            // A multi-token window never spans a sentence end: no token but the last may end
            // in '.', '?' or '!'.
            if (window >= 2 && slice.Take(window - 1).Any(t =>
                    t.text.Length > 0 && (t.text[^1] == '.' || t.text[^1] == '?' || t.text[^1] == '!')))
                continue;
            string tokenText = string.Join(" ", slice.Select(t => t.text));
            string tokenNorm = Normalized(tokenText);
            if (tokenNorm.Length < 4) continue;
            // Windows whose length is within tolerance of either entry side.
            if (Math.Abs(tokenNorm.Length - normSpoken.Length) > spokenTolerance &&
                Math.Abs(tokenNorm.Length - normResult.Length) > resultTolerance) continue;
            if (tokenNorm.Length == 0 || normSpoken.Length == 0) continue;
            // The window's first character must match the first character of either side.
            bool prefixMatch = tokenNorm[0] == normSpoken[0] || (normResult.Length > 0 && tokenNorm[0] == normResult[0]);
            if (!prefixMatch) continue;

            // A window that is only a piece of the replacement is not rewritten.
            if (tokenNorm.Length < normResult.Length && normResult.Contains(tokenNorm)) continue;
            // A longer text token containing one complete side of the entry is spoken-form
            // fusion ("packrail"), not nearby wording — except for a single host token.
            bool dottedSingle = window == 1 && slice[0].hasEmbeddedDot;
            if (!dottedSingle && tokenNorm.Length > normResult.Length && tokenNorm.Contains(normResult)) continue;
            if (!dottedSingle && tokenNorm.Length > normSpoken.Length && tokenNorm.Contains(normSpoken)) continue;
            // Whole-token candidates that already equal the replacement are not fuzzy matches.
            if (tokenText == entry.Replacement || StrippingTrailingSentenceMarks(tokenText) == entry.Replacement) continue;

            // Punctuation-only tokens drop out, so token counts compare words only.
            var cleanTokens = slice.Select(t => (text: t.text, clean: Normalized(t.text)))
                                   .Where(t => t.clean.Length > 0).ToList();
            var tokenCleanTexts = cleanTokens.Select(t => t.clean).ToList();
            var spokenCleanTexts = entry.Spoken.Split(' ').Select(Normalized).ToList();
            int? acceptedDistance = null;

            // Same token count: compare each token with the matching spoken word. A protected
            // common word may not move more than its allowance (none for a one-token window,
            // two edits otherwise), and a window of only protected words needs at least one
            // close slip on a word of four or more letters.
            if (tokenCleanTexts.Count > 0 && tokenCleanTexts.Count == spokenCleanTexts.Count)
            {
                int tokenDistance = 0;
                bool commonWordGuard = false, strongSlip = false;
                for (int k = 0; k < tokenCleanTexts.Count; k++)
                {
                    int tokenLimit = Math.Max(resultTolerance, spokenTolerance);
                    int distance = EditDistance(tokenCleanTexts[k], spokenCleanTexts[k], tokenLimit);
                    // A protected word in a one-token window must match its spoken word exactly.
                    int protectedAllowance = tokenCleanTexts.Count == 1 ? 0 : 2;
                    if (IsProtectedCommonWord(cleanTokens[k].text) && distance > protectedAllowance) { commonWordGuard = true; break; }
                    // A strong slip is at most one edit on a word where either side has four or
                    // more characters.
                    if (Math.Max(cleanTokens[k].clean.Length, spokenCleanTexts[k].Length) >= 4 && distance <= 1)
                        strongSlip = true;
                    tokenDistance += distance;
                }
                if (!commonWordGuard && !strongSlip &&
                    cleanTokens.All(t => IsProtectedCommonWord(t.text))) commonWordGuard = true;
                if (!commonWordGuard && tokenDistance <= Math.Max(spokenTolerance, resultTolerance))
                    acceptedDistance = tokenDistance;
                // The per-word sum can exceed tolerance while the joined strings stay close, so
                // the joined forms are tried as a fallback.
                if (acceptedDistance == null && !commonWordGuard)
                {
                    int directSpokenDistance = EditDistance(tokenNorm, normSpoken, spokenTolerance);
                    int directResultDistance = EditDistance(tokenNorm, normResult, resultTolerance);
                    if (directSpokenDistance <= spokenTolerance || directResultDistance <= resultTolerance)
                        acceptedDistance = Math.Min(directSpokenDistance, directResultDistance);
                }
            }
            else
            {
                // A different token count is accepted only when the window is not all protected
                // words, has no protected word at either edge, is not a near copy of the entry's
                // leading words, and starts with the spoken form's first letter.
                bool allProtected = cleanTokens.Count > 0 && cleanTokens.All(t => IsProtectedCommonWord(t.text));
                bool tokenCountChanged = cleanTokens.Count != spokenCleanTexts.Count;
                bool protectedConjunction = tokenCountChanged &&
                    ((cleanTokens.Count > 0 && IsProtectedCommonWord(cleanTokens[0].text)) ||
                     (cleanTokens.Count > 0 && IsProtectedCommonWord(cleanTokens[^1].text)));
                // Only the spoken form's first character counts here, not the replacement's.
                bool prefixSpoken = tokenNorm.Length > 0 && normSpoken.Length > 0 && tokenNorm[0] == normSpoken[0];
                bool tokenMatchesLeadingWords = false;
                // "pack" against the spoken "pack rail" is within one edit of its leading word, so
                // the window is treated as a partial echo and rejected.
                if (tokenCleanTexts.Count < spokenCleanTexts.Count &&
                    EditDistance(tokenNorm, string.Concat(spokenCleanTexts.Take(tokenCleanTexts.Count)), 1) <= 1)
                    tokenMatchesLeadingWords = true;
                var resultTexts = entry.Replacement.Split(' ').Select(Normalized).Where(w => w.Length > 0).ToList();
                if (tokenCleanTexts.Count < resultTexts.Count &&
                    EditDistance(tokenNorm, string.Concat(resultTexts.Take(tokenCleanTexts.Count)), 1) <= 1)
                    tokenMatchesLeadingWords = true;
                if (!allProtected && !protectedConjunction && !tokenMatchesLeadingWords && prefixSpoken)
                {
                    // These limits leave out the preferred entry's extra edit.
                    int limit = Math.Max(1, normSpoken.Length / 3);
                    int limitR = Math.Max(1, normResult.Length / 3);
                    int distance = EditDistance(tokenNorm, normSpoken, limit);
                    int distanceR = EditDistance(tokenNorm, normResult, limitR);
                    if (distance <= limit || distanceR <= limitR) acceptedDistance = Math.Min(distance, distanceR);
                }
            }

            if (acceptedDistance is int dist) { var score = (window, dist); if (best == null || dist < best.Value.s || (dist == best.Value.s && window > best.Value.w)) best = score; }
        }
        return best;
    }

    // Spoken forms of the names pack; their fuzzy rewrites are gated by PersonalUseCount.
    internal static readonly HashSet<string> NamesPackSpoken =
        new(CountryPacks.Merged(Array.Empty<DictionaryEntry>(), "NAMES")
            .Select(e => Normalized(e.Spoken)), StringComparer.Ordinal);
}
