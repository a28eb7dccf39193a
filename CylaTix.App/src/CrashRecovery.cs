using System.IO;

namespace CylaTix.App;

/// Startup sweep for dictations that ended without a clean shutdown: for each leftover
/// <c>recovery/&lt;id&gt;/</c> journal, run the normal finish pipeline —
/// journaled results + a tail decode of the audio past the last journaled boundary →
/// per-part language labels → dictionary correction → filler cleanup → a History entry
/// marked "recovered".
public static class CrashRecovery
{
    /// Runs at startup; shows a pill notice when at least one dictation was recovered.
    public static void Run(PillWindow pill)
    {
        List<Core.CrashJournal.PendingJournal> pending;
        // If the scan fails, the whole sweep is abandoned and no notice is shown.
        try { pending = Core.CrashJournal.PendingJournals(); }
        catch (Exception e) { Core.DiagLog.Log($"crash recovery: scan failed ({e.Message})"); return; }
        if (pending.Count == 0) return;
        Core.DiagLog.Log($"crash recovery: {pending.Count} unclean journal(s) found — recovering");
        var recovered = 0;
        foreach (var journal in pending)
        {
            // A journal whose recovery throws stays on disk, so the next launch tries again.
            try { if (RecoverOne(journal)) recovered++; }
            catch (Exception e)
            {
                Core.DiagLog.Log($"crash recovery: FAILED for {Path.GetFileName(journal.Dir)} — {e.Message}; journal kept");
            }
        }
        if (recovered > 0)
            pill.Notice(recovered == 1
                    ? "Recovered a dictation that ended unexpectedly — it's in History"
                    : $"Recovered {recovered} dictations that ended unexpectedly — they're in History",
                6);
    }

    /// Returns true if a History entry was produced.
    private static bool RecoverOne(Core.CrashJournal.PendingJournal journal)
    {
        var localeID = Core.Languages.Normalize(journal.Meta.LocaleID);
        var language = Core.Languages.UsesSenseVoice(localeID)
            ? DictationLanguage.Chinese : DictationLanguage.English;
        var sessionCode = Core.Languages.CleanerCode(localeID);
        // Missing audio becomes an empty array, so only journaled text can be recovered.
        var pcm = Core.CrashJournal.ReadAudio16k(journal) ?? Array.Empty<float>();
        var decodeStart = Core.CrashJournal.TailDecodeStart(journal.Lines, pcm.Length);

        var tailText = "";                                  // '' = nothing decoded
        var retained = new List<string>();                  // clip stems fresh off this decode
        // At 16 kHz, 4800 samples are 0.3 s. A shorter tail is not decoded, and the result rests
        // on journaled lines alone.
        if (pcm.Length - decodeStart > 4800)                // more than 0.3 s past the decode start
        {
            if (!ParakeetEngine.SpecFor(language).IsPresent)
            {
                // Without the model the tail can't be decoded; only journaled text is left.
                if (journal.Lines.All(l => l.Text.Length == 0))
                {
                    Core.DiagLog.Log($"crash recovery: {language} model not on disk and no journaled text — journal kept for a later launch");
                    // Returning without deleting the journal leaves it for a launch where the
                    // model exists.
                    return false;
                }
                Core.DiagLog.Log("crash recovery: model not on disk — recovering the journaled text alone");
            }
            else try
            {
                using var engine = new ParakeetEngine();
                engine.Load(language);
                // Only audio past the last journaled boundary is decoded, so journaled text is not
                // transcribed twice.
                tailText = engine.Transcribe(pcm[decodeStart..]);
                if (engine.LastKeptClipStem is { } stem) retained.Add(stem);
            }
            catch (Exception e)
            {
                // With no journaled text the audio is all there is: the failure goes to Run, which
                // keeps the journal for a later launch.
                if (journal.Lines.All(l => l.Text.Length == 0)) throw;
                Core.DiagLog.Log($"crash recovery: tail decode failed ({e.Message}) — recovering the journaled text alone");
            }
        }

        // Only a non-empty tail gets a language label.
        var tailLabel = tailText.Length > 0 ? Core.MixedLanguageRouting.LanguageLabel(tailText, sessionCode) : null;
        var parts = Core.CrashJournal.AssembleParts(journal.Lines, tailText, tailLabel);
        if (parts.Count == 0)
        {
            try { Directory.Delete(journal.Dir, recursive: true); } catch { /* ignore */ }
            Core.DiagLog.Log($"crash recovery: nothing recoverable in {Path.GetFileName(journal.Dir)} (no text, no decodable audio) — journal removed");
            return false;
        }
        var raw = Core.ParagraphJoiner.Join(parts.Select(p => p.Text).ToList());
        // Parts can exist yet join to an empty string, and that journal is removed too.
        if (raw.Length == 0)
        {
            try { Directory.Delete(journal.Dir, recursive: true); } catch { /* ignore */ }
            Core.DiagLog.Log($"crash recovery: assembled parts joined to nothing — journal removed");
            return false;
        }

        // dictionary (user entries + country pack) → cleanup; a mixed-language take cleans each part in its own locale
        var entries = Core.CountryPacks.Merged(UserDictionary.Entries, Core.WinSettings.CountryPack);
        // Parts with no locale don't count here. In the mixed path they fall back to the session
        // code.
        var distinct = parts.Where(p => p.Lang != null).Select(p => p.Lang!).Distinct().ToList();
        string verified;
        if (distinct.Count > 1)
        {
            var items = parts.Select(p => (p.Text,
                Core.MixedLanguageRouting.CleaningLocaleID(p.Lang ?? sessionCode, sessionCode, localeID))).ToList();
            verified = Core.TextCleaner.CleanMixed(items, Core.WinSettings.RemoveFillers, entries,
                Core.WinSettings.RemoveRepeats, Core.WinSettings.RemoveStutters);
        }
        else verified = Core.TextCleaner.Clean(raw, Core.WinSettings.RemoveFillers, sessionCode, entries,
            Core.WinSettings.RemoveRepeats, Core.WinSettings.RemoveStutters);
        if (verified.Length == 0) verified = raw;   // cleanup never erases the user's words

        // A result matching one of the 10 most recent History entries was already delivered
        // before the crash — drop the journal instead of filing it twice.
        foreach (var existing in Core.History.Load().Take(10))
            if (Core.SecondListen.RecoveryMatchesDelivered(verified, existing.Text))
            {
                try { Directory.Delete(journal.Dir, recursive: true); } catch { /* ignore */ }
                Core.DiagLog.Log($"crash recovery: result matches an already-delivered History entry — discarded (never double-filed)");
                return false;
            }

        // The duration covers the whole recovered take, not only the tail. For example, 48,000
        // samples give 3.0 s.
        if (!Core.History.Append(raw, verified, pcm.Length / 16000.0, localeID, retained, true))
        {
            // History did not load, so the entry was not filed: the journal stays for a later launch.
            Core.DiagLog.Log("crash recovery: History did not take the entry — journal kept for a later launch");
            return false;
        }
        // The journal is the caller's to remove once its entry is filed.
        try { Directory.Delete(journal.Dir, recursive: true); } catch { /* ignore */ }
        Core.DiagLog.Log($"crash recovery: RECOVERED {verified.Length} chars from {Path.GetFileName(journal.Dir)} → History (recovered — the recording ended unexpectedly)");
        return true;
    }
}
