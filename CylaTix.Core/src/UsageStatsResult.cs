namespace CylaTix.Core;

/// <summary>The Home page's usage figures, computed from the history by UsageStatsCalc.</summary>
public sealed record UsageStatsResult(int TotalWords, int TotalDictations, int AverageWordsPerMinute, int TotalDaysUsed, int CurrentStreakDays);
