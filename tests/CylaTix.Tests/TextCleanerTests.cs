/*
 * These tests feed spoken-style sentences to TextCleaner.Clean and CleanMixed and compare the
 * exact cleaned output, including punctuation and capitals. Several also read
 * LastConvertedSpokenMark, a process-wide flag that each Clean call sets, so the class joins the
 * AppState collection and reads the flag right after the call that set it.
 */
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>The spoken-language cleanup after decoding. LastConvertedSpokenMark is process-wide.</summary>
[Collection("AppState")]
public class TextCleanerTests
{
    /// <summary>
    /// An empty dictionary, so that only the cleanup rules change the text.
    /// </summary>
    private static readonly List<DictionaryEntry> None = new();

    /// <summary>
    /// English, with the three flags and the dictionary slot the tests switch, set to all three
    /// flags on and no dictionary.
    /// </summary>
    private static string En(string text) => TextCleaner.Clean(text, true, "en", None, true, true);

    [Fact]
    public void Clean_removes_filler_stutters_and_restart_and_turns_a_spoken_comma_into_a_mark()
    {
        var text = TextCleaner.Clean("Um, so the c… customer was k-k-capable, very very capable comma and that was… that was okay.",
            true, Languages.CleanerCode("en-US"), None, true, true);
        // Traced: "Um," goes, "c… customer" and "k-k-capable" keep only the full word, and the
        // deliberate "very very" stays. "comma" becomes a comma, and the repeated "that was…"
        // collapses to one.
        Assert.Equal("So the customer was capable, very very capable, and that was okay.", text);
        Assert.True(TextCleaner.LastConvertedSpokenMark);
    }

    [Fact]
    public void CleanMixed_cleans_each_segment_under_its_own_locale_and_joins_them()
    {
        // German "Er" (he) would be an English filler.
        var text = TextCleaner.CleanMixed(new List<(string, string)> { ("Um, it works.", "en-US"), ("Er kommt morgen.", "de-DE") },
            true, None, true, true);
        // Under the German locale "Er" is a real word, so only the English segment loses its
        // filler.
        Assert.Equal("It works. Er kommt morgen.", text);
    }

    [Fact]
    public void Restarts_and_broken_starts_go_while_deliberate_repeats_and_words_stay()
    {
        Assert.Equal("I think we should go.", En("I think I think we should go."));
        Assert.Equal("Bake the cake.", En("Ba… bake the the cake."));
        foreach (var kept in new[] { "If it works, it works.", "It was very very good and he had had enough.", "The car carpet is red." })
            Assert.Equal(kept, En(kept));
    }

    [Fact]
    public void Spoken_marks_convert_only_where_they_are_marks()
    {
        Assert.Equal("Hello, how are you?", En("Hello comma how are you question mark"));
        Assert.Equal("I'm done.", En("I'm done period"));
        foreach (var kept in new[] { "Put a comma here.", "The trial period ended.", "It lasted for a short period." })
        {
            Assert.Equal(kept, En(kept));
            // The flag is false after each of these calls, so each Clean resets it instead of
            // keeping an earlier true.
            Assert.False(TextCleaner.LastConvertedSpokenMark);
        }
    }

    [Fact]
    public void Dictionary_applies_and_flags_off_leave_the_words_alone()
    {
        var dictionary = new List<DictionaryEntry> { new() { Spoken = "sila tix", Replacement = "CylaTix" } };
        Assert.Equal("I use CylaTix daily.", TextCleaner.Clean("Um, I use sila tix daily.", true, "en", dictionary, true, true));
        const string raw = "Um, the c… customer was k-k-capable, that was that was okay.";
        // With all three flags off, the filler, stutters and restart all survive exactly.
        Assert.Equal(raw, TextCleaner.Clean(raw, false, "en", None, false, false));
    }

    [Fact]
    public void Cleanup_never_empties_text_and_never_breaks_unspaced_chinese()
    {
        // Removing the filler would leave nothing, so "Um." is kept.
        Assert.Equal("Um.", En("Um."));
        // Chinese has no spaces between words, so the filler 嗯 is left in place rather than cut
        // out of the run.
        Assert.Equal("我想要这个。嗯，好的", TextCleaner.Clean("我想要这个。嗯，好的", true, "zh", None, true, true));
    }
}
