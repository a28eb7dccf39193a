using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// Push-to-talk orchestration: hotkey → mic → engine → text → text box. Release always has
/// somewhere to go: the recovery card, the clipboard floor, or History.
/// </summary>
public sealed class DictationController : IDisposable
{
    public const string Version = "win-3.6";
    private readonly PillWindow _pill;
    private readonly HotkeyHook _hotkey = new();
    private readonly AudioCapture _audio = new();
    private readonly ParakeetEngine _engine = new();
    private readonly PauseTracker _pauseTracker = new(); // the paragraph timer runs for the whole capture
    private DateTime _pressStarted;
    private bool _recording;
    private volatile bool _handsFree;
    private bool _disabledByAdmin; // set by the startup check-in
    private IntPtr _targetWindow;
    private volatile bool _tailPending; // the buffered recording is NEVER discarded while a tail capture is pending
    private volatile RollingSession? _rolling; // item-197: live only while a dictation is in flight
    private readonly System.Threading.Timer _liveLineTimer;
    /// <summary>The recovery card — text the paste could not confirm. The text also lives on in History.</summary>
    private readonly object _cardLock = new();
    private string? _recoveryText;
    private IntPtr _recoveryTarget;
    private int _cardGeneration; // the next dictation or a click supersedes a pending card
    private RecoveryCardClass _recoveryClass = RecoveryCardClass.SameWindowUnconfirmed; // how THIS card behaves
    private readonly GentleCardStreak _streak = new(); // strict-shown vs. not-clicked-through streak per app, one hour
    private DateTime _lastRealTyping = DateTime.MinValue; // real keyboard input — the gentle card yields to a writer mid-word
    private DateTime _lastPastePostedAt = DateTime.MaxValue; // when the most recent paste was posted — a write afterwards means the paste landed
    private int _verdictGeneration; // monotonic per dictation: only the LATEST paste's delayed verdict may act
    private bool _started;

    /// <summary>Account-first onboarding — cached from the check-in; required until a check-in says otherwise.</summary>
    public static bool RegistrationRequired
    {
        get
        {
            var path = Path.Combine(AppPaths.Root, "registration-required.txt");
            // A missing file, or any content other than "false" after trimming, counts as
            // required, so sign-in is enforced until a check-in writes "false".
            return !File.Exists(path) || File.ReadAllText(path).Trim() != "false";
        }
        set
        {
            try
            {
                File.WriteAllText(Path.Combine(AppPaths.Root, "registration-required.txt"), value ? "true" : "false");
            }
            catch
            {
                // best effort: the cache is rewritten on the next check-in
            }
        }
    }

    public DictationLanguage Language { get; private set; } = WinSettings.LocaleID.StartsWith("zh")
        ? DictationLanguage.Chinese : DictationLanguage.English;

    public DictationController(PillWindow pill)
    {
        _pill = pill;

        _audio.LevelChanged += level => _pill.SetLevel(level);
        // Pause segmentation runs on every capture (recorder thread).
        _audio.Chunk += (rms, frames) =>
        {
            // Pauses are counted only while recording, so audio after release cannot add breaks to
            // the next capture's tracker.
            if (_recording) _pauseTracker.Process(rms, frames);
        };
        _audio.MonoSamples += mono =>
        {
            CrashJournal.Current?.Ingest(mono); // in the crash-journal archive regardless
            _rolling?.Ingest(mono); // the rolling session's only audio path
        };

        _liveLineTimer = new System.Threading.Timer(_ =>
        {
            var roll = _rolling;
            // The live line shows only for an activated rolling session; otherwise it is cleared
            // every second, so a stale line never outlives its capture.
            if (_recording && roll is { Activated: true })
            {
                var elapsed = (DateTime.UtcNow - _pressStarted).TotalSeconds;
                _pill.SetLiveLine(RollingDisplay.TimerVisible(elapsed) ? RollingDisplay.TimerLine(elapsed, roll.LiveWordCount) : null);
            }
            else
            {
                _pill.SetLiveLine(null);
            }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        _hotkey.HotkeyVirtualKey = HotkeyOptions.VirtualKey(WinSettings.Hotkey);
        _hotkey.HotkeyDown += OnKeyDown;
        _hotkey.HotkeyUp += OnKeyUp;
        _hotkey.HandsFreeChord += () => ToggleHandsFree();
        _pill.CardPasteClicked += RecoveryPasteClicked;
        _pill.CardDismissClicked += () => DismissRecoveryCard("X clicked");
        _hotkey.RealTypingSeen += OnRealTyping;
        _hotkey.EscapeConsumer = () =>
        {
            if (_recoveryText is not null)
            {
                DismissRecoveryCard("Escape");
                // Swallowing Escape only while a card is up or a hands-free capture runs keeps
                // Escape usable in the editor during hold-to-talk.
                return true;                      // swallowed: the editor behind never sees it
            }
            if (_recording && _handsFree)             // hold-to-talk: Escape stays FREE
            {
                DiagLog.Log("hands-free: stopped by Escape");
                FinishCapture();
                return true;                      // swallowed, same as the card
            }
            return false;
        };
    }

    public void ApplySettings() => _hotkey.HotkeyVirtualKey = HotkeyOptions.VirtualKey(WinSettings.Hotkey);

    /// <summary>Hands-free toggle: starts a hands-free capture, stops one, or upgrades a hold in progress.</summary>
    public void ToggleHandsFree()
    {
        if (_recording)
        {
            if (_handsFree) { DiagLog.Log("hands-free: stopped by chord"); FinishCapture(); return; }
            // Upgrading only sets the flag; the capture keeps its start time, target window and
            // rolling session, and key release is ignored from now on.
            _handsFree = true;                            // upgrade the current hold
            DiagLog.Log("hands-free: hold upgraded to hands-free");
            return;
        }
        BeginCapture(handsFree: true);
    }

    // REAL typing dismisses a gentle recovery card — the writer is working on their own.
    private void OnRealTyping()
    {
        _lastRealTyping = DateTime.UtcNow;
        lock (_cardLock)
        {
            // Only GENTLE cards dismiss on typing — the writer is clearly working, and the
            // text is in History. Strict and coached cards stay; they exist to be acted on.
            if (_recoveryText is null || !PasteLogic.DismissesOnTyping(_recoveryClass)) return;
            _recoveryText = null;
            _cardGeneration++;
        }
        DiagLog.Log("recovery card: dismissed by typing (gentle class — the user is clearly working)");
        _pill.HideCard();
    }

    private void DismissRecoveryCard(string how)
    {
        lock (_cardLock)
        {
            if (_recoveryText is null) return;
            _recoveryText = null;
            // Bumping the generation makes the pending 60 s timer, and any in-flight card click,
            // see a mismatch.
            _cardGeneration++;          // a pending 60s timer sees gen mismatch and withdraws quietly
        }
        DiagLog.Log($"recovery card: dismissed ({how})");
        _pill.HideCard();
    }

    private void ShowRecoveryCard(string text, RecoveryCardClass cardClass, IntPtr target, bool unclearEnding)
    {
        int generation;
        lock (_cardLock)
        {
            _recoveryText = text;
            _recoveryClass = cardClass;
            _recoveryTarget = target;
            // The generation is captured under the lock and the timer compares against it, so only
            // the card shown here can time itself out.
            generation = ++_cardGeneration;
        }
        DiagLog.Log($"recovery card: showing ({cardClass})");
        _pill.ShowCard(text, cardClass, unclearEnding);
        _ = Task.Run(async () =>                 // it lingers 60s, then withdraws quietly
        {
            await Task.Delay(TimeSpan.FromSeconds(60));
            lock (_cardLock)
            {
                // Also checks the text is still set, since a dismissal may already have cleared it
                // without this timer being the one to act.
                if (_cardGeneration != generation || _recoveryText is null) return;
                _recoveryText = null;
                _cardGeneration++;
            }
            DiagLog.Log("recovery card: timed out");
            _pill.HideCard();
        });
    }

    private void RecoveryPasteClicked()
    {
        string? text; IntPtr target;
        lock (_cardLock) { text = _recoveryText; target = _recoveryTarget; }
        if (text is null) return;
        DiagLog.Log("recovery card: paste clicked");
        if (OperatingSystem.IsWindows() && target != IntPtr.Zero)
            _streak.CardUsed(Win32.PidOf(target)); // a click establishes trust — the gentle streak resets
        // Read outside the lock; a dismissal or a new card after this point makes stillCurrent
        // false and silences the notices and the dismissal below.
        var generationAtClick = _cardGeneration;
        _ = Task.Run(() =>
        {
            // A card-paste that is posted dismisses the card — the text is in the destination.
            // A refusal leaves the card in place with a nudge instead.
            _verdictGeneration++; // the card click is the newest word — any earlier delayed verdict retires
            var cardResult = TextInserter.Paste(text, target, revealSuppressedSuccess: true,
                onVerdict: (verdict, _) => DiagLog.Log($"recovery card re-paste verdict: {verdict} — card path complete"));
            var stillCurrent = _cardGeneration == generationAtClick;
            switch (cardResult)
            {
                case TextInserter.Delivery.Posted:
                    // Only while THIS card is still up — a newer card is not dismissed by a stale click.
                    if (stillCurrent)
                        DismissRecoveryCard("paste clicked — Ctrl+V out");
                    break;
                case TextInserter.Delivery.WrongWindow:
                    // The writer IS right here (they just clicked): they refocus and click again; the card waits.
                case TextInserter.Delivery.NowhereToGo:
                    // Only while THIS card is still up — a superseded click stays silent.
                    if (stillCurrent)
                        _pill.Notice("Click into the text box first, then click the card", 2.8);
                    break;
                case TextInserter.Delivery.ClipboardFailed:
                    if (stillCurrent)
                        _pill.Notice("Couldn't reach the clipboard — the text is in History", 3.5); // a superseded click stays silent
                    break;
            }
        });
    }

    private void OnPasteVerdict(int generation, PasteVerdict verdict, int pid, string text, IntPtr target, bool unclearEnding)
    {
        // Monotonic verdict guard: only the LATEST paste's verdict may act. A newer dictation —
        // active capture, a fresh result, or another paste attempt — retires earlier delayed verdicts.
        if (generation != _verdictGeneration)
        {
            DiagLog.Log($"paste verdict ({verdict}) discarded — a new dictation started meanwhile");
            return;
        }
        var cardClass = PasteLogic.CardFor(verdict);
        if (cardClass is null) return;   // verdicts without a card stay silent
        // Gentle silence rule: a slow host's verdict arriving AFTER the writer already typed is moot —
        // the text landed somewhere and they are working. No question mark, no streak burn.
        if (PasteLogic.DismissesOnTyping(cardClass.Value) && _lastRealTyping > _lastPastePostedAt)
        {
            DiagLog.Log("gentle card skipped — the user typed after the paste (clearly working)");
            return;
        }
        // Only the same-window unconfirmed class collapses by streak; wrong-window and other
        // classes always show their card.
        if (cardClass == RecoveryCardClass.SameWindowUnconfirmed && _streak.ShouldCollapse(pid, DateTime.UtcNow))
        {
            DiagLog.Log("gentle card suppressed (streak — shown for this app within the hour and unused); small notice instead");
            _pill.Notice("Pasted — this app can't confirm it", 2.5);
            return;
        }
        ShowRecoveryCard(text, cardClass.Value, target, unclearEnding);
    }

    public void Start()
    {
        // Start is guarded by this flag alone, so it is meant to be called from a single thread.
        if (_started) return;    // a second start must not double-install the hook
        _started = true;
        _hotkey.Install();
        _ = Task.Run(async () =>
        {
            var os = OperatingSystem.IsWindows() ? $"Windows {Environment.OSVersion.Version}" : Environment.OSVersion.VersionString;
            var r = await Telemetry.CheckInAsync(Version, MachineModel(), os);
            if (r?.Disabled == true)
            {
                _disabledByAdmin = true;
                DiagLog.Log("telemetry: dictation disabled by admin");
            }
            TesterMode.Recheck = () => Telemetry.CheckInAsync(Version, MachineModel(), os);
            if (r is not null) TesterMode.HandleCheckin(r, _pill, fromOpen: false);
            // A check-in without the field sets required; a failed check-in (null) leaves the
            // cached value as it was.
            if (r is not null) RegistrationRequired = r.RequireRegistration ?? true;
        });
        _ = Task.Run(() =>
        {
            // The model loads only if its files are present; otherwise _engine.IsReady stays false
            // and presses show "still preparing".
            if (ParakeetEngine.SpecFor(Language).IsPresent)
                _engine.Load(Language);
        });
        WarmEar.Shared = new WarmEar { DictationBusy = () => _recording };
        WarmEar.Shared.RefreshAndApply(Language);
        PlatformSpellCheck.WireIfAvailable();
        _ = Task.Run(() => { CrashRecovery.Run(_pill); });
        UpdateChecker.Start(Version, msg => _pill.Notice(msg, 6), () => !_recording);
        var lastRun = WinSettings.LastRunVersion;
        // A missing or empty last-run value counts as a first run and shows no update notice; the
        // current version is stored either way.
        if (lastRun is { Length: > 0 } && lastRun != Version)
            _pill.Notice($"Updated to CylaTix {Version}", 5);
        WinSettings.LastRunVersion = Version;
    }

    public void ActivateLanguage(DictationLanguage language)
    {
        Language = language;
        WinSettings.LocaleID = language == DictationLanguage.Chinese ? "zh-CN" : "en-US";
        _ = Task.Run(() => _engine.Load(language));
        WarmEar.Shared?.SessionChanged(language);
    }

    private static string MachineModel() => "Windows PC";

    private void OnKeyDown()
    {
        if (_recording)
        {
            // Already recording: only the toggle trigger stops on a second press.
            if (WinSettings.Trigger == DictationTrigger.Toggle)
                FinishCapture();   // tap Right-Ctrl again to stop and paste
            return;
        }
        BeginCapture(handsFree: false);
    }

    private void BeginCapture(bool handsFree)
    {
        // Account-first: no dictation without a verified sign-in.
        if (RegistrationRequired && AccountClient.Current == null && !_recording)
        {
            _pill.Notice("Sign in to use CylaTix — tray menu → Sign in…", 3.5);
            return;
        }
        if (_recording || _disabledByAdmin || !_engine.IsReady)
        {
            if (!_engine.IsReady && !_recording) _pill.Notice("Speech model still preparing…", 2);
            return;
        }
        // Refuse while the previous capture's tail drain is still pending — at most one audio
        // capture is pending at a time.
        if (_tailPending) return;
        // A new dictation retires any pending paste verdict.
        _verdictGeneration++;
        DismissRecoveryCard("new dictation");
        _recording = true;
        _handsFree = handsFree;
        _pressStarted = DateTime.UtcNow;
        WarmEar.Shared?.CaptureStarted();
        // The foreground window is taken at press time; the paste later targets it, and a focus
        // change meanwhile is reported as WrongWindow.
        _targetWindow = OperatingSystem.IsWindows() ? Win32.GetForegroundWindow() : IntPtr.Zero;
        try
        {
            _audio.Start();
            CrashJournal.Begin(Languages.Normalize(WinSettings.LocaleID), _audio.SourceRate);
            // The tracker must reset before the rolling session is built, because the session
            // reads the same tracker.
            _pauseTracker.Reset(_audio.SourceRate, WinSettings.ParagraphPauseSeconds); // per-capture reset — a held capture never accumulates pauses into a burst at release
            _rolling = new RollingSession(_engine, _audio, _pauseTracker, CrashJournal.Current, _audio.SourceRate,
                Languages.CleanerCode(Languages.Normalize(WinSettings.LocaleID)));
            _pill.SetState(PillState.Recording);
        }
        catch (Exception ex)
        {
            _recording = false;
            _handsFree = false;
            DiagLog.Log($"audio: capture start FAILED — {ex.Message}");
            _pill.Notice("Couldn't open the microphone", 3.5);
        }
    }

    private void OnKeyUp()
    {
        if (!_recording) return;
        // In hands-free or toggle mode a key release does nothing; the capture ends by chord,
        // Escape or a second press.
        if (_handsFree || WinSettings.Trigger == DictationTrigger.Toggle) return;
        FinishCapture(allowTapCancel: true); // a bare modifier tap never inserts an empty result
    }

    private void FinishCapture(bool allowTapCancel = false)
    {
        if (!_recording) return;
        _recording = false;
        _handsFree = false;
        var journal = CrashJournal.Current;     // null when the crash-journal archive could not be created
        var rollingSession = _rolling;
        _rolling = null;
        var heldFor = DateTime.UtcNow - _pressStarted;
        // Only a hold release can cancel: a release within 0.4 s stops the audio and completes the
        // journal without decoding, so a bare modifier tap inserts nothing.
        if (allowTapCancel && heldFor.TotalSeconds < 0.4) // a negligible key tap is cancellation, not empty delivery
        {
            rollingSession?.Cancel();
            _audio.Stop();
            journal?.Complete("tap cancel — nothing to protect");
            _pill.SetState(PillState.Idle);
            return;
        }
        _pill.SetState(PillState.Processing);
        _pill.SetLiveLine(null);
        var target = _targetWindow;
        // Set before the background task starts, so a key press arriving during the 250 ms flush
        // is already refused by BeginCapture.
        _tailPending = true;    // see BeginCapture's guard
        _ = Task.Run(async () =>
        {
            // The 250 ms wait must come before Stop so the device buffer drains into the returned
            // samples, and _tailPending must stay true until Stop returns so BeginCapture cannot
            // open a second capture over the tail.
            await Task.Delay(250);              // flush whatever the audio device still buffers — before
            var samples = _audio.Stop();        // the pending flag clears, so the tail is never dropped
            // Taken before the pending flag clears: the next capture resets the shared tracker.
            var breaks = WinSettings.PauseParagraphs ? _pauseTracker.TakeBreaks() : (IReadOnlyList<double>)Array.Empty<double>();
            _tailPending = false;
            var rolling = rollingSession;
            if (rolling is not null)
            {
                // Release: stop the timer and flush VAD so the open tail is complete. A failed drain
                // drops the session so the ordinary release decode is the single recognizer owner.
                try { await rolling.FinalizeForRelease(); }
                catch (Exception e) { DiagLog.Log($"rolling decode: release finalize FAILED ({e.Message}) — decoding the whole capture instead"); rolling = null; }
                // From here on a null rolling selects the whole-capture path; only a session that
                // activated during capture is decoded segment by segment.
                if (rolling is not null && !rolling.Activated) rolling = null;
            }
            if (samples.Length < 2400) // 0.15 s: physically almost nothing arrived
            {
                DiagLog.Log($"audio: only {samples.Length} samples arrived — nothing to decode");
                journal?.Complete("too short — nothing to decode");
                _pill.Notice("Didn't catch that — try speaking closer", 3.5);
                return;
            }
            try
            {
                var windowsClips = new List<string>();
                var segmentTexts = new List<string>();
                var raw = rolling is not null
                    ? TranscribeRollingCapture(rolling, windowsClips, segmentTexts, journal)
                    : TranscribeWithParagraphs(samples, breaks, windowsClips, segmentTexts, journal);
                // Duration in seconds at 16 kHz: the rolling session's LiveEnd when it owns the
                // decode, otherwise the sample count, e.g. 48000 samples gives 3.0 s.
                var capturedSeconds = rolling is not null ? rolling.LiveEnd / 16000.0 : samples.Length / 16000.0;
                if (raw.Length == 0)
                {
                    journal?.Complete("honestly empty");           // an empty transcribe is a legitimate completion
                    // A near-zero mean level over at least 1.5 s means the microphone delivered silence.
                    if ((rolling?.WholeCaptureMeanLevel() ?? _engine.LastMeanLevel) < 0.0005f && capturedSeconds >= 1.5)
                        _pill.Notice("Your microphone delivered silence — check Windows sound settings (input device and its level)", 6);
                    else
                        _pill.Notice("Didn't catch that — try speaking closer", 3.5);
                    return;
                }
                var localeId = Languages.Normalize(WinSettings.LocaleID);
                var dictionary = CountryPacks.Merged(UserDictionary.Entries, WinSettings.CountryPack);
                var sessionCode = Languages.CleanerCode(localeId);
                var labeledSegments = segmentTexts.Select(t => (Text: t, Code: MixedLanguageRouting.LanguageLabel(t, sessionCode))).ToList();
                var isMixedCapture = labeledSegments.Select(p => p.Code).Distinct().Count() > 1;
                // A mixed-language capture cleans each segment under its own rules, but only while
                // the segments still reconstruct the raw text; otherwise whole-text cleaning under the session language.
                string text;
                // Per-segment cleaning is used only when the joined segments equal raw exactly; if
                // a decode lane changed raw, cleaning the segments would drop that change, so the
                // whole text is cleaned instead.
                if (isMixedCapture && ParagraphJoiner.Join(labeledSegments.Select(p => p.Text).ToList()) == raw)
                {
                    var report = $"mixed-language clean: {labeledSegments.Count} segments, each under its own rules ({string.Join(", ", labeledSegments.Select(p => p.Code))})";
                    DiagLog.Log(report);
                    text = TextCleaner.CleanMixed(labeledSegments.Select(p => (p.Text, MixedLanguageRouting.CleaningLocaleID(p.Code, sessionCode, localeId))).ToList(), WinSettings.RemoveFillers, dictionary,
                        removeRepeats: WinSettings.RemoveRepeats, removeStutters: WinSettings.RemoveStutters);
                }
                else
                {
                    if (isMixedCapture)
                        DiagLog.Log("mixed-language clean: segments no longer reconstruct the raw (a decode lane amended it) — whole-text cleaning under the session language (honest fallback)");
                    text = TextCleaner.Clean(raw, WinSettings.RemoveFillers, Languages.CleanerCode(localeId), dictionary,
                        removeRepeats: WinSettings.RemoveRepeats, removeStutters: WinSettings.RemoveStutters);
                }
                // AI formatting: deterministic rules (letters, numbered lists), no model.
                if (WinSettings.AiFormatting)
                {
                    var formatted = DocFormatter.Format(text, out var formatterApplied);
                    if (formatterApplied) { text = FuzzyDictionary.Apply(formatted, dictionary); DiagLog.Log("ai formatting: deterministic rules applied (letters/lists, 0ms, no model)"); }
                }
                // Punctuation coach: the cleaner turned a SPOKEN 'comma'/'question mark'/etc. into a mark.
                // Tell the writer punctuation is automatic — a few times only.
                if (TextCleaner.LastConvertedSpokenMark)
                {
                    _ = int.TryParse(WinSettings.PunctuationCoachShown, out var shown); // an unparsable value counts as 0
                    if (shown < 5)
                    {
                        WinSettings.PunctuationCoachShown = (shown + 1).ToString();
                        _pill.Notice("Tip: no need to say \"comma\" or \"question mark\" — CylaTix adds punctuation for you", 5);
                    }
                }
                // History is written before the paste is attempted, so every delivery outcome
                // below, including a thrown paste, still leaves the text in History.
                History.Append(raw, text, capturedSeconds, localeId, windowsClips);
                journal?.Complete("delivered — History has it");
                // EndingUnclear is engine state that the next decode overwrites, so it is read
                // here and captured into the verdict callback.
                var endingUnclear = _engine.EndingUnclear; // captured with the result it belongs to, before a later decode can overwrite it
                // Incrementing before the paste and copying into a local means a verdict from an
                // earlier paste compares unequal in OnPasteVerdict and is dropped.
                _verdictGeneration++; // a new dictation begins delivery — any earlier still-waiting verdict retires
                var generation = _verdictGeneration;
                // Reset to MaxValue before pasting so that, until this paste is posted, no typing
                // time can count as "after the paste" in the gentle silence rule.
                _lastPastePostedAt = DateTime.MaxValue;
                var delivery = TextInserter.Paste(text, target, onVerdict: (verdict, pid) => OnPasteVerdict(generation, verdict, pid, text, target, endingUnclear));
                switch (delivery)
                {
                    case TextInserter.Delivery.Posted:
                        _lastPastePostedAt = DateTime.UtcNow;
                        if (endingUnclear)        // decision 3: surfacing beats pretending
                            _pill.Notice("The last words were unclear — check the ending", 3.5);
                        else
                            _pill.SetState(PillState.Idle);
                        break;
                    case TextInserter.Delivery.WrongWindow:
                        // A target existed but focus had moved — the text is NOT at the cursor.
                        // Recovery card: the writer's one-click re-paste.
                        ShowRecoveryCard(text, RecoveryCardClass.WrongWindow, target, endingUnclear);
                        break;
                    case TextInserter.Delivery.NowhereToGo:
                        // Never-silent floor (Decision 5): the text is on the clipboard and this notice stays
                        // up 6s so it can be read.
                        _pill.Notice("Didn't land? Press Ctrl+V — your text is on the clipboard", 6);
                        break;
                    case TextInserter.Delivery.ClipboardFailed:
                        _pill.Notice("Couldn't reach the clipboard — the text is in History", 3.5);
                        break;
                }
            }
            catch (Exception ex)
            {
                DiagLog.Log($"dictation: FAILED — {ex}");
                // On a decode exception the journal is kept for recovery at next launch instead of
                // completed, so the audio is not lost.
                journal?.RescueOnExit("decode failed — kept for next-launch recovery");
                _pill.Notice("Something went wrong — please try again", 3.5);
            }
        });
    }

    /// <summary>Rolling release: frozen contributions joined with one open-segment decode.</summary>
    private string TranscribeRollingCapture(RollingSession rolling, List<string> clipStems, List<string> segmentTexts, CrashJournal? journal)
    {
        var parts = new List<string>();
        // Every frozen segment keeps its own clip, in utterance order, followed by the open tail's.
        foreach (var segment in rolling.Frozen)
        {
            if (segment.Text.Length == 0) continue; // empty segments contribute nothing
            parts.Add(segment.Text);
            segmentTexts.Add(segment.Text);
            if (segment.ClipStem is { } clip) clipStems.Add(clip);
        }
        var openStart = rolling.OpenSegmentStart;
        var bearingEnd = rolling.LiveEnd;
        var open = rolling.OpenSegmentSamples();
        var assemblyCode = Languages.CleanerCode(Languages.Normalize(WinSettings.LocaleID)); // journal lines route by segment
        // 2400 samples is 0.15 s; a shorter open tail is neither decoded nor journaled, and the
        // frozen parts alone form the result.
        if (open.Length >= 2400)
        {
            var tailPlan = rolling.OpenPlan();
            // A planned tail decodes window by window.
            var openRaw = tailPlan is not null
                ? _engine.TranscribeRolling(open, tailPlan, rolling, openStart)
                : _engine.Transcribe(open);
            // The clip stem is read right after this decode, because the engine field holds only
            // the most recent decode's clip.
            if (_engine.LastKeptClipStem is { } clip) clipStems.Add(clip);
            journal?.Append(new CrashJournal.Line
            {
                Kind = "segment",
                Start = openStart,
                End = bearingEnd,
                Text = openRaw,
                Conf = 1.0f,
                Lang = openRaw.Length > 0 ? MixedLanguageRouting.LanguageLabel(openRaw, assemblyCode) : null,
            });
            if (openRaw.Length > 0)
            {
                parts.Add(openRaw);
                segmentTexts.Add(openRaw);
            }
        }
        if (rolling.Frozen.Count > 0)
            DiagLog.Log($"rolling decode: release assembled {parts.Count} part(s) — {rolling.Frozen.Count} segment(s) were frozen complete during capture; only the open tail decoded at release");
        return parts.Count > 0 ? ParagraphJoiner.Join(parts) : "";
    }

    /// <summary>
    /// Transcribes the capture paragraph by paragraph when pause paragraphs are on and the writer paused at least once;
    /// the parts are joined as paragraphs. Falls back to a whole-capture decode when no segment yields text.
    /// </summary>
    /// <param name="breaks">The pause offsets taken from the tracker at release.</param>
    /// <param name="clipStems">Receives the clip stem each decode kept.</param>
    private string TranscribeWithParagraphs(float[] samples, IReadOnlyList<double> breaks, List<string> clipStems, List<string> segmentTexts, CrashJournal? journal = null)
    {
        var journalCode = Languages.CleanerCode(Languages.Normalize(WinSettings.LocaleID)); // journal lines route by segment
        void NoteClip()
        {
            if (_engine.LastKeptClipStem is { } stem) clipStems.Add(stem);
        }

        void JournalSegment(int start, int end, string text) =>
            journal?.Append(new CrashJournal.Line { Kind = "segment", Start = start, End = end, Text = text, Conf = 1.0f, Lang = text.Length > 0 ? MixedLanguageRouting.LanguageLabel(text, journalCode) : null });

        // The breaks were taken at release; pause paragraphs off or no pause observed → empty → whole capture.
        if (breaks.Count == 0)
        {
            var plain = _engine.Transcribe(samples);
            NoteClip();
            JournalSegment(0, samples.Length, plain);
            if (plain.Length > 0) segmentTexts.Add(plain);
            return plain;
        }
        var parts = new List<string>();
        // The total length in seconds is added as the last edge, so the stretch after the final
        // pause is decoded too; e.g. breaks [4.2] on 160000 samples yield 0–4.2 s and 4.2–10 s.
        var edges = breaks.Append(samples.Length / 16000.0);
        var cursor = 0.0;
        foreach (var edge in edges)
        {
            var start = Math.Clamp((int)(cursor * 16000), 0, samples.Length);
            var end = Math.Clamp((int)(edge * 16000), 0, samples.Length);
            // The cursor moves even when a segment is skipped, so audio under one second is
            // dropped, not merged into the next segment.
            cursor = edge;
            if (end - start < 16000) continue;   // segments under one second carry nothing (and decode to noise)
            // Every decoded segment notes its clip; only segments with text join the parts.
            var raw = _engine.Transcribe(samples[start..end]);
            NoteClip();
            JournalSegment(start, end, raw);
            if (raw.Length > 0) parts.Add(raw);
        }
        if (parts.Count == 0)
        {
            DiagLog.Log("pause paragraphs: no usable segments — decoding the whole capture instead");
            // The clip list is cleared because segments that decoded to empty still added clips,
            // and those must not sit alongside the whole-capture clip.
            clipStems.Clear(); // the segment clips give way to the whole-capture decode's
            var whole = _engine.Transcribe(samples);
            NoteClip();
            JournalSegment(0, samples.Length, whole);
            if (whole.Length > 0) segmentTexts.Add(whole);
            return whole;
        }
        if (parts.Count > 1)
            DiagLog.Log($"pause paragraphs: {parts.Count} segments joined ({breaks.Count} tracked pauses)");
        segmentTexts.AddRange(parts);
        return ParagraphJoiner.Join(parts);
    }

    public void ActivateLocale(string localeId)
    {
        var normalized = Languages.Normalize(localeId);
        WinSettings.LocaleID = normalized;
        // Language follows the normalized locale, so ActivateLocale and ActivateLanguage both end
        // with Language and LocaleID in agreement.
        Language = Languages.UsesSenseVoice(normalized) ? DictationLanguage.Chinese : DictationLanguage.English;
        _ = Task.Run(() => _engine.Load(Language));
        WarmEar.Shared?.SessionChanged(Language);
    }

    public void Dispose()
    {
        // The rolling session is cancelled and the capture stopped before the engine they use is
        // disposed below.
        _rolling?.Cancel();
        _audio.Stop();
        _liveLineTimer.Dispose();
        // Work still in flight is kept for the next launch, not completed, so exiting
        // mid-dictation does not discard the audio.
        CrashJournal.Current?.RescueOnExit("app exit with work in flight");
        _hotkey.Dispose();
        _engine.Dispose();
        // release the spotter's native handles as well.
        WarmEar.Shared?.Dispose();
    }
}
