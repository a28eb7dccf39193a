/*
 * Covers what dictation learns from a user. A PersonalCorpus built from past texts feeds
 * InflectionAdjudicator's lanes, FuzzyDictionary applies user entries in exact and then fuzzy
 * passes, and CorrectionWatch, CorrectionLearner and VoiceProfileLedger turn an edit read back
 * from the field into a capture, a class and a stored pair. Most checks go through Adjudicated,
 * which passes an empty seed list and an empty set and keeps only the text. Facts that set the
 * adjudicator's statics rely on Dispose to empty them again afterwards.
 */
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>What the dictation learns from the user: their own corpus, the inflection lanes, the
/// dictionary's fuzzy pass, and corrections read back from the field. The adjudicator's and the
/// dictionary's host-set statics are process-wide, hence the collection.</summary>
[Collection("AppState")]
public sealed class LearningTests : IDisposable
{
    /// <summary>
    /// A shared empty list, so Adjudicated always passes a non-null seed list.
    /// </summary>
    private static readonly IReadOnlyList<(string, string)> NoSeeds = [];

    /// <summary>
    /// Resets every static that these facts assign, so a later test never sees another test's
    /// established targets, ledger counts, checker or use counts.
    /// </summary>
    public void Dispose()
    {
        InflectionAdjudicator.EstablishedTargets = new Dictionary<string, string>();
        InflectionAdjudicator.LedgerUseCount = new Dictionary<string, int>();
        InflectionAdjudicator.KnownToChecker = null;
        FuzzyDictionary.PersonalUseCount = null!;
    }

    /// <summary>As the controller builds it: the history texts, counting the segmentation phrases' contexts.</summary>
    private static PersonalCorpus Corpus(params string[] texts) =>
        PersonalCorpus.Build(texts, HomophoneMap.SegmentationPhrases);

    /// <summary>
    /// Seeds default to NoSeeds, and the last argument is always a fresh empty set.
    /// </summary>
    private static string Adjudicated(string text, PersonalCorpus corpus, IReadOnlyList<(string, string)>? seeds = null) =>
        InflectionAdjudicator.Adjudicate(text, corpus, seeds ?? NoSeeds, new HashSet<string>()).Text;

    [Fact]
    public void Adjudicate_swaps_a_homophone_and_welds_a_split_word_from_the_users_own_dictations()
    {
        // Each context appears twice, which is enough for the stationary/stationery swap and for
        // welding "key board" into "keyboard".
        var corpus = Corpus("order more stationery supplies now", "order more stationery supplies now",
            "my new keyboard today", "my new keyboard today");
        var (text, verdicts) = InflectionAdjudicator.Adjudicate("Order more stationary supplies and a new key board today.",
            corpus, NoSeeds, new HashSet<string>());
        Assert.Equal("Order more stationery supplies and a new keyboard today.", text);
        // One verdict is produced per change, named by the lane that made it.
        Assert.Equal(["swap", "weld-compound"], verdicts.Select(v => v.Lane));
    }

    [Fact]
    public void Swap_lane_rules_seeds_articles_digits_and_common_words()
    {
        var corpus = Corpus("order more stationery supplies now");
        Assert.Equal("dig the hole deeper", Adjudicated("dig the whole deeper", corpus, [("whole", "hole")]));   // a seed needs no context
        // With whole→hole and hole→whole both taught, the text stays as heard.
        Assert.Equal("dig the whole deeper", Adjudicated("dig the whole deeper", corpus, [("whole", "hole"), ("hole", "whole")]));
        Assert.Equal("put it there", Adjudicated("put it there their", corpus, [("their", "there")]));   // the echo takes both
        // Four sightings of "more stationery" are enough to swap on context alone, with no seed.
        var four = Corpus("more stationery", "more stationery", "more stationery", "more stationery");
        Assert.Equal("buy more stationery", Adjudicated("buy more stationary", four));
        Assert.Equal("buy more stationary 5", Adjudicated("buy more stationary 5", four));   // a digit beside it walls it
        Assert.Equal("buy more, stationary", Adjudicated("buy more, stationary", four));     // no context across a comma
        // Two common words never swap on context alone.
        var common = Corpus("we need to meet at noon", "we need to meet at noon", "we need to meet at noon");
        Assert.Equal("we need to meat at noon", Adjudicated("we need to meat at noon", common));
    }

    [Fact]
    public void Weld_lane_joins_on_prior_use_but_not_a_plain_concatenation()
    {
        // Five sightings each make Marcus and Jackson established words for the weld lane.
        var corpus = Corpus("Marcus called", "Marcus called", "Marcus called", "Marcus called", "Marcus called",
            "Jackson called", "Jackson called", "Jackson called", "Jackson called", "Jackson called");
        // "mark us" welds into "Marcus", a spelling the parts alone do not produce.
        Assert.Equal("ask Marcus today", Adjudicated("ask mark us today", corpus));
        Assert.Equal("ask jack son today", Adjudicated("ask jack son today", corpus));   // "jack"+"son" is just the parts joined
        Assert.Equal("ask mark, us today", Adjudicated("ask mark, us today", corpus));   // never across punctuation
        // "full" + "ly" gives "fullly", and collapsing the tripled l yields "fully", so the pair
        // counts as a plain concatenation.
        Assert.True(InflectionAdjudicator.CollapsedConcatenation("full", "ly", "fully"));
    }

    [Fact]
    public void Later_lanes_learned_token_oov_relevance_and_acronym()
    {
        // Kubernetes appears three times and AWS three times; these counts gate the oov and
        // acronym lanes below.
        var corpus = Corpus("Deploy to Kubernetes", "Kubernetes is up", "Kubernetes again", "AWS bill", "AWS bill", "AWS bill");
        // Learned token: a near form of a taught token takes the taught casing, possessive carried over.
        Assert.Equal("Airwallex's card", Adjudicated("Airwalax's card", corpus, [("Airwalex", "Airwallex")]));
        // Out of vocabulary: one edit from a sound-alike word the user says at least 3 times.
        var (text, verdicts) = InflectionAdjudicator.Adjudicate("Deploy to Kubernetis", corpus);
        // "Kubernetis" is one edit from "Kubernetes", and only one verdict, from the oov lane,
        // results.
        Assert.Equal(("Deploy to Kubernetes", "oov"), (text, Assert.Single(verdicts).Lane));
        // Relevance: an established name of the same consonant shape, counted from the ledger.
        InflectionAdjudicator.EstablishedTargets = new Dictionary<string, string> { ["airwallex"] = "Airwallex" };
        // With "airwallex" established and seen four times in the ledger, "Erwollix" is rewritten.
        InflectionAdjudicator.LedgerUseCount = new Dictionary<string, int> { ["airwallex"] = 4 };
        Assert.Equal("pay with Airwallex", Adjudicated("pay with Erwollix", corpus));
        // Once the checker knows "Erwollix" as a word, the relevance rewrite no longer happens.
        InflectionAdjudicator.KnownToChecker = w => w == "Erwollix";
        Assert.Equal("pay with Erwollix", Adjudicated("pay with Erwollix", corpus));
        // A taught acronym: after "an" the swap lane declines the seed, the token lane still lands it.
        Assert.Equal("an AWS bucket", Adjudicated("an AWX bucket", corpus, [("AWX", "AWS")]));

        // Dropping the r in "parts", or swapping b for p, still sounds alike. Changing both b→p
        // and t→d does not.
        Assert.True(InflectionAdjudicator.SoundsAlike("parts", "pats"));
        Assert.True(InflectionAdjudicator.SoundsAlike("bat", "pat"));
        Assert.False(InflectionAdjudicator.SoundsAlike("bat", "pad"));
        // The match ignores case, and "Airwalax" meets the eight-letter minimum.
        Assert.True(InflectionAdjudicator.SameBreathToken("Airwalax", "airwalex"));
        Assert.False(InflectionAdjudicator.SameBreathToken("walax", "walex"));   // under 8 letters
    }

    [Fact]
    public void Personal_corpus_counts_words_pairs_acronyms_forms_and_casing()
    {
        var corpus = PersonalCorpus.Build(["Paris is nice. I met Paris people in 2024 today", "paris NASA"],
            new HashSet<string> { "is nice" });
        // Unigram ignores case: the two "Paris" and one "paris" give 3.
        Assert.Equal(3, corpus.Unigram("PARIS"));
        Assert.Equal(0, corpus.Bigram("in", "today"));          // no pair across a number
        // "Paris is" is one of the pairs counted within a sentence.
        Assert.Equal(1, corpus.Bigram("Paris", "is"));
        // The display form is the capitalised spelling the user used.
        Assert.Equal("Paris", corpus.DisplayForm("paris"));
        // Acronyms are keyed in their uppercase form, and a lowercase query counts nothing.
        Assert.Equal(("NASA", 1, 0), (corpus.Acronyms.Keys.Single(), corpus.AcronymCount("NASA"), corpus.AcronymCount("nasa")));
        Assert.Equal((1, 0), (corpus.CappedCount("paris"), corpus.LowercaseCount("paris")));   // sentence starts don't count
        // "Paris" stands left of the phrase "is nice" once, and "I", lowercased, stands right of
        // it once.
        Assert.Equal((1, 1), (corpus.PhraseLeftCount("paris", "is nice"), corpus.PhraseRightCount("is nice", "i")));
        Assert.Equal(0, corpus.PhraseLeftCount("i", "met paris"));   // not a map phrase
        Assert.Equal("nice", PersonalCorpus.Build(["Nice", "nice", "x Nice", "x nice"]).DisplayForm("NICE"));   // a tie goes lowercase
    }

    [Fact]
    public void Dictionary_exact_pass_takes_longer_phrases_first_and_honours_gates()
    {
        List<DictionaryEntry> dictionary =
        [
            new() { Spoken = "sila", Replacement = "Sila" },
            new() { Spoken = "sila tix", Replacement = "CylaTix" },
            new() { Spoken = "page", Replacement = "p.", Gate = "beforeNumber" },
            new() { Spoken = "dollar five", Replacement = "$5" },
            new() { Spoken = "off", Replacement = "OFF", Enabled = false },
        ];
        // "sila tix" wins over "sila" as the longer phrase. The beforeNumber gate rewrites "page"
        // only before a digit, not before "twenty-one" or mid-sentence. The disabled "off" entry
        // is ignored, and the two-word "dollar five" becomes "$5".
        Assert.Equal("Open CylaTix at p. 5, p. twenty-one, the page is off; $5",
            FuzzyDictionary.Apply("Open sila tix at page 5, page twenty-one, the page is off; dollar five", dictionary));
    }

    [Fact]
    public void Dictionary_fuzzy_pass_rewrites_near_misses_but_guards_words_and_addresses()
    {
        List<DictionaryEntry> Entries(params (string, string)[] e) => e.Select(p => new DictionaryEntry { Spoken = p.Item1, Replacement = p.Item2 }).ToList();
        var kube = Entries(("kubernetes", "Kubernetes"));
        // One edit off, and the comma after it is kept.
        Assert.Equal("deploy to Kubernetes, today", FuzzyDictionary.Apply("deploy to kubernetis, today", kube));
        // An entry whose spoken form is a misspelling does not turn a correct word into it, and
        // "Today" after the period keeps its capital.
        Assert.Equal("deploy to kubernetes. Today", FuzzyDictionary.Apply("deploy to kubernetes. Today", Entries(("kubernetis", "kubernetes"))));
        Assert.Equal("the postmen came", FuzzyDictionary.Apply("the postmen came", Entries(("postman", "Postman"))));   // an English word
        // "pastman" is not a word, so it is rewritten; "postmen" is left as it is.
        Assert.Equal("the Postman came", FuzzyDictionary.Apply("the pastman came", Entries(("postman", "Postman"))));
        // A self-mapping entry ("postgres" as itself) is preferred, not address-only.
        Assert.Equal("use postgres now", FuzzyDictionary.Apply("use postgrez now", Entries(("postgres", "postgres"))));
        // Two entries reaching one result are address-only: rewritten inside a host, never in prose.
        var navigate = Entries(("navigate", "Navigate"), ("navi gate", "Navigate"));
        Assert.Equal("navigete is here", FuzzyDictionary.Apply("navigete is here", navigate));
        Assert.Equal("go to navigate.com", FuzzyDictionary.Apply("go to navigete.com", navigate));
        Assert.Equal("see site.com today", FuzzyDictionary.Apply("see site com today", Entries(("site", "site.com"))));   // tail collapse
        // The unigram count is 0 and the pair counts are (a,b)=12 and (b,c)=3. The result is 3,
        // the smaller pair count.
        Assert.Equal(3, FuzzyDictionary.PhraseUseCount("a b c", _ => 0, (x, y) => x == "a" ? 12 : 3));
    }

    [Fact]
    public void A_watched_field_yields_the_users_correction_once()
    {
        // As the watch runner reads the field on its schedule.
        Assert.Equal([5, 12, 50, 300], CorrectionWatch.Schedule(600));
        Assert.Equal([5, 12, 600], CorrectionWatch.Schedule(100_000));
        const string pasted = "send the file to john tomorrow";
        // The pasted text is found inside the longer field with one word changed. The capture is
        // (heard "john", corrected "Jon", one occurrence), and the read is final, not transient.
        var (capture, transient, delivered) = CorrectionWatch.ProcessRead(pasted, "Hi, send the file to Jon tomorrow thanks", []);
        Assert.Equal<(string, string, int)?>(("john", "Jon", 1), capture);
        Assert.False(transient);
        // Passing back what was delivered keeps the same correction from being captured twice.
        Assert.Null(CorrectionWatch.ProcessRead(pasted, "Hi, send the file to Jon tomorrow thanks", delivered).capture);
        foreach (var field in new[] { "", "something else entirely" })   // emptied, or the paste is gone: read again later
        {
            var read = CorrectionWatch.ProcessRead(pasted, field, []);
            Assert.True(read.capture is null && read.transient);
        }
        // Both occurrences of "sam" changed the same way, so the count is 2.
        Assert.Equal<(string, string, int)?>(("sam", "Sam", 2), CorrectionWatch.ProcessRead("ping sam then ping sam again", "ping Sam then ping Sam again", []).capture);
    }

    [Fact]
    public void Correction_learner_refuses_common_word_rewrites_and_long_edits()
    {
        // Rewrites involving common words, and long rewordings, yield nothing.
        Assert.Null(CorrectionLearner.Detect("let me know where it is", "let me know what it was"));   // the where/sweater trap
        Assert.Null(CorrectionLearner.Detect("we should go to the park today", "we should visit a big green park today"));
        Assert.Null(CorrectionLearner.Detect("hello there", "hello there friend"));   // still there: nothing fixed
        // A single misspelled word corrected in place is detected as (heard, corrected).
        Assert.Equal<(string, string)?>(("kubernetis", "Kubernetes"), CorrectionLearner.Detect("deploy kubernetis now", "deploy Kubernetes now"));
        // Sound-alike words are "phonetic", a word replaced by its inflected form is a "swap", and
        // a corrected spelling is "vocabulary".
        Assert.Equal("phonetic", CorrectionLearner.Classify("their", "there"));
        Assert.Equal("swap", CorrectionLearner.Classify("go", "went"));
        Assert.Equal("vocabulary", CorrectionLearner.Classify("kubernetis", "Kubernetes"));
    }

    [Fact]
    public void Corrections_go_to_the_voice_profile_only_when_they_sound_alike()
    {
        // Sound-alike single words, and a phrase where the changed word still sounds like its fix,
        // go to the voice profile. Unrelated or merely added words go to dictionary candidates.
        Assert.Equal("voice-profile", VoiceProfileLedger.Destination("their", "there"));
        Assert.Equal("voice-profile", VoiceProfileLedger.Destination("bat", "bad"));
        Assert.Equal("voice-profile", VoiceProfileLedger.Destination("my wallex card", "my Airwallex card"));
        Assert.Equal("dictionary-candidates", VoiceProfileLedger.Destination("cat", "dog"));
        Assert.Equal("dictionary-candidates", VoiceProfileLedger.Destination("red cat", "big dog"));   // nothing shared
        Assert.Equal("dictionary-candidates", VoiceProfileLedger.Destination("the cat", "the cat sat"));   // only added
    }

    [Fact]
    public void Ledger_arming_editing_and_the_cycle_law()
    {
        VoicePair P(string h, string c, int sightings, double? ceiling = null) =>
            new() { Heard = h, Corrected = c, EnrollmentSightings = sightings, HeardConfidenceCeiling = ceiling };
        // Two sightings arm a pair, while one sighting arms only with a heard confidence ceiling
        // of 0.4. Seeing the heard word correct twice, a common heard word, or a withdrawn
        // enrollment each keep a pair unarmed.
        Assert.True(VoiceProfileLedger.EnrollmentArms(P("wallex", "Airwallex", 2)));
        Assert.False(VoiceProfileLedger.EnrollmentArms(P("kubernetis", "kubernetes", 1)));
        Assert.True(VoiceProfileLedger.EnrollmentArms(P("kubernetis", "kubernetes", 1, 0.4)));
        Assert.False(VoiceProfileLedger.EnrollmentArms(new() { Heard = "wallex", Corrected = "Airwallex", EnrollmentSightings = 2, HeardSeenCorrect = 2 }));
        Assert.False(VoiceProfileLedger.EnrollmentArms(P("the", "thee", 3)));   // a common heard word
        Assert.False(VoiceProfileLedger.EnrollmentArms(new() { Heard = "wallex", Corrected = "Airwallex", EnrollmentSightings = 2, EnrollmentWithdrawn = true }));

        var at = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The first correction records pace→paste with evidence 2, and the second records
        // paced→paste with evidence 1.
        var pairs = VoiceProfileLedger.RecordCorrection([], "pace", "paste", 2, at).Pairs;
        pairs = VoiceProfileLedger.RecordCorrection(pairs, "paced", "paste", 1, at.AddDays(1)).Pairs;
        // Editing paced→paste into "Pace"→paste lowercases the id to pace→paste and merges it with
        // that pair. Evidence becomes 2 + 1 = 3, and LastSeen takes the later sighting.
        var (merged, block) = VoiceProfileLedger.Editing(pairs, "paced→paste", "Pace", "paste");
        Assert.Null(block);
        Assert.Equal(("pace→paste", 3, "2026-01-02T00:00:00Z"), (Assert.Single(merged).Id, merged[0].EvidenceCount, merged[0].LastSeen));
        // Editing a pair into a grammar homophone is blocked, and so is editing an id that does
        // not exist.
        Assert.NotNull(VoiceProfileLedger.Editing(pairs, "pace→paste", "your", "you're").Block);
        Assert.NotNull(VoiceProfileLedger.Editing(pairs, "gone→x", "a", "b").Block);

        // Recording the reverse of an existing pair triggers the cycle law. The pair drops from 3
        // to 2 evidence and gains one misfire.
        var (dialed, law) = VoiceProfileLedger.RecordCorrection(merged, "paste", "pace", 1, at);   // the reverse exists
        Assert.StartsWith("cycle-law", law);
        Assert.Equal((2, 1), (Assert.Single(dialed).EvidenceCount, dialed[0].MisfireCount));
        Assert.Equal("grammar homophone: never a pair", VoiceProfileLedger.RecordCorrection([], "its", "it's", 1, at).Block);
    }
}
