using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaTix.App;

// The user's spoken→written entries, loaded from dictionary.json under
// AppPaths.Root. A missing or unreadable file loads nothing. Entries without
// spoken or replacement text are skipped, and the rest still count.
public static class UserDictionary
{
    sealed class JsonEntry
    {
        [JsonPropertyName("spoken")] public string Spoken { get; set; } = "";
        [JsonPropertyName("replacement")] public string Replacement { get; set; } = "";
        [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
    }

    static List<CylaTix.Core.DictionaryEntry> _entries = new();
    static DateTime _loadedWrite = DateTime.MinValue;

    // Reads the file again when its write time has changed, so an edit takes
    // effect on the next dictation without a restart.
    public static IReadOnlyList<CylaTix.Core.DictionaryEntry> Entries
    {
        get
        {
            Reload();
            return _entries;
        }
    }

    static void Reload()
    {
        try
        {
            var path = Path.Combine(CylaTix.Core.AppPaths.Root, "dictionary.json");
            // Deleting the file empties the list on the next read and forgets its write time, so a
            // file restored with that same time is parsed again.
            if (!File.Exists(path)) { _entries = new(); _loadedWrite = DateTime.MinValue; return; }
            var write = File.GetLastWriteTimeUtc(path);
            // An unchanged write time skips parsing, so frequent reads stay cheap.
            if (write == _loadedWrite) return;
            // A JSON null literal gives an empty list.
            var root = JsonSerializer.Deserialize<List<JsonEntry>>(File.ReadAllText(path)) ?? new();
            _entries = root
                .Where(e => !string.IsNullOrWhiteSpace(e.Spoken) && !string.IsNullOrWhiteSpace(e.Replacement))
                .Select(e => new CylaTix.Core.DictionaryEntry
                    { Spoken = e.Spoken.Trim(), Replacement = e.Replacement.Trim(), Enabled = e.Enabled ?? true })
                .ToList();
            // Recorded only after a successful parse, so a malformed file is tried again on every
            // read.
            _loadedWrite = write;
            CylaTix.Core.DiagLog.Log($"dictionary: loaded {_entries.Count} entries from dictionary.json");
        }
        catch (Exception ex)
        {
            CylaTix.Core.DiagLog.Log($"dictionary: couldn't read dictionary.json — {ex.Message}");
            // A read or parse error leaves no entries loaded.
            _entries = new();
        }
    }
}
