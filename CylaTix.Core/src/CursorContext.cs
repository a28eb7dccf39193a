namespace CylaTix.Core;

/// <summary>
/// Context-aware adjustment of CLEANED dictation text given the characters immediately before and after the
/// insertion point. Placement never changes recognized wording: it only adjusts the first letter's case, a
/// trailing ender, and the spacing around the inserted text.
/// </summary>
public static class CursorContext
{
    private static readonly char[] SentenceEnders = { '.', '!', '?', '…', '。', '！', '？' };

    /// <summary>Ender pairs that read as one intent twice; the trailing ender yields to the following one.</summary>
    private static readonly char[] CollidingEnders = { '?', '!', '.', '。', '？', '！' };
    private static readonly char[] Closers = { '"', '\'', '”', '’', '»', ')', ']', '}' };

    /// <summary>Field hints that mark a long-form field, where a single-line field still keeps its trailing period.</summary>
    public static readonly string[] LongFieldHintWords =
    {
        "message", "comment", "comments", "description", "notes", "note", "body",
        "feedback", "details", "question", "bio", "about", "summary", "review", "cover letter"
    };

    private static readonly HashSet<string> LeadingFunctionWords = new()
    {
        "on", "in", "at", "to", "for", "with", "from", "by", "of", "and", "but", "or", "so", "the", "a", "an",
        "as", "if", "into", "onto", "over", "under", "about", "after", "before", "between", "during", "through",
        "via", "per", "when", "while"
    };

    /// <summary>Capital mid-sentence: kept for a single letter ("I") and a mixed-case word ("iPhone"); otherwise
    /// kept only when the next word is capitalized too (and isn't "I") and the first word isn't a function word.</summary>
    public static bool KeepsCapitalMidSentence(string result)
    {
        var firstWord = new string(result.TakeWhile(char.IsLetter).ToArray());
        if (firstWord.Length <= 1) return true;
        if (firstWord.Skip(1).Any(char.IsUpper)) return true;
        var tokens = result.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2 || tokens[1].Length == 0 || !char.IsUpper(tokens[1][0]))
        {
            return false;
        }
        var secondToken = tokens[1];
        // A second token that is the pronoun "I" doesn't count as a capitalized word, since it is
        // always upper case.
        if (secondToken == "I" || secondToken.StartsWith("I'") || secondToken == "I." || secondToken == "I," || secondToken == "I?")
        {
            return false;
        }
        return !LeadingFunctionWords.Contains(firstWord.ToLowerInvariant());
    }

    /// <summary>Strip the segment's trailing ender when it would read as doubled intent against a following
    /// ender ("Hello?" then "!"; the follower's ender is the one to keep).</summary>
    public static string DropCollidingEnder(string text, string? after)
    {
        // An empty after or text returns the text unchanged; only the first character of after is
        // checked.
        if (string.IsNullOrEmpty(after) || text.Length == 0 || !CollidingEnders.Contains(after[0]))
            return text;
        if (!CollidingEnders.Contains(text[^1])) return text;
        return text[..^1];
    }

    /// <summary>Adjust <paramref name="text"/> to the field context around the insertion point.</summary>
    /// <param name="text">The CLEANED dictation text (post-normalization, pre-insertion).</param>
    /// <param name="before">Characters immediately before the insertion point, or null/empty at field start or when unavailable.</param>
    /// <param name="after">Characters immediately after the insertion point, or null/empty when unavailable.</param>
    /// <param name="isSingleLineField">True when the focused element is a single-line text field.</param>
    /// <param name="fieldHints">Lowercased field description haystack for long-form detection; null when unavailable.</param>
    public static string Adjust(string text, string? before, string? after, bool isSingleLineField, string? fieldHints)
    {
        // Empty after is treated as null, so the later after != null check means real text
        // follows.
        if (string.IsNullOrEmpty(after)) after = null;

        var result = text;

        // Single-line URL/search fields: ASR's trailing sentence period is almost never desired (the user is
        // navigating/searching, not writing a sentence). Fires regardless of `before`/`after`, so it still works
        // for an empty omnibox. A long-form hint anywhere keeps the period.
        if (isSingleLineField && result.EndsWith(".") && !result.EndsWith("..") && !result.Contains('\n'))
        {
            var hintLower = fieldHints ?? "";
            if (!LongFieldHintWords.Any(hintLower.Contains))
                result = result[..^1];
        }

        if (string.IsNullOrEmpty(before)) return result;

        var lastChar = before[^1];
        // True for a result of at most four words ending in a single period with no other ender
        // inside, e.g. "see you soon." (three words).
        bool shortSentenceWithPeriod =
            result.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length <= 4
            && result.EndsWith(".") && !result.EndsWith("..") && !result.Contains('\n') &&
            (result[..^1] is var stem && !stem.Any(c => SentenceEnders.Contains(c)));

        // Closing quotes and brackets are skipped, so a sentence that ended inside a quote still counts as ended.
        if (lastChar == '\n' || lastChar == '\r') return result;
        char? lastNonWhitespace = null;
        for (int i = before.Length - 1; i >= 0; i--)
        {
            var ch = before[i];
            // Spaces and tabs are skipped, but a newline stops the scan and returns the text
            // unchanged below.
            if (char.IsWhiteSpace(ch) &&
                ch != '\n' && ch != '\r') continue;
            if (Closers.Contains(ch)) continue;
            lastNonWhitespace = ch;
            break;
        }
        if (lastNonWhitespace is null) return result;
        char terminator = lastNonWhitespace.Value;
        if (terminator == '\n' || terminator == '\r') return result;

        // "after" → look past leading whitespace for the first character to the right of the caret.
        bool needsLeadingSpace = !char.IsWhiteSpace(lastChar);
        bool lowercaseContinuation = false;
        if (after is not null)
        {
            foreach (var ch in after)
            {
                if (char.IsWhiteSpace(ch)) continue;
                // Only the first non-space character after the caret decides; lowercase means the
                // sentence goes on, so no capitalization happens.
                lowercaseContinuation = char.IsLower(ch);
                break;
            }
        }

        if (SentenceEnders.Contains(terminator) && !lowercaseContinuation)
        {
            // Capitalize the first char after a sentence-ender terminator, but only when it's lowercase.
            if (result.Length > 0 && char.IsLower(result[0]))
            {
                result = char.ToUpperInvariant(result[0]) + result[1..];
            }
            // A short (up to four words) single-sentence segment drops its trailing period here.
            if (shortSentenceWithPeriod)
            {
                result = result[..^1];
            }
        }
        else
        {
            // Mid-sentence: lowercase a leading capital unless it is one worth keeping.
            if (result.Length > 0 && char.IsUpper(result[0]) && !KeepsCapitalMidSentence(result))
            {
                result = char.ToLowerInvariant(result[0]) + result[1..];
            }
            result = DropCollidingEnder(result, after);
            // With text after the caret a closing period would split the sentence, so it is
            // removed; "..." is kept.
            if ((after != null || shortSentenceWithPeriod) && result.EndsWith(".") && !result.EndsWith("..") && !result.Contains('\n'))
            {
                result = result[..^1];
            }
        }

        if (needsLeadingSpace) result = " " + result;
        // Only a letter or digit right at the caret gets a separating space; punctuation or space
        // there gets none.
        if (after is { Length: > 0 } && (char.IsLetter(after[0]) || char.IsDigit(after[0])))
        {
            result += " ";
        }

        return result;
    }
}
