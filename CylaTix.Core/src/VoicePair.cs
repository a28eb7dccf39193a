using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaTix.Core;

/// <summary>
/// A word as it was heard and as it was corrected, with the counts gathered for that pair.
/// Unknown fields are kept in <see cref="Extra"/> so that nothing is lost on a round trip.
/// </summary>
public sealed class VoicePair
{
    /// <summary>
    /// Always written; the other counters are nullable, so a null one is left out of the JSON
    /// rather than written as zero.
    /// </summary>
    [JsonPropertyName("evidenceCount")]
    public int EvidenceCount { get; set; }

    [JsonPropertyName("preventedCount")]
    public int? PreventedCount { get; set; }

    [JsonPropertyName("misfireCount")]
    public int? MisfireCount { get; set; }

    [JsonPropertyName("enrollmentSightings")]
    public int? EnrollmentSightings { get; set; }

    [JsonPropertyName("heardConfidenceCeiling")]
    public double? HeardConfidenceCeiling { get; set; }

    [JsonPropertyName("enrollmentWithdrawn")]
    public bool? EnrollmentWithdrawn { get; set; }

    [JsonPropertyName("enrollmentConfirmed")]
    public int? EnrollmentConfirmed { get; set; }

    [JsonPropertyName("heardSeenCorrect")]
    public int? HeardSeenCorrect { get; set; }

    [JsonPropertyName("enrollmentProperNoun")]
    public bool? EnrollmentProperNoun { get; set; }

    /// <summary>
    /// Collects JSON members that match no property here and writes them back on serialisation, so
    /// fields added elsewhere survive a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>The pair's key: both words lowercased, joined by an arrow.</summary>
    public string Id => Heard.ToLowerInvariant() + "→" + Corrected.ToLowerInvariant();

    [JsonPropertyName("heard")]
    public string Heard { get; set; } = "";

    [JsonPropertyName("corrected")]
    public string Corrected { get; set; } = "";

    [JsonPropertyName("firstSeen")]
    public string FirstSeen { get; set; } = "";

    [JsonPropertyName("lastSeen")]
    public string LastSeen { get; set; } = "";
}
