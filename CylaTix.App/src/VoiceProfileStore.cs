using System.IO;
using System.Text.Json;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// Windows' personal voice profile — the persistence path and the logging live here;
/// the QUALITY gate and the ledger logic are the Core pure process (VoiceProfileLedger,
/// PersonalCorpusStore). Phonetic pairs live in voice-profile.json.
/// </summary>
public static class VoiceProfileStoreWin
{
    private static List<VoicePair> _pairs = new();
    private static DateTime _loadedWrite = DateTime.MinValue;
    private static readonly object _lock = new();

    private static string ProfilePath => System.IO.Path.Combine(AppPaths.Root, "voice-profile.json");

    /// <summary>The learn-from-corrections switch, kept in the Windows settings. Even enabled it
    /// only ever records ledger evidence (see RecordLearned).</summary>
    public static bool LearnFromCorrections
    {
        get => WinSettings.LearnCorrections;
        set => WinSettings.LearnCorrections = value;
    }

    /// <summary>Everything the ledger holds — fed to the recogniser's soundLike shortlist and the
    /// Voice profile pane's listing.</summary>
    public static IReadOnlyList<VoicePair> Pairs { get { Reload(); return _pairs; } }

    /// <summary>The soundLike seed entries derived from the ledger's pairs
    /// (PersonalCorpusStore.SeedPairs).</summary>
    public static IReadOnlyList<(string Heard, string Corrected)> Seeds =>
        PersonalCorpusStore.SeedPairs(Pairs);

    /// <summary>Re-read only when the file changed on disk.</summary>
    private static void Reload()
    {
        lock (_lock)
        {
            try
            {
                var p = ProfilePath;
                // A missing file forgets its stamp, so a file restored with that same stamp is read
                // again.
                if (!File.Exists(p)) { _pairs = new(); _loadedWrite = DateTime.MinValue; return; }
                var w = File.GetLastWriteTimeUtc(p);
                // The last-write time is the cache key: an unchanged timestamp keeps the in-memory
                // pairs, so edits made by another process show up on the next read.
                if (w == _loadedWrite) return;
                _pairs = PersonalCorpusStore.LoadPairs(File.ReadAllText(p));
                // _loadedWrite only advances after a successful parse, and a failed one resets it, so a
                // corrupt file is re-attempted on every read rather than cached as empty.
                _loadedWrite = w;
                DiagLog.Log($"voice profile: loaded {_pairs.Count} pairs from voice-profile.json");
            }
            catch (Exception ex)
            {
                // A corrupt store NEVER crashes and is never overwritten — start empty
                // for this session and leave the bytes on disk for inspection.
                DiagLog.Log("voice profile: load failed (" + ex.Message + ") — starting empty, the file is left untouched");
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
                // MinValue with the file present means it did not load: memory does not replace it.
                if (_loadedWrite == DateTime.MinValue && File.Exists(ProfilePath))
                { DiagLog.Log("voice profile: save skipped — voice-profile.json did not load, so it is left as it is"); return; }
                File.WriteAllText(ProfilePath, PersonalCorpusStore.SavePairs(_pairs));
                // Recording our own write time stops the next Reload from re-parsing the file just
                // written.
                _loadedWrite = File.GetLastWriteTimeUtc(ProfilePath);
            }
            catch (Exception ex)
            {
                DiagLog.Log("voice profile: save failed (" + ex.Message + ")");
            }
        }
    }

    // --- Accent enrollment: voice-enrolment bookkeeping -----------------
    private static string ReadHistoryPath => System.IO.Path.Combine(AppPaths.Root, "accent-read-history.json");
    // Set by ReadHistory, on the calling thread, when an existing file failed to read; the finish
    // pass then leaves that file as it is instead of writing over it.
    [ThreadStatic] private static bool _readHistoryFailed;

    public static List<AccentReadRecord> ReadHistory()
    {
        try
        {
            _readHistoryFailed = false;
            // A file holding JSON null deserialises to null and is treated as an empty history.
            return File.Exists(ReadHistoryPath)
                ? JsonSerializer.Deserialize<List<AccentReadRecord>>(File.ReadAllText(ReadHistoryPath)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            // A corrupt file never blocks reading: start empty and leave the bytes on disk.
            DiagLog.Log("accent: read history load failed (" + ex.Message + ") — starting empty");
            _readHistoryFailed = true;
            return new();
        }
    }

    /// <summary>The read ordinal the NEXT setup read will get.</summary>
    public static int EnrollmentReads => ReadHistory().Count(r => (r.Kind ?? "setup") == "setup");

    /// <summary>The finish pass: score the NEWEST dictation (RawText when the delivery
    /// path recorded it, else the delivered text) against the read script, update the ledger,
    /// record the read. Returns null when there is no dictation to score.</summary>
    public static AccentReadRecord? RecordEnrollmentRead()
    {
        // Dates are compared ordinally, which orders correctly only because they are fixed-width
        // ISO-style strings.
        var newest = History.Load().OrderByDescending(e => e.Date, StringComparer.Ordinal).FirstOrDefault();
        if (newest == null) return null;
        // RawText is preferred because it is what the recogniser heard; the delivered text may
        // already carry corrections.
        var said = string.IsNullOrWhiteSpace(newest.RawText) ? newest.Text : newest.RawText;
        // Stored as a UTC ISO-8601 string with a literal Z, e.g. 2025-03-04T09:15:00Z, which keeps
        // ordinal sorting chronological.
        var when = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        const string readScript = "Thank you for reading this out loud. It is a short test, and it is the quickest way for CylaTix to learn how you say things. Please read at your usual pace, the way you would talk in a meeting or on a call, and do not slow down for it. The writer and the rider waited by the latter ladder while the bitter bidder put a letter in the metal medal box. I caught the cot in the court, and the sauce at the source was hot, not hard. Mary will marry Merry on Monday or on Tuesday, and Ben has a pen and a pin and ten tin cans. It is what it is; that was what that was; this is this and that is that. In and out, up and down, on and off, a day and the night, an hour and a minute, the first and the last. We need one, two, three, four, five, six, seven, eight, nine, ten of them by the twenty-first at four forty-five, and the ratio is two to one, then three to two, then twenty to one. Point oh three seconds, zero point five percent, one hundred and five dollars, and the year two thousand twenty-six. Set up the setup, log in to the login, check out at the checkout, and back up the backup. I will, I would, I have, I had; they are, they were, they have been; it is, it was, it will be. Can you hear me now? Yes. No. Maybe. Not yet. Right now. Just a second. Hold on. Say that again. That is all. Our hour is over; their chairs are there; your turn, you are up; we will see whether the weather holds. A fast list: cat, cap, cab, can, cam, cast, cash, catch; bit, bid, bin, big, bill, build, built; pat, pad, pan, path, patch. Some names and brands: Airwallex, Stripe, PayPal, Rolex and Roblox; a wallet and a wallex, a lock and the locks. Finally, speak the way you always do, because the whole point is to learn your voice, not to change it. Thank you.";
        lock (_lock)
        {
            // Reload inside the lock so the ledger update starts from the on-disk pairs, not a
            // stale copy.
            Reload();
            var history = ReadHistory();
            // A non-positive duration is passed as null so the ledger does not score pace from a
            // missing length.
            var (pairs, record) = VoiceProfileLedger.RecordRead(
                _pairs, readScript, said, newest.Text,
                newest.Duration > 0 ? newest.Duration : null,
                history.Count(r => (r.Kind ?? "setup") == "setup"), false, when);
            _pairs = pairs;
            // Pairs are saved before the read is appended to the history; if the history write
            // fails, or the history file did not load and is left as it is, the ledger keeps the
            // evidence but the read ordinal does not advance.
            Save();
            history.Add(record);
            try
            {
                if (!_readHistoryFailed)
                    File.WriteAllText(ReadHistoryPath,
                        JsonSerializer.Serialize(history, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { DiagLog.Log("accent: read history save failed (" + ex.Message + ")"); }
            return record;
        }
    }

    /// <summary>Edit a pair from the Voice profile pane — the same quality gate as recording.
    /// Returns null on success, or the refusal reason for the pane to show.</summary>
    public static string? EditPair(string id, string heard, string corrected)
    {
        lock (_lock)
        {
            Reload();
            // A refusal leaves _pairs and the file untouched; only an accepted edit is saved.
            var (pairs, refusal) = VoiceProfileLedger.Editing(_pairs, id, heard, corrected);
            if (refusal is not null)
            {
                DiagLog.Log("voice profile: edit of " + id + " REFUSED — " + refusal);
                return refusal;
            }
            _pairs = pairs;
            Save();
            DiagLog.Log($"voice profile: pair {id} EDITED to \"{heard}\" -> \"{corrected}\" by the user");
            return null;
        }
    }

    /// <summary>Delete a pair from the Voice profile pane.</summary>
    public static void DeletePair(string id)
    {
        lock (_lock)
        {
            Reload();
            _pairs = VoiceProfileLedger.Deleting(_pairs, id);
            Save();
            DiagLog.Log("voice profile: pair " + id + " DELETED by the user");
        }
    }

    /// <summary>Broader learning — accepted fixes the correction-WATCH observed.
    /// LEDGER ONLY on Windows; nothing is written to the dictionary.</summary>
    public static void RecordLearned(string heard, string corrected, int times)
    {
        if (!LearnFromCorrections) return;
        var dest = VoiceProfileLedger.Destination(heard, corrected);
        // Only pairs routed to the voice profile are stored; any other destination is logged and
        // dropped.
        if (dest != "voice-profile")
        {
            DiagLog.Log($"correction learned: \"{heard}\" -> \"{corrected}\" x{times} — {dest} (no Windows candidates surface yet; never auto-added)");
            return;
        }
        // Reload here runs outside the lock and takes it on its own, so another thread may change
        // _pairs between it and the update below.
        Reload();
        lock (_lock)
        {
            var (pairs, _) = VoiceProfileLedger.RecordCorrection(_pairs, heard, corrected, times, DateTime.UtcNow);
            _pairs = pairs;
        }
        Save();
        // The lookup rebuilds the pair id as lower-cased heard, an arrow, and lower-cased
        // corrected, e.g. "Wallex"/"Airwallex" gives "wallex→airwallex"; a missing pair logs 0.
        var now = _pairs.FirstOrDefault(p => p.Id == heard.ToLowerInvariant() + "→" + corrected.ToLowerInvariant())?.EvidenceCount ?? 0;
        DiagLog.Log($"voice profile: phonetic evidence \"{heard}\" -> \"{corrected}\" (seen {now}x, ledger only — never the dictionary)");
    }
}

/// <summary>
/// The correction-WATCH runner. For each scheduled delay it takes ONE fresh read of the
/// delivered element and hands the text to the pure analysis process; an observed correction
/// is recorded as LEDGER-ONLY evidence. Stops when the element is unreadable or the paste has
/// left the field. Never while disabled.
/// </summary>
public static class CorrectionWatchRunner
{
    internal static void Start(string pasted, Uia.FocusSnapshot pinned)
    {
        if (!OperatingSystem.IsWindows()) return;
        // The switch alone governs.
        if (!VoiceProfileStoreWin.LearnFromCorrections) return;
        if (string.IsNullOrWhiteSpace(pasted)) return;
        // The schedule holds offsets in seconds measured from the start of the watch, so it
        // depends on the paste length.
        var schedule = CorrectionWatch.Schedule(pasted.Length);
        System.Threading.Tasks.Task.Run(() =>
        {
            var started = DateTime.UtcNow;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var delay in schedule)
            {
                // Sleeping toward an absolute offset rather than a fixed gap means slow reads do
                // not push later reads back; an offset already passed triggers an immediate read.
                var sleep = delay - (DateTime.UtcNow - started).TotalSeconds;
                if (sleep > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(sleep));
                string? read;
                try { read = Uia.TextOf(pinned); }
                catch (Exception ex)
                {
                    DiagLog.Log("correction watch: read failed (" + ex.Message + ") — stopping");
                    return;
                }
                if (read is null)
                {
                    // nothing learned == nothing silently lost
                    DiagLog.Log($"correction watch: the pinned element is unreadable at +{delay:0}s — stopping (nothing learned is nothing silently lost)");
                    return;
                }
                var (obs, vanished, nextSeen) = CorrectionWatch.ProcessRead(pasted, read, seen);
                // The seen set is carried between reads so the analysis does not report the same
                // correction twice within one watch.
                seen = nextSeen;
                if (obs is not null) VoiceProfileStoreWin.RecordLearned(obs.Value.Item1, obs.Value.Item2, obs.Value.Item3);
                if (vanished)
                {
                    DiagLog.Log($"correction watch: the paste left the field at +{delay:0}s — stopping");
                    return;
                }
            }
        });
    }
}
