/*
 * Loads and saves a JSON array of spoken-to-replacement entries, keeping each entry's original
 * JSON object so fields this class does not edit, such as gate and id, survive a load and save.
 * Parse fills Items, callers edit the list or Add to it, and Serialize writes it back, while
 * ToEntries gives the usable entries.
 */
namespace CylaTix.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
public sealed class StoredDictionary
{
    public sealed class Item
    {
        /// <summary>
        /// Original JSON object of the entry; new items start with an empty one and get an id when
        /// serialized.
        /// </summary>
        internal JsonObject Node = new();
        public string Spoken { get; set; } = "";
        public string Replacement { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }
    public List<Item> Items { get; } = [];
    public static StoredDictionary Parse(string? json)
    {
        StoredDictionary dictionary = new();
        if (string.IsNullOrWhiteSpace(json))
        {
            return dictionary;
        }
        // Any failure, including a field of the wrong JSON type, is swallowed and keeps the items
        // read before it.
        try
        {
            if (JsonNode.Parse(json) is not JsonArray array)
            {
                return dictionary;
            }
            foreach (JsonNode? node in array)
            {
                // Array elements that are not objects are skipped.
                if (node is not JsonObject item)
                {
                    continue;
                }
                dictionary.Items.Add(new Item
                {
                    Node = item,
                    Spoken = item["spoken"]?.GetValue<string>() ?? "",
                    Replacement = item["replacement"]?.GetValue<string>() ?? "",
                    Enabled = item["enabled"]?.GetValue<bool>() ?? true,
                });
            }
        }
        catch
        {
        }
        return dictionary;
    }
    /// <summary>
    /// New entries go to the front, trimmed.
    /// </summary>
    public void Add(string spoken, string replacement) => Items.Insert(0, new Item
    {
        Spoken = spoken.Trim(),
        Replacement = replacement.Trim(),
    });
    /// <summary>
    /// Entries with empty spoken or replacement text are left out; gate is read straight from the
    /// stored node.
    /// </summary>
    public List<DictionaryEntry> ToEntries() => [.. Items
        .Where(i => i.Spoken.Length > 0 && i.Replacement.Length > 0)
        .Select(i => new DictionaryEntry
        {
            Spoken = i.Spoken,
            Replacement = i.Replacement,
            Enabled = i.Enabled,
            Gate = i.Node["gate"]?.GetValue<string>(),
        })];
    public string Serialize()
    {
        JsonArray array = new();
        foreach (Item item in Items)
        {
            // A copy is taken because a JSON node can have only one parent and the original still
            // belongs to the parsed array; the three edited fields then overwrite the stored
            // values.
            JsonObject node = JsonNode.Parse(item.Node.ToJsonString()) as JsonObject ?? new JsonObject();
            node["spoken"] = item.Spoken;
            node["replacement"] = item.Replacement;
            node["enabled"] = item.Enabled;
            if (node["id"] is null)
            {
                node["id"] = Guid.NewGuid().ToString().ToUpperInvariant();
            }
            array.Add(node);
        }
        return array.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }
}
