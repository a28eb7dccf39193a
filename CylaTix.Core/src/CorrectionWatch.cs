using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaTix.Core;

/// <summary>
/// The correction check schedule: 5s, 12s, then points derived from the
/// inserted text's length (a skim, a proofread, and a hold clamped to
/// [300, 600]), all capped at 600s and at least 10s apart.
/// </summary>
public static class CorrectionWatch
{
    /// <summary>
    /// Deterministic per-character timing: read at speech rate plus one skim
    /// of the result.
    /// </summary>
    public const double SpeakingWPM = 140;
    public const double CharsPerWord = 6;
    /// <summary>Skim of our own just-generated text: self-authored, familiar.</summary>
    public const double SelfSkimMultiplier = 8;
    /// <summary>Proofreading speed for the later schedule points.</summary>
    public const double ProofreadWPM = 200;

    public static List<double> Schedule(int charCount)
    {
        // Floating division with a floor of one word, so even zero characters yield a positive
        // schedule.
        double words = Math.Max(1, charCount / CharsPerWord);
        double scanSeconds = words / SpeakingWPM * 60;
        double skimSeconds = scanSeconds / SelfSkimMultiplier;
        double firstCheck = 15 + skimSeconds;
        double proofreadSeconds = 20 + words / ProofreadWPM * 60;
        // The hold is twice the proofread time, kept within [300, 600].
        double statusHold = Math.Min(600, Math.Max(300, 2 * proofreadSeconds));

        var schedule = new List<double> { 5, 12 };
        // Points are sorted and then kept only if they are at least 10s after the last kept point.
        // For 600 characters (100 words), firstCheck rounds to 20 and is dropped (only 8s after
        // 12), proofread is 50 and hold is 300, giving [5, 12, 50, 300].
        foreach (var t in new[] { firstCheck, proofreadSeconds, statusHold }
                     .Select(x => Math.Min(600.0, Math.Round(x, MidpointRounding.AwayFromZero))).OrderBy(x => x))
            if (t - schedule[schedule.Count - 1] >= 10) schedule.Add(t);
        return schedule;
    }

    /// <summary>
    /// One schedule-point evaluation. Returns:
    ///   capture   — a correction to record, or null;
    ///   transient — the field was empty, or the transcript is gone and no
    ///               repeated correction was found, so the caller may retry;
    ///   delivered — the set of already-delivered pair keys; a pair already
    ///               delivered is dropped.
    /// </summary>
    public static ((string heard, string corrected, int repeatCount)? capture,
                   bool transient,
                   HashSet<string> delivered)
        ProcessRead(string pasted, string field, HashSet<string> delivered)
    {
        // An empty field is reported as transient so the caller can read again later.
        if (string.IsNullOrEmpty(field))
            return (null, true, delivered);

        // Repeated-correction path only when the transcript is fully gone
        // (deleted/rewritten).
        if (!CorrectionLearner.Findable(pasted, field))
        {
            var rep = CorrectionLearner.DetectRepeated(pasted, field);
            if (rep != null)
            {
                // The key is both sides lowercased and joined by an arrow. All three paths must
                // build it the same way or deduplication breaks.
                var rk = rep.Value.Heard.ToLowerInvariant() + "→" + rep.Value.Corrected.ToLowerInvariant();
                if (delivered.Contains(rk))
                    return (null, false, delivered);
                // The caller's set is never mutated. A copy with the new key is returned instead.
                var d = new HashSet<string>(delivered, StringComparer.Ordinal) { rk };
                return ((rep.Value.Heard, rep.Value.Corrected, rep.Value.RepeatCount), false, d);
            }
            return (null, true, delivered);
        }

        var before = CorrectionLearner.Detect(pasted, field);
        if (before != null)
        {
            var key = before.Value.Heard.ToLowerInvariant() + "→" + before.Value.Corrected.ToLowerInvariant();
            if (delivered.Contains(key))
                return (null, false, delivered);
            var d = new HashSet<string>(delivered, StringComparer.Ordinal) { key };
            return ((before.Value.Heard, before.Value.Corrected, 1), false, d);
        }

        // With the transcript still findable and no single replacement found, a repeated
        // correction must be seen at least twice to count.
        var rep0 = CorrectionLearner.DetectRepeated(pasted, field);
        if (rep0 != null && rep0.Value.RepeatCount >= 2)
        {
            var rk = rep0.Value.Heard.ToLowerInvariant() + "→" + rep0.Value.Corrected.ToLowerInvariant();
            if (delivered.Contains(rk))
                return (null, false, delivered);
            var d = new HashSet<string>(delivered, StringComparer.Ordinal) { rk };
            return ((rep0.Value.Heard, rep0.Value.Corrected, rep0.Value.RepeatCount), false, d);
        }

        return (null, false, delivered);
    }
}
