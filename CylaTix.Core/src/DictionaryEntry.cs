namespace CylaTix.Core;

/// <summary>A vocabulary entry: spoken form → replacement, with an optional gate.</summary>
public sealed class DictionaryEntry
{
    public string Spoken { get; set; } = "";
    public string Replacement { get; set; } = "";
    /// <summary>
    /// Null means the entry is ungated.
    /// </summary>
    public string? Gate { get; set; }
    public bool Enabled { get; set; } = true;
}
