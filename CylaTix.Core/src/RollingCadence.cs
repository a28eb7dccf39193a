namespace CylaTix.Core;

/// <summary>
/// The rolling cadence's window decisions, pure: span 18 s, stride 5 s,
/// overlap 4 s, nothing before 10 s. Sample positions are at 16 kHz.
/// </summary>
public static class RollingCadence
{
    public const int Rate = 16000;
    public const double ActivateAfterSeconds = 10;
    public const double StrideSeconds = 5;
    public const double WindowSeconds = 18;
    public const double OverlapSeconds = 4;
    public const double MinFirstWindowSeconds = 10;
    public const double ForcedFreezeSeconds = 20 * 60;
    public const double TrimAfterSeconds = 480;

    /// <summary>
    /// The allowance, in samples, when pairing a finished window with a
    /// final-pass transcript by its audio range.
    /// </summary>
    public const int WitnessToleranceSamples = 160;

    /// <summary>
    /// One session owns the microphone: a session is superseded when the
    /// holder holds a different session. Nothing held supersedes nothing.
    /// </summary>
    public static bool SessionSuperseded<T>(T? held, T self) where T : class
        => held is not null && !ReferenceEquals(held, self);

    /// <summary>
    /// The seam witness's center: 2 s after the newer window's start.
    /// </summary>
    public static int SeamWitnessCenter(int newerWindowStart) => newerWindowStart + 32000;

    /// <summary>
    /// A final-pass transcript can replace a finished pass only when
    /// both ends of its audio range match within tolerance.
    /// </summary>
    public static bool WitnessKeyMatches(int keyStart, int keyEnd, int start, int end) =>
        Math.Abs(keyStart - start) <= WitnessToleranceSamples
        && Math.Abs(keyEnd - end) <= WitnessToleranceSamples;

    /// <summary>
    /// The next window to close: none before 10 s of audio or before a
    /// 5 s stride past coverage; otherwise the newest 18 s, ending at the
    /// live position. Null = none to close.
    /// </summary>
    public static (int Start, int End)? WindowToClose(
        int segStart, int coverageEnd, int live)
    {
        // Before any transcript exists coverage is the segment start.
        var coverage = Math.Max(segStart, coverageEnd);
        // Activation is measured from the segment start, so 10 s must elapse in each new segment.
        if ((live - segStart) / (double)Rate < ActivateAfterSeconds)
            return null;
        if ((live - coverage) / (double)Rate < StrideSeconds)
            return null;
        // 18 s is 288000 samples; early windows start at the segment start and are shorter.
        return (Math.Max(segStart, live - (int)(WindowSeconds * Rate)), live);
    }

    /// <summary>
    /// The release bridge's range: newest audio still missing after the
    /// last planned window, ending exactly at the release cut, overlapping
    /// older coverage by 4 s and at least 6 s wide where the audio allows.
    /// Null when the remainder is 0.3 s or shorter.
    /// </summary>
    public static (int Start, int End)? RemainderWindow(
        int segStart, int coverageEnd, int end)
    {
        if (end <= segStart) return null;
        // Whichever start is earlier wins: 4 s (64000) back into coverage or 6 s (96000) before
        // the end, then capped to 18 s and the segment.
        var start = Math.Min(
            coverageEnd - (int)(4.0 * Rate),
            end - (int)(6.0 * Rate));
        start = Math.Max(start, end - (int)(WindowSeconds * Rate));
        start = Math.Max(start, segStart);
        // 4800 samples is 0.3 s at 16 kHz.
        if (end - start <= 4800) return null;
        return (start, end);
    }

    /// <summary>
    /// The release-time assembly: the planned windows inside the segment
    /// (ends clamped to the segment), a remainder window for audio left
    /// over, hole-fill windows, and up to twelve bridges extending the
    /// coverage chain back to the segment start. Returns the chain's
    /// windows relative to the segment start.
    /// Null = the chain does not reach the segment start.
    /// </summary>
    public static List<(int Start, int End)>? PlanForRelease(
        IReadOnlyList<(int Start, int End)> planned,
        int segStart, int segEnd)
    {
        // Windows starting outside the segment are dropped and ends clamped, so a window clamped
        // to zero width is removed.
        var windows = planned
            .Where(w => w.Start >= segStart && w.Start < segEnd)
            .Select(w => (w.Start, End: Math.Min(w.End, segEnd)))
            .Where(w => w.End > w.Start)
            .ToList();
        if (windows.Count == 0)
            return null;
        var observedEnd = windows.Max(w => w.End);
        if (segEnd > observedEnd && RemainderWindow(segStart, observedEnd, segEnd) is { } observedTail)
            windows.Add(observedTail);
        windows.AddRange(HoleFillWindows(windows, segStart, segEnd));
        var chain = CoverageChainIndices(windows).Select(i => windows[i]).ToList();
        // At most twelve bridges are tried, each reaching 9 s (144000) around the chain's oldest
        // start, at least 6 s wide.
        for (var fill = 0; chain.Count > 0 && chain[0].Start > segStart && fill < 12; fill++)
        {
            var targetStart = Math.Max(segStart, chain[0].Start - 144000);
            var targetEnd = Math.Min(segEnd, chain[0].Start + 144000);
            if (targetEnd - targetStart < 96000)
            {
                targetStart = Math.Max(segStart, targetEnd - 96000);
                if (targetEnd - targetStart < 96000)
                    targetEnd = Math.Min(segEnd, targetStart + 96000);
            }
            var bridge = (Start: targetStart, End: targetEnd);
            // A bridge identical to an existing window would add nothing, so the loop stops rather
            // than repeating it.
            if (bridge.End - bridge.Start <= 4800
                || windows.Any(w => w.Start == bridge.Start && w.End == bridge.End))
                break;
            windows.Add(bridge);
            chain = CoverageChainIndices(windows).Select(i => windows[i]).ToList();
        }
        // Null tells the caller the windows cannot cover the whole segment.
        if (chain.Count == 0 || chain[0].Start > segStart)
            return null;

        // Offsets are made relative to the segment start for the release pass.
        return chain.Select(w => (w.Start - segStart, w.End - segStart)).ToList();
    }

    /// <summary>
    /// Extra windows through every coverage hole: each hole is widened by
    /// 4 s on both sides, made at least 6 s wide, and covered by windows of
    /// at most 18 s that overlap by 4 s. Windows of 0.3 s or less are
    /// dropped.
    /// </summary>
    public static List<(int Start, int End)> HoleFillWindows(
        IReadOnlyList<(int Start, int End)> windows, int segStart, int segEnd)
    {
        var overlap = (int)(4.0 * Rate);
        var maxWidth = (int)(WindowSeconds * Rate);
        var minWidth = (int)(6.0 * Rate);
        // Hole windows step by 14 s so consecutive ones overlap by the 4 s the chain requires.
        var coveredStep = maxWidth - overlap;
        var holes = new List<(int Start, int End)>();
        var cursor = segStart;
        // Sorted by start so the cursor finds every uncovered stretch, including one before the
        // first window.
        foreach (var window in windows.OrderBy(w => w.Start))
        {
            if (window.Start > cursor)
                holes.Add((cursor, window.Start));
            cursor = Math.Max(cursor, window.End);
        }
        if (cursor < segEnd)
            holes.Add((cursor, segEnd));
        var result = new List<(int Start, int End)>();
        foreach (var gap in holes)
        {
            var targetStart = Math.Max(segStart, gap.Start - overlap);
            var targetEnd = Math.Min(segEnd, gap.End + overlap);
            if (targetEnd - targetStart < minWidth)
            {
                targetStart = Math.Max(segStart, targetEnd - minWidth);
                if (targetEnd - targetStart < minWidth)
                    targetEnd = Math.Min(segEnd, targetStart + minWidth);
            }
            for (var coveredStart = targetStart; coveredStart < targetEnd;)
            {
                var coveredEnd = Math.Min(targetEnd, coveredStart + maxWidth);
                var fill = coveredStart;
                // A short last piece is extended backwards to 6 s so it is not too narrow to
                // decode.
                if (coveredEnd - fill < minWidth)
                    fill = Math.Max(segStart, coveredEnd - minWidth);
                if (coveredEnd - fill > 4800)
                    result.Add((fill, coveredEnd));
                if (coveredEnd >= targetEnd)
                    break;
                coveredStart += coveredStep;
            }
        }
        return result;
    }

    /// <summary>
    /// A break is acceptable when more than 1.2 s of audio follows it and
    /// it lies more than one second past the last accepted break.
    /// </summary>
    public static bool BreakAcceptable(int cut, int lastAccepted, int live) =>
        live - cut > 19200 && cut - lastAccepted > Rate;

    /// <summary>
    /// Indices of the coverage chain, oldest first. The chain starts at the
    /// window with the latest end (the earliest start on a tie) and steps
    /// back to a window that starts earlier, ends earlier and overlaps the
    /// current one by at least 4 s, preferring the earliest start, then the
    /// latest end. Empty when there are no windows.
    /// </summary>
    public static List<int> CoverageChainIndices(
        IReadOnlyList<(int Start, int End)> windows)
    {
        var chain = new List<int>();
        if (windows.Count == 0)
            return chain;
        // The chain's newest end is the anchor; a tie prefers the longer window.
        var cap = 0;
        for (var i = 1; i < windows.Count; i++)
            if (windows[i].End > windows[cap].End
                || (windows[i].End == windows[cap].End
                    && windows[i].Start < windows[cap].Start))
                cap = i;
        chain.Add(cap);
        while (true)
        {
            int? best = null;
            for (var i = 0; i < windows.Count; i++)
            {
                var member = windows[i];
                var tip = windows[cap];
                // 64000 samples is the 4 s overlap; members must end strictly before the tip, so
                // the loop always moves to an earlier start and ends.
                if (member.Start < tip.Start
                    && member.End >= tip.Start + 64000
                    && member.End < tip.End
                    && (best == null
                        || member.Start < windows[best.Value].Start
                        || (member.Start == windows[best.Value].Start
                            && member.End > windows[best.Value].End)))
                    best = i;
            }
            if (best == null)
                break;
            chain.Insert(0, best.Value);
            cap = best.Value;
        }
        return chain;
    }
}
