using System.IO.Compression;

namespace CylaTix.Core
{
    public static partial class EnglishWords
    {
        /// <summary>
        /// Reads a gzipped word list embedded in this assembly, one word a line, blank lines
        /// skipped. CommonWords and ExtendedWords load their lists through it.
        /// </summary>
        internal static HashSet<string> LoadResource(string name)
        {
            using var stream = typeof(EnglishWords).Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Embedded resource not found: " + name);
            using var reader = new StreamReader(new GZipStream(stream, CompressionMode.Decompress));
            var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? line;
            while ((line = reader.ReadLine()) != null)
                if (line.Trim() is { Length: > 0 } word)
                    words.Add(word);
            return words;
        }
    }
}
