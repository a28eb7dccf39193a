using System.Text.Json.Serialization;

namespace CylaTix.Core;

/// <summary>
/// The per-session karaoke sidecar: a JSON object alongside the transcript,
/// keyed by word INDEX (JSON object keys are the decimal index). Safe by
/// construction: no sidecar means full text, and Matches lets the app check
/// Words against the transcript before trusting it.
/// </summary>
public sealed class KaraokeSidecar
{
    /// <summary>
    /// Starts and Ends use string keys because JSON object keys are strings. Readers parse them
    /// back with int.TryParse.
    /// </summary>
    [JsonPropertyName("words")]
    public List<string> Words { get; set; } = new();
    /// word index (decimal string key) -> lock-start
    [JsonPropertyName("starts")]
    public Dictionary<string, double> Starts { get; set; } = new();
    /// word index (decimal string key) -> lock-end
    [JsonPropertyName("ends")]
    public Dictionary<string, double> Ends { get; set; } = new();
    /// suspect word indices, spanless ones included -- display only.
    [JsonPropertyName("suspects")]
    public List<int> Suspects { get; set; } = new();
    /// words found only in the cleaned heard text.
    [JsonPropertyName("fixed")]
    public List<int> Fixed { get; set; } = new();
    /// words no heard span covered.
    [JsonPropertyName("spanless")]
    public List<int> Spanless { get; set; } = new();
    [JsonPropertyName("build")]
    public string BuildTag { get; set; } = "";

    /// <summary>
    /// One shared options instance, so serializer metadata is built once.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { WriteIndented = false };

    /// Build the sidecar from the locked final text and the model's word-level
    /// output for the same session.
    public static KaraokeSidecar Build(
        string finalText,
        IReadOnlyList<KaraokeAlign.HeardWord> heard,
        string cleanedHeardText,
        string build)
    {
        var finalWords = KaraokeAlign.Words(finalText);
        var spans = KaraokeAlign.Spans(finalWords, heard);
        var heardNorms = heard
            .Select(h => KaraokeAlign.Normalized(h.Word))
            .Where(s => s.Length > 0)
            .ToHashSet();
        // Pairs come from the unfiltered heard list. A punctuation-only word between two words
        // contributes "" to its pairs.
        var heardPairNorms = new HashSet<string>();
        for (var i = 0; i + 1 < heard.Count; i++)
            heardPairNorms.Add(KaraokeAlign.Normalized(heard[i].Word) + KaraokeAlign.Normalized(heard[i + 1].Word));
        var cleanedHeardNorms = KaraokeAlign.Words(cleanedHeardText)
            .Select(KaraokeAlign.Normalized)
            .ToHashSet();
        var (fixedSet, suspectSet) = KaraokeAlign.ClassifyWords(
            finalWords, heardNorms, cleanedHeardNorms, heardPairNorms);
        var spanless = KaraokeAlign.SpanlessSuspects(spans, finalWords);

        var sidecar = new KaraokeSidecar { Words = finalWords, BuildTag = build };
        for (var i = 0; i < spans.Length; i++)
            if (spans[i] is { } s)
            {
                sidecar.Starts[i.ToString()] = s.Item1;
                sidecar.Ends[i.ToString()] = s.Item2;
            }
        sidecar.Fixed = fixedSet.OrderBy(x => x).ToList();
        // Suspects holds the classified suspects plus every spanless word; Spanless is also kept
        // on its own.
        sidecar.Suspects = suspectSet.Union(spanless).OrderBy(x => x).ToList();
        sidecar.Spanless = spanless.OrderBy(x => x).ToList();
        return sidecar;
    }

    /// The lock-time table for MatchedStarts and CurrentIndex.
    public List<(int Index, double At)> MatchedStarts()
    {
        var byIndex = new (double, double)?[Words.Count];
        foreach (var (key, start) in Starts)
        {
            // Keys that are not integers or fall outside Words are ignored, so a hand-edited or
            // stale file cannot index past Words.
            if (int.TryParse(key, out var i) && i >= 0 && i < byIndex.Length)
            {
                // A missing end falls back to the start, giving a zero-length span.
                var end = Ends.TryGetValue(key, out var e) ? e : start;
                byIndex[i] = (start, end);
            }
        }
        return KaraokeAlign.MatchedStarts(byIndex);
    }

    /// Drift guard: the text must still split into the sidecar's words.
    public bool Matches(string text) => Words.SequenceEqual(KaraokeAlign.Words(text));

    /// <summary>
    /// The matched count is the number of Starts entries.
    /// </summary>
    public bool WorthShowing() => KaraokeAlign.WorthShowing(Starts.Count, Words.Count);

    public void Save(string path)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(this, Json);
        // Overwrites any existing file at path.
        File.WriteAllText(path, json);
    }

    /// null = no sidecar or unreadable: the karaoke path no-ops silently.
    public static KaraokeSidecar? Load(string path)
    {
        try
        {
            // Deserialize uses default options. The JsonPropertyName attributes supply the
            // lowercase names, and a file containing JSON null also yields null.
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<KaraokeSidecar>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            // Any read or parse failure is treated the same as a missing sidecar.
            return null;
        }
    }
}
