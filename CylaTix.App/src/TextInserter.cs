using System.Diagnostics;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// Puts finished text into the target app's own field. Two lanes: UIA
/// value-insert first (targeted, leaves the clipboard alone), then the
/// snapshot → Ctrl+V → verify → restore lane — which also covers the
/// structural failures (UI thread wedged 7–18 s, clipboard 57 s,
/// value-insert silent no-op) by design.
/// </summary>
public static class TextInserter
{
    /// <summary>
    /// Single static slot shared by every Paste and its background Verify. It is cleared only when
    /// a paste is confirmed or there is nothing to restore. Otherwise the transcript stays on the
    /// clipboard and the slot holds the old text until the next Paste overwrites it. A Paste that
    /// starts while the previous paste's verify still runs keeps the slot (the clipboard then holds
    /// that paste's transcript, not the user's text), and only the latest paste's verify restores.
    /// </summary>
    private static string? _clipboardSnapshot; // holds the user's real clipboard until verify confirms
    private static readonly object SnapshotLock = new();
    private static int _pasteGeneration;   // bumped as each Paste starts
    private static bool _verifyRunning;    // the latest paste's background verify has not finished

    /// <summary>
    /// Keyed by process id, with a timestamp; lifted early by any confirmed paste in that process.
    /// </summary>
    private static readonly AppDemotions Demotions = new();

    public enum Delivery
    {
        Posted,
        WrongWindow,  // target unreachable: we did NOT paste
        NowhereToGo,  // control that can never hold text: we did NOT paste
        ClipboardFailed,
    }

    /// <param name="onVerdict">Fires with the verdict AND the target app pid —
    /// on the background verify thread after a Ctrl+V paste.</param>
    public static Delivery Paste(string text, IntPtr targetWindow, bool fromRecoveryCard, Action<PasteVerdict, int> onVerdict)
    {
        // Off Windows nothing is touched: no clipboard write, no keystroke, no verdict callback.
        if (!OperatingSystem.IsWindows())
        {
            return Delivery.ClipboardFailed;
        }

        // From here an earlier paste's verify no longer touches the clipboard or the slot.
        int generation;
        bool slotHeldByVerify;
        lock (SnapshotLock)
        {
            generation = ++_pasteGeneration;
            slotHeldByVerify = _verifyRunning;
            _verifyRunning = false;
        }

        // The UIA reads are bounded (2 s messaging timeout in Uia.cs)
        // and `before` comes from TextPattern — the cursor TextBox answered
        // ValuePattern for 72 s with no timeout.
        var focus = Uia.FocusedElement();
        // A null focus routes as "no element" with control type 0.
        var target = PasteLogic.RouteFor(focus is not null, focus?.ControlType ?? 0);

        // Recovery-card click = "put it here": skip the chase to a
        // possibly dead remembered target, paste at the current cursor — but
        // only when there IS a writable element to paste into.
        if (fromRecoveryCard && target == PasteLogic.PrePasteRoute.Proceed && focus is not null)
        {
            DiagLog.Log("insert: card click — pasting at the current cursor, skipping the remembered-target chase");
            // A zero window skips the foreground restore below, so the paste goes wherever focus
            // is now.
            targetWindow = IntPtr.Zero;
        }

        if (targetWindow != IntPtr.Zero && Win32.GetForegroundWindow() != targetWindow)
        {
            if (!Win32.RestoreForeground(targetWindow))
            {
                // No snapshot has been taken yet, so the user's clipboard is replaced here and
                // nothing restores it.
                Win32.SetClipboardText(text);
                DiagLog.Log("insert: target window would not come frontmost — NOT pasting (transcript on the clipboard; recovery card)");
                return Delivery.WrongWindow;
            }

            // Foreground may have moved since the first read.
            focus = Uia.FocusedElement();
            // The route is recomputed so the NoField check and both lanes judge the window that is
            // actually in front.
            target = PasteLogic.RouteFor(focus is not null, focus?.ControlType ?? 0);
        }

        if (target == PasteLogic.PrePasteRoute.NowhereToGo)
        {
            // A control that can never hold text (Button/Image/...) is not
            // "can't read focus" — send nothing.
            Win32.SetClipboardText(text);
            DiagLog.Log($"insert: focused control type {focus?.ControlType} can never hold text — skipping the blind Ctrl+V (nowhere to go)");
            return Delivery.NowhereToGo;
        }

        // Cursor context — normalize the seam (strip the continuation's
        // up-cased first letter when mid-sentence, drop our lead space before
        // punctuation; both consume `before`). The verify step sees the
        // ADJUSTED text, so the present-check holds what actually went in.
        if (focus is not null)
        {
            var isSingleLineField = focus.ControlType == 50004; // UIA Edit control type
            var adjusted = CursorContext.Adjust(text, focus.Before, focus.After, isSingleLineField, focus.FieldHints);
            if (adjusted != text)
            {
                DiagLog.Log($"insert: cursor context adjusted the text ({text.Length}ch → {adjusted.Length}ch)");
            }

            // Adjusting before the snapshot, clipboard write and verify keeps all three on the
            // same text.
            text = adjusted;
        }

        // Snapshot; 150 ms lets SetClipboardData propagate; then paste.
        if (!slotHeldByVerify || _clipboardSnapshot is null)
        {
            _clipboardSnapshot = Win32.GetClipboardText();
        }
        if (_clipboardSnapshot == text)
        {
            _clipboardSnapshot = null; // nothing to restore — we were already on the snapshot
        }

        // The clipboard is written before lane 1 runs. A fall-through to Ctrl+V then needs no
        // second write, and the Inserted branch restores the snapshot itself.
        if (!Win32.SetClipboardText(text))
        {
            DiagLog.Log("insert: clipboard write FAILED — transcript kept in History");
            return Delivery.ClipboardFailed;
        }

        Thread.Sleep(150);

        // Lane 1: UIA value-insert — targeted, and if the target app reads it
        // back, provably content-checked (no keystroke ever sent). Skipped
        // when the app's recent history says it's a silent no-op
        // (the silent no-op + Ctrl+V double is the worst outcome).
        if (target == PasteLogic.PrePasteRoute.Proceed && focus is not null && focus.ValueWritable)
        {
            // A process that has already exited maps to "unknown", so all such apps share one
            // memory entry.
            var targetApp = ProcessNameOf(focus.ProcessId);
            var memory = UiaLaneMemoryStore.Shared;

            if (!UiaLaneMemory.AttemptUiaLane(focus.ValueWritable, memory.IsDemoted(targetApp, focus.ControlType)))
            {
                // Demoted (app/ctype memory): skip straight to the Ctrl+V lane.
                DiagLog.Log($"uia lane memory: {targetApp}/{focus.ControlType} demoted — Ctrl+V lane direct (no UIA attempt, no read-back burn)");
            }
            else
            {
                var stage = Uia.TryValueInsert(focus, text, out var newLength);
                // Any other result records nothing and falls through to Ctrl+V.
                switch (stage)
                {
                    case Uia.ValueInsertResult.Inserted:
                        // Returns every app/control-type key this success un-demoted, so each can
                        // be logged.
                        foreach (var unDemoted in memory.RecordReadBackSuccess(targetApp))
                        {
                            DiagLog.Log($"uia lane memory: {unDemoted} un-demoted — a UIA read-back succeeded in {targetApp} (self-healing)");
                        }
                        // Saved at once so the memory survives a crash before the next save.
                        UiaLaneMemoryStore.Save();

                        DiagLog.Log($"insert: UIA value-insert landed and read back {text.Length}ch (content-verified, no keystroke)");
                        if (_clipboardSnapshot is not null)
                        {
                            // The user's clipboard is OURS until the paste is CONFIRMED.
                            Win32.SetClipboardText(_clipboardSnapshot);
                            _clipboardSnapshot = null;
                            DiagLog.Log("insert: paste confirmed — user's clipboard restored (restore-on-confirm)");
                        }

                        var confirmedPid = focus.ProcessId;
                        if (Demotions.Lift(confirmedPid))
                        {
                            DiagLog.Log("insert: confirmed paste — demotion lifted early (self-healing)");
                        }

                        DiagLog.Log("insert: paste verdict Confirmed (UIA value-insert)");
                        // On this lane the verdict fires synchronously on the caller's thread, not
                        // on the background verify thread.
                        onVerdict(PasteVerdict.Confirmed, confirmedPid);
                        return Delivery.Posted;

                    case Uia.ValueInsertResult.ReadBackSilent:
                        // Fall through — no keystroke was sent on either path, so
                        // Ctrl+V remains safe — but count the SILENT failure toward
                        // demotion.
                        if (memory.RecordSilentReadBack(targetApp, focus.ControlType))
                        {
                            DiagLog.Log($"uia lane memory: {targetApp}/{focus.ControlType} demoted after 2 silent read-backs — Ctrl+V lane direct from now on");
                        }
                        UiaLaneMemoryStore.Save();
                        break;
                }
            }
        }

        // Lane 2: snapshot/Ctrl+V/verify/restore. One paste, period — the
        // verification runs in the background and never re-sends Ctrl+V.
        int? lengthBefore = focus?.TextLength;
        // An untrustworthy focus skips the length poll entirely in Verify.
        var focusUntrustworthy = target == PasteLogic.PrePasteRoute.ProceedFocusUntrustworthy;
        // Pid source in order: focused element, then target window, then 0.
        var targetPid = focus is not null
            ? focus.ProcessId
            : targetWindow != IntPtr.Zero ? Win32.PidOf(targetWindow) : 0;
        // Read before the paste and passed in, so the poll length cannot change mid-verification.
        var demoted = Demotions.IsDemoted(targetPid, DateTime.UtcNow);
        if (demoted)
        {
            DiagLog.Log("insert: this app recently froze a verification — lazy handling for up to 1h (self-healing)");
        }

        // The only Ctrl+V this method sends; Verify never resends it.
        Win32.SendCtrlV();
        DiagLog.Log($"insert: pasted {text.Length}ch via Ctrl+V (scan-coded, paced)"
            + (focus is not null ? $" (control type {focus.ControlType})" : " — no UIA view, pasting blind"));

        var pinned = focus;
        var pastedText = text;
        lock (SnapshotLock)
        {
            if (generation == _pasteGeneration) _verifyRunning = true;
        }
        // Posted means the keystroke went out, not that the text landed; the real verdict arrives
        // later through onVerdict.
        _ = Task.Run(() => Verify(pinned, lengthBefore, focusUntrustworthy, demoted, targetPid, pastedText, generation, onVerdict));
        return Delivery.Posted;
    }

    /// <summary>Background verify of a Ctrl+V paste: polls the pinned field's
    /// length, checks our text is actually present, demotes apps whose
    /// verification froze, restores the clipboard on a confirmed paste.</summary>
    private static void Verify(Uia.FocusSnapshot? pinned, int? lengthBefore, bool focusUntrustworthy, bool demoted,
        int targetPid, string text, int generation, Action<PasteVerdict, int> onVerdict)
    {
        var lengthMoved = false;
        var focusVanished = false;
        // Also gates demotion below, so an already-demoted app is never re-demoted and its hour is
        // not extended.
        var eagerWatch = pinned is not null && pinned.TextPatternReadable && !demoted;

        if (!focusUntrustworthy && pinned is not null && lengthBefore is not null)
        {
            // Each tick is 100 ms, so 40 ticks wait up to 4 s and 10 ticks up to 1 s.
            var ticks = PasteLogic.PollTicksFor(pinned.TextPatternReadable, demoted);
            for (var tick = 0; tick < ticks; tick++)
            {
                Thread.Sleep(100);
                var length = Uia.TextLengthOf(pinned);
                // A null length (read failed) counts as no movement; polling continues.
                if (length is not null && length != lengthBefore)
                {
                    lengthMoved = true;
                    break;
                }

                // Focus is checked every fifth tick, but not within the last five. For 40 ticks
                // that means ticks 4, 9, …, 34; for 10 ticks only tick 4.
                if (tick % 5 == 4 && tick < ticks - 5 && !Uia.FocusStillExists())
                {
                    DiagLog.Log("insert: UIA focus vanished mid-verification — app stalled; gentle card");
                    focusVanished = true;
                    break;
                }
            }

            if (!lengthMoved && !focusVanished)
            {
                DiagLog.Log(eagerWatch
                    ? "insert: no change after 4s — NOT retrying (doubles impossible); gentle card"
                    : "insert: no change after 1s — target reports its value lazily; gentle card");
            }
        }
        else if (!focusUntrustworthy)
        {
            // With no starting length there is nothing to compare. This only waits, and the
            // verdict is decided without length data.
            Thread.Sleep(800);
        }
        else
        {
            DiagLog.Log("insert: focused element was the bare window — focus report untrustworthy, paste unverifiable");
        }

        // Both stay false unless the length moved, so a length change with unreadable or
        // non-matching text cannot confirm.
        var textReadable = false;
        var textPresent = false;
        if (lengthMoved)
        {
            var fieldText = Uia.TextOf(pinned);
            if (fieldText is not null)
            {
                textReadable = true;
                // Only the last 60 chars are compared, trailing whitespace dropped, ordinal and
                // case-sensitive. A 100-char text checks chars 40–99.
                var tail = text.Length > 60 ? text.Substring(text.Length - 60) : text;
                textPresent = fieldText.Contains(tail.TrimEnd(), StringComparison.Ordinal);
                if (!textPresent)
                {
                    DiagLog.Log("insert: length moved but our text is ABSENT from the field — the user's own typing fooled the length check; unverifiable, never a false confirm");
                }
            }
            else
            {
                DiagLog.Log("insert: length moved but the field's text is unreadable — length alone never confirms");
            }
        }

        var verdict = PasteLogic.VerdictAfterPoll(focusUntrustworthy, lengthBefore is not null, lengthMoved, textReadable, textPresent);
        if (verdict == PasteVerdict.Confirmed)
        {
            if (Demotions.Lift(targetPid))
            {
                DiagLog.Log("insert: confirmed paste — demotion lifted early (self-healing)");
            }
        }
        else if (eagerWatch && !focusVanished && lengthBefore is not null)
        {
            // Reached only when the eager watch ran to a non-confirm with a starting length; a
            // vanished focus is never demoted.
            Demotions.Demote(targetPid, DateTime.UtcNow);
            DiagLog.Log("insert: app demoted to lazy handling for 1h after a frozen verification");
        }

        // Non-confirmed verdicts leave the transcript on the clipboard for a manual paste. Once a
        // newer paste has started, the clipboard and the slot are that paste's to restore.
        lock (SnapshotLock)
        {
            if (generation == _pasteGeneration)
            {
                _verifyRunning = false;
                if (verdict == PasteVerdict.Confirmed && _clipboardSnapshot is not null)
                {
                    Win32.SetClipboardText(_clipboardSnapshot);
                    _clipboardSnapshot = null;
                    DiagLog.Log("insert: paste confirmed — user's clipboard restored (restore-on-confirm)");
                }
            }
        }

        DiagLog.Log($"insert: paste verdict {verdict} (background)");
        // Runs on the background task thread; receivers must marshal to the UI themselves.
        onVerdict(verdict, targetPid);

        if (verdict == PasteVerdict.Confirmed && pinned is not null && textReadable)
        {
            // Requires readable field text, which the polling path has only after the length
            // moved.
            CorrectionWatchRunner.Start(text, pinned);
        }
    }

    // The activation wake: type-and-delete in ONE function, POST-PASTE ONLY.
    private static DateTime _lastPastePostedForWake = DateTime.MinValue;
    /// <summary>
    /// Starts at DateTime.MinValue, so before any paste sincePaste is enormous.
    /// </summary>
    public static void NotePastePosted() => _lastPastePostedForWake = DateTime.UtcNow;

    /// <summary>The activation wake's type-and-delete can land
    /// AFTER the body paste on warm targets — the letter then ERASES the
    /// just-pasted text. Therefore: suppressed inside a short window after a
    /// posted paste (`WakeAllowedAfterPost`), and BEFORE any wake the field
    /// is READ — a selection is never typed over.</summary>
    public static void RepasteAfterFocusWake(string text, string reason)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Every failure is logged and swallowed; this method never throws.
        try
        {
            var sincePaste = (DateTime.UtcNow - _lastPastePostedForWake).TotalSeconds;
            if (!PasteLogic.WakeAllowedAfterPost(sincePaste))
            {
                DiagLog.Log($"focus wake: SKIPPED — a paste posted {(int)sincePaste} s ago ({reason})");
                return;
            }

            var field = Uia.FocusedElement();
            // A null field and a null length both skip the wake.
            if (field?.TextLength is null)
            {
                // Without a readable field we cannot tell a caret from a
                // selection — and a stray letter over a selection is catastrophic.
                DiagLog.Log($"focus wake: SKIPPED — the field cannot be read; a typed character over an unreadable selection would replace it ({reason})");
                return;
            }
            if (field.SelectedLength > 0)
            {
                DiagLog.Log($"focus wake: SKIPPED — the focused field holds a selection ({field.SelectedLength} chars); a typed character would replace it ({reason})");
                return;
            }
            // Captured before the wake so the stray-letter and lost-text checks have a baseline.
            var beforeWake = field.Before;
            var lenBeforeWake = field.TextLength;

            Win32.SendTypeAndDelete();
            DiagLog.Log($"focus wake: typed 'a' and deleted it — his type-and-delete rule ({reason})");
            // Gives the target time to reflect the type-and-delete before the read-back.
            Thread.Sleep(120);

            // If the wake's 'a' is still in front of the caret, one targeted
            // BackSpace clears exactly our stray character.
            var beforeAfterWake = Uia.FocusedElement()?.Before;
            if (PasteLogic.StrayLetterLeft(beforeWake, beforeAfterWake))
            {
                Win32.SendBackspace();
                DiagLog.Log("focus wake: the wake's 'a' was still in the field — deleted once more");
            }

            // If the wake made the field LOSE text, undo ONCE at
            // once — the OS's own undo history restores the pasted transcript.
            Thread.Sleep(120);
            var after = Uia.FocusedElement(false);
            if (PasteLogic.WakeLostText(lenBeforeWake, after?.TextLength))
            {
                // Exactly one undo, never repeated.
                Win32.SendCtrlZ();
                DiagLog.Log($"focus wake: the field LOST text across the wake ({lenBeforeWake} -> {after?.TextLength} chars) — Ctrl+Z sent at once; the card owns the transcript");
                // The undo put the pasted transcript back, so pasting the body again would
                // double it.
                return;
            }

            // The wake's type-and-delete can break the very
            // paste it exists to protect — once the field is WARM, paste the
            // body AGAIN.
            Thread.Sleep(80); // let the wake settle before re-ringing
            // Skipped after a Ctrl+Z (above). No snapshot or verification here, so the clipboard
            // keeps the text afterwards.
            Win32.SetClipboardText(text);
            // Same 150 ms settle as Paste, between the clipboard write and the keystroke.
            Thread.Sleep(150);
            Win32.SendCtrlV();
            DiagLog.Log($"insert: re-posted Ctrl+V after the type-and-delete wake — his second-card rule ({reason})");
        }
        catch (Exception ex)
        {
            DiagLog.Log($"focus wake: failed — {ex.Message} ({reason})");
        }
    }

    private static string ProcessNameOf(int pid)
    {
        try { return Process.GetProcessById(pid).ProcessName; }
        catch { return "unknown"; }
    }
}
