using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaTix.Core;

/// <summary>
/// The JSON names come from the attributes, so renaming a property keeps files readable, but
/// changing an attribute name breaks existing history files.
/// </summary>
public sealed class HistoryEntry
{
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("duration")] public double Duration { get; set; }
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("localeID")] public string LocaleID { get; set; } = "en-US";
    [JsonPropertyName("rawText")] public string RawText { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("wordCount")] public int WordCount { get; set; }
    /// <summary>Stems of the saved clips for this entry (absent when empty).</summary>
    [JsonPropertyName("clipStems")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ClipStems { get; set; }

    /// <summary>True when the entry came from recovering an unfinished session.</summary>
    [JsonPropertyName("recovered")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Recovered { get; set; }
}

/// <summary>
/// Local dictation history at <c>%APPDATA%\CylaTix\history.json</c>. Newest entries first,
/// capped so the file stays small.
/// </summary>
public static class History
{
    private static readonly object Lock = new();
    private const int MaxEntries = 2000;
    /// <summary>Set by Load, on the calling thread, when an existing file failed to read or parse;
    /// Append and Delete then leave that file as it is instead of writing over it.</summary>
    [ThreadStatic] private static bool _loadFailed;

    private static string FilePath => Path.Combine(AppPaths.Root, "history.json");

    /// <param name="clipStems">Optional clip filename stems saved with this entry.</param>
    /// <returns>False when history.json did not load and the entry was not added.</returns>
    public static bool Append(string rawText, string text, double duration, string localeID,
        List<string>? clipStems = null, bool recovered = false)
    {
        lock (Lock)
        {
            // Load, modify and write all happen under the lock so two concurrent Appends cannot
            // drop each other's entry.
            var entries = Load();
            if (_loadFailed) { DiagLog.Log("history: history.json did not load — the entry is not added, the file is left as it is"); return false; }
            // Empty clip lists and a false recovered flag become null, so WhenWritingNull leaves
            // those keys out of the file.
            entries.Insert(0, new HistoryEntry
            {
                Date = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                Duration = duration,
                Id = Guid.NewGuid().ToString().ToUpperInvariant(),
                LocaleID = localeID,
                RawText = rawText,
                Text = text,
                WordCount = WordCounter.Count(text),
                ClipStems = clipStems is { Count: > 0 } ? clipStems : null,
                Recovered = recovered ? true : null,
            });
            // Newest entries sit at index 0, so trimming from MaxEntries onward drops the oldest;
            // with 2001 entries, the last one is removed.
            if (entries.Count > MaxEntries) entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
    }

    public static List<HistoryEntry> Load()
    {
        // A missing, unreadable or malformed file yields an empty list; for the last two Append and
        // Delete then leave the file as it is rather than overwrite it with that list.
        try
        {
            _loadFailed = false;
            if (!File.Exists(FilePath)) return new();
            var entries = JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath));
            return entries ?? new();
        }
        catch
        {
            _loadFailed = true;
            return new();
        }
    }

    public static void Delete(string id)
    {
        lock (Lock)
        {
            var entries = Load();
            if (_loadFailed) { DiagLog.Log("history: history.json did not load — nothing deleted, the file is left as it is"); return; }
            // Ids are stored as uppercase GUIDs and compared case-sensitively, so a lowercased id
            // removes nothing.
            entries.RemoveAll(e => e.Id == id);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public static void DeleteAll()
    {
        // This leaves an empty JSON array, which Load reads as zero entries.
        lock (Lock) { File.WriteAllText(FilePath, "[]"); }
    }
}
