namespace CylaTix.Core;

/// <summary>
/// Pure decision rules for the dictation pipeline's phantom-suppression
/// gates. Levels are linear 0-1 RMS values.
/// </summary>
public static class PhantomGates
{
    /// <summary>
    /// A whole-transcript phantom. "Thank you." is NOT here — a genuine
    /// closer that must never be suppressed outright.
    /// </summary>
    public static bool IsWholePhantom(string text) =>
        text == "Yeah" || text == "Yeah.";

    /// <summary>
    /// Hallucinated silence: below 0.006 level, a transcript of three
    /// words or fewer, or any transcript whose peak stays under 0.004.
    /// </summary>
    public static bool IsHallucinatedSilence(string text, float level, float peak)
    {
        if (level >= 0.006f)
        {
            return false;
        }
        // A null separator splits on any whitespace; a quiet transcript of three words or fewer
        // counts as phantom whatever its peak.
        if (text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length <= 3)
        {
            return true;
        }
        return peak < 0.004f;
    }

    /// <summary>
    /// Impossible speech speed: 4.5 words per second or more on a clip of
    /// at most two seconds.
    /// </summary>
    public static bool IsImpossibleSpeech(string text, double seconds)
    {
        // Zero or negative durations return false before the division; clips over two seconds are
        // never judged.
        if (seconds <= 0 || seconds > 2 || text.Length == 0)
        {
            return false;
        }
        var words = text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length;
        // Worked example: 9 words in 2 s is 4.5 words per second, which is flagged.
        return words / seconds >= 4.5;
    }

    /// <summary>
    /// Bare gratitude over a short, quiet clip.
    /// </summary>
    public static bool IsPhantomThankYou(string text, double seconds, float level)
    {
        var isThanks = text is "Thank you." or "Thank you" or "Thanks." or "Thanks";
        return isThanks && seconds <= 2 && level < 0.007f;
    }

    /// <summary>
    /// Whether a re-decoded clip returned a bare phantom form, ignoring
    /// case and leading or trailing punctuation.
    /// </summary>
    public static bool IsHealPhantomForm(string heard)
    {
        var normalized = heard.ToLowerInvariant();
        var start = 0;
        var end = normalized.Length;
        while (start < end && !char.IsLetterOrDigit(normalized[start])) start++;
        while (end > start && !char.IsLetterOrDigit(normalized[end - 1])) end--;
        // Inner punctuation is kept, so "mm-hmm" and "mm hmm" are listed separately.
        return normalized[start..end] switch
        {
            "yeah" or "okay" or "okay cool" or "thank you" or "thanks"
                or "mm-hmm" or "mm hmm" or "mm" or "sorry" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Strips a trailing phantom form appended after real text, unless the
    /// clip's last second (at the given rate) is loud enough to hold real
    /// speech.
    /// </summary>
    public static string StripTrailingPhantomYeah(string text, float[] samples, int sampleRate = 16000)
    {
        // Order matters: longer forms such as "Okay, cool." come before "Okay." and "Thank you."
        // before "Thank you"; only the first matching form is considered.
        foreach (var phantom in TrailingPhantomForms)
        {
            // The text must be more than three characters longer than the form, so a bare or
            // near-bare phantom is left to the whole-transcript gates.
            if (!text.EndsWith(phantom, StringComparison.Ordinal)
                || text.Length <= phantom.Length + 3)
            {
                continue;
            }
            // The form must follow whitespace so a word merely ending in the same letters is not
            // cut.
            var separator = text[text.Length - phantom.Length - 1];
            if (!char.IsWhiteSpace(separator))
            {
                continue;
            }
            // At most one second of samples is measured; a shorter clip is measured whole.
            var tailCount = Math.Min(sampleRate, samples.Length);
            var tail = samples.AsSpan(samples.Length - tailCount);
            if (RampCompensation.Mean(tail) >= 0.006f)
            {
                return text;  // the tail holds real speech
            }
            return text[..^phantom.Length].TrimEnd();
        }
        return text;
    }

    public static readonly string[] TrailingPhantomForms =
        ["Okay, cool.", "Okay cool.", "Thank you.", "Thank you", "Thanks.",
            "Yeah.", "Yeah", "Okay.", "Mm-hmm.", "Sorry.", "Sorry"];
}

/// <summary>
/// Ramp-up level compensation: a quiet head (the first 0.6 s) under a
/// louder normal level is boosted, with a gain that ramps linearly from
/// the measured factor (at most 6×) down to 1.0 at the head's end.
/// </summary>
public static class RampCompensation
{
    public const double HeadSeconds = 0.6;

    public static (float[] Samples, float? Gain) Apply(
        float[] samples, int sampleRate = 16000)
    {
        // At 16 kHz the head is 9600 samples, or the whole clip when shorter.
        var headCount = Math.Min((int)(HeadSeconds * sampleRate), samples.Length);
        var head = samples.AsSpan(0, headCount);
        var headLevel = Mean(head);
        // The normal level comes from the rest of the file when at least
        // a second of it is loud enough, else from the remembered level.
        float recentNormal;
        // The body is trusted only when at least one second of it exists beyond the head.
        if (samples.Length - headCount >= sampleRate)
        {
            var bodyLevel =
                Mean(samples.AsSpan(headCount));
            if (bodyLevel >= 0.008f)
            {
                recentNormal = bodyLevel;
            }
            else
            {
                lock (LevelLock) recentNormal = _recentNormal;
            }
        }
        else
        {
            lock (LevelLock) recentNormal = _recentNormal;
        }
        // No boost when the normal level is unknown or too low, the head is near digital silence,
        // its peak shows no speech, or it is already at 60% of normal or more.
        if (recentNormal < 0.008f
            || headLevel < 0.0012f
            || Peak(head) < 0.004f
            || headLevel >= recentNormal * 0.6f)
        {
            return (samples, null);
        }

        // Worked example: normal 0.03 over head 0.004 gives 7.5, capped to 6.
        var gain = (float)Math.Min(recentNormal / headLevel, 6.0);
        var compensated = (float[])samples.Clone();
        for (var i = 0; i < headCount; i++)
        {
            // The gain falls linearly from its full value at the first sample towards 1.0,
            // avoiding a level jump where the head meets the body.
            var ramp = gain + (1f - gain) * i / headCount;
            // Samples are clamped so the boost cannot push them past full scale.
            compensated[i] = Math.Clamp(samples[i] * ramp, -1f, 1f);
        }
        return (compensated, gain);
    }

    private static readonly object LevelLock = new();
    private static float _recentNormal;

    /// <summary>
    /// Fed by the caller with levels of 0.008 and above: the remembered
    /// normal level, smoothed over calls.
    /// </summary>
    public static void NoteNormalLevel(float level)
    {
        if (level < 0.008f)
        {
            return;
        }
        lock (LevelLock)
        {
            // The first level is taken as-is; later ones are blended 70/30, so one loud call moves
            // the memory only partly.
            _recentNormal = _recentNormal == 0f
                ? level
                : 0.7f * _recentNormal + 0.3f * level;
        }
    }

    public static void ResetForTests()
    {
        lock (LevelLock) _recentNormal = 0f;
    }

    /// <summary>The mean absolute sample value.</summary>
    public static float Mean(System.ReadOnlySpan<float> samples)
    {
        // An empty span returns 0 rather than dividing by zero.
        if (samples.IsEmpty)
        {
            return 0f;
        }
        var sum = 0.0;
        foreach (var sample in samples)
        {
            sum += Math.Abs(sample);
        }
        return (float)(sum / samples.Length);
    }

    public static float Peak(System.ReadOnlySpan<float> samples)
    {
        var peak = 0f;
        foreach (var sample in samples)
        {
            peak = Math.Max(peak, Math.Abs(sample));
        }
        return peak;
    }
}
