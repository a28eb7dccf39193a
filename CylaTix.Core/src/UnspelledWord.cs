using System.Text.Json.Serialization;
using static CylaTix.Core.Windowing;

namespace CylaTix.Core;

/// <summary>
/// Words the recognizer heard but could not spell: they appear in its output with an
/// <c>&lt;unk&gt;</c> marker. This finds such markers and fills them in from a fresh
/// recognition of the same audio.
/// </summary>
public static class UnspelledWord
{
    /// <summary>
    /// A marker: the word was heard but the recognizer has no spelling for it. Fields:
    ///   <see cref="Stem"/>  — the text before the marker in the same word, trimmed of
    ///                        punctuation; may be empty.
    ///   <see cref="Tail"/>  — the text after the marker in the same word.
    ///   <see cref="Start"/>, <see cref="End"/> — the word's audio span.
    /// </summary>
    public readonly record struct Marker(
        double Start, double End, string Stem, string Tail);

    /// <summary>Markers of a finished result, in order.</summary>
    public static List<Marker> Markers(
        IReadOnlyList<TimedWord> units)
    {
        var markers = new List<Marker>();
        foreach (var unit in units)
        {
            // A word can hold the marker with letters before it, after it, or both.
            if (!unit.Word.Contains("<unk>"))
                continue;
            var token = unit.Word.Trim();
            var index = token.IndexOf("<unk>", StringComparison.Ordinal);
            // The stem is what precedes the first marker; "(Ka<unk>s" gives stem "Ka" and tail
            // "s".
            var stem = token[..index].Trim(new[] { '.', ',', ';', ':', '!', '?', '"', '\'', '(', ')' });     // punctuation may cling
            markers.Add(new Marker(
                unit.Start, unit.End, stem,
                token[(index + "<unk>".Length)..]));
        }
        return markers;
    }

    /// <summary>A word trimmed of surrounding whitespace and punctuation.</summary>
    static string Bare(string s) => s.Trim().Trim(new[] { '.', ',', ';', ':', '!', '?', '"', '\'', '(', ')' });

    /// <summary>
    /// What the marked word *landed* as in a fresh recognition <paramref name="heard"/>:
    /// the words after the stem (or, with no stem, all words less a leading copy of
    /// <paramref name="before"/>), less a trailing copy of <paramref name="after"/>, at most
    /// two, prefixed with the stem. Null when nothing usable is left.
    /// </summary>
    public static string? Landing(string heard, string stem, string? before, string? after)
    {
        // Words left empty by the trim, such as a lone comma, are dropped.
        var words = heard.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Bare).Where(w => w.Length > 0).ToList();
        if (words.Count == 0)
            return null;
        var lowStem = stem.ToLowerInvariant();
        List<string> landed;
        if (lowStem.Length == 0)
        {
            // No stem: the landing is what was heard, without the repeated word before it.
            landed = words;
            // With no stem, the fresh result often repeats the word before the gap; only one
            // leading copy is dropped.
            if (before != null && landed.Count > 0
                && landed[0].ToLowerInvariant() == Bare(before).ToLowerInvariant())
                landed.RemoveAt(0);
        }
        else
        {
            // The first word equal to the stem, ignoring case, anchors the landing; words before
            // it are ignored.
            var index = words.FindIndex(w => w.ToLowerInvariant() == lowStem);
            if (index >= 0)
            {
                landed = words.Skip(index + 1).ToList();
            }
            else
            {
                // The stem heard as one word with only non-letters after it: the landing is
                // the stem with that remainder.
                var merged = words.FirstOrDefault(w =>
                {
                    var low = w.ToLowerInvariant();
                    return low.StartsWith(lowStem, StringComparison.Ordinal)
                        && low.Length > lowStem.Length
                        && !low[lowStem.Length..].Any(char.IsLetterOrDigit);
                });
                // Keeps the caller's stem casing: stem "Ka" with heard "ka." gives "Ka.".
                return merged != null ? stem + merged[stem.Length..] : null;
            }
        }
        // One trailing copy of the following word is removed before the two-word cut, so it is
        // never counted among the two.
        if (after != null && landed.Count > 0
            && landed[^1].ToLowerInvariant() == Bare(after).ToLowerInvariant())
            landed.RemoveAt(landed.Count - 1);
        landed = landed.Take(2).ToList();   // at most two words
        // Null if any kept word has no letter or digit.
        if (landed.Count == 0 || landed.Any(w => !w.Any(char.IsLetterOrDigit)))
            return null;
        var text = string.Join(' ', landed);
        return lowStem.Length != 0 ? stem + " " + text : text;
    }

    /// <summary>
    /// <paramref name="text"/> with one marked word (the stem with its marker, or else the
    /// first bare <c>&lt;unk&gt;</c>) replaced by <paramref name="landing"/>.
    /// </summary>
    public static string Replace(string text, string stem, string landing)
    {
        var token = stem + "<unk>";
        // Only the first marked word preceded by this exact stem is replaced, matched by case.
        var index = text.IndexOf(token, StringComparison.Ordinal);
        if (index >= 0)
            return text[..index] + landing + text[(index + token.Length)..];
        // Fallback when the stem is not found before a marker: the first marker of any kind is
        // replaced.
        index = text.IndexOf("<unk>", StringComparison.Ordinal);
        if (index < 0)
            return text;
        // A space is added before a stemmed landing here, because in this case the stem itself is
        // not being replaced.
        var word = stem.Length == 0 ? landing : " " + landing;
        return text[..index] + word + text[(index + "<unk>".Length)..];
    }
}
