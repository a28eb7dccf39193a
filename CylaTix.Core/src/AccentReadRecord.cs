namespace CylaTix.Core;

/// <summary>
/// The summary of one reading of the accent passage, kept in accent-read-history.json.
/// Kind is "setup" or "verify" (null in older files, read as "setup").
/// </summary>
public sealed class AccentReadRecord
{
    public int Read { get; set; }
    public string Date { get; set; } = "";
    /// <summary>Share of the known words read right, 0..1.</summary>
    public double Accuracy { get; set; }
    public int Errors { get; set; }
    public int SwapsSeen { get; set; }
    public int Armed { get; set; }
    public int Confirmed { get; set; }
    public int Withdrawn { get; set; }
    public int Wpm { get; set; }
    /// <summary>Indices into AccentEnrollment.Words(known text) of the words the engine missed.</summary>
    public List<int> MissedKnown { get; set; } = new();
    public string Posted { get; set; } = "";
    public string? Kind { get; set; }
    public string? KnownText { get; set; }
}
