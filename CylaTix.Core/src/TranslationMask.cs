using System.Text;
using System.Text.RegularExpressions;

namespace CylaTix.Core;

/// <summary>
/// Reflective Mode's mask → translate → restore seam.
///
/// Translation engines occasionally garble, reorder or drop numbers, emails
/// and URLs. Every such span, and every dictionary term, is replaced by an
/// indexed token before the text is translated. The originals are put back
/// afterwards, so the engine never sees them.
/// </summary>
public static class TranslationMask
{
    /// <summary>
    /// Masked text plus the ordered tokens to restore, in encounter order.
    /// </summary>
    public sealed record Masked(string Text, IReadOnlyList<Token> Tokens);

    /// <summary>
    /// One masked span: the index token standing in for <c>Original</c>. The
    /// digits inside the token are the token's identity.
    /// </summary>
    public readonly record struct Token(string TokenText, string Original);

    // Bracket-index token: ⟦1⟧, ⟦2⟧, ...
    private static string TokenString(int n)
    {
        // The ⟦ ⟧ brackets are what Restore's tolerant pattern searches for, so changing them here
        // means changing that pattern as well.
        return $"⟦{n}⟧";
    }

    // The shape patterns are constants, so their Regex instances are built once.
    private static readonly Regex[] CompiledShapes =
    {
        new(EmailPattern),
        new(UrlPattern),
        new(DomainPattern),
        new(DigitChainPattern),
    };

    /// <summary>
    /// Shapes are tried in array order and a later match that overlaps an earlier one is dropped,
    /// so an email wins over the digit chain inside it.
    /// </summary>
    private const string EmailPattern = @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}";
    /// <summary>
    /// The www form stops at a comma or semicolon, but the scheme form runs to the next whitespace.
    /// </summary>
    private const string UrlPattern = @"(?:https?|ftp|sftp)://[^\s]+|\bwww\.[^\s,;]+";
    /// <summary>
    /// Only lowercase letters match here, so a capitalised domain is masked only when the
    /// digit-chain shape catches it.
    /// </summary>
    private const string DomainPattern = @"\b[a-z0-9][a-z0-9-]*(?:\.[a-z0-9-]+)*\.(?:com|net|org|io|co|dev|app|ai|me|info|biz|edu|gov)\b";

    // A maximal chain containing at least one ASCII digit — so "GPT-4",
    // "1/2", "v2", serial-like versions and version numbers travel as whole
    // tokens rather than having only their digit run masked.
    private const string DigitChainPattern = @"[A-Za-z0-9()+#._/\\:@\-]*[0-9][A-Za-z0-9()+#._/\\:@\-]*";

    // Sentence punctuation trimmed off the end of a matched span.
    private static readonly HashSet<char> TrailingSentenceMarks = new()
    {
        '.', ',', ';', ':', '!', '?',
        '、', '。', '，', '；', '：',
    };

    public static Masked Mask(string text, IReadOnlyList<DictionaryEntry>? dictionary = null)
    {
        var ranges = new List<(int Start, int Length)>();

        // Half-open overlap test: [2,5) and [5,7) only touch and do not count as overlapping.
        bool OverlapsExisting(int start, int length)
        {
            return ranges.Any(r => start < r.Start + r.Length && r.Start < start + length);
        }

        foreach (var shape in CompiledShapes)
        {
            foreach (Match match in shape.Matches(text))
            {
                // A sentence keeps its own trailing punctuation: trailing marks
                // are trimmed off the span, leaving at least one character.
                var index = match.Index;
                var length = match.Length;
                // Trimming stops at one character, so a match made only of marks keeps its first
                // mark, and the letter-or-digit check below then drops it.
                while (length > 1 && TrailingSentenceMarks.Contains(text[index + length - 1]))
                {
                    length--;
                }

                // Regex matches are never empty, so in practice this check only filters overlaps.
                if (length == 0 || OverlapsExisting(index, length))
                {
                    continue;
                }

                // A pure punctuation span is not a value.
                if (!text.Substring(index, length).Any(char.IsLetterOrDigit))
                {
                    continue;
                }

                ranges.Add((index, length));
            }
        }

        // Longest term first so a dictionary entry's multi-word form beats a
        // sub-term it contains — isolating "Fable" out of "Fable Flow" would
        // leave the engine translating a half-name.
        var terms = (dictionary ?? Array.Empty<DictionaryEntry>())
            .Select(e => e.Replacement.Trim())
            .Where(term =>
            {
                // Terms shorter than three characters, and terms with no letter, are never masked.
                if (term.Length < 3 || !term.Any(char.IsLetter))
                {
                    return false;
                }

                // A one-word common-language term ("may", "hi") is not a proper
                // noun or someone's name — isolating it would freeze an ordinary
                // word the translator must render.
                if (term.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 1
                    && CommonWords.Set.Contains(term.ToLowerInvariant()))
                {
                    return false;
                }

                return true;
            })
            .OrderByDescending(term => term.Length)
            .ToList();

        foreach (var term in terms)
        {
            var searchFrom = 0;
            while (searchFrom < text.Length)
            {
                // Matching ignores case, and the token keeps the text as it was spoken, not the
                // dictionary's casing.
                var index = text.IndexOf(term, searchFrom, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    break;
                }

                // Term boundaries are computed against the original string:
                // a term must not sit inside a longer word.
                var boundedBefore = index == 0 || !char.IsLetter(text[index - 1]);
                var after = index + term.Length;
                var boundedAfter = after >= text.Length || !char.IsLetter(text[after]);
                // Only letters count as a word edge, so "Fable2" still masks "Fable"; a digit does
                // not extend the word.
                if (boundedBefore && boundedAfter && !OverlapsExisting(index, term.Length))
                {
                    ranges.Add((index, term.Length));
                }

                // The search moves past the whole term, so repeats never overlap; Max keeps it
                // advancing even for a zero-length term.
                searchFrom = index + Math.Max(term.Length, 1);
            }
        }

        // With nothing to mask, the caller gets back the same text and an empty token list.
        if (ranges.Count == 0)
        {
            return new Masked(text, Array.Empty<Token>());
        }

        // Sorting by start gives encounter order, so token 1 is the leftmost span no matter which
        // pass found it.
        var ordered = ranges.OrderBy(r => r.Start).ToList();

        // Tokens are numbered from 1 in encounter order.
        var tokens = new List<Token>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var (start, length) = ordered[i];
            tokens.Add(new Token(TokenString(i + 1), text.Substring(start, length)));
        }

        // Replace from the rightmost span first, so the earlier offsets stay
        // valid when later spans are swapped out.
        var maskedText = new StringBuilder(text);
        for (var i = ordered.Count - 1; i >= 0; i--)
        {
            maskedText.Remove(ordered[i].Start, ordered[i].Length);
            // The index i + 1 matches the number given in the token list above, so each span and
            // its token line up.
            maskedText.Insert(ordered[i].Start, TokenString(i + 1));
        }

        return new Masked(maskedText.ToString(), tokens);
    }

    /// <summary>
    /// Every token must come back restored. A translation that dropped a
    /// token is returned null — the caller falls back to the unmasked
    /// original rather than ship text with a missing span.
    ///
    /// A token whose digits came back full-width, or with whitespace inside
    /// its brackets, is still found and restored.
    /// </summary>
    public static string? Restore(string translated, Masked masked)
    {
        var result = translated;
        foreach (var token in masked.Tokens)
        {
            // Exact token match first, then the tolerant shape.
            if (result.Contains(token.TokenText))
            {
                // Replace swaps every copy, so a token the engine duplicated gets restored in each
                // place.
                result = result.Replace(token.TokenText, token.Original);
                continue;
            }

            // Parsing can fail only if the token holds no digits or the number overflows; then the
            // translation is rejected.
            var intact = NumberIn(token.TokenText);
            if (!intact.HasValue)
            {
                return null;
            }

            var tolerant = new Regex("⟦\\s*" + FullWidthTolerant(intact.Value) + "\\s*⟧");
            if (!tolerant.IsMatch(result))
            {
                return null;
            }

            // $ is doubled because Regex.Replace reads $ in a replacement as a group reference;
            // "$5" would otherwise be lost.
            result = tolerant.Replace(result, token.Original.Replace("$", "$$"));
        }

        return result;
    }

    // A token's index IS the decimal rendering of its 1-based position —
    // the carried digits parse back out.
    private static int? NumberIn(string token)
    {
        // char.IsDigit also accepts full-width digits, and int.TryParse rejects them, so this only
        // works on tokens built by TokenString.
        var digits = new string(token.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : null;
    }

    // Each digit matches either its ASCII or its full-width form: "1" → "[1１]".
    private static string FullWidthTolerant(int n)
    {
        var sb = new StringBuilder();
        foreach (var ch in n.ToString())
        {
            // Full-width digits run ０ to ９ in code-point order, so '3' maps to '０' + 3 = '３'.
            var fullWidth = (char)('０' + (ch - '0'));
            sb.Append('[').Append(ch).Append(fullWidth).Append(']');
        }

        return sb.ToString();
    }
}
