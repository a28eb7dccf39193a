using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaTix.Core;

/// <summary>
/// Reflective mode's UIA-lane memory, keyed per (application, control type):
///   1. the UIA value lane is attempted only when the focused element's Value
///      pattern is writable and the (app, control type) pair is not demoted.
///   2. a pair that stays silent across ConsecutiveSilentReadBacksToDemote
///      consecutive read-backs is demoted. A later silent read-back success
///      clears that app's entries.
/// This type is pure decision logic and a persisted map — the UIA reads and
/// writes live elsewhere.
/// </summary>
public sealed class UiaLaneMemory
{
    /// <summary>
    /// Consecutive silent read-back failures that demote one
    /// (app, control type) pair until some later insertion into the app's
    /// fields reads back fine.
    /// </summary>
    public const int ConsecutiveSilentReadBacksToDemote = 2;

    /// <summary>
    /// Keys are compared ignoring case, matching the lowercasing in PairKey and the prefix check in
    /// RecordReadBackSuccess.
    /// </summary>
    private readonly Dictionary<string, PairState> _pairs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The memory key: the application executable plus the control type, so
    /// a failure is scoped to the control type that demonstrated it.
    /// </summary>
    public static string PairKey(string appExecutable, int controlType)
    {
        // An executable name that itself contains "/" would blur the app/control boundary that the
        // prefix scan depends on.
        return $"{appExecutable.ToLowerInvariant()}/{controlType}";
    }

    /// <summary>
    /// The demotion rule, pure: a pair demotes after
    /// <see cref="ConsecutiveSilentReadBacksToDemote"/> consecutive silent
    /// read-backs.
    /// </summary>
    public static bool DemotesAfter(int consecutiveSilentReadBacks) =>
        consecutiveSilentReadBacks >= ConsecutiveSilentReadBacksToDemote;

    /// <summary>
    /// Should a UIA value-lane attempt run now? Writable now AND not a pair
    /// this app's own failures have demoted.
    /// </summary>
    public static bool AttemptUiaLane(bool valueWritable, bool pairDemoted) =>
        valueWritable && !pairDemoted;

    public bool IsDemoted(string appExecutable, int controlType) =>
        _pairs.TryGetValue(PairKey(appExecutable, controlType), out var state)
        && state.Demoted;

    /// <summary>
    /// A silent read-back miss on this pair. Returns true only on the call
    /// that crosses the demotion threshold; later misses keep counting but
    /// return false.
    /// </summary>
    public bool RecordSilentReadBack(string appExecutable, int controlType)
    {
        var key = PairKey(appExecutable, controlType);
        if (!_pairs.TryGetValue(key, out var state))
        {
            _pairs[key] = state = new PairState();
        }

        // The count keeps growing even after demotion, and it is reset only by
        // RecordReadBackSuccess removing the entry.
        state.ConsecutiveSilentReadBacks++;
        // The first miss counts 1 and returns false, the second counts 2, demotes and returns
        // true, and the third and later return false.
        if (state.Demoted || !DemotesAfter(state.ConsecutiveSilentReadBacks))
        {
            return false;
        }

        state.Demoted = true;
        return true;
    }

    /// <summary>
    /// Silent read-back success on an app's fields: the whole-application
    /// pair reset. Returns the pairs that were demoted, for the caller's log.
    /// </summary>
    public IReadOnlyList<string> RecordReadBackSuccess(string appExecutable)
    {
        // The trailing slash stops "word" from also clearing pairs belonging to "wordpad".
        var prefix = appExecutable.ToLowerInvariant() + "/";
        // The keys are copied with ToList before removal, because the dictionary cannot change
        // while it is being enumerated.
        var cleared = _pairs.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var demotedCleared = new List<string>();
        foreach (var key in cleared)
        {
            if (_pairs[key].Demoted)
            {
                demotedCleared.Add(key);
            }

            _pairs.Remove(key);
        }

        return demotedCleared;
    }

    /// <summary>
    /// Persisted shape: a flat object keyed by <see cref="PairKey"/> holding
    /// the streak and demotion flag.
    /// </summary>
    public string ToJson() =>
        JsonSerializer.Serialize(_pairs, new JsonSerializerOptions { WriteIndented = true });

    public static UiaLaneMemory FromJson(string? json)
    {
        var memory = new UiaLaneMemory();
        if (string.IsNullOrWhiteSpace(json))
        {
            return memory;
        }

        try
        {
            // The deserialised dictionary compares keys by case, so each entry is copied into
            // _pairs to keep its case-insensitive comparer.
            var decoded = JsonSerializer.Deserialize<Dictionary<string, PairState>>(json);
            if (decoded is not null)
            {
                foreach (var (key, state) in decoded)
                {
                    memory._pairs[key] = state;
                }
            }
        }
        catch
        {
            // A corrupt memory file must never block dictation — start fresh.
        }

        return memory;
    }

    /// <summary>
    /// One pair's persisted state. Property names are part of the on-disk
    /// format.
    /// </summary>
    public sealed class PairState
    {
        /// <summary>
        /// Renaming this property would make older files load with a zero count.
        /// </summary>
        [JsonPropertyName("failures")]
        public int ConsecutiveSilentReadBacks { get; set; }

        [JsonPropertyName("demoted")]
        public bool Demoted { get; set; }
    }
}
