/*
 * Sums dictation history into usage totals: words, entries, average words per minute, distinct
 * local days used, and a run of consecutive days ending today or yesterday. Compute calls
 * EffectiveWordCount and ParseDate on each entry.
 */
namespace CylaTix.Core;

public static class UsageStatsCalc
{
    public static int EffectiveWordCount(HistoryEntry entry)
    {
        // The text is recounted when present, so the stored count is used only for entries with
        // empty text.
        return entry.Text.Length > 0 ? WordCounter.Count(entry.Text) : entry.WordCount;
    }

    public static UsageStatsResult Compute(IReadOnlyList<HistoryEntry> entries, DateTime todayLocal)
    {
        int totalWords = 0;
        double totalDuration = 0;
        var daysWithUse = new HashSet<DateTime>();

        foreach (var entry in entries)
        {
            totalWords += EffectiveWordCount(entry);
            totalDuration += entry.Duration;
            if (ParseDate(entry.Date) is { } d)
                daysWithUse.Add(d.ToLocalTime().Date);
        }

        // Duration is read as seconds: 120 words over 90 seconds gives 120 / 1.5 = 80.
        int avgWpm = totalDuration > 0
            ? (int)(totalWords / (totalDuration / 60))
            : 0;

        int streak = 0;
        var cursor = todayLocal.Date;
        // A day with no use yet today keeps the streak, counted from yesterday.
        if (!daysWithUse.Contains(cursor))
            cursor = cursor.AddDays(-1);
        while (daysWithUse.Contains(cursor))
        {
            streak++;
            cursor = cursor.AddDays(-1);
        }

        return new UsageStatsResult(TotalWords: totalWords, TotalDictations: entries.Count, AverageWordsPerMinute: avgWpm, TotalDaysUsed: daysWithUse.Count, CurrentStreakDays: streak);
    }

    public static DateTime? ParseDate(string iso)
    {
        // A string with no offset is read as UTC; an unparsable one yields null and adds no day.
        return DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt)
            ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
            : null;
    }
}
