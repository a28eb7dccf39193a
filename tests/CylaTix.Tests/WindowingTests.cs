/*
 * These tests run the long-audio helpers on hand-built words, token timestamps and sample counts,
 * asserting exact outputs. They cover text and timed stitching of overlapping windows,
 * RollingCadence's window planning in samples at R per second, SecondListen's seam verdicts and
 * word rules, TailRescue's merging and burst test, PhantomGates, and the karaoke alignment and
 * sidecar. Only the sidecar test touches disk, in a temp file it deletes itself.
 */
using CylaTix.Core;
using Xunit;
using static CylaTix.Core.Windowing;

namespace CylaTix.Tests;

/// <summary>The long-audio path: windows, their stitching and cadence, the seam's second listen,
/// the tail rescue, the phantom gates and the karaoke timing.</summary>
public class WindowingTests
{
    /// <summary>
    /// 16 kHz, so 12 * R is 12 s of samples.
    /// </summary>
    private const int R = 16000;

    /// <summary>
    /// Rounding to three places lets float sums such as 0.6 + 0.24 compare with exact tuples.
    /// </summary>
    private static (string, double, double)[] Rounded(IEnumerable<TimedWord> units) =>
        units.Select(u => (u.Word, Math.Round(u.Start, 3), Math.Round(u.End, 3))).ToArray();

    [Fact]
    public void Window_texts_stitch_at_a_three_word_anchor_and_join_plainly_without_one()
    {
        // The earlier window's "New" survives and the later window's comma is gone, so the anchor
        // matches without case or punctuation and the earlier window's words are kept through it.
        Assert.Equal("We shipped the New build to the testers.",
            StitchWindows(["We shipped the New build to", "the new build, to the testers."]));
        // Without a three-word anchor, the texts join with one space and keep the repeated "c d".
        Assert.Equal("a b c d c d e", StitchPair("a b c d", "c d e"));   // two shared words are no anchor
        Assert.Equal("", StitchWindows([]));
    }

    [Fact]
    public void Tokens_become_timed_words_shifted_by_the_window_offset()
    {
        // U+2581 marks a token that starts a word, so "▁hel"+"lo" form "hello", and every time is
        // shifted by the offset 10. "hello" ends at the start of "wor" (0.5), and the last word
        // ends at 0.6 + 0.24 = 0.84.
        var units = WordUnitsFromTokens(["\u2581hel", "lo", "\u2581wor", "ld"], [0f, 0.2f, 0.5f, 0.6f], null, 10);
        // A token ends at the next start (at most 600 ms on), the last one 240 ms after its start.
        Assert.Equal([("hello", 10.0, 10.5), ("world", 10.5, 10.84)], Rounded(units));
    }

    [Fact]
    public void Token_rules_durations_first_token_and_bare_marks()
    {
        // A positive duration wins; zero or negative counts as missing; an unmarked first token opens a word;
        // a lone mark makes no word; a far next start caps the end at 600 ms.
        var units = WordUnitsFromTokens(["lo", "\u2581", "\u2581big", "\u2581end"], [0f, 1f, 3f, 3.2f], [0.3f, 0f, -1f, 0f], 0);
        // "lo" has no marker but opens the first word, and its 0.3 duration beats the next start
        // at 1. The lone "▁" makes no word. "big", with −1, ends at the next start, 3.2, and "end"
        // gets 3.2 + 0.24.
        Assert.Equal([("lo", 0.0, 0.3), ("big", 3.0, 3.2), ("end", 3.2, 3.44)], Rounded(units));
        // The next start is 2 s away, so the end is capped at 0 + 0.6.
        Assert.Equal([("x", 0.0, 0.6)], Rounded(WordUnitsFromTokens(["\u2581x", "\u2581y"], [0f, 2f], null, 0)).Take(1));
        // Two tokens with one timestamp give no words at all.
        Assert.Empty(WordUnitsFromTokens(["\u2581a", "\u2581b"], [0f], null, 0));   // too few timestamps
    }

    [Fact]
    public void Timed_stitch_keeps_the_earlier_windows_times_for_the_anchor()
    {
        List<TimedWord> A = [new("a", 0, 1), new("b", 1, 2), new("c", 2, 3), new("d", 3, 4)];
        List<TimedWord> B = [new("b", 0.9, 2), new("c", 2.1, 3), new("d", 3.1, 4), new("e", 4, 5)];
        // B's "b c d" is the anchor: the stitched list keeps A's starts 1, 2, 3, not B's 0.9, 2.1,
        // 3.1, and then adds e at 4.
        Assert.Equal([0.0, 1, 2, 3, 4], StitchWindowsTimed([A, B]).Select(u => u.Start));
        // With no shared words, the two lists simply concatenate, 4 + 4 = 8.
        Assert.Equal(8, StitchWindowsTimed([A, [new("x", 5, 6), new("y", 6, 7), new("z", 7, 8), new("w", 8, 9)]]).Count);
    }

    [Fact]
    public void Cadence_closes_windows_after_ten_seconds_every_five_and_plans_the_release()
    {
        Assert.Null(RollingCadence.WindowToClose(0, 0, 9 * R));                 // under 10 s
        Assert.Equal((0, 12 * R), RollingCadence.WindowToClose(0, 0, 12 * R));  // early windows start at the segment
        // Only 3 s separate the second argument (27 s) from the current end (30 s), under the 5 s
        // stride.
        Assert.Null(RollingCadence.WindowToClose(0, 27 * R, 30 * R));           // under a 5 s stride
        // 5 s have passed, so a window closes at 30 s that reaches back 18 s to 12 s.
        Assert.Equal((12 * R, 30 * R), RollingCadence.WindowToClose(0, 25 * R, 30 * R));

        // The remainder overlaps coverage by 4 s; the chain steps back to the window overlapping 4 s.
        Assert.Equal([(0, 18 * R), (14 * R, 30 * R)], RollingCadence.PlanForRelease([(0, 18 * R)], 0, 30 * R));
        // The only window lies past the 30 s of audio, so no release plan is made.
        Assert.Null(RollingCadence.PlanForRelease([(40 * R, 50 * R)], 0, 30 * R));
        // 3000 samples are 0.1875 s, too short to be worth a remainder window.
        Assert.Null(RollingCadence.RemainderWindow(10 * R, 10 * R, 10 * R + 3000));   // 0.3 s or less
        // The 14–32 window overlaps 0–18 by 4 s and continues the chain; 5–20 starts behind the
        // chain and is left out.
        Assert.Equal([0, 1], RollingCadence.CoverageChainIndices([(0, 18 * R), (14 * R, 32 * R), (5 * R, 20 * R)]));
        // A hole is widened 4 s each side and filled by windows of at most 18 s overlapping 4 s.
        Assert.Equal([(6 * R, 24 * R), (20 * R, 34 * R)], RollingCadence.HoleFillWindows([(0, 10 * R), (30 * R, 40 * R)], 0, 40 * R));
    }

    [Fact]
    public void Cadence_rules_for_sessions_breaks_and_witness_keys()
    {
        object mine = new(), other = new();
        // A null current session supersedes nothing; only a different object does.
        Assert.False(RollingCadence.SessionSuperseded<object>(null, mine));
        Assert.False(RollingCadence.SessionSuperseded(mine, mine));
        Assert.True(RollingCadence.SessionSuperseded(other, mine));
        // The break at 5 s is 2 s after the last break at 3 s and 2 s before the end at 7 s.
        Assert.True(RollingCadence.BreakAcceptable(5 * R, 3 * R, 7 * R));
        Assert.False(RollingCadence.BreakAcceptable(5 * R, 3 * R, 6 * R));       // 1 s after is not over 1.2 s
        Assert.False(RollingCadence.BreakAcceptable(5 * R, 4 * R + 1, 9 * R));   // within a second of the last
        // Both ends may differ by up to 160 samples, 10 ms at 16 kHz; 161 fails.
        Assert.True(RollingCadence.WitnessKeyMatches(1000, 2000, 1160, 1840));
        Assert.False(RollingCadence.WitnessKeyMatches(1000, 2000, 1161, 2000));
    }

    [Fact]
    public void Seam_second_listen_decides_between_main_and_witness()
    {
        // As the engine does: the regions around each seam, then the verdict on their words.
        Assert.Equal([(9.5, 14.0)], SecondListen.SeamRegions([11.5, 10, 59.9], 2, 60));
        string[] main = ["send", "it", "to", "the", "team"], witness = ["send", "it", "to", "team"];
        // Index 3, "the", is in the main reading only and is a function word.
        Assert.Equal([3], SecondListen.FunctionWordExtras(main, witness));
        Assert.Equal(SecondListen.SeamVerdictKind.TakeWitness, SecondListen.SeamVerdict(main, witness, false, false));
        // The same words as the line before, but the first flag turns the verdict into
        // KeepMainPresence.
        Assert.Equal(SecondListen.SeamVerdictKind.KeepMainPresence, SecondListen.SeamVerdict(main, witness, true, false));
        Assert.Equal(SecondListen.SeamVerdictKind.KeepMain, SecondListen.SeamVerdict(witness, main, false, false));
        Assert.Equal(SecondListen.SeamVerdictKind.TakeWitnessPresence, SecondListen.SeamVerdict(witness, main, false, true));
        // An empty witness leaves the main reading, whatever the flags.
        Assert.Equal(SecondListen.SeamVerdictKind.KeepMain, SecondListen.SeamVerdict(main, [], true, true));
        // A substituted word ("two" for "the") takes the witness even with both flags set.
        Assert.Equal(SecondListen.SeamVerdictKind.TakeWitness, SecondListen.SeamVerdict(main, ["send", "it", "two", "team"], true, true));
        // "report" is a content word, so the extras are refused as a whole with null.
        Assert.Null(SecondListen.FunctionWordExtras(["send", "report", "to", "team"], ["send", "to", "team"]));   // only function words are extras
    }

    [Fact]
    public void Second_listen_word_rules()
    {
        // Case and punctuation are ignored when comparing the words.
        Assert.True(SecondListen.RecoveryMatchesDelivered("Hello, world!", "hello world"));
        // After the shared prefix "a" and suffix "d", the disputed ranges are end-exclusive: 1–3
        // in the first reading and 1–2 in the second.
        Assert.Equal(((1, 3), (1, 2)), SecondListen.DisputedMiddle(["a", "b", "c", "d"], ["a", "x", "d"]));
        // The single shared "a" is counted only once, so the second range is empty, (1, 1).
        Assert.Equal(((1, 2), (1, 1)), SecondListen.DisputedMiddle(["a", "a"], ["a"]));
        Assert.Equal(new SecondListen.CollapsePairResult(SecondListen.CollapsePairKind.KeepBoth, "there", "their", 1),
            SecondListen.CollapsePairVerdict("Their", ["there", "their"]));
        Assert.Equal(SecondListen.CollapsePairResult.Refuse, SecondListen.CollapsePairVerdict("their", ["there", "where"]));
        // The replacement takes the old word's capital and its surrounding punctuation.
        Assert.Equal("(There),", SecondListen.ReplacingWordCore("(Their),", "there"));
        Assert.True(SecondListen.NearEcho("recognize", "recognise"));
        Assert.True(SecondListen.NearEcho("station", "nation"));
        // Identical words are no near echo; at a seam, SeamOverlapEcho counts them.
        Assert.False(SecondListen.NearEcho("cat", "cat"));
        Assert.True(SecondListen.SeamOverlapEcho("cat", "cat"));
        Assert.True(SecondListen.SoundTwin("their", "there"));
        Assert.False(SecondListen.ShortTokenUnwitnessed(["the", "report"], false, false));
        // A short filler like "uh" with no witness counts as unwitnessed; "report" does not.
        Assert.True(SecondListen.ShortTokenUnwitnessed(["the", "uh"], false, false));
    }

    [Fact]
    public void Tail_rescue_appends_what_the_whole_reading_dropped()
    {
        // The overlap "at the station" anchors the tail reading, and only the words after it are
        // added, before the final period.
        Assert.Equal("We met at the station this morning.", TailRescue.Merge("We met at the station.", "at the station this morning"));
        Assert.Null(TailRescue.Merge("We met at the station.", "at the station"));   // nothing follows
        // The cut-off "sta" is replaced by the tail's full word, and the replaced fragment is
        // returned.
        Assert.Equal(("we met at the station today", "sta"), TailRescue.MergeSubstituting("we met at the sta", "met at the station today"));
    }

    [Fact]
    public void Tail_agreement_strips_unsupported_words_at_word_boundaries()
    {
        Assert.Equal(TailRescue.Agreement.Stable, TailRescue.TrailingAgreement("please send the report", "send the report", out _));
        // The trailing "thanks" has no support in the tail reading, so it is stripped back to
        // "me".
        Assert.Equal(TailRescue.Agreement.Stripped, TailRescue.TrailingAgreement("please send the report to me thanks", "the report to me", out var s));
        Assert.Equal("please send the report to me", s);
        // The cut word "to" also sits inside the stripped "Toronto": the cut is at the word itself.
        Assert.Equal(TailRescue.Agreement.Stripped, TailRescue.TrailingAgreement("I will go to Toronto", "I will go to", out s));
        Assert.Equal("I will go to", s);
        // The two readings share no words, so nothing anchors a comparison.
        Assert.Equal(TailRescue.Agreement.Unanchored, TailRescue.TrailingAgreement("alpha beta gamma delta", "one two", out _));
    }

    [Fact]
    public void An_isolated_trailing_burst_needs_speech_a_quiet_gap_and_a_short_burst()
    {
        // Each count is in 1600-sample chunks, 0.1 s at 16 kHz, so (10, 0.05f) is 1 s of speech.
        float[] Chunks(params (int Count, float Level)[] runs) =>
            runs.SelectMany(r => Enumerable.Repeat(r.Level, r.Count * 1600)).ToArray();
        // 1 s of speech, a 1.5 s quiet gap and then a 0.5 s burst.
        Assert.True(TailRescue.HasIsolatedTrailingBurst(Chunks((10, 0.05f), (15, 0f), (5, 0.05f))));
        Assert.False(TailRescue.HasIsolatedTrailingBurst(Chunks((25, 0f), (5, 0.05f))));                 // silent until the burst
        Assert.False(TailRescue.HasIsolatedTrailingBurst(Chunks((10, 0.05f), (15, 0f), (16, 0.05f))));   // burst too long
        Assert.False(TailRescue.HasIsolatedTrailingBurst(Chunks((10, 0.05f), (9, 0f), (6, 0.05f))));     // gap too short
    }

    [Fact]
    public void Phantom_gates_suppress_hallucinations_but_keep_real_speech()
    {
        Assert.True(PhantomGates.IsWholePhantom("Yeah."));
        Assert.False(PhantomGates.IsWholePhantom("Thank you."));
        // Quiet on the second argument with only two words is treated as hallucinated.
        Assert.True(PhantomGates.IsHallucinatedSilence("hello there", 0.005f, 0.1f));          // quiet, three words or fewer
        Assert.False(PhantomGates.IsHallucinatedSilence("one two three four", 0.005f, 0.01f));
        // Four words pass on their own, but a third argument of 0.003 is under 0.004 and marks
        // silence.
        Assert.True(PhantomGates.IsHallucinatedSilence("one two three four", 0.005f, 0.003f)); // peak under 0.004
        Assert.False(PhantomGates.IsHallucinatedSilence("hi", 0.006f, 0f));
        // Nine words in 2 s are flagged, while eight in 2 s and fourteen in 2.5 s are not.
        Assert.True(PhantomGates.IsImpossibleSpeech("a b c d e f g h i", 2));
        Assert.False(PhantomGates.IsImpossibleSpeech("a b c d e f g h", 2));
        Assert.False(PhantomGates.IsImpossibleSpeech("a b c d e f g h i j k l m n", 2.5));
        Assert.True(PhantomGates.IsPhantomThankYou("Thanks", 1.5, 0.005f));
        Assert.False(PhantomGates.IsPhantomThankYou("Thanks", 1.5, 0.007f));
        Assert.True(PhantomGates.IsHealPhantomForm("(Mm-hmm.)"));

        var quiet = new float[32000];
        var loud = Enumerable.Repeat(0.05f, 32000).ToArray();
        // Over 2 s of silence, the trailing "Okay, cool." is removed.
        Assert.Equal("That works.", PhantomGates.StripTrailingPhantomYeah("That works. Okay, cool.", quiet));
        // Over loud audio, the same trailing kind of phrase stays.
        Assert.Equal("That works. Yeah.", PhantomGates.StripTrailingPhantomYeah("That works. Yeah.", loud));
    }

    [Fact]
    public void Karaoke_sidecar_times_each_final_word_from_the_merged_clips()
    {
        // As the controller builds it: per-clip words shifted by the clips before them.
        var merged = KaraokeAlign.MergedClipWords(
            [[new("hello", 0, 0.5), new("world", 0.6, 1.0)], [new("good", 0, 0.3), new("day", 0.4, 0.3)]], [2.0]);
        var sidecar = KaraokeSidecar.Build("Hello, world. Good Rust day!", merged, "Hello, world. Good Rust day!", "win-test");

        // Index 3, "Rust", has no timed word in the clips, so it gets no start.
        Assert.Equal(["0", "1", "2", "4"], sidecar.Starts.Keys.Order());
        Assert.Equal(2.4, sidecar.Ends["4"], 6);            // an end before its start is clamped to the start
        Assert.Equal([3], sidecar.Fixed);                // in the cleaned text only
        Assert.Equal([3], sidecar.Spanless);
        var table = sidecar.MatchedStarts();
        Assert.Null(KaraokeAlign.CurrentIndex(-0.1, table));
        // 2.3 s is past "Good" at 2.0 but before "day" at 2.4, so the current index is 2.
        Assert.Equal(2, KaraokeAlign.CurrentIndex(2.3, table));
        // Past the last start, the last timed word stays current.
        Assert.Equal(4, KaraokeAlign.CurrentIndex(99, table));
        Assert.True(sidecar.WorthShowing());
        // The sidecar's text has a comma that this text lacks, so it does not match.
        Assert.False(sidecar.Matches("Hello world. Good Rust day!"));

        var path = Path.Combine(Path.GetTempPath(), "cylatix-karaoke-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            sidecar.Save(path);
            // A save and load round-trip gives the same start table.
            Assert.Equal(table, KaraokeSidecar.Load(path)!.MatchedStarts());
            File.WriteAllText(path, "{not json");
            Assert.Null(KaraokeSidecar.Load(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Karaoke_align_rules()
    {
        Assert.Equal("'em", KaraokeAlign.Normalized("'em,"));
        // Outer brackets and punctuation go and the word is lower-cased, while inner hyphens and
        // apostrophes stay.
        Assert.Equal("well-known", KaraokeAlign.Normalized("(Well-known.)"));
        Assert.Equal([KaraokeAlign.AlignOp.Match, KaraokeAlign.AlignOp.Del, KaraokeAlign.AlignOp.Sub],
            KaraokeAlign.Align(["a", "b", "c"], ["a", "x"]).Select(s => s.Op));
        var (fixedSet, suspects) = KaraokeAlign.ClassifyWords(["ice-cream", "at", "pie", "cake", "v2x"],
            ["pie"], ["cake"], ["icecream"]);
        // Only "cake", at index 3 and listed in the third argument, comes back fixed, and nothing
        // is a suspect.
        Assert.Equal([3], fixedSet);
        Assert.Empty(suspects);
        Assert.True(KaraokeAlign.WorthShowing(1, 1));
        // Two of nine is below ceil(9 / 4) = 3.
        Assert.False(KaraokeAlign.WorthShowing(2, 9));   // needs ceil(9/4) = 3
        Assert.True(KaraokeAlign.WorthShowing(3, 9));
    }
}
