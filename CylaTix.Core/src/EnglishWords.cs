/*
 * Reads a gzip-compressed word list embedded in the assembly into a case-insensitive set the first
 * time Set is read, then hands that same set to every later caller.
 */
using System.IO.Compression;

namespace CylaTix.Core;

public static partial class EnglishWords
{
    private static readonly Lazy<HashSet<string>> _lazy = new(() =>
    {
        var assembly = typeof(EnglishWords).Assembly;
        using var stream = assembly.GetManifestResourceStream("english_words.txt.gz")
            ?? throw new InvalidOperationException("Embedded resource not found: english_words.txt.gz");
        using var gz = new GZipStream(stream, CompressionMode.Decompress);
        using var reader = new StreamReader(gz);
        // Because case is ignored, "Apple" and "apple" become one entry; the capacity only
        // presizes the set.
        var words = new HashSet<string>(370091, StringComparer.OrdinalIgnoreCase);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var trimmed = line.Trim();
            // Blank and whitespace-only lines are dropped.
            if (trimmed.Length > 0)
                words.Add(trimmed);
        }
        return words;
    });

    public static HashSet<string> Set => _lazy.Value;
}
