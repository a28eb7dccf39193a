/*
 * Checks pure Core functions that need no speech engine, UI or config folder: dictionary import,
 * merge and export; usage stats; paragraph joining; country packs; colorways; and the bundled word
 * lists. None of these tests sets an environment variable, so the class stays outside the AppState
 * collection. Each test compares a function's output for literal inputs against fixed
 * expectations.
 */
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>The Core jobs that need no speech or app: import, stats, paragraphs, packs, colorways, word lists.</summary>
public class CoreJobTests
{
    [Fact]
    public void Dictionary_import_parses_a_pasted_list_and_merge_keeps_the_users_entries()
    {
        // Tab and "->" both separate the fields. The header line, the "#" comment and the line
        // with no delimiter are all dropped.
        var parsed = DictionaryImporter.Parse("Spoken\tWritten\ncyla tix\tCylaTix\n# note\nkuber nets -> Kubernetes\nno delimiter here\n");
        Assert.Equal(new[] { ("cyla tix", "CylaTix"), ("kuber nets", "Kubernetes") },
            parsed.Select(p => (p.Spoken, p.Replacement)));

        var mine = new List<DictionaryEntry> { new() { Spoken = "x", Replacement = "X" }, new() { Spoken = "Kuber Nets", Replacement = "K8s" } };
        // "cyla tix" is new, so it is added. "kuber nets" matches the user's "Kuber Nets"
        // regardless of case but has a different replacement, so it is a conflict. "CYLA
        // TIX"→"cylatix" differs from the added entry only in case, so it counts as already
        // present.
        var summary = DictionaryImporter.Merge(parsed.Append(new("CYLA TIX", "cylatix")).ToList(), mine);
        Assert.Equal((1, 1, 1), (summary.Added, summary.Conflicts, summary.Duplicates));
        Assert.Equal("K8s", mine[0].Replacement); // a conflict keeps yours and moves it to the front
        Assert.Equal("1 added · 1 conflict — yours won · 1 already present", summary.Text);
        // The merge changed mine in place, and exporting it then parsing the text gives the same
        // pairs in the same order.
        Assert.Equal(mine.Select(e => (e.Spoken, e.Replacement)), // export reads back in
            DictionaryImporter.Parse(DictionaryImporter.ExportText(mine)).Select(p => (p.Spoken, p.Replacement)));
    }

    [Fact]
    public void Usage_stats_count_words_wpm_days_and_a_streak_that_may_start_yesterday()
    {
        var today = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Local);
        HistoryEntry At(DateTime day, string text, double seconds) =>
            new() { Date = day.ToUniversalTime().ToString("o"), Text = text, Duration = seconds };
        // Entries one, two and four days back hold 6, 2 and 1 words over 60, 30 and 30 s. The
        // entry with the unparsable date still adds its word and counts as a dictation.
        var entries = new[]
        {
            At(today.AddDays(-1), "one two three four five six", 60),
            At(today.AddDays(-2), "seven eight", 30),
            At(today.AddDays(-4), "nine", 30),
            new HistoryEntry { Date = "not a date", Text = "ten", Duration = 0 },
        };
        var s = UsageStatsCalc.Compute(entries, today);
        Assert.Equal(10, s.TotalWords);
        Assert.Equal(4, s.TotalDictations);
        Assert.Equal(5, s.AverageWordsPerMinute); // 10 words in 2 minutes
        // Only the three parsable dates count as days used.
        Assert.Equal(3, s.TotalDaysUsed);
        // Yesterday and the day before make two days. The gap three days back ends the streak.
        Assert.Equal(2, s.CurrentStreakDays); // no use today: counts back from yesterday
        // With no entries the rate is 0 and no division takes place.
        Assert.Equal(0, UsageStatsCalc.Compute(Array.Empty<HistoryEntry>(), today).AverageWordsPerMinute);
    }

    [Fact]
    public void Paragraph_joiner_joins_continuations_and_breaks_after_two_long_sentences()
    {
        // A sentence starting with "And" is a continuation: the period is dropped and the two are
        // joined in lowercase.
        Assert.Equal("I went to the shop and bought bread.", ParagraphJoiner.Join(new[] { "I went to the shop.", "And bought bread." }));
        var first = "This first sentence is long enough to count. And here is a second one.";
        // The first text holds two sentences and is long enough, so the next one starts a new
        // paragraph.
        Assert.Equal(first + "\n\nA new thought.", ParagraphJoiner.Join(new[] { first, "A new thought." }));
        Assert.Equal("Short one. Next one.", ParagraphJoiner.Join(new[] { "Short one.", "Next one." }));
    }

    [Fact]
    public void Country_pack_adds_its_and_the_names_entries_after_the_users_own()
    {
        var user = new List<DictionaryEntry> { new() { Spoken = "Beijing", Replacement = "BJ" } };
        var merged = CountryPacks.Merged(user, "CN");
        // The user's entries come first, as the same objects. A pack entry with the same spoken
        // form, compared regardless of case, is left out.
        Assert.Same(user[0], merged[0]);
        Assert.DoesNotContain(merged.Skip(1), e => e.Spoken == "beijing");
        Assert.Contains(merged, e => e.Spoken == "shanghai" && e.Replacement == "Shanghai");
        // The CN merge also carries the names entries.
        Assert.Contains(merged, e => e.Replacement == "Airwallex");
        // A lowercase code gives as many entries as the names pack alone.
        Assert.Equal(CountryPacks.Merged(user, "NAMES").Count, CountryPacks.Merged(user, "cn").Count);
    }

    [Fact]
    public void Colorway_ids_round_trip_and_unknown_ids_fall_back_to_default()
    {
        foreach (var c in Colorways.All)
            Assert.Equal(c, Colorways.Parse(c.StoredId()));
        Assert.Equal(Colorway.Default, Colorways.Parse("no such"));
        Assert.Same(Colorways.DefaultDark, Colorway.Default.ResolvedPalette(darkMode: true));
        // Sage gives different palettes in dark and light mode.
        Assert.NotEqual(Colorway.Sage.ResolvedPalette(true), Colorway.Sage.ResolvedPalette(false));
    }

    [Fact]
    public void Word_lists_load_and_homophone_groups_link_every_member()
    {
        Assert.Contains("that", CommonWords.Set);
        Assert.Contains("peacekeeping", ExtendedWords.Set);
        // This list keeps capitalisation, unlike the lowercase lists above.
        Assert.Contains("Zebra", EnglishWords.Set);
        // A group lists the other members without the key itself.
        Assert.Equal(new[] { "too", "two" }, HomophoneMap.GroupMembers["to"]);
        Assert.Contains("there", HomophoneMap.GroupMembers["their"]);
        // Segmentations map a spaced phrase to its readings, each with a lane, such as the joined
        // compound.
        Assert.Contains(("anyone", HomophoneMap.Lane.Compound), HomophoneMap.Segmentations["any one"]);
    }
}
