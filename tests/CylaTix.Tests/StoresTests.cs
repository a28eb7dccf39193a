/*
 * Each test points the program's storage at a fresh temporary folder, works a store through its
 * public calls, and then reads or plants the raw files through PathOf to check what reached disk.
 * Several tests write truncated or locked files first, imitating another process caught mid-write,
 * and then check that the next save leaves those bytes untouched. The AppState collection keeps
 * these tests from running in parallel with the other classes that use the same process-wide
 * stores, such as VoiceProfileStoreWin.Pairs, WinSettings and UiaLaneMemoryStore.Shared.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using CylaTix.App;
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>What the program keeps on disk under AppPaths (a temporary folder here): the crash
/// journal, history, settings, the user dictionary and the UIA lane memory.</summary>
[Collection("AppState")]
public sealed class StoresTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own uniquely named folder
    /// through this variable, the one the class summary relies on to move AppPaths into a temporary
    /// folder.
    /// </summary>
    public StoresTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cylatix-stores-").FullName);

    /// <summary>
    /// This reads AppPaths.Root on every call, so it follows the folder that the current test's
    /// constructor set.
    /// </summary>
    private static string PathOf(string name) => Path.Combine(AppPaths.Root, name);

    [Fact]
    public void A_clip_deleted_with_its_entry_or_pruned_off_the_ring_takes_its_karaoke_sidecar()
    {
        // The stem plus a dot matches both the clip and its .karaoke.json sidecar, so an empty
        // result means neither file is left.
        string[] Left(string stem) => Directory.GetFiles(PathOf("diagnostics"), stem + ".*");
        // Keep returns the new clip's stem. The ! asserts it is not null, since the sidecar and
        // delete calls need it.
        var deleted = DiagnosticAudioStore.Keep(new float[160], "hello")!;
        File.WriteAllText(DiagnosticAudioStore.SidecarPath(deleted), "[]");
        DiagnosticAudioStore.Delete(deleted);
        Assert.Empty(Left(deleted));

        // 30 older clips, then one more Keep: the ring drops the oldest, sidecar included.
        for (int i = 0; i < 30; i++)
        {
            // Stems dated 2000-01-01 sort before any stem Keep makes now, so these are the oldest
            // clips and -000 is the oldest of them.
            string stem = $"dictation_20000101-000000-{i:000}";
            // The 44 zero bytes only need to exist; nothing reads them as audio.
            File.WriteAllBytes(DiagnosticAudioStore.WavPath(stem), new byte[44]);
            File.WriteAllText(DiagnosticAudioStore.SidecarPath(stem), "[]");
        }
        DiagnosticAudioStore.Keep(new float[160], "hello");
        // Together with the next assertion, this shows the cap: 30 planted stems plus the new one
        // make 31, only -000 goes, and -001 stays, so the ring holds 30.
        Assert.Empty(Left("dictation_20000101-000000-000"));
        // The predicate overload demands exactly one file ending in .karaoke.json, so the
        // surviving clip still has its sidecar.
        Assert.Single(Left("dictation_20000101-000000-001"), f => f.EndsWith(".karaoke.json"));
    }

    [Fact]
    public void A_journal_left_in_flight_is_found_and_read_back_at_16_kHz()
    {
        // Begin takes a locale and the capture rate, here 48 kHz, and can return null, hence the
        // !.
        var done = CrashJournal.Begin("en-US", 48000)!;
        done.Ingest(new float[4800]);
        done.Complete("delivered");
        // Complete removes the journal's folder, so a delivered dictation leaves nothing to
        // recover.
        Assert.Empty(Directory.GetDirectories(CrashJournal.Folder));

        // The second journal is never completed. It is the one that must come back as pending.
        var journal = CrashJournal.Begin("de-DE", 48000)!;
        // These 4800 samples are 0.1 s at 48 kHz, at a constant level of 0.5 so the resampled
        // value can be checked below.
        journal.Ingest(Enumerable.Repeat(0.5f, 4800).ToArray());
        // The span 0 to 1600 covers the same 0.1 s counted at 16 kHz, the rate ReadAudio16k
        // returns.
        journal.Append(new CrashJournal.Line { Start = 0, End = 1600, Text = "hallo", Lang = "de" });
        Assert.Empty(CrashJournal.PendingJournals());   // the open journal is not offered
        // RescueOnExit closes the journal but leaves it on disk, which turns it into a pending
        // journal.
        journal.RescueOnExit("quit");
        // A folder with no meta file stands for a journal that died before it wrote its metadata.
        Directory.CreateDirectory(Path.Combine(CrashJournal.Folder, "inflight-no-meta"));

        // Single proves that the meta-less stub is not offered; the last assertion shows
        // PendingJournals also removes it.
        var pending = Assert.Single(CrashJournal.PendingJournals());   // the stub without meta is purged
        // AudioSampleCount counts samples at the recorded rate: 4800 at 48 kHz, not the 1600 after
        // resampling.
        Assert.Equal(("de-DE", 4800, "hallo"), (pending.Meta.LocaleID, pending.AudioSampleCount, pending.Lines.Single().Text));
        var audio = CrashJournal.ReadAudio16k(pending)!;
        // 4800 × 16000 / 48000 = 1600.
        Assert.Equal(1600, audio.Length);
        // A constant input should stay constant after resampling, so the middle sample is still
        // 0.5 to three places.
        Assert.Equal(0.5f, audio[800], 3);
        Assert.False(Directory.Exists(Path.Combine(CrashJournal.Folder, "inflight-no-meta")));
    }

    [Fact]
    public void Recovery_assembles_segments_then_chained_windows_then_the_tail()
    {
        // The lines are out of order on purpose, so AssembleParts has to order them by their start
        // itself.
        List<CrashJournal.Line> lines =
        [
            new() { Kind = "window", Start = 240000, End = 400000, Text = "friday at noon the demo" },
            new() { Kind = "segment", Start = 0, End = 16000, Text = "Hello team.", Lang = "en" },
            new() { Kind = "window", Start = 0, End = 20000, Text = "covered by the segment" },
            new() { Kind = "window", Start = 16000, End = 304000, Text = "we ship on friday at noon" },
        ];
        // Traced: the segment 0–16000 comes first, and the window 0–20000 is dropped because the
        // segment covers its start. The windows 16000 and 240000 chain on "friday at noon", and
        // the tail joins on "at noon the demo" to end in "went well". The tail's language, "en",
        // tags the chained text.
        Assert.Equal([("Hello team.", "en"), ("we ship on friday at noon the demo went well", "en")],
            CrashJournal.AssembleParts(lines, "at noon the demo went well", "en"));
        // 64000 samples are 4 s at 16 kHz, counted back from the last window's end: 400000 − 64000
        // = 336000.
        Assert.Equal(400000 - 64000, CrashJournal.TailDecodeStart(lines, 500000));   // 4 s back into the windows
        Assert.Equal(10000, CrashJournal.TailDecodeStart([lines[1]], 10000));        // never past the audio
        // With no lines, the tail text is the whole result, carrying the null language it was
        // given.
        Assert.Equal([("tail only", (string?)null)], CrashJournal.AssembleParts([], "tail only", null));
        // One second at 48 kHz, 48000 samples, becomes 16000 samples at 16 kHz.
        Assert.Equal(16000, CrashJournal.Resample(new float[48000], 48000, 16000).Length);
    }

    [Fact]
    public void History_keeps_the_newest_2000_and_deletes_by_exact_id()
    {
        // WordCount comes from the cleaned "One two.", two words, not from the three raw words.
        History.Append("um one two", "One two.", 1.5, "en-US", [], false);
        var entry = History.Load()[0];
        // An empty clip list and a false recovered flag are stored as null, not as an empty list
        // or false.
        Assert.Equal((2, "um one two", (List<string>?)null, (bool?)null), (entry.WordCount, entry.RawText, entry.ClipStems, entry.Recovered));
        // Deleting by the lowercased id matches nothing, because ids compare exactly.
        History.Delete(entry.Id.ToLowerInvariant());
        Assert.Single(History.Load());
        History.Delete(entry.Id);
        Assert.Empty(History.Load());

        // The file is written directly with 2000 entries, the cap, so one Append has to push the
        // oldest out.
        var old = Enumerable.Range(0, 2000).Select(i => new HistoryEntry { Id = "OLD" + i, Text = "old" }).ToList();
        File.WriteAllText(PathOf("history.json"), JsonSerializer.Serialize(old));
        History.Append("new", "New.", 1, "en-US", ["clip"], recovered: true);
        var all = History.Load();
        // The new entry is prepended, and trimming back to 2000 drops the final OLD1999, leaving
        // OLD1998 last.
        Assert.Equal((2000, "New.", true, "OLD1998"), (all.Count, all[0].Text, all[0].Recovered, all[^1].Id));

        // An unparseable history file loads as an empty list instead of throwing.
        File.WriteAllText(PathOf("history.json"), "{broken");
        Assert.Empty(History.Load());
    }

    [Fact]
    public void History_dates_are_iso_utc_whatever_the_users_calendar()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // The Thai culture counts years on the Buddhist calendar, 543 years ahead. Any date
            // formatted with the current culture would fail the parse or the range check below.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");   // the Thai Buddhist calendar
            History.Append("one", "One.", 1, "en-US");
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // The exact pattern with a literal Z plus the universal styles requires an
        // invariant-culture UTC timestamp.
        var date = DateTime.ParseExact(History.Load()[0].Date, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        // This allows a minute of clock skew and five minutes of test runtime.
        Assert.InRange((DateTime.UtcNow - date).TotalMinutes, -1, 5);
    }

    [Fact]
    public void A_store_file_that_does_not_load_is_left_as_it_is_by_the_next_write()
    {
        // History and the voice profile, each caught half-written by another process.
        var history = JsonSerializer.Serialize(new List<HistoryEntry> { new() { Id = "A", Text = "Kept." } })[..^5];
        File.WriteAllText(PathOf("history.json"), history);
        History.Append("new", "New.", 1, "en-US");
        History.Delete("A");
        // Neither the Append nor the Delete may replace the unreadable file with a list built from
        // an empty read.
        Assert.Equal(history, File.ReadAllText(PathOf("history.json")));

        // SavePairs returns the serialized profile text, truncated here the same way as the
        // history.
        var pairs = PersonalCorpusStore.SavePairs([new VoicePair { Heard = "pace", Corrected = "paste", EvidenceCount = 2 }])[..^5];
        File.WriteAllText(PathOf("voice-profile.json"), pairs);
        // The pair key joins the heard and corrected words with an arrow.
        VoiceProfileStoreWin.DeletePair("pace→paste");
        Assert.Equal(pairs, File.ReadAllText(PathOf("voice-profile.json")));

        // The hub's dictionary page, built while another process holds the file, then an entry added.
        const string dictionary = """[{"spoken":"sila tix","replacement":"CylaTix"}]""";
        File.WriteAllText(PathOf("dictionary.json"), dictionary);
        HeadlessUi.Run(() =>
        {
            var pill = new PillWindow();
            using var controller = new DictationController(pill);
            var hub = new HubWindow(controller, _ => { });
            hub.Open();
            // FileShare.None blocks every other open while the Dictionary page loads, so its read
            // fails. The lock is released right after the click, before Add writes.
            using (new FileStream(PathOf("dictionary.json"), FileMode.Open, FileAccess.Read, FileShare.None))
                AppUiTests.Click(AppUiTests.ButtonNamed(hub, "Dictionary"));
            var boxes = AppUiTests.All<TextBox>(hub).ToList();
            (boxes[0].Text, boxes[1].Text) = ("fable flow", "CylaTix");
            AppUiTests.Click(AppUiTests.ButtonNamed(hub, "Add"));
            hub.CloseForExit();
            pill.Close();
        });
        // The entry added after the failed load must not overwrite the existing entry, so the file
        // keeps its original text.
        Assert.Equal(dictionary, File.ReadAllText(PathOf("dictionary.json")));
    }

    [Fact]
    public void Voice_profile_restored_with_its_old_write_time_is_read_again()
    {
        var path = PathOf("voice-profile.json");
        File.WriteAllText(path, PersonalCorpusStore.SavePairs([new VoicePair { Heard = "pace", Corrected = "paste", EvidenceCount = 2 }]));
        // The first read of Pairs loads the file just written.
        Assert.Single(VoiceProfileStoreWin.Pairs);
        File.Move(path, path + ".bak");   // a move keeps the write time
        // With the file gone, Pairs is read as empty.
        Assert.Empty(VoiceProfileStoreWin.Pairs);
        File.Move(path + ".bak", path);
        // The restored file has the same write time as before, so this only passes if the empty
        // read in between dropped the cached pairs.
        Assert.Single(VoiceProfileStoreWin.Pairs);
    }

    [Fact]
    public void Settings_default_when_unset_and_store_every_value_as_a_string()
    {
        // Each test's fresh folder has no settings file, so every value below is a default.
        Assert.False(WinSettings.FileExists);
        Assert.Equal(("en-US", true, false, true, 3.0), (WinSettings.LocaleID, WinSettings.RemoveFillers, WinSettings.RemoveRepeats, WinSettings.RemoveStutters, WinSettings.ParagraphPauseSeconds));
        Assert.Equal((HotkeyChoice.RightCtrl, DictationTrigger.Hold, true, false), (WinSettings.Hotkey, WinSettings.Trigger, WinSettings.LearnCorrections, WinSettings.HasOnboarded));

        WinSettings.RemoveFillers = false;
        // RemoveStutters was never set, so it takes the value just given to RemoveFillers.
        Assert.False(WinSettings.RemoveStutters);   // never chosen: follows the filler choice
        WinSettings.RemoveStutters = true;
        // 7 is stored as "5", the top of the pause range; ClampPauseSeconds below bounds it at 2
        // and 5.
        WinSettings.ParagraphPauseSeconds = 7;
        WinSettings.Hotkey = HotkeyChoice.F13;
        WinSettings.Trigger = DictationTrigger.Toggle;
        var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathOf("settings.json")))!;
        // Every value is stored as a string, and enum choices are stored in lower case.
        Assert.Equal(("false", "true", "5", "f13", "toggle"), (stored["removeFillers"], stored["removeStutters"], stored["paragraphPauseSeconds"], stored["hotkey"], stored["dictationTrigger"]));
        Assert.Equal((true, HotkeyChoice.F13, DictationTrigger.Toggle), (WinSettings.RemoveStutters, WinSettings.Hotkey, WinSettings.Trigger));

        File.WriteAllText(PathOf("settings.json"), "{broken");
        // The setter does not overwrite an unreadable file, and the value it was given does not
        // take effect.
        WinSettings.LocaleID = "de-DE";   // an unreadable file is left as it is
        Assert.Equal(("{broken", "en-US"), (File.ReadAllText(PathOf("settings.json")), WinSettings.LocaleID));
    }

    [Fact]
    public void Settings_rules_parse_only_true_or_false_and_clamp_the_pause()
    {
        // With no stutter value of its own, the result follows the filler value, and "FALSE" reads
        // as false.
        Assert.False(SettingsRules.ResolveStutters(null, "FALSE"));
        Assert.True(SettingsRules.ResolveStutters("1", null));
        // The leading space makes " true" unreadable, so repeats fall back to their default,
        // false.
        Assert.False(SettingsRules.ResolveRepeats(" true"));
        // NaN falls to the default of 3, infinity clamps to the maximum of 5, and 1 is raised to
        // the minimum of 2.
        Assert.Equal((3.0, 5.0, 2.0, 2.5), (SettingsRules.ClampPauseSeconds(double.NaN), SettingsRules.ClampPauseSeconds(double.PositiveInfinity),
            SettingsRules.ResolvePauseSeconds("1"), SettingsRules.ResolvePauseSeconds("2.5")));
        // "2,5x" does not parse, so the default of 3 is used rather than a partial number.
        Assert.Equal(3.0, SettingsRules.ResolvePauseSeconds("2,5x"));
        // Stored hotkeys are lower case, as in "f13" above, so "F13" does not match and parses to
        // the default RightCtrl.
        Assert.Equal(HotkeyChoice.RightCtrl, HotkeyOptions.Parse("F13"));   // case matters
        // 0x7C is the Windows virtual-key code for F13.
        Assert.Equal((0x7C, "Right Alt"), (HotkeyChoice.F13.VirtualKey(), HotkeyChoice.RightAlt.DisplayName()));
        Assert.Equal(DictationTrigger.Hold, DictationTriggerOptions.Parse("TOGGLE"));
    }

    [Fact]
    public void Start_stages_measure_from_the_key_and_flag_a_late_start()
    {
        // At 10,000,000 ticks a second, 500,000 ticks read as 50 ms. The reading holds the gaps
        // 50, 100 and 150 ms between successive stamps and the 300 ms from key to last stamp.
        Assert.Equal(new StartStages.Reading(50, 100, 150, 300), StartStages.Stages(0, 500_000, 1_500_000, 3_000_000, 10_000_000));
        Assert.Equal(new StartStages.Reading(0, 0, 150, 100), StartStages.Stages(2_000_000, 1_000_000, 500_000, 2_000_000, 10_000_000));   // a reversed stage reads 0
        // The last argument is ticks a second. A key stamp 100 ticks (1 s) old is used as it is.
        Assert.Equal(900L, StartStages.KeyStampForThisPress(900, 1000, false, 100));
        Assert.Equal(1000L, StartStages.KeyStampForThisPress(900, 1000, true, 100));    // hands-free
        // 2000 − 900 = 1100 ticks, 11 s at 100 a second, past the limit, so the second stamp is
        // used instead.
        Assert.Equal(2000L, StartStages.KeyStampForThisPress(900, 2000, false, 100));   // older than 10 s
        Assert.Equal(1000L, StartStages.KeyStampForThisPress(1100, 1000, false, 100));  // from the future
        // A start of 400 or more is late; 399 is not.
        Assert.True(StartStages.IsLate(400));
        Assert.False(StartStages.IsLate(399));
    }

    [Fact]
    public void Stored_dictionary_keeps_unknown_fields_and_drops_blank_entries()
    {
        // The array mixes a full entry with unknown fields, a bare number, a blank replacement, a
        // wrong-typed "enabled" value and a normal entry.
        var store = StoredDictionary.Parse("""
            [{"spoken":"sila tix","replacement":"CylaTix","gate":"beforeNumber","id":"ABC","note":1},
             5, {"spoken":"x","replacement":""}, {"spoken":"y","replacement":"Y","enabled":"no"}, {"spoken":"z","replacement":"Z"}]
            """);
        // The number 5 is skipped, but the string "no" where a boolean belongs stops the read, so
        // "y" and "z" are lost.
        Assert.Equal(["sila tix", "x"], store.Items.Select(i => i.Spoken));   // a wrong-typed field ends the read
        // ToEntries drops "x", whose replacement is empty, and keeps the gate read from the JSON.
        var entry = Assert.Single(store.ToEntries());
        Assert.Equal(("CylaTix", "beforeNumber"), (entry.Replacement, entry.Gate));

        // Add trims both fields and puts the new item first.
        store.Add("  kube ", " K8s ");
        var saved = StoredDictionary.Parse(store.Serialize());
        Assert.Equal(["kube", "sila tix", "x"], saved.Items.Select(i => i.Spoken));
        // The unknown "note" field is written back, in indented form.
        Assert.Contains("\"note\": 1", store.Serialize());
        Assert.Equal("ABC", JsonDocument.Parse(store.Serialize()).RootElement[1].GetProperty("id").GetString());
        // A new item gets a 36-character upper-case GUID id, while "ABC" above keeps its stored
        // id.
        Assert.Matches("^[0-9A-F-]{36}$", JsonDocument.Parse(store.Serialize()).RootElement[0].GetProperty("id").GetString());
        // A JSON object instead of an array gives no items rather than an error.
        Assert.Empty(StoredDictionary.Parse("{}").Items);
    }

    [Fact]
    public void Uia_lane_demotes_a_pair_after_two_silent_read_backs_until_the_app_reads_back()
    {
        // As the inserter asks before trying the value lane, and saves after each verdict.
        var memory = UiaLaneMemoryStore.Shared;
        // AttemptUiaLane's first argument is true and the pair is not demoted yet, so the lane is
        // tried.
        Assert.True(UiaLaneMemory.AttemptUiaLane(true, memory.IsDemoted("Notes.exe", 50004)));
        Assert.False(memory.RecordSilentReadBack("Notes.exe", 50004));
        // Process names compare without case, so "Notes.exe" and "notes.exe" share one count, and
        // the second silent read-back demotes the pair.
        Assert.True(memory.RecordSilentReadBack("notes.exe", 50004));
        Assert.False(memory.RecordSilentReadBack("notes.exe", 50004));   // only the crossing call reports
        Assert.False(UiaLaneMemory.AttemptUiaLane(true, memory.IsDemoted("NOTES.EXE", 50004)));
        // Save writes the Shared memory to uia-lane-memory.json, which FromJson then reads back
        // independently.
        UiaLaneMemoryStore.Save();
        Assert.True(UiaLaneMemory.FromJson(File.ReadAllText(PathOf("uia-lane-memory.json"))).IsDemoted("notes.exe", 50004));

        memory.RecordSilentReadBack("notesplus.exe", 50004);
        memory.RecordSilentReadBack("notesplus.exe", 50004);
        // Success for one app lifts only that app's pairs and returns their "name/number" keys;
        // "notesplus.exe" is not matched by "notes.exe".
        Assert.Equal(["notes.exe/50004"], memory.RecordReadBackSuccess("Notes.exe"));
        Assert.False(memory.IsDemoted("notes.exe", 50004));
        Assert.True(memory.IsDemoted("notesplus.exe", 50004));
        // This lifts the remaining demotion, so the Shared memory keeps no demoted pair from this
        // test.
        memory.RecordReadBackSuccess("notesplus.exe");
        // Unparseable JSON gives an empty memory in which nothing is demoted.
        Assert.False(UiaLaneMemory.FromJson("{corrupt").IsDemoted("notes.exe", 50004));
    }
}
