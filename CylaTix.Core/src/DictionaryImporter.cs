/*
 * Turns pasted text into spoken/replacement pairs, merges them into a caller-owned entry list
 * without overwriting, and writes entries back out as text. Parse output feeds Merge, which
 * changes the list in place and tallies outcomes in a MergeSummary. ExportText starts with a '#'
 * header line and separates fields with tabs, and Parse skips '#' lines and tries tab first, so an
 * export reads back cleanly.
 */
namespace CylaTix.Core;

public static class DictionaryImporter
{
    /// <summary>
    /// List order sets priority, not position in the line: "x, y → z" picks "→", giving spoken "x,
    /// y".
    /// </summary>
    static readonly string[] Delimiters = { "\t", "→", "->", "=>", "|", ";", "," };
    static readonly HashSet<string> HeaderWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "spoken", "original", "word", "from", "hears", "when it hears", "misheard", "wrong", "incorrect"
    };

    public sealed record ParsedEntry(string Spoken, string Replacement);

    /// <summary>
    /// Parses a pasted word list. One pair per line, tab-separated first — that's what keeps
    /// comma-containing phrases intact from an Excel copy-paste. Comma is only an emergency fallback.
    /// </summary>
    public static List<ParsedEntry> Parse(string text)
    {
        var entries = new List<ParsedEntry>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//")) continue;
            var delim = Delimiters.FirstOrDefault(line.Contains);
            if (delim is null) continue;
            // Only the first two fields are used, so "a\tb\tc" yields replacement "b".
            var parts = line.Split(delim);
            if (parts.Length < 2) continue;
            var spoken = TrimQuotes(parts[0]);
            var replacement = TrimQuotes(parts[1]);
            if (spoken.Length == 0 || replacement.Length == 0) continue;
            // A header word is skipped only before the first accepted pair, so a later real entry
            // for "word" is kept.
            if (entries.Count == 0 && HeaderWords.Contains(spoken)) continue;
            entries.Add(new ParsedEntry(spoken, replacement));
        }
        return entries;
    }

    /// <summary>
    /// Whitespace is trimmed again after the quotes, so a value written as a space, quote, space,
    /// foo, space, quote, space comes out as "foo".
    /// </summary>
    static string TrimQuotes(string s) => s.Trim().Trim('"', '\'', '“', '”').Trim();

    /// <summary>
    /// Merges imported pairs into <paramref name="entries"/>. Imports never overwrite an existing
    /// entry — yours always wins, and that's shown in the summary so nothing changes silently.
    /// </summary>
    public static MergeSummary Merge(IReadOnlyList<ParsedEntry> imported, List<DictionaryEntry> entries)
    {
        var summary = new MergeSummary();
        foreach (var (spoken, replacement) in imported)
        {
            // Pairs appended earlier in this same import are also matched, so a repeated line
            // counts as a duplicate or conflict.
            var existing = entries.FindIndex(e => string.Equals(e.Spoken, spoken, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                if (string.Equals(entries[existing].Replacement, replacement, StringComparison.OrdinalIgnoreCase))
                    summary.Duplicates++;
                else
                {
                    summary.Conflicts++;
                    // The existing pair is kept but moved to index 0, so later conflicts end up
                    // ahead of earlier ones.
                    var moved = entries[existing];
                    entries.RemoveAt(existing);
                    entries.Insert(0, moved);
                }
                continue;
            }
            entries.Add(new DictionaryEntry { Spoken = spoken, Replacement = replacement });
            summary.Added++;
        }
        return summary;
    }

    public static string ExportText(IReadOnlyList<DictionaryEntry> entries)
    {
        var lines = new List<string> { "# CylaTix shared dictionary — one pair per line (spoken → written)" };
        lines.AddRange(entries.Select(e => $"{e.Spoken}\t{e.Replacement}"));
        // Ends with a trailing newline after the last pair.
        return string.Join('\n', lines) + '\n';
    }

    public sealed class MergeSummary
    {
        public int Added, Duplicates, Conflicts;
        public string Text
        {
            get
            {
                var parts = new List<string> { $"{Added} added" };
                if (Conflicts > 0) parts.Add($"{Conflicts} conflict{(Conflicts == 1 ? "" : "s")} — yours won");
                if (Duplicates > 0) parts.Add($"{Duplicates} already present");
                // With Added=3, Conflicts=1 and Duplicates=2, this gives "3 added · 1 conflict —
                // yours won · 2 already present".
                return string.Join(" · ", parts);
            }
        }
    }
}
