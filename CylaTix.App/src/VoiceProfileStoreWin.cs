using System.Text.Json;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// The phonetic ledger and the reading record on disk, both kept in the
/// app-local data dir. Holds PHONETIC evidence only: a heard→corrected pair
/// is routed by <see cref="VoiceProfileLedger.Destination"/>, and only pairs
/// routed to the voice profile are recorded here.
/// </summary>
public static class VoiceProfileStoreWin
{
    /// <summary>
    /// Every update below assigns this field anew; the list that Pairs returns is the one held at
    /// the moment of the call.
    /// </summary>
    private static List<VoicePair> _pairs = new();
    /// <summary>
    /// The last-write stamp of the file as last loaded or saved here. Reload skips the read while
    /// the file's stamp still equals it. MinValue means memory holds nothing read from the file
    /// (not read yet, missing or unreadable): it forces the next read, and Save leaves an existing
    /// file as it is.
    /// </summary>
    private static DateTime _loadedWrite = DateTime.MinValue;
    private static readonly object _lock = new();
    /// <summary>
    /// The last correction that passed the learning switch, in its uncut form. It lets a follow-up
    /// edit within 30 s retract it. Null until the first correction. Read and replaced together
    /// under _lock, since correction watches run on pool threads and may overlap.
    /// </summary>
    private static (string Heard, string PairCorrected, int Times, DateTime Recorded)? _lastCorrectionSeen;

    /// <summary>Whether corrections are learned from (the shared
    /// settings key).</summary>
    public static bool LearnFromCorrections
    {
        get => WinSettings.LearnCorrections;
        set => WinSettings.LearnCorrections = value;
    }

    private static string ProfilePath => System.IO.Path.Combine(AppPaths.Root, "voice-profile.json");

    /// <summary>
    /// Every access goes through Reload, so a change made on disk by another process shows up on
    /// the next read.
    /// </summary>
    public static IReadOnlyList<VoicePair> Pairs { get { Reload(); return _pairs; } }

    /// <summary>The corpus's seeds, built from every stored pair.</summary>
    public static IReadOnlyList<(string, string)> Seeds =>
        PersonalCorpusStore.SeedPairs(Pairs);

    /// <summary>Reload from disk if another process (or a save here) moved
    /// the file. A missing file or a read error leaves the in-memory ledger
    /// empty; the file itself is not touched, and an unreadable one is not
    /// saved over either.</summary>
    private static void Reload()
    {
        lock (_lock)
        {
            try
            {
                var p = ProfilePath;
                // A missing file means an empty ledger, not an error. Its stamp is forgotten, so a file
                // restored later with that same stamp is read again.
                if (!File.Exists(p)) { _pairs = new(); _loadedWrite = DateTime.MinValue; return; }
                var write = File.GetLastWriteTimeUtc(p);
                // The test is equality, not "newer", so a file replaced with an older stamp is
                // still re-read.
                if (write == _loadedWrite) return; // our own write, already in memory
                _pairs = PersonalCorpusStore.LoadPairs(File.ReadAllText(p));
                // The stamp is stored only after a successful parse; a failed load clears it, so the
                // file is tried again on the next access and Save does not overwrite it meanwhile.
                _loadedWrite = write;
                DiagLog.Log($"voice profile: loaded {_pairs.Count} pairs from voice-profile.json");
            }
            catch (Exception ex)
            {
                DiagLog.Log($"voice profile: load failed ({ex.Message}) — starting empty, the file is left untouched");
                _pairs = new();
                _loadedWrite = DateTime.MinValue;
            }
        }
    }

    private static void Save()
    {
        lock (_lock)
        {
            try
            {
                // A file that exists but did not load is not replaced by what memory holds.
                if (_loadedWrite == DateTime.MinValue && File.Exists(ProfilePath))
                { DiagLog.Log("voice profile: save skipped — voice-profile.json did not load, so it is left as it is"); return; }
                File.WriteAllText(ProfilePath, PersonalCorpusStore.SavePairs(_pairs));
                // Records the stamp of our own write so the next Reload does not re-read what is
                // already in memory. If this throws, the old stamp stays and the next Reload
                // re-reads the file.
                _loadedWrite = File.GetLastWriteTimeUtc(ProfilePath);
            }
            catch (Exception ex)
            {
                DiagLog.Log($"voice profile: save failed ({ex.Message})");
            }
        }
    }

    // --- the accent-tagged reading record ---
    // Kept in the app-local data dir, beside the ledger.
    private static string ReadHistoryPath => System.IO.Path.Combine(AppPaths.Root, "accent-read-history.json");
    /// <summary>Set by ReadHistory, on the calling thread, when an existing file failed to read;
    /// RecordEnrollmentRead then leaves that file as it is instead of writing over it.</summary>
    [ThreadStatic] private static bool _readHistoryFailed;

    /// <summary>
    /// Re-reads the file on every call; there is no cache. A missing file, a failed read or a JSON
    /// null all yield an empty list.
    /// </summary>
    public static List<AccentReadRecord> ReadHistory()
    {
        try
        {
            _readHistoryFailed = false;
            if (!File.Exists(ReadHistoryPath))
                return new List<AccentReadRecord>();
            return JsonSerializer.Deserialize<List<AccentReadRecord>>(File.ReadAllText(ReadHistoryPath)) ?? new List<AccentReadRecord>();
        }
        catch (Exception ex)
        {
            DiagLog.Log("accent: read history load failed (" + ex.Message + ") — starting empty, the file is left untouched");
            _readHistoryFailed = true;
            return new List<AccentReadRecord>();
        }
    }

    /// <summary>Reads recorded through the SETUP passage; records without a
    /// kind count as setup reads.</summary>
    public static int EnrollmentReads =>
        ReadHistory().Count(r => (r.Kind ?? "setup") == "setup");

    /// <summary>Record the reading passage the user read aloud: the most recent
    /// history entry is joined as a read through
    /// <see cref="VoiceProfileLedger.RecordRead"/>, the ledger is saved, and the
    /// resulting record is appended to <c>accent-read-history.json</c>.
    /// Returns null when there is no history entry.</summary>
    public static AccentReadRecord RecordEnrollmentRead()
    {
        // Takes the entry whose Date string sorts last by ordinal comparison. This is the latest
        // entry only while those strings sort in time order.
        var latest = History.Load().OrderByDescending(e => e.Date, StringComparer.Ordinal).FirstOrDefault();
        if (latest == null)
            return null;
        // The raw text when it exists, otherwise the processed text.
        string heard = string.IsNullOrWhiteSpace(latest.RawText) ? latest.Text : latest.RawText;
        // A second-precision UTC stamp for the new read record, in the invariant culture so the
        // calendar and separators are always ISO's.
        string date = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // Reload, record, save and append run under one lock, so an edit or delete cannot slip in
        // between the ledger update and its save.
        lock (_lock)
        {
            Reload();
            // The setup-read count passed below is taken before the new record is appended, so the
            // first setup read is passed 0.
            var history = ReadHistory();
            // The fixed passage the user reads aloud, passed to RecordRead alongside what was
            // heard.
            string passage = AccentEnrollment.Text;
            string attemptText = latest.Text;
            // A zero or negative duration is passed as null, not as a number.
            double? duration = latest.Duration > 0 ? latest.Duration : null;
            var (pairs, rec) = VoiceProfileLedger.RecordRead(
                _pairs, passage, heard, attemptText, duration,
                history.Count(r => (r.Kind ?? "setup") == "setup"),
                false, date);
            _pairs = pairs;
            Save();
            // A failed history write is only logged, and a file that did not load is not written
            // over. The ledger change already saved stands, and the record is still returned.
            history.Add(rec);
            try
            {
                if (!_readHistoryFailed)
                    File.WriteAllText(ReadHistoryPath, JsonSerializer.Serialize(history, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                DiagLog.Log("accent: read history save failed (" + ex.Message + ")");
            }
            return rec;
        }
    }

    /// <summary>The ledger's editing front door — the shared
    /// <see cref="VoiceProfileLedger.Editing"/> rule with only this file's
    /// read/write around it. Returns null on success, or the refusal line.</summary>
    public static string EditPair(string id, string heard, string corrected)
    {
        lock (_lock)
        {
            Reload();
            // Editing yields either a new list or a refusal. On refusal nothing is saved and the
            // in-memory ledger is unchanged.
            var (next, refusal) = VoiceProfileLedger.Editing(_pairs, id, heard, corrected);
            if (refusal != null)
            {
                DiagLog.Log($"voice profile: edit of {id} REFUSED — {refusal}");
                return refusal;
            }
            _pairs = next;
            Save();
            DiagLog.Log($"voice profile: pair {id} EDITED to \"{heard}\" -> \"{corrected}\" by the user");
            return null;
        }
    }

    /// <summary>The ledger's deleting front door: the user removes a
    /// mistaken entry.</summary>
    public static void DeletePair(string id)
    {
        lock (_lock)
        {
            Reload();
            _pairs = VoiceProfileLedger.Deleting(_pairs, id);
            Save();
            DiagLog.Log($"voice profile: pair {id} DELETED by the user");
        }
    }

    /// <summary>Record a user correction. Nothing is learned while
    /// <see cref="LearnFromCorrections"/> is off. An edit of the same heard text
    /// to a different correction within 30 s continues the earlier one, so the
    /// earlier stage's evidence is retracted first.
    /// <para>Then the destination is decided by <see cref="VoiceProfileLedger.Destination"/>:
    /// only pairs routed to the voice profile are recorded, at their learnable
    /// core, as phonetic evidence in the ledger; when the pasted text is known,
    /// the raw-side counterpart of the edit is learned beside it.</para></summary>
    public static void RecordLearned(string heard, string corrected, int times, string pasted = null)
    {
        // Checked before anything else, so with learning off even the 30 s continuation state is
        // left alone.
        if (!LearnFromCorrections) return;
        // The earlier stage is taken and this one stored in one step, so two overlapping watches
        // never read a half-written stage or retract the same one twice. Stored before routing and
        // before the core cut, so even a correction routed elsewhere becomes the earlier stage for
        // the next one.
        (string Heard, string PairCorrected, int Times, DateTime Recorded)? last;
        lock (_lock) { last = _lastCorrectionSeen; _lastCorrectionSeen = (heard, corrected, times, DateTime.UtcNow); }
        // The heard text matches ignoring case, the correction differs case-sensitively, and under
        // 30 s have passed. Example: "teh"→"the", then "teh"→"The" 10 s later retracts the first
        // stage at its earlier times count.
        if (last is { } ls
            && ls.Heard.Equals(heard, StringComparison.OrdinalIgnoreCase)
            && ls.PairCorrected != corrected
            && (DateTime.UtcNow - ls.Recorded).TotalSeconds < 30)
        {
            lock (_lock)
            {
                Reload();
                _pairs = VoiceProfileLedger.RetractEvidence(_pairs, ls.Heard, ls.PairCorrected, ls.Times);
            }
            Save();
            DiagLog.Log($"correction: the earlier stage \"{ls.Heard}\" -> \"{ls.PairCorrected}\" retracted — the edit continued to \"{corrected}\"");
        }
        string dest = VoiceProfileLedger.Destination(heard, corrected);
        // Other destinations are only logged; nothing is stored for them.
        if (dest != "voice-profile")
        {
            DiagLog.Log($"correction learned: \"{heard}\" -> \"{corrected}\" x{times} — {dest} (no Windows candidates surface yet; never auto-added)");
            return;
        }
        // learn the pair at its learnable core when that differs
        if (VoiceProfileLedger.LearnableCore(heard, corrected) is { } core
            && (core.Item1 != heard || core.Item2 != corrected))
        {
            // From here on the core replaces both sides: in the ledger id, the seen lookup and the
            // raw-side search.
            DiagLog.Log($"voice profile: \"{heard}\" -> \"{corrected}\" learns at its core \"{core.Item1}\" -> \"{core.Item2}\"");
            heard = core.Item1;
            corrected = core.Item2;
        }

        // Called outside the lock because Reload takes the same lock itself.
        Reload();             // another process may have taught pairs since our load
        lock (_lock)
        {
            var (next, _) = VoiceProfileLedger.RecordCorrection(_pairs, heard, corrected, times, DateTime.UtcNow);
            _pairs = next;
        }
        Save();
        // Looks the pair up by the id form heard→corrected in lower case. When no pair has that
        // id, the log shows 0.
        int seen = _pairs.FirstOrDefault(p => p.Id == heard.ToLowerInvariant() + "→" + corrected.ToLowerInvariant())?.EvidenceCount ?? 0;
        DiagLog.Log($"voice profile: phonetic evidence \"{heard}\" -> \"{corrected}\" (seen {seen}x, ledger only — never the dictionary)");

        // The raw-side twin: find this utterance's history row by the pasted
        // text, take the raw counterpart of the edited span, and learn it too
        // when it differs from the correction and is a learned token pair.
        try
        {
            // Empty row texts are skipped because every string contains "". The first row whose
            // text contains the paste, or sits inside it, is taken. Any exception here skips only
            // the raw-side pair; the main pair is already saved.
            if (pasted != null
                && History.Load().FirstOrDefault(h => !string.IsNullOrEmpty(h.Text)
                    && (pasted.Contains(h.Text) || h.Text.Contains(pasted))) is { } row
                && !string.IsNullOrWhiteSpace(row.RawText)
                && VoiceProfileLedger.RawCounterpart(heard, pasted, row.RawText) is { } raw
                && !raw.Equals(corrected, StringComparison.OrdinalIgnoreCase)
                && VoiceProfileLedger.LearnedTokenPair(raw, corrected))
            {
                DiagLog.Log($"voice profile: the raw-side pair \"{raw}\" -> \"{corrected}\" learns beside \"{heard}\"");
                lock (_lock)
                {
                    Reload();
                    // Learned with the same times count as the main correction.
                    _pairs = VoiceProfileLedger.RecordCorrection(_pairs, raw, corrected, times, DateTime.UtcNow).Item1;
                }
                Save();
            }
        }
        catch (Exception ex)
        {
            DiagLog.Log("voice profile: the raw-side pair skipped (" + ex.Message + ")");
        }
    }
}

/// <summary>The correction watch's Windows runner: read the pinned field on a
/// schedule after a paste; when the user's edit appears, its before/after pair
/// goes to <see cref="VoiceProfileStoreWin.RecordLearned"/>. Observation
/// only — this never sends a key, moves the caret, or writes the field.</summary>
public static class CorrectionWatchRunner
{
    /// <summary>
    /// Returns at once. The reads run on a pool task that blocks in Thread.Sleep between them.
    /// </summary>
    internal static void Start(string pasted, Uia.FocusSnapshot pinned)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Checked once at start. RecordLearned checks the switch again, so turning learning off
        // mid-watch still stops learning.
        if (!VoiceProfileStoreWin.LearnFromCorrections) return;  // nothing is read behind the switch
        if (string.IsNullOrWhiteSpace(pasted)) return;
        // Offsets in seconds from the watch start, which depend on the paste length.
        var schedule = CorrectionWatch.Schedule(pasted.Length);
        Task.Run(() =>
        {
            var start = DateTime.UtcNow;
            // What has already been learned in this watch. ProcessRead returns the updated set,
            // which replaces it after every read.
            var learned = new HashSet<string>(StringComparer.Ordinal);
            bool emptyLogged = false;   // the sent, emptied composer — logged once
            foreach (var t in schedule)
            {
                var now = (DateTime.UtcNow - start).TotalSeconds;
                // Sleeps only for the remainder. A read that runs late goes ahead at once, so the
                // offsets are lower bounds.
                if (t > now) Thread.Sleep(TimeSpan.FromSeconds(t - now));
                string current;
                try { current = Uia.TextOf(pinned); }
                catch (Exception ex) { DiagLog.Log("correction watch: read failed (" + ex.Message + ") — stopping"); return; }
                // Null means the element can no longer be read. An empty string is a valid reading
                // and still goes to ProcessRead.
                if (current == null)   // nothing readable any more -> tear down
                { DiagLog.Log($"correction watch: the pinned element is unreadable at +{t:0}s — stopping (nothing learned is nothing silently lost)"); return; }
                if (current.Length == 0 && !emptyLogged)
                { DiagLog.Log($"correction watch: the field reads EMPTY at +{t:0}s — the composer was emptied (sent) before this read; a correction typed and sent before it cannot be observed"); emptyLogged = true; }
                var (learn, gone, nextLearned) = CorrectionWatch.ProcessRead(pasted, current, learned);
                learned = nextLearned;
                if (learn.HasValue)
                    VoiceProfileStoreWin.RecordLearned(learn.Value.Item1, learn.Value.Item2, learn.Value.Item3, pasted);
                // Checked after learning, so an edit seen in the same read as the paste leaving is
                // still recorded.
                if (gone) { DiagLog.Log($"correction watch: the paste left the field at +{t:0}s — stopping"); return; }
            }
        });
    }
}
