/*
 * Turns audio levels and transcript parts into paragraphed text. PauseTracker takes one RMS level
 * per audio frame and records a break offset, in seconds, at the middle of each long enough
 * silence that follows speech. All of its state sits behind one lock, so Reset, Process and
 * TakeBreaks may be called from different threads. Reset should run first, to set the sample rate
 * and minimum pause. ParagraphJoiner is stateless: it folds transcript parts into one string,
 * starting a new paragraph or merging a part into the previous sentence.
 */
namespace CylaTix.Core;

/// <summary>
/// The pause tracker: Reset clears every accumulator under the lock;
/// Process folds one frame's level and records a break time, at the middle
/// of the silence, when speech resumes after a long enough pause;
/// TakeBreaks returns a copy of the break times recorded so far.
/// </summary>
public sealed class PauseTracker
{
    /// <summary>
    /// Every accumulator below is read and written only while this lock is held.
    /// </summary>
    private readonly object _lock = new();
    private double _sampleRate = 48000;
    private long _processedFrames;
    /// <summary>
    /// Frames in the current silent run, which is zeroed by the next loud frame.
    /// </summary>
    private long _silentFrames;
    private readonly List<double> _breakOffsets = [];
    /// <summary>
    /// Stops silence before the first speech, or two silences with no speech between them, from
    /// producing a break.
    /// </summary>
    private bool _hadSpeechSinceLastBreak;
    private double _minimumPause = 3.0;

    private const float SilenceThreshold = 0.015f;

    public void Reset(double sampleRate, double minimumPause = 3.0)
    {
        lock (_lock)
        {
            _minimumPause = SettingsRules.ClampPauseSeconds(minimumPause);
            _sampleRate = sampleRate;
            _processedFrames = 0;
            _silentFrames = 0;
            _hadSpeechSinceLastBreak = false;
            _breakOffsets.Clear();
        }
    }

    public void Process(float rms, int frames)
    {
        lock (_lock)
        {
            if (rms < SilenceThreshold)
            {
                _silentFrames += frames;
            }
            else
            {
                var silenceSeconds = _silentFrames / _sampleRate;
                if (_hadSpeechSinceLastBreak && silenceSeconds >= _minimumPause)
                {
                    // _processedFrames does not yet include the current loud frame, so it marks
                    // the end of the silence, and subtracting half the run gives its middle. For
                    // example, 480000 frames processed with 144000 silent at 48000 Hz gives
                    // (480000 - 72000) / 48000 = 8.5 s.
                    var breakOffset =
                        (_processedFrames - _silentFrames / 2.0) / _sampleRate;
                    _breakOffsets.Add(breakOffset);
                }

                _silentFrames = 0;
                _hadSpeechSinceLastBreak = true;
            }

            // Runs after the branch, so the offset above refers to the start of this frame.
            _processedFrames += frames;
        }
    }

    public IReadOnlyList<double> TakeBreaks()
    {
        // Returns a copy and does not clear the list, so repeated calls return the same breaks
        // plus any new ones.
        lock (_lock) return [.. _breakOffsets];
    }
}

/// <summary>
/// Joins transcribed sentences into paragraphs at speaker pauses for
/// readability. A part that continues the previous clause is joined into
/// the same sentence and decapitalized; a new paragraph starts only after
/// at least two finished sentences and enough text.
/// </summary>
public static class ParagraphJoiner
{
    private const int MinimumTextBeforeBreak = 60;

    private static readonly HashSet<char> SentenceEnders =
        ['.', '!', '?', '\u2026', '\u3002', '\uFF01', '\uFF1F'];

    private static readonly HashSet<string> TrailingContinuers = new(StringComparer.Ordinal)
    {
        "before", "after", "and", "or", "but", "with", "to", "of", "in", "on",
        "at", "for", "from", "by", "that", "which", "because", "so", "then",
        "when", "while", "if", "as", "than", "the", "a", "an", "into", "onto",
        "about", "between", "during", "without", "until", "unless", "although",
        "though", "since", "like", "near", "over", "under", "toward",
        "towards", "upon", "via", "whether", "where", "is", "are", "was",
        "were", "be", "been", "being", "will", "would", "should", "could",
        "can", "may", "might", "must",
    };

    private static readonly HashSet<string> LeadingContinuers = new(StringComparer.Ordinal)
    {
        "and", "but", "or", "because", "so", "also", "plus", "then", "which",
        "who", "whose", "nor", "yet",
    };

    public static string Join(IReadOnlyList<string> parts)
    {
        var text = "";
        // Counts characters of the current paragraph only; it restarts when a paragraph break is
        // inserted.
        var textLength = 0;
        foreach (var part in parts)
        {
            // The first part, or any part while the text is still empty, is taken as it stands
            // with no separator.
            if (text.Length == 0)
            {
                text = part;
                textLength = part.Length;
                continue;
            }
            var currentEnded = text.Length > 0
                && SentenceEnders.Contains(text[^1]);
            var paragraphStart = text.LastIndexOf("\n\n", StringComparison.Ordinal);
            // Counts every sentence-ending character in the current paragraph, so "Hi. Ok." gives
            // 2 and an ellipsis typed as three dots gives 3.
            var paragraphSentences = (paragraphStart < 0
                    ? text
                    : text[(paragraphStart + 2)..])
                .Count(SentenceEnders.Contains);
            // A continuation never starts a new paragraph: it is joined
            // into the current sentence below instead.
            if (currentEnded
                && paragraphSentences >= 2
                && textLength >= MinimumTextBeforeBreak
                && !IsContinuation(text, part))
            {
                text += "\n\n" + part;
                textLength = part.Length;
                continue;
            }
            // Only a trailing period is dropped. "We met before." plus "Lunch was good." becomes
            // "We met before lunch was good." A '!' or '?' ending falls through to the plain join
            // below.
            if (IsContinuation(text, part) && text.EndsWith(".", StringComparison.Ordinal))
            {
                text = text[..^1] + " " + Decapitalized(part);
                textLength += 1 + part.Length;
                continue;
            }
            // A part after a finished sentence keeps its case; otherwise it is lowered because it
            // continues an unfinished sentence.
            text += " " + (currentEnded ? part : Decapitalized(part));
            textLength += 1 + part.Length;
        }
        return text;
    }

    private static bool IsContinuation(string previous, string next)
    {
        // Strips trailing enders and spaces so that "went with." yields "with".
        var trimmed = previous.TrimEnd('.', '!', '?', '\u2026', ' ');
        var previousWords = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var previousWord = previousWords.Length > 0
            ? previousWords[^1].ToLowerInvariant()
            : "";
        var nextWords = next.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var nextWord = nextWords.Length > 0
            ? nextWords[0].ToLowerInvariant().Trim('.', ',', '!', '?', ';', ':', '\u2026')
            : "";
        return TrailingContinuers.Contains(previousWord)
            || LeadingContinuers.Contains(nextWord);
    }

    private static string Decapitalized(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return text;
        }
        var firstWord = words[0];
        // Leaves "I", words starting "I'", all-uppercase words, and parts whose second word starts
        // uppercase unchanged.
        if (firstWord == "I"
            || firstWord.StartsWith("I'", StringComparison.Ordinal)
            || firstWord == firstWord.ToUpperInvariant())
        {
            return text;
        }
        if (words.Length >= 2 && words[1].Length > 0 && char.IsUpper(words[1][0]))
        {
            return text;
        }
        // Only the first character is lowered.
        return char.ToLowerInvariant(text[0]) + text[1..];
    }
}
