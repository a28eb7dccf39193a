/*
 * Checks the text-shaping helpers by calling their statics on literal inputs and comparing against
 * exact expected strings, so any change in spacing, newlines, capitals or punctuation fails a
 * test. The facts cover DocFormatter's letter and list layouts, CursorContext's caret rules,
 * AcronymLexicon, ThaiHonorifics, WordCounter, TranslationMask and TranslationGate, mixed-language
 * labelling and routing, and ChipMenuLogic's click decisions. Tests in the AppState collection do
 * not run in parallel with one another, because they share process-wide environment variables.
 */
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>Shaping the text for where it lands: document shapes, the caret's context, acronyms,
/// Thai titles, word counts, translation masking and language routing. The formatter logs through
/// DiagLog, so the app folder is a temporary one.</summary>
[Collection("AppState")]
public sealed class FormattingTests
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so every test gets a fresh temp folder. The
    /// variable is process-wide, and this class never clears it.
    /// </summary>
    public FormattingTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cylatix-format-").FullName);

    [Fact]
    public void Format_lays_out_a_dictated_letter()
    {
        // Traced: "deer john" becomes "Dear John,", the subject line is capitalised and loses its
        // period, each sentence becomes its own paragraph, and the sign-off splits into "Best
        // regards," plus the name on the next line.
        var text = DocFormatter.Format("subject: lunch plans. deer john, can we meet at noon? best regards, Anna", out bool applied);
        Assert.True(applied);
        Assert.Equal("Subject: Lunch plans\n\nDear John,\n\nCan we meet at noon?\n\nBest regards,\nAnna", text);
    }

    [Fact]
    public void Format_rules_numbered_and_bulleted_lists_need_their_cues_and_keep_every_word()
    {
        // "First", "Then" and "Finally" each open one numbered item. The opening sentence stays as
        // the lead-in, and every spoken word survives.
        Assert.Equal("Here is the plan.\n\n1. Buy milk.\n2. Call Sam.\n3. Lock up.",
            DocFormatter.Format("Here is the plan. First, buy milk. Then call Sam. Finally, lock up.", out _));
        // Without the anchoring "First", the Then/Finally cues alone build no list, so the text
        // comes back unchanged and applied is false.
        const string noAnchor = "Then call Sam. Finally, lock up.";
        Assert.Equal(noAnchor, DocFormatter.Format(noAnchor, out bool applied));
        Assert.False(applied);
        // A "need to buy" lead followed by a comma-and-"and" series becomes bullets: the lead
        // gains a colon, each item is capitalised, and the final period is dropped.
        Assert.Equal("We need to buy:\n\n• Eggs\n• Milk\n• Bread\n• Butter",
            DocFormatter.Format("We need to buy eggs, milk, bread and butter.", out _));
        // A short clause after the items is no item, even under a weak cue's four-word cap.
        const string trailingClause = "We need eggs, milk, bread, which is cheap.";
        Assert.Equal(trailingClause, DocFormatter.Format(trailingClause, out _));
        // The output check accepts a layout that keeps every spoken word even when its case and
        // marks change, and rejects one that loses "milk".
        Assert.True(DocFormatter.DeterministicOutputSafe("buy eggs and milk", "Buy:\n• Eggs\n• Milk"));
        Assert.False(DocFormatter.DeterministicOutputSafe("buy eggs and milk", "Buy:\n• Eggs"));
        // Numbering that the speech never cued is demoted to bullets. Once "first ... then" was
        // spoken, the numbered list stays.
        Assert.Equal("• Eggs\n• Milk", DocFormatter.DemoteUnspokenNumbering("eggs milk", "1. Eggs\n2. Milk"));
        Assert.Equal("1. Eggs\n2. Milk", DocFormatter.DemoteUnspokenNumbering("first eggs then milk", "1. Eggs\n2. Milk"));
    }

    [Fact]
    public void Caret_context_sets_case_spacing_and_the_closing_period()
    {
        // As the inserter calls it with the field's text either side of the caret.
        Assert.Equal(" this is a longer sentence here", CursorContext.Adjust("This is a longer sentence here.", "and I said", " so", false, null));
        // After "Ok." the insert is a new sentence, so it keeps its capital and loses its period.
        // A leading space is added, plus a trailing one because "Next" follows.
        Assert.Equal(" All done ", CursorContext.Adjust("all done.", "Ok.", "Next", false, null));
        // Preceding text that ends with a quoted "Stop." and a space counts as a sentence end. The
        // capital stays, no space is added, and the closing period goes.
        Assert.Equal("See you soon", CursorContext.Adjust("see you soon.", "He said \"Stop.\" ", null, false, null));
        // After a newline the text is inserted exactly as given, lowercase and with its period.
        Assert.Equal("hello.", CursorContext.Adjust("hello.", "Line\n", null, false, null));
        // With no text on either side, the true flag drops the closing period. A non-null last
        // argument ("leave a comment") keeps it.
        Assert.Equal("cats", CursorContext.Adjust("cats.", null, null, true, null));
        Assert.Equal("cats.", CursorContext.Adjust("cats.", null, null, true, "leave a comment"));
    }

    [Fact]
    public void Caret_rules_for_capitals_and_colliding_enders()
    {
        // A capital is kept mid-sentence for the pronoun I, for an inner-capital word like iPhone,
        // and for a run of capitalised words. It is not kept for "The Beatles", or for "Paris"
        // followed by lowercase words.
        Assert.True(CursorContext.KeepsCapitalMidSentence("I think so"));
        Assert.True(CursorContext.KeepsCapitalMidSentence("iPhone works"));
        Assert.True(CursorContext.KeepsCapitalMidSentence("New York is big"));
        Assert.False(CursorContext.KeepsCapitalMidSentence("The Beatles"));
        Assert.False(CursorContext.KeepsCapitalMidSentence("Paris I think"));
        // When the field's ender and the inserted one collide, "Hello?" followed by "!" loses its
        // "?". A following ", then" is no ender, so the "?" stays.
        Assert.Equal("Hello", CursorContext.DropCollidingEnder("Hello?", "!"));
        Assert.Equal("Hello?", CursorContext.DropCollidingEnder("Hello?", ", then"));
    }

    [Fact]
    public void Acronyms_take_their_written_form_and_spelled_letters_glue()
    {
        // Known acronyms are uppercased wherever they stand alone in the sentence.
        Assert.Equal("the API returns JSON over HTTPS", AcronymLexicon.Apply("the api returns json over https"));
        // Spaced capitals and spoken letter names both glue into one acronym.
        Assert.Equal("HTTP and HTTP", AcronymLexicon.Apply("H T T P and aitch tee tee pee"));
        // A spoken number before a letter joins it as digits ("two D" becomes "2D").
        Assert.Equal("a 2D map of the UK", AcronymLexicon.Apply("a two D map of the uk"));
        // "ram" stays lowercase here, "cad" after an amount becomes CAD, and "api" inside a host
        // name is left alone.
        Assert.Equal("add ram, pay 10 CAD at api.example.com", AcronymLexicon.Apply("add ram, pay 10 cad at api.example.com"));
        // Spaced and hyphenated letters glue together, and "DONT" takes its apostrophe.
        Assert.Equal("DON'T", AcronymLexicon.Apply("D O-N-T"));
        // The letter rules turn "C you" at the start into "See you", keep "option C", and reduce
        // "letter b" to "B".
        Assert.Equal("See you at the Y axis, pick option C or B", AcronymLexicon.LetterRules("C you at the Y axis, pick option C or letter b"));
    }

    [Fact]
    public void Thai_titles_are_written_in_house_style()
    {
        // As the controller runs it for the Thailand pack, without timings.
        var outcome = ThaiHonorifics.Apply("I met kun somchai and P Nok today, khun said hi");
        // "kun" and "khun" both become "Khun", "P Nok" becomes "P'Nok", and the names that follow
        // a title are capitalised.
        Assert.Equal("I met Khun Somchai and P'Nok today, Khun said hi", outcome.Text);
        // Names come back lowercased, one per person; the sort here only makes the order stable
        // for the comparison.
        Assert.Equal(["nok", "somchai"], outcome.Names.Order());

        Assert.Equal("A P Nok", ThaiHonorifics.Apply("A P Nok").Text);   // after a single capital the P is a letter
        // The timings are (word, start, end) in seconds. A 0.1 s gap after "P" counts as a pause,
        // so the title form is written.
        Assert.Equal("P'Nok", ThaiHonorifics.Apply("P nok", [("P", 0, 0.2), ("nok", 0.3, 0.5)]).Text);   // a slight pause
        // A 0.05 s gap is too quick. The text is left as heard, and a single note explains that
        // the P stands as spoken.
        var quick = ThaiHonorifics.Apply("P nok", [("P", 0, 0.2), ("nok", 0.25, 0.5)]);
        Assert.Equal("P nok", quick.Text);
        Assert.Contains("stands", Assert.Single(quick.Notes));
        // A bare title followed by a period is styled without producing any note.
        Assert.Empty(ThaiHonorifics.Apply("Khun.").Notes);
    }

    [Fact]
    public void Words_are_counted_per_cjk_character_and_per_spaced_word()
    {
        // "OK" counts as one word, and each CJK character counts as one more: 1 + 2 = 3.
        Assert.Equal(3, WordCounter.Count("OK了吗"));
        // Hello, how, are, you make 4, and the two characters 世 and 界 make 2 more. The commas and
        // the full-width "！" add nothing, giving 6.
        Assert.Equal(6, WordCounter.Count("Hello, 世界！ how are you"));
        Assert.Equal(0, WordCounter.Count("  \n "));
        // Text cut mid-pair: an unpaired surrogate is copied through as a character.
        Assert.Equal(2, WordCounter.Count("cut mid\uD83D"));
        // A lone low surrogate attached to "low" adds no word of its own, so the count stays at 2.
        Assert.Equal(2, WordCounter.Count("stray \uDE00low"));
        // Likewise, a lone high surrogate before "x" stays part of that word: x and y make 2.
        Assert.Equal(2, WordCounter.Count("\uD83Dx y"));
    }

    [Fact]
    public void Translation_masks_values_and_names_and_restores_them_or_refuses()
    {
        // Masked in order of appearance: the email, the model name, the number 3.5, the phone
        // number, and the dictionary name "Fable Flow". The self-mapping "may" entry is an
        // ordinary word here, so it is left unmasked.
        var masked = TranslationMask.Mask("Email ann@x.com about GPT-4, 3.5 km, may call 555-1234. Fable Flow.",
            [new() { Spoken = "fable flow", Replacement = "Fable Flow" }, new() { Spoken = "may", Replacement = "may" }]);
        Assert.Equal("Email ⟦1⟧ about ⟦2⟧, ⟦3⟧ km, may call ⟦4⟧. ⟦5⟧.", masked.Text);
        Assert.Equal(["ann@x.com", "GPT-4", "3.5", "555-1234", "Fable Flow"], masked.Tokens.Select(t => t.Original));
        // Restore accepts a full-width digit and spaces inside the brackets, and puts each
        // original back in its slot.
        Assert.Equal("Correo ann@x.com sobre GPT-4, 3.5 km, llama 555-1234. Fable Flow.",
            TranslationMask.Restore("Correo ⟦１⟧ sobre ⟦ 2 ⟧, ⟦3⟧ km, llama ⟦4⟧. ⟦5⟧.", masked));
        // When a placeholder is missing (⟦4⟧ here), Restore returns null rather than partial text.
        Assert.Null(TranslationMask.Restore("Correo ⟦1⟧ sobre ⟦2⟧, ⟦3⟧ km. ⟦5⟧.", masked));

        // Translation applies only when the target differs in language or script. en vs en-US, and
        // zh-Hant vs zh_tw, are the same; zh-Hans vs zh-TW is not. An empty side never applies.
        Assert.False(TranslationGate.Applies(true, "en", "en-US"));
        Assert.False(TranslationGate.Applies(true, "zh-Hant", "zh_tw"));
        Assert.True(TranslationGate.Applies(true, "zh-Hans", "zh-TW"));
        Assert.False(TranslationGate.Applies(true, "", "en-US"));
        // yue-HK shows the badge ZHT, and ja-JP shows the symbol 日.
        Assert.Equal(("ZHT", "日"), (TranslationGate.BadgeCode("yue-HK"), TranslationGate.NativeSymbol("ja-JP")));
    }

    [Fact]
    public void Mixed_language_segments_are_labelled_and_cleaned_under_their_own_locale()
    {
        // As the controller tags each segment, then picks the locale it is cleaned under.
        Assert.Equal("zh-CN", MixedLanguageRouting.CleaningLocaleID(MixedLanguageRouting.LanguageLabel("今天我们开会", "en"), "en", "en-GB"));
        // A segment labelled en is cleaned under the user's own English locale, en-GB.
        Assert.Equal("en-GB", MixedLanguageRouting.CleaningLocaleID(MixedLanguageRouting.LanguageLabel("hello team", "en"), "en", "en-GB"));
        // Kana marks Japanese even when the base language is zh, and Hangul marks Korean.
        Assert.Equal("ja", MixedLanguageRouting.LanguageLabel("こんにちは世界", "zh"));
        Assert.Equal("ko", MixedLanguageRouting.LanguageLabel("안녕하세요", "en"));
        // Latin text under a zh base is labelled en. Mixed text under a yue base keeps yue.
        Assert.Equal("en", MixedLanguageRouting.LanguageLabel("hello team", "zh"));
        Assert.Equal("yue", MixedLanguageRouting.LanguageLabel("今天 ok", "yue"));
        // Normalize fixes case, so "DE-de" becomes de-DE; an unknown code falls back to en-US.
        // CleanerCode reduces pt-PT to pt.
        Assert.Equal(("de-DE", "en-US", "pt"), (Languages.Normalize("DE-de"), Languages.Normalize("xx-XX"), Languages.CleanerCode("pt-PT")));
    }

    [Fact]
    public void Routing_and_mixing_rules_vote_by_script()
    {
        // Sixteen Latin letters beside two CJK characters route to the English ear; fifteen do
        // not.
        Assert.True(MixedLanguageRouting.ShouldRouteToEnglishEar("abcdefghabcdefgh 我们"));
        Assert.False(MixedLanguageRouting.ShouldRouteToEnglishEar("abcdefghabcdefg 我们"));
        // Here five English words win, four lose, and any CJK in the English result loses.
        Assert.True(MixedLanguageRouting.EnglishEarWins("a b c d e f g h i", "one two three four five"));
        Assert.False(MixedLanguageRouting.EnglishEarWins("a b c d e f g h i", "one two three four"));
        Assert.False(MixedLanguageRouting.EnglishEarWins("a b", "one 我们"));
        Assert.True(MixedLanguageRouting.CjkEarWins("我们好 ok"));

        // At confidence 0.9, a single Latin word loses to the CJK alternative, while two words
        // keep Latin. At 0.5, even two words give way.
        Assert.Equal(LanguageMixing.Family.Cjk, LanguageMixing.ClassifyWindow("hello", 0.9f, "我们今天开会"));
        Assert.Equal(LanguageMixing.Family.Latin, LanguageMixing.ClassifyWindow("hello there", 0.9f, "我们今天开会"));
        Assert.Equal(LanguageMixing.Family.Cjk, LanguageMixing.ClassifyWindow("hello there", 0.5f, "我们今天开会"));
        // With no confidence and no alternative, two words classify as Latin, and one short word
        // gives null.
        Assert.Equal(LanguageMixing.Family.Latin, LanguageMixing.ClassifyWindow("hello there", null, null));
        Assert.Null(LanguageMixing.ClassifyWindow("hi", null, null));
        const LanguageMixing.Family L = LanguageMixing.Family.Latin, C = LanguageMixing.Family.Cjk;
        // One CJK window with one null gives CJK. With two nulls the fallback L wins, as it does
        // on a one-to-one tie. A two-to-one majority for CJK wins.
        Assert.Equal(C, LanguageMixing.SegmentFamily([C, null], L));
        Assert.Equal(L, LanguageMixing.SegmentFamily([C, null, null], L));
        Assert.Equal(C, LanguageMixing.SegmentFamily([C, C, L], L));
        Assert.Equal(L, LanguageMixing.SegmentFamily([C, L], L));
        Assert.Equal("ja", LanguageMixing.WindowLabel(C, "こんにちは", "en"));
    }

    [Fact]
    public void Chip_menu_toggles_swaps_and_lets_its_own_surface_through()
    {
        var chip = ChipMenuLogic.Region.Chip;
        // With nothing open, clicking a chip opens it and any click outside passes through. With
        // "a" open, clicking "a" closes it, clicking "b" swaps, a click on the menu passes
        // through, and a click elsewhere on the pill closes.
        Assert.Equal(ChipMenuLogic.MenuAction.Open("a"), ChipMenuLogic.OnClick(null, chip("a")));
        Assert.Equal(ChipMenuLogic.MenuAction.PassThrough, ChipMenuLogic.OnClick(null, ChipMenuLogic.Region.Outside));
        Assert.Equal(ChipMenuLogic.MenuAction.Close, ChipMenuLogic.OnClick("a", chip("a")));
        Assert.Equal(ChipMenuLogic.MenuAction.CloseThenOpen("b"), ChipMenuLogic.OnClick("a", chip("b")));
        Assert.Equal(ChipMenuLogic.MenuAction.PassThrough, ChipMenuLogic.OnClick("a", ChipMenuLogic.Region.MenuSurface));
        Assert.Equal(ChipMenuLogic.MenuAction.Close, ChipMenuLogic.OnClick("a", ChipMenuLogic.Region.PillElsewhere));
        // Any open menu, even one with an empty id, takes the Escape key; with none open, Escape
        // is not taken.
        Assert.True(ChipMenuLogic.ConsumesEscape(""));
        Assert.False(ChipMenuLogic.ConsumesEscape(null));
        // Anchored at its bottom-left, opening upward: the menu plus its padding, no more.
        Assert.Equal((76.0, 276.0, 248.0, 148.0), ChipMenuLogic.MenuZone(100, 400, 200, 100));
    }
}
