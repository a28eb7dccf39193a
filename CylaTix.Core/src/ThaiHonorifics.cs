using System.Text;

namespace CylaTix.Core;

/// The Thailand pack's typography pass — writes Thai titles heard in a transcript
/// in house style, noting each rule applied.
public static class ThaiHonorifics
{
    /// Spellings under which the title Khun is heard.
    public static readonly HashSet<string> KhunHearings =
        new(StringComparer.Ordinal) { "khun", "kun", "koon", "khoon", "kuhn" };

    /// P'-before-name requires a slight pause (in seconds) between the "P" and
    /// the name.
    public const double SlightPause = 0.08;

    /// Letter words with their [start, end) spans, apostrophes included
    /// (a possessive such as "name's" stays one word).
    static List<(string Word, int Start, int End)> Words(string text)
    {
        var words = new List<(string, int, int)>();
        var start = -1;
        for (var i = 0; i < text.Length; i++)
        {
            // Both the straight and the typographic apostrophe count as part of a word.
            if (char.IsLetter(text[i]) || text[i] is '\'' or '’')
            {
                if (start < 0) start = i;
            }
            else if (start >= 0)
            {
                words.Add((text[start..i], start, i));
                start = -1;
            }
        }
        // This closes a word that runs to the end of the text.
        if (start >= 0) words.Add((text[start..], start, text.Length));
        return words;
    }

    /// Seconds of pause between "P" (or "p") and `next`, from word timings.
    public static double? PauseAfterP(
        string next, IReadOnlyList<(string Word, double Start, double End)> timings)
    {
        static string Norm(string s) =>
            new(s.ToLowerInvariant().Where(char.IsLetter).ToArray());
        var target = Norm(next);
        // The first "p" directly followed by the name supplies the timing.
        for (var i = 0; i + 1 < timings.Count; i++)
            if (Norm(timings[i].Word) == "p" && Norm(timings[i + 1].Word) == target)
                return timings[i + 1].Start - timings[i].End;
        return null;
    }

    public static string Capitalised(string w) =>
        w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..];

    public sealed record Outcome(string Text, HashSet<string> Names, List<string> Notes);

    public static Outcome Apply(
        string text,
        IReadOnlyList<(string Word, double Start, double End)>? timings = null,
        Func<string, bool>? isCommon = null)
    {
        if (isCommon is null) isCommon = w => CommonWords.Set.Contains(w);
        bool PlainName(string w) => w.Length >= 2 && w.All(char.IsLetter);
        var words = Words(text);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var notes = new List<string>();
        if (words.Count == 0) return new(text, names, notes);
        var edits = new List<(int Start, int End, string Replacement)>();

        var i = 0;
        while (i < words.Count)
        {
            var w = words[i];
            var key = w.Word.ToLowerInvariant();
            // Words pair up only when exactly one space separates them, so punctuation or a double
            // space between them blocks the title rules.
            var contiguous = i + 1 < words.Count
                && text[w.End..words[i + 1].Start] == " ";
            // The title Khun is written "Khun"; an uncommon plain word right after
            // it is taken as the name and capitalised.
            if (KhunHearings.Contains(key))
            {
                var written = "Khun";
                if (contiguous && PlainName(words[i + 1].Word)
                    && !isCommon(words[i + 1].Word.ToLowerInvariant()))
                {
                    var second = Capitalised(words[i + 1].Word);
                    edits.Add((words[i + 1].Start, words[i + 1].End, second));
                    names.Add(second.ToLowerInvariant());
                    written += " " + second;
                }
                // A lone "Khun" already spelled that way gets neither an edit nor a note.
                if (w.Word != "Khun" || written != "Khun")
                {
                    edits.Add((w.Start, w.End, "Khun"));
                    notes.Add($"Thailand pack: \"{w.Word}\" is the title — written \"{written}\"");
                }
                // The name word is skipped so it is not re-examined as a title.
                i += written == "Khun" ? 1 : 2;
                continue;
            }
            // An upper-case "P" followed by a name becomes P'Name when the speaker
            // paused slightly after the "P" (or, without timings, when the name is
            // capitalised); it stands when preceded by a single capital letter.
            if (w.Word == "P" && contiguous && PlainName(words[i + 1].Word))
            {
                var name = words[i + 1].Word;
                var standsAlone = i > 0 && words[i - 1].Word.Length == 1
                    && char.IsUpper(words[i - 1].Word[0]);
                var firstIsCapital = char.IsUpper(name[0]);
                var common = isCommon(name.ToLowerInvariant());
                var writeTitle = false;
                // A common lowercase word never becomes a name. With timings, the pause decides;
                // without a matching timing, a capital first letter decides.
                if (!standsAlone && (!common || firstIsCapital))
                {
                    if ((timings is not null ? PauseAfterP(name, timings) : null) is { } gap)
                    {
                        writeTitle = gap >= SlightPause;
                        if (!writeTitle) notes.Add(
                            $"Thailand pack: \"P {name}\" stands — no slight pause between the P and the word ({(int)Math.Round(gap * 1000)} ms)");
                    }
                    else writeTitle = firstIsCapital;
                }
                if (writeTitle)
                {
                    var cap = Capitalised(name);
                    edits.Add((w.Start, words[i + 1].End, "P'" + cap));
                    names.Add(cap.ToLowerInvariant());
                    notes.Add($"Thailand pack: \"P {name}\" is the title before a name — written \"P'{cap}\"");
                    i += 2;
                    continue;
                }
            }
            i++;
        }

        // Edits never overlap, because each consumed word is skipped by advancing i.
        if (edits.Count == 0) return new(text, names, notes);
        var b = new StringBuilder(text);
        // Applying edits from the highest start down keeps earlier offsets valid while lengths
        // change.
        foreach (var e in edits.OrderByDescending(e => e.Start))
        {
            b.Remove(e.Start, e.End - e.Start);
            b.Insert(e.Start, e.Replacement);
        }
        return new(b.ToString(), names, notes);
    }
}
