namespace CylaTix.Core;

/// <summary>
/// Latin/CJK language-mixing detection: instead of one language for the whole
/// session, each short window votes for a script family, and each segment
/// resolves its family from its windows' votes so Latin speech keeps its Latin
/// line and CJK speech its CJK line.
/// </summary>
public static class LanguageMixing
{
    public enum Family { Latin, Cjk }

    /// <summary>
    /// Per-window language vote from two signals:
    /// 1) A CJK-dominant witness text (at least 4 CJK characters, more CJK than
    ///    Latin) votes CJK unless the main model is confident and its text is
    ///    Latin-dominant (at least 6 Latin characters, not outnumbered by CJK).
    /// 2) A confident main model (or no confidence at all) with at least 6 Latin
    ///    characters and no CJK votes Latin.
    /// Anything else → null, to be filled in by neighbouring windows.
    /// </summary>
    public static Family? ClassifyWindow(string parakeetText, float? parakeetConf, string? witnessText)
    {
        var (latin, cjk) = MixedLanguageRouting.ScriptCounts(parakeetText);
        var witness = witnessText != null ? MixedLanguageRouting.ScriptCounts(witnessText) : (0, 0);
        var witnessCjk = witness.Item2 >= 4 && witness.Item2 > witness.Item1;
        // A missing confidence never counts as low.
        var lowConf = parakeetConf is { } c0 && c0 < 0.6f;
        var parakeetNotLatin = latin < 6 || cjk > latin;
        // A CJK witness is overridden only when the main model is confident and its text is
        // Latin-dominant.
        if (witnessCjk && (lowConf || parakeetNotLatin))
            return Family.Cjk;
        // A missing confidence counts as confident for the Latin vote.
        var conf = parakeetConf is not { } c1 || c1 >= 0.6f;
        // A single CJK character in the main text blocks a Latin vote.
        if (conf && latin >= 6 && cjk == 0)
            return Family.Latin;
        return null;
    }

    /// <summary>
    /// Resolve one segment's family from its window votes. No decided votes or
    /// an exact tie keeps the session family. A majority for the session family
    /// keeps it. A majority for the other family wins with at least two votes;
    /// a single vote wins only when there are at most two windows and no
    /// decided vote disagrees.
    /// </summary>
    public static Family SegmentFamily(IReadOnlyList<Family?> votes, Family sessionFamily)
    {
        var decided = votes.Where(v => v != null).Select(v => v!.Value).ToList();
        if (decided.Count == 0)
            return sessionFamily;
        var cjk = decided.Count(v => v == Family.Cjk);
        var latin = decided.Count - cjk;
        Family fam;
        if (cjk > latin) fam = Family.Cjk;
        else if (latin > cjk) fam = Family.Latin;
        else return sessionFamily;
        if (fam == sessionFamily)
            return sessionFamily;
        var votedFam = fam == Family.Cjk ? cjk : latin;
        if (votedFam >= 2)
            return fam;
        // Example: with a Latin session, [Cjk, null] switches to Cjk, but [Cjk, null, null] stays
        // Latin.
        if (votes.Count > 2 || decided.Count != votedFam)
            return sessionFamily;
        return fam;
    }

    /// The window's language label for language-run grouping: the session
    /// language for a Latin vote, the witness text's label for a CJK vote, and
    /// null for no vote.
    public static string? WindowLabel(Family? vote, string? witnessText, string sessionLanguageCode) =>
        vote switch
        {
            Family.Latin => sessionLanguageCode,
            Family.Cjk => MixedLanguageRouting.LanguageLabel(witnessText ?? "", sessionLanguageCode),
            _ => null
        };
}
