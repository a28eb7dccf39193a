namespace CylaTix.Core;

/// <summary>
/// Provides access to an extended English word list sourced from
/// https://github.com/google-research-datasets/20k_english_words.
/// </summary>
public static partial class ExtendedWords
{
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe execution, so LoadSet runs once and every caller
    /// shares the one set.
    /// </summary>
    private static readonly Lazy<HashSet<string>> _lazy = new(LoadSet);

    /// <summary>
    /// The full word list, loaded on first access.
    /// </summary>
    public static HashSet<string> Set => _lazy.Value;
}
