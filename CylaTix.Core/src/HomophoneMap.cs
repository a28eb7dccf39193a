/*
 * Parses two packed strings into lookup tables, built once when the static fields initialize:
 * word-to-homophones from space-separated groups, and phrase-to-tagged-words segmentations. Both
 * use ordinal, case-sensitive keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaTix.Core;

/// <summary>
/// Compact homophone collision data for the bijective core.
/// - GroupMembers: each word maps to the OTHER words sharing its pronunciation (exact-lane collision detection).
/// - Segmentations: names spelled as sound-alike multiword phrases, each word tagged with the lane it
///   affects (exact, reduced, letter-concat or compound).
/// </summary>
public static partial class HomophoneMap
{
    public enum Lane
    {
        Exact = 0,
        Reduced = 1,
        LetterConcat = 2,
        Compound = 3,
    }

    /// <summary>
    /// Each read copies the segmentation keys into a new set, so callers can change it without
    /// touching Segmentations.
    /// </summary>
    public static ISet<string> SegmentationPhrases => new HashSet<string>(Segmentations.Keys, StringComparer.Ordinal);

    private static Dictionary<string, IReadOnlyList<string>> BuildGroups()
    {
        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var grp in GroupsRaw.Split('|'))
        {
            var parts = grp.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A group needs at least two words, since a lone word has no homophone.
            if (parts.Length < 2) continue;
            foreach (var w in parts)
            {
                if (!groups.TryGetValue(w, out var list)) { list = new List<string>(); groups[w] = list; }
                // For the group "a b c", a gets [b, c]; a word in several groups gathers every
                // partner, and repeated partners stay.
                list.AddRange(parts.Where(p => p != w));
            }
        }
        return groups.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value, StringComparer.Ordinal);
    }

    private static Dictionary<string, IReadOnlyList<(string Word, Lane Effect)>> BuildSegmentations()
    {
        var segs = new Dictionary<string, IReadOnlyList<(string Word, Lane Effect)>>(StringComparer.Ordinal);
        foreach (var line in SegmentationsRaw.Split('|'))
        {
            var arrow = line.IndexOf('>');
            if (arrow < 0) continue;
            // Each entry reads "phrase>word:tag,word:tag"; the phrase is taken untrimmed, and
            // entries without '>' are skipped.
            var phrase = line.Substring(0, arrow);
            var bits = new List<(string Word, Lane Effect)>();
            foreach (var pair in line[(arrow + 1)..].Split(','))
            {
                var wl = pair.Split(':');
                if (wl.Length != 2) continue;
                // Any tag other than e, r, l or c, or a pair without exactly one colon, is
                // dropped.
                Lane? eff = wl[1] switch
                {
                    "e" => Lane.Exact,
                    "r" => Lane.Reduced,
                    "l" => Lane.LetterConcat,
                    "c" => Lane.Compound,
                    _ => null
                };
                if (eff is { } e) bits.Add((wl[0], e));
            }
            // A phrase with no valid pairs is omitted, and a repeated phrase keeps its last entry.
            if (bits.Count > 0) segs[phrase] = bits;
        }
        return segs;
    }

    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> GroupMembers = BuildGroups();
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<(string Word, Lane Effect)>> Segmentations = BuildSegmentations();
}
