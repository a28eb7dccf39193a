namespace CylaTix.Core;

public static partial class ExtendedWords
{
    /// <summary>
    /// The 20,000 most popular English words (npm popular-english-words), lowercase, letters only,
    /// from the embedded extended_words.txt.gz.
    /// </summary>
    private static HashSet<string> LoadSet() => EnglishWords.LoadResource("extended_words.txt.gz");
}
