/*
 * Checks the accent-enrollment aligner and the voice-profile ledger's pure rules. Known and heard
 * text are split into lowercase words and aligned into swaps, errors and missed indices, which
 * become an accuracy figure and ledger pairs. The ledger learns a correction at its smallest
 * differing core, drops evidence again on retraction, and finds the raw words behind a pasted
 * phrase. Because the class sets a process-wide variable, it runs in the AppState collection.
 */
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>The accent read and the voice-profile ledger's correction rules. RecordRead logs
/// through DiagLog, so the app folder points at a temporary one.</summary>
[Collection("AppState")]
public sealed class AccentTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and never sees
    /// another test's log files.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("cylatix-accent-").FullName;

    /// <summary>
    /// This is set before any test body runs. It is process-wide, which is why this class shares a
    /// collection with the other classes that set it.
    /// </summary>
    public AccentTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);

    public void Dispose()
    {
        // Deletes recursively, and only if the folder is still there.
        if (Directory.Exists(_home)) Directory.Delete(_home, true);
    }

    [Fact]
    public void A_read_with_one_swapped_word_enrolls_the_swap_and_marks_the_missed_word()
    {
        const string known = "The writer and the rider waited by the ladder.";
        const string raw = "the rider and the rider waited by the ladder";
        // Both sides have nine words. Only index 1 differs ("writer" known, "rider" heard), so the
        // result is one swap keyed heard→known, one error, and known index 1 marked as missed.
        var (swaps, errors, missed) = AccentEnrollment.Align(AccentEnrollment.Words(known), AccentEnrollment.Words(raw));
        Assert.Equal("rider→writer", Assert.Single(swaps).Key);
        Assert.Equal(1, errors);
        Assert.Equal([1], missed);

        // The pair list starts empty, so the swap comes back as a new pair with a single
        // enrollment sighting.
        var (pairs, summary) = VoiceProfileLedger.RecordRead([], known, raw, raw, 30, 0, false, "2026-01-01T00:00:00Z");
        var pair = Assert.Single(pairs);
        Assert.Equal(("rider→writer", 1), (pair.Id, pair.EnrollmentSightings));
        Assert.Equal((1, 1, "setup"), (summary.Errors, summary.SwapsSeen, summary.Kind));
        Assert.Equal([1], summary.MissedKnown);
        // Nine known words with one error give 1 - 1/9 = 8/9.
        Assert.Equal(8 / 9.0, summary.Accuracy, 6);
    }

    [Fact]
    public void Align_takes_run_together_words_as_one_swap_and_a_long_stumble_as_errors_only()
    {
        var known = AccentEnrollment.Words("log in to the login, then one two three four five six and stop");
        var heard = AccentEnrollment.Words("login to the login then a b c d e f g and stop");
        // There are fourteen known words. "log in" (indices 0-1) heard as the single word "login"
        // is one swap but two errors. Known words six to eleven against seven heard letters add
        // seven errors, which makes nine errors.
        var (swaps, errors, missed) = AccentEnrollment.Align(known, heard);
        Assert.Equal("login→log in", Assert.Single(swaps).Key);   // the 6-for-7 stumble is no swap
        Assert.Equal(2 + 7, errors);
        Assert.Equal([0, 1, 6, 7, 8, 9, 10, 11], missed);
        Assert.Equal(1 - 9 / 14.0, AccentEnrollment.Accuracy(known.Count, errors), 6);
        // Five errors over two words would go negative, so the accuracy floors at zero.
        Assert.Equal(0, AccentEnrollment.Accuracy(2, 5));
    }

    [Fact]
    public void The_passage_words_match_their_ranges_and_its_names_skip_sentence_starts()
    {
        var text = AccentEnrollment.Text;
        var words = AccentEnrollment.Words(text);
        // Each range's substring, lowercased, matches the word list, so the ranges point back into
        // the original text.
        Assert.Equal(words, AccentEnrollment.WordRanges(text).Select(r => text.Substring(r.Start, r.Length).ToLowerInvariant()));
        Assert.Contains("forty", words);   // "forty-five" is two words

        var nouns = AccentEnrollment.ProperNouns(text);
        // The names come back lowercase. Capitalised words that only start a sentence, and the
        // pronoun "I", are left out.
        Assert.Superset(new HashSet<string> { "cylatix", "merry", "monday", "airwallex", "paypal", "roblox" }, nouns);
        Assert.DoesNotContain("thank", nouns);
        Assert.DoesNotContain("i", nouns);
    }

    [Fact]
    public void A_correction_is_learned_at_its_core_and_a_token_pair_is_one_token_each_side()
    {
        // The shared words before and after the change are trimmed away, leaving only the
        // differing middle word on each side.
        Assert.Equal<(string, string)?>(("wallex", "Airwallex"), VoiceProfileLedger.LearnableCore("my wallex card", "My Airwallex card"));
        // When every word differs, the whole phrases are the core.
        Assert.Equal<(string, string)?>(("red cat", "rid bat"), VoiceProfileLedger.LearnableCore("red cat", "rid bat"));
        Assert.Null(VoiceProfileLedger.LearnableCore("the cat", "the cat sat"));   // only added words

        // A pair holds for a one-token misspelling. It fails when the heard side has a space in
        // it, and when the only difference is case.
        Assert.True(VoiceProfileLedger.LearnedTokenPair("Airwalex", "Airwallex"));
        Assert.False(VoiceProfileLedger.LearnedTokenPair("air wallex", "Airwallex"));
        Assert.False(VoiceProfileLedger.LearnedTokenPair("airwallex", "Airwallex"));
    }

    [Fact]
    public void Retracting_a_correction_undoes_its_evidence_on_the_route_it_was_learned()
    {
        var at = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Each call starts from an empty ledger and records one correction with 2 as its evidence,
        // which the retraction below confirms: taking back one leaves one.
        List<VoicePair> Learned(string heard, string corrected) => VoiceProfileLedger.RecordCorrection([], heard, corrected, 2, at).Pairs;
        // learned at its core "wallex" -> "Airwallex", so the whole phrase retracts it
        Assert.Empty(VoiceProfileLedger.RetractEvidence(Learned("wallex", "Airwallex"), "my wallex card", "my Airwallex card", 2));
        Assert.Equal(1, Assert.Single(VoiceProfileLedger.RetractEvidence(Learned("meet", "meat"), "meet", "meat", 1)).EvidenceCount);
        // an enrolled pair stays at zero evidence
        var enrolled = VoiceProfileLedger.RecordEnrollment(Learned("meet", "meat"), "meet", "meat", null, "2026-01-01T00:00:00Z");
        // Retracting more evidence than the pair holds clamps it at zero, and an enrolled pair is
        // kept rather than removed.
        Assert.Equal(0, Assert.Single(VoiceProfileLedger.RetractEvidence(enrolled, "meet", "meat", 5)).EvidenceCount);
        // the lone word goes to the dictionary, so it never took evidence from the ledger's pair
        Assert.Equal(2, Assert.Single(VoiceProfileLedger.RetractEvidence(Learned("wallex", "Airwallex"), "wallex", "Airwallex", 2)).EvidenceCount);
    }

    [Fact]
    public void The_raw_counterpart_is_the_raw_words_where_the_paste_has_the_heard_words()
    {
        const string raw = "um I use Airwalex daily, okay";
        // The heard word is found in the pasted text and the raw word at the same place is
        // returned. The leading filler and the missing period in the raw text don't stop the
        // match.
        Assert.Equal("Airwalex", VoiceProfileLedger.RawCounterpart("Airwallet", "I use Airwallet daily, okay.", raw));
        Assert.Null(VoiceProfileLedger.RawCounterpart("daily", "I use Airwallet daily, okay.", raw));   // raw says the same
        // The result is null when the phrase is absent from the paste.
        Assert.Null(VoiceProfileLedger.RawCounterpart("weekly", "I use Airwallet daily, okay.", raw));
    }
}
