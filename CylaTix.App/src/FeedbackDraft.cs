namespace CylaTix.App;

/// <summary>The hub's feedback card as the user left it: kept here, not in the page, so it
/// survives a Rebuild of the hub.</summary>
public static class FeedbackDraft
{
    /// <summary>"error", "enquiry" or "feature".</summary>
    public static string Type = "error";
    public static string Description = "";
    /// <summary>The History entry the report is about, if one was attached.</summary>
    public static CylaTix.Core.HistoryEntry? AttachedEntry;
}
