/*
 * Checks PasteLogic's rules for waking a field's focus around a recovery card: whether a card is
 * the second within a window, how often a wake may repeat, how long after a paste it may post, and
 * how a read-back of the field shows a leftover letter or lost text.
 */
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>The focus wake around a recovery card: when it may run and how it checks its own letter.</summary>
public class PasteLogicTests
{
    [Fact]
    public void The_second_card_in_the_window_wakes_the_field_at_most_once_a_minute()
    {
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var recent = new List<DateTime>();
        // The first call finds no earlier card and records this one. The call 300 s later is
        // inside the 600 s window. At 1000 s both earlier cards have aged out, leaving only the
        // newest in the list.
        Assert.False(PasteLogic.IsSecondCardWithinWindow(recent, t0, 600));
        Assert.True(PasteLogic.IsSecondCardWithinWindow(recent, t0.AddSeconds(300), 600));
        Assert.False(PasteLogic.IsSecondCardWithinWindow(recent, t0.AddSeconds(1000), 600));   // both earlier cards aged out
        Assert.Single(recent);

        // With no earlier wake, one is allowed. 30 s after a wake is too soon, and 60 s is enough.
        Assert.True(PasteLogic.SecondCardWakeAllowed(null, t0));
        Assert.False(PasteLogic.SecondCardWakeAllowed(t0, t0.AddSeconds(30)));
        Assert.True(PasteLogic.SecondCardWakeAllowed(t0, t0.AddSeconds(60)));
    }

    [Fact]
    public void The_wake_waits_after_a_paste_and_clears_its_letter_or_undoes_a_loss()
    {
        Assert.False(PasteLogic.WakeAllowedAfterPost(1));
        Assert.True(PasteLogic.WakeAllowedAfterPost(5));

        // The wake's letter is found appended at the end, or in a read of the same width shifted
        // by one. An unchanged read, or no earlier read, shows no letter.
        Assert.True(PasteLogic.StrayLetterLeft("hello", "helloa"));
        Assert.True(PasteLogic.StrayLetterLeft("hello", "elloa"));    // a fixed-width read shifted by the letter
        Assert.False(PasteLogic.StrayLetterLeft("hello", "hello"));
        Assert.False(PasteLogic.StrayLetterLeft("aaa", "aaa"));
        Assert.False(PasteLogic.StrayLetterLeft(null, "a"));

        // A length that drops from 40 to 12 means the wake lost text; the same length, or no read
        // at all, does not.
        Assert.True(PasteLogic.WakeLostText(40, 12));
        Assert.False(PasteLogic.WakeLostText(40, 40));
        Assert.False(PasteLogic.WakeLostText(40, null));
    }
}
