/*
 * Runs push-to-talk dictation from start to finish. Hotkey events start and stop microphone
 * capture, and on release the audio becomes text. The text comes either from a rolling session's
 * frozen segments plus its open tail, or from the whole capture split at tracked pauses. It is
 * then cleaned, saved to History and pasted into the window that was in front when capture began.
 * A failed or doubtful paste can raise a recovery card, and generation counters stop stale
 * verdicts, timeouts and clicks from acting on a newer card. The flags `_recording`,
 * `_tailPending` and `_rolling` are shared between hook callbacks, timer threads and background
 * tasks. Start must run once before hotkeys work, and Dispose tears everything down in a fixed
 * order.
 */
using System.Diagnostics;
using CylaTix.Core;
using static CylaTix.Core.Windowing;

namespace CylaTix.App;

public sealed class DictationController : IDisposable
{
    /// <summary>
    /// Stored as a text file under AppPaths.Root. It reads true when the file is missing or its
    /// trimmed content is anything other than "false", so only an explicit "false" lifts the
    /// sign-in gate. A failed write is swallowed, leaving the previous answer in force.
    /// </summary>
    public static bool RegistrationRequired
    {
        get => !File.Exists(Path.Combine(AppPaths.Root, "registration-required.txt")) ||
               File.ReadAllText(Path.Combine(AppPaths.Root, "registration-required.txt")).Trim() != "false";
        set { try { File.WriteAllText(Path.Combine(AppPaths.Root, "registration-required.txt"), value ? "true" : "false"); } catch { } }
    }
    /// <summary>
    /// Sent with the telemetry check-in and handed to the update checker. It is also compared with
    /// LastRunVersion to show the "Updated" notice, and stamped into karaoke sidecars.
    /// </summary>
    public const string Version = "win-5.5";

    /// <summary>
    /// The starting language comes from the stored locale: any locale beginning with "zh" picks
    /// Chinese, every other locale picks English. ActivateLanguage and ActivateLocale change it
    /// later.
    /// </summary>
    public DictationLanguage Language { get; private set; } =
        WinSettings.LocaleID.StartsWith("zh") ? DictationLanguage.Chinese : DictationLanguage.English;

    private readonly HotkeyHook _hotkey = new();
    private readonly AudioCapture _audio = new();
    private readonly ParakeetEngine _engine = new();
    private readonly PillWindow _pill;
    /// <summary>
    /// One tracker serves every capture. BeginCapture resets it, and the release task drains it
    /// with TakeBreaks, so the breaks must be taken before the next capture can start.
    /// </summary>
    private readonly PauseTracker _pauseTracker = new();

    /// <summary>
    /// Set when a capture begins. Used for the 0.4 s tap-cancel test and for the elapsed time on
    /// the live line.
    /// </summary>
    private DateTime _pressStarted;
    private bool _recording;
    /// <summary>
    /// While set, key release does not end the capture. Only the hands-free chord, Escape, or a
    /// key-down in Toggle trigger mode stops it.
    /// </summary>
    private volatile bool _handsFree;
    private bool _disabledByAdmin;
    /// <summary>
    /// The foreground window at capture start (zero off Windows). The finished text is pasted
    /// there, and a recovery card keeps it as its target.
    /// </summary>
    private IntPtr _targetWindow;
    /// <summary>
    /// True from the moment a release is queued until its audio is stopped and its pause breaks are
    /// taken. BeginCapture refuses to start while it is set.
    /// </summary>
    private volatile bool _tailPending;
    private volatile RollingSession? _rolling;          // rolling decode session, null outside a capture
    private readonly Timer _liveLineTimer;

    // Recovery card state
    private readonly object _cardLock = new();
    private string? _recoveryText;
    private RecoveryCardClass _recoveryClass = RecoveryCardClass.Gentle;
    private IntPtr _recoveryTarget;
    private readonly GentleCardStreak _streak = new();
    /// <summary>
    /// Bumped on every show and every dismissal. A timeout or a paste click compares the value it
    /// captured earlier to tell whether its card is still the current one.
    /// </summary>
    private int _cardGeneration;
    /// <summary>
    /// Bumped at each new capture, each delivered dictation and each card paste click.
    /// OnPasteVerdict drops any verdict carrying an older value.
    /// </summary>
    private int _verdictGeneration;
    /// <summary>
    /// Time of the last focus-wake re-paste, passed to SecondCardWakeAllowed so the wake is not
    /// repeated too soon.
    /// </summary>
    private DateTime? _lastSecondCardWake;
    private volatile bool _verdictPending;
    /// <summary>
    /// MinValue means no typing has been seen yet.
    /// </summary>
    private DateTime _lastRealTyping = DateTime.MinValue;
    /// <summary>
    /// Starts at MaxValue and is reset to it before each delivery. Until a paste is actually
    /// posted, no typing can count as "after the paste", so gentle cards are never skipped on that
    /// ground.
    /// </summary>
    private DateTime _lastPastePostedAt = DateTime.MaxValue;
    /// <summary>
    /// Read under `_cardLock` for the ten-minute second-card test. Its first entry, if there is
    /// one, is taken as the time of the earlier card.
    /// </summary>
    private readonly List<DateTime> _recentRecoveryCards = [];
    private Timer? _residentKeeper;
    /// <summary>
    /// Makes Start a no-op after its first call.
    /// </summary>
    private bool _started;

    public DictationController(PillWindow pill)
    {
        _pill = pill;
        // The level meter always follows the input. Pause tracking runs only while recording, so
        // audio arriving during the release drain does not add pauses.
        _audio.LevelChanged += level => _pill.SetLevel(level);
        _audio.Chunk += (rms, frames) => { if (_recording) _pauseTracker.Process(rms, frames); };
        // Every mono block goes to the crash journal and to the current rolling session. Once
        // `_rolling` is cleared at release, later blocks no longer reach the old session.
        _audio.MonoSamples += mono =>
        {
            CrashJournal.Current?.Ingest(mono);
            _rolling?.Ingest(mono);
        };

        // The periodic priming timer exists only on the AlwaysWarm memory tier. A negative
        // available-memory figure is clamped to zero before the unsigned cast.
        if (WarmEarPolicy.TierFor((ulong)Math.Max(0L, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes)) == WarmEarPolicy.Tier.AlwaysWarm)
        {
            _residentKeeper = new Timer(_ =>
            {
                try
                {
                    // Skips while a dictation records or before the model is ready, so priming
                    // never competes with real decoding.
                    if (_recording || !_engine.IsReady) return;
                    var memory = GC.GetGCMemoryInfo();
                    // Example: with 16 GB available, priming is skipped once the load passes about
                    // 14.72 GB (92 %). When the total is reported as zero, this guard does not
                    // apply.
                    if (memory.TotalAvailableMemoryBytes > 0 && memory.MemoryLoadBytes > memory.TotalAvailableMemoryBytes * 0.92)
                    {
                        DiagLog.Log("warm ear: resident keeper skipped — memory load near the limit");
                        return;
                    }
                    var t = DateTime.UtcNow;
                    // Decodes five seconds of silence (16000 × 5 = 80,000 zero samples) and
                    // discards the text. Only the timing is logged.
                    _engine.Transcribe(new float[16000 * 5]);
                    DiagLog.Log($"warm ear: pages primed after resident keeper in {(DateTime.UtcNow - t).TotalMilliseconds:0} ms");
                }
                catch (Exception e) { DiagLog.Log($"warm ear: resident keeper failed ({e.Message})"); }
            }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }
        // Ticks once a second. It reads `_rolling` into a local so a release clearing the field
        // mid-tick cannot null it between the check and the use. The timer line shows only while
        // recording, with an activated session, once RollingDisplay.TimerVisible allows it; every
        // other case clears the line.
        _liveLineTimer = new Timer(_ =>
        {
            var session = _rolling;
            if (_recording && session is not null && session.Activated)
            {
                double elapsed = (DateTime.UtcNow - _pressStarted).TotalSeconds;
                _pill.SetLiveLine(RollingDisplay.TimerVisible(elapsed) ? RollingDisplay.TimerLine(elapsed, session.LiveWordCount) : null);
            }
            else _pill.SetLiveLine(null);
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        _hotkey.HotkeyVirtualKey = HotkeyOptions.VirtualKey(WinSettings.Hotkey);
        _hotkey.HotkeyDown += OnKeyDown;
        _hotkey.HotkeyUp += OnKeyUp;
        _hotkey.HandsFreeChord += ToggleHandsFree;
        _pill.CardPasteClicked += RecoveryPasteClicked;
        _pill.CardDismissClicked += () => DismissRecoveryCard("X clicked");
        _hotkey.RealTypingSeen += OnRealTyping;
        // Returns true when Escape was used and false to let the key through. A showing card takes
        // precedence over stopping a hands-free capture, so one Escape does only one of the two.
        _hotkey.EscapeConsumer = () =>
        {
            if (_recoveryText is not null) { DismissRecoveryCard("Escape"); return true; }
            if (_recording && _handsFree) { DiagLog.Log("hands-free: stopped by Escape"); FinishCapture(); return true; }
            return false;
        };
    }

    /// <summary>
    /// Re-reads only the hotkey; other settings are read fresh at each capture.
    /// </summary>
    public void ApplySettings() => _hotkey.HotkeyVirtualKey = HotkeyOptions.VirtualKey(WinSettings.Hotkey);

    /// <summary>
    /// During a hands-free capture the chord stops it. During a held capture it upgrades it, so the
    /// key release no longer ends it. When idle it starts a hands-free capture.
    /// </summary>
    public void ToggleHandsFree()
    {
        if (_recording) { if (_handsFree) { DiagLog.Log("hands-free: stopped by chord"); FinishCapture(); } else { _handsFree = true; DiagLog.Log("hands-free: hold upgraded to hands-free"); } }
        else BeginCapture(handsFree: true);
    }

    /// <summary>
    /// The typing time is always recorded, because OnPasteVerdict compares it with the paste time.
    /// The card is cleared, and its generation bumped, under the lock so a pending timeout or click
    /// sees it gone. Hiding happens outside the lock.
    /// </summary>
    private void OnRealTyping()
    {
        _lastRealTyping = DateTime.UtcNow;
        lock (_cardLock)
        {
            if (_recoveryText is null || !PasteLogic.DismissesOnTyping(_recoveryClass)) return;
            _recoveryText = null; _cardGeneration++;
        }
        DiagLog.Log("recovery card: dismissed by typing (gentle class — the user is clearly working)");
        _pill.HideCard();
    }

    /// <summary>
    /// No-op when no card is showing. Bumping the generation makes the pending 60-second timeout of
    /// the dismissed card do nothing.
    /// </summary>
    private void DismissRecoveryCard(string how)
    {
        lock (_cardLock)
        {
            if (_recoveryText is null) return;
            _recoveryText = null; _cardGeneration++;
        }
        DiagLog.Log($"recovery card: dismissed ({how})");
        _pill.HideCard();
    }

    /// <summary>
    /// Replaces any current card and takes a fresh generation for it. If this is the second card
    /// within 600 s and a wake is allowed, a background re-paste wakes the target's focus. A
    /// 60-second timeout hides the card only if that same generation is still current.
    /// </summary>
    private void ShowRecoveryCard(string text, RecoveryCardClass cardClass, IntPtr target, bool unclearEnding)
    {
        int generation;
        lock (_cardLock)
        {
            _recoveryText = text; _recoveryClass = cardClass; _recoveryTarget = target;
            generation = ++_cardGeneration;
        }
        DiagLog.Log($"recovery card: showing ({cardClass})");
        _pill.ShowCard(text, cardClass, unclearEnding);
        bool secondWithinWindow;
        DateTime firstCard;
        lock (_cardLock)
        {
            var now = DateTime.UtcNow; firstCard = _recentRecoveryCards.Count > 0 ? _recentRecoveryCards[0] : now;
            secondWithinWindow = PasteLogic.IsSecondCardWithinWindow(_recentRecoveryCards, now, 600);
        }
        // Even inside the ten-minute window, SecondCardWakeAllowed can veto a repeat wake. The
        // card still shows; only the re-paste is held back.
        if (secondWithinWindow && !PasteLogic.SecondCardWakeAllowed(_lastSecondCardWake, DateTime.UtcNow))
        {
            DiagLog.Log("recovery card: the second card again inside a minute — the wake is NOT repeated");
            secondWithinWindow = false;
        }
        if (secondWithinWindow)
        {
            // The wake time is recorded before the background re-paste starts, so a third card
            // arriving meanwhile is already throttled.
            _lastSecondCardWake = DateTime.UtcNow;
            DiagLog.Log($"recovery card: the SECOND card in {(int)(DateTime.UtcNow - firstCard).TotalSeconds} s — BROKEN by his rule; typing a character, deleting it, re-posting the paste");
            Task.Run(() => TextInserter.RepasteAfterFocusWake(text, "the second recovery card in ten minutes"));
        }
        Task.Run(async () =>
        {
            // Example: a card shown as generation 7 and then replaced by generation 8 finds 7 ≠ 8
            // after the delay and leaves the newer card alone.
            await Task.Delay(TimeSpan.FromSeconds(60));
            lock (_cardLock)
            {
                if (_cardGeneration != generation || _recoveryText is null) return;
                _recoveryText = null; _cardGeneration++;
            }
            DiagLog.Log("recovery card: timed out");
            _pill.HideCard();
        });
    }

    /// <summary>
    /// Takes a snapshot of text and target under the lock; a null text means the card was already
    /// dismissed or timed out. The use is credited to the target's process in the gentle-card
    /// streak.
    /// </summary>
    private void RecoveryPasteClicked()
    {
        string? text; IntPtr target;
        lock (_cardLock) { text = _recoveryText; target = _recoveryTarget; }
        if (text is null) return;

        DiagLog.Log("recovery card: paste clicked");
        if (OperatingSystem.IsWindows() && target != IntPtr.Zero) _streak.CardUsed(Win32.PidOf(target));
        // Read before the paste runs, so the comparison afterwards can tell whether a new card
        // arrived while the paste was in flight.
        int generationAtClick = _cardGeneration;
        Task.Run(() =>
        {
            _verdictGeneration++;              // any verdict of an earlier delivery is now moot
            // The `true` argument marks this as a card re-paste. Its verdict is only logged, so it
            // can never raise another card.
            var delivery = TextInserter.Paste(text, target, true, (verdict, _) =>
                DiagLog.Log($"recovery card re-paste verdict: {verdict} — card path complete"));
            // The card may have been replaced while the paste ran; a stale click then stays silent
            // instead of posting a notice over the new card or dismissing it.
            bool cardReplaced = _cardGeneration != generationAtClick;
            // A posted paste closes the card. WrongWindow and NowhereToGo keep it open with a
            // hint. A clipboard failure keeps it open and points to History.
            switch (delivery)
            {
                case TextInserter.Delivery.Posted:
                    if (cardReplaced) break;
                    DismissRecoveryCard("paste clicked — Ctrl+V out");
                    break;
                case TextInserter.Delivery.WrongWindow:
                case TextInserter.Delivery.NowhereToGo:
                    if (cardReplaced) break;
                    _pill.Notice("Click into the text box first, then click the card", 2.8);
                    break;
                case TextInserter.Delivery.ClipboardFailed:
                    if (cardReplaced) break;
                    _pill.Notice("Couldn't reach the clipboard — the text is in History", 3.5);
                    break;
            }
        });
    }

    /// <summary>
    /// The checks run in order: stale generation, no card for this verdict, typing after the paste,
    /// gentle-card streak, and only then the card. Example: paste posted at 10:00:00 and a key
    /// typed at 10:00:02 means a typing-dismissable card is skipped.
    /// </summary>
    private void OnPasteVerdict(int generation, PasteVerdict verdict, int pid, string text, IntPtr target, bool unclearEnding)
    {
        if (generation != _verdictGeneration)
        {
            // a new dictation (or a recovery-card paste) started before the verdict was in — showing the card now would hold the NEW dictation's text against the OLD paste
            DiagLog.Log($"paste verdict ({verdict}) discarded — a new dictation started meanwhile");
            return;
        }
        var cardClass = PasteLogic.CardFor(verdict);
        if (cardClass is null)
        {
            // Unverifiable maps to no card class, so it only leaves a log line.
            if (verdict == PasteVerdict.Unverifiable)
                DiagLog.Log("paste verdict: unverifiable — no card on Windows; the text is in History");
            return;
        }
        if (PasteLogic.DismissesOnTyping(cardClass.Value) && _lastRealTyping > _lastPastePostedAt)
        {
            DiagLog.Log("gentle card skipped — the user typed after the paste (clearly working)");
            return;
        }
        // For a process whose gentle cards keep going unused, ShouldCollapse turns the card into a
        // short notice.
        if (cardClass == RecoveryCardClass.Gentle && _streak.ShouldCollapse(pid, DateTime.UtcNow))
        {
            DiagLog.Log("gentle card suppressed (streak — shown for this app within the hour and unused); small notice instead");
            _pill.Notice("Pasted — this app can't confirm it", 2.5);
            return;
        }
        ShowRecoveryCard(text, cardClass.Value, target, unclearEnding);
    }

    /// <summary>
    /// Idempotent through `_started`. The hook is installed at once, while the check-in, model load
    /// and crash recovery run in the background. Until the check-in answers, the persisted
    /// registration answer applies; a missing RequireRegistration in the answer counts as required.
    /// </summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        _hotkey.Install();
        Task.Run(async () =>
        {
            var os = OperatingSystem.IsWindows() ? $"Windows {Environment.OSVersion.Version}" : Environment.OSVersion.VersionString;
            var checkin = await Telemetry.CheckInAsync(Version, MachineModel(), os);
            // Admin disable is set once here and never cleared in this class. BeginCapture then
            // stays silent rather than showing a notice.
            if (checkin?.Disabled == true) { _disabledByAdmin = true; DiagLog.Log("telemetry: dictation disabled by admin"); }
            TesterMode.Recheck = () => Telemetry.CheckInAsync(Version, MachineModel(), os);
            if (checkin is not null) TesterMode.HandleCheckin(checkin, _pill);
            // Registration gate: trust the last known answer until the check answers.
            if (checkin is not null) RegistrationRequired = checkin.RequireRegistration ?? true;
        });
        // The model loads only if its spec is present. Until it is ready, BeginCapture shows
        // "Speech model still preparing…".
        Task.Run(() => { if (ParakeetEngine.SpecFor(Language).IsPresent) _engine.Load(Language); }); // the model prepares itself
        WarmEar.Shared = new WarmEar { DictationBusy = () => _recording };
        WarmEar.Shared.RefreshAndApply(Language);
        PlatformSpellCheck.WireIfAvailable();
        Task.Run(() => CrashRecovery.Run(_pill));
        // The predicate lets the update checker see whether a dictation is recording.
        UpdateChecker.Start(Version, msg => _pill.Notice(msg, 6.0), () => !_recording);
        // An empty LastRunVersion means a first run, so no "Updated" notice; the current version
        // is then stored for the next launch.
        string? launchedAs = WinSettings.LastRunVersion;
        if (!string.IsNullOrEmpty(launchedAs) && launchedAs != Version)
            _pill.Notice($"Updated to CylaTix {Version}", 5.0);
        WinSettings.LastRunVersion = Version;
    }

    /// <summary>
    /// Persists "zh-CN" for Chinese and "en-US" otherwise. The matching model loads in the
    /// background, and the warm-ear policy is told about the change.
    /// </summary>
    public void ActivateLanguage(DictationLanguage language)
    {
        Language = language;
        WinSettings.LocaleID = language == DictationLanguage.Chinese ? "zh-CN" : "en-US";
        Task.Run(() => _engine.Load(language));
        WarmEar.Shared?.SessionChanged(language);
    }

    private static string MachineModel()
    {
        return "Windows PC";
    }

    /// <summary>
    /// While recording, only Toggle mode ends the capture on key-down; in hold mode a repeated
    /// key-down is ignored.
    /// </summary>
    private void OnKeyDown()
    {
        if (_recording)
        {
            if (WinSettings.Trigger == DictationTrigger.Toggle) FinishCapture();
            return;
        }
        BeginCapture(handsFree: false);
    }

    /// <summary>
    /// The hook timestamp is taken first so start latency covers every check below. The guards run
    /// before any state changes, and a start failure rolls back the flags it set.
    /// </summary>
    private void BeginCapture(bool handsFree)
    {
        long hookDoneTicks = Stopwatch.GetTimestamp();
        // Registration gate: signed-out dictation gets a plain notice with the
        // remedy, not a silent no-op.
        if (RegistrationRequired && AccountClient.Current is null && !_recording)
        {
            _pill.Notice("Sign in to use CylaTix — tray menu → Sign in…", 3.5);
            return;
        }
        if (_recording || _disabledByAdmin || !_engine.IsReady)
        {
            // Only the not-ready model gets a notice; an admin-disabled or already-running capture
            // returns silently.
            if (!_engine.IsReady && !_recording) _pill.Notice("Speech model still preparing…", 2.0);
            return;
        }
        if (_tailPending) return;   // the previous dictation is still releasing — don't start a new one under it
        // Invalidates any verdict still pending from the previous dictation before a new card
        // could be raised against it.
        _verdictGeneration++;       // a pending verdict from the PREVIOUS dictation is now moot
        _verdictPending = false;
        DismissRecoveryCard("new dictation");
        _recording = true;
        _handsFree = handsFree;
        _pressStarted = DateTime.UtcNow;
        HoldPriority.Begin();
        WarmEar.Shared?.CaptureStarted();
        _targetWindow = OperatingSystem.IsWindows() ? Win32.GetForegroundWindow() : IntPtr.Zero;
        try
        {
            long beforeOpen = Stopwatch.GetTimestamp();
            _audio.Start();
            long afterOpen = Stopwatch.GetTimestamp();

            long frequency = Stopwatch.Frequency;
            // Stopwatch ticks from the key stamp, the hook-done stamp and the device-open bracket
            // become millisecond stages via Frequency. A late total adds an extra log line.
            var stages = StartStages.Stages(StartStages.KeyStampForThisPress(HotkeyHook.LastKeyDownTicks, hookDoneTicks, handsFree, frequency),
                hookDoneTicks, beforeOpen, afterOpen, frequency);
            DiagLog.Log($"capture started {stages.Total}ms after keypress");
            DiagLog.Log(StartStages.Line(stages));
            if (StartStages.IsLate(stages.Total)) DiagLog.Log(StartStages.LateLine(stages.Total));
            CrashJournal.Begin(Languages.Normalize(WinSettings.LocaleID), _audio.SourceRate);
            _pauseTracker.Reset(_audio.SourceRate, WinSettings.ParagraphPauseSeconds);
            var stale = _rolling;
            // Only one rolling session may exist, so any left-over session is cancelled before the
            // new one is made.
            if (stale is not null) { stale.Cancel(); DiagLog.Log("rolling decode: A STALE SESSION WAS STILL SET at the dictation start door — ended before the new one is created (the one-session law)"); }
            // The last argument is a getter over `_rolling`, letting the session see at any time
            // which session the controller currently holds.
            _rolling = new RollingSession(_engine, _audio, _pauseTracker, CrashJournal.Current, _audio.SourceRate,
                Languages.CleanerCode(Languages.Normalize(WinSettings.LocaleID)), () => _rolling);
            _pill.SetState(PillState.Recording);
        }
        catch (Exception e)
        {
            // Mirrors FinishCapture's cleanup, so a failed microphone open leaves the controller
            // idle and able to start again.
            _recording = false; HoldPriority.ArmWatchdog(); _handsFree = false;
            DiagLog.Log($"audio: capture start FAILED — {e.Message}");
            _pill.Notice("Couldn't open the microphone", 3.5);
        }
    }

    /// <summary>
    /// Only a held capture in Hold mode ends on key release, and only there is tap-cancel allowed.
    /// </summary>
    private void OnKeyUp()
    {
        if (!_recording) return;
        if (_handsFree || WinSettings.Trigger == DictationTrigger.Toggle) return;
        FinishCapture(allowTapCancel: true);
    }

    /// <summary>
    /// Flags are cleared at once so repeated stop calls return early, and the session is detached
    /// so ingest stops feeding it. Example: a 0.3 s hold with tap-cancel allowed cancels without
    /// decoding, while 0.5 s goes through the full release.
    /// </summary>
    private void FinishCapture(bool allowTapCancel = false)
    {
        if (!_recording) return;
        _recording = false;
        HoldPriority.ArmWatchdog();
        _handsFree = false;
        var journal = CrashJournal.Current;
        var rollingSession = _rolling;
        _rolling = null;
        var heldFor = DateTime.UtcNow - _pressStarted;
        if (allowTapCancel && heldFor.TotalSeconds < 0.4)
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
        _tailPending = true;
        Task.Run(async () =>
        {
            // Audio is stopped only after this delay, so the block in flight at release still
            // lands in the samples.
            await Task.Delay(250);  // let the last audio block drain
            float[] samples = _audio.Stop();
            // Taken before the pending flag clears: the next capture resets the shared tracker.
            IReadOnlyList<double> breaks = WinSettings.PauseParagraphs ? _pauseTracker.TakeBreaks() : Array.Empty<double>();
            _tailPending = false;
            var rolling = rollingSession;
            if (rolling is not null)
            {
                // A finalize failure, or a session that never activated, falls back to decoding
                // the whole capture in one pass.
                try { await rolling.FinalizeForRelease(); }
                catch (Exception e) { DiagLog.Log($"rolling decode: release finalize FAILED ({e.Message}) — decoding the whole capture instead"); rolling = null; }
                // A session that never activated (or failed to finalize) has no complete frozen
                // segments, so the whole capture is decoded in one pass instead.
                if (rolling is not null && !rolling.Activated) rolling = null;
            }
            // 2400 samples is 0.15 s at 16 kHz. Anything shorter is reported as not caught and not
            // decoded.
            if (samples.Length < 2400)
            {
                DiagLog.Log($"audio: only {samples.Length} samples arrived — nothing to decode");
                journal?.Complete("too short — nothing to decode");
                _pill.Notice("Didn't catch that — try speaking closer", 3.5);
                return;
            }
            try
            {
                var clipStems = new List<string>();      // diagnostic audio, one clip per finished segment
                // Each dictation keeps its own clip timings, so a decode still running for the
                // previous one neither loses nor mixes its entries.
                var clipUnits = new Dictionary<string, List<TimedWord>>();
                var segmentTexts = new List<string>();   // per finished segment, for mixed-language cleaning
                string raw = rolling is not null ? TranscribeRollingCapture(rolling, clipStems, clipUnits, segmentTexts, journal)
                    : TranscribeWithParagraphs(samples, breaks, clipStems, clipUnits, segmentTexts, journal);
                // Example: 48,000 samples gives 3.0 s. A rolling capture uses its live end
                // instead.
                double captureSeconds = rolling is not null ? rolling.LiveEnd / 16000.0 : samples.Length / 16000.0;
                if (raw.Length == 0)
                {
                    journal?.Complete("honestly empty"); HoldPriority.End("empty result");
                    // Near-zero mean level (< 0.0005) over at least 1.5 s points to a silent input
                    // device. A shorter or louder empty result gets the generic hint.
                    if ((rolling?.WholeCaptureMeanLevel() ?? _engine.LastMeanLevel) < 0.0005f && captureSeconds >= 1.5)
                    {
                        _pill.Notice("Your microphone delivered silence — check Windows sound settings (input device and its level)", 6.0);
                    }
                    else _pill.Notice("Didn't catch that — try speaking closer", 3.5);
                    return;
                }
                var localeForClean = Languages.Normalize(WinSettings.LocaleID);
                var libraryForClean = CountryPacks.Merged(UserDictionary.Entries, WinSettings.CountryPack);
                string sessionCode = Languages.CleanerCode(localeForClean);
                var segsForClean = segmentTexts.Select(t => (Text: t, Lang: MixedLanguageRouting.LanguageLabel(t, sessionCode))).ToList();
                // distinct language labels across the segments — 2+ means this
                // dictation switched language mid-stream; then every segment is
                // cleaned under its own locale, so filler rules can't delete real
                // words of the other language
                int mixedLangCount = segsForClean.Select(p => p.Lang).Distinct().Count();
                // Per-segment cleaning is used only when the segments carry two or more language
                // labels and their join still equals raw exactly. Example: an "en" and a "zh"
                // segment whose join equals raw are each cleaned under their own locale.
                bool mixedByText = mixedLangCount > 1
                    && ParagraphJoiner.Join(segsForClean.Select(p => p.Text).ToList()) == raw;
                string text;
                if (mixedByText)
                {
                    DiagLog.Log($"mixed-language clean: {segsForClean.Count} segments, each under its own rules " +
                        $"({string.Join(", ", segsForClean.Select(p => p.Lang))})");
                    text = TextCleaner.CleanMixed(segsForClean.Select(p =>
                        (p.Text, MixedLanguageRouting.CleaningLocaleID(p.Lang, sessionCode, localeForClean))).ToList(),
                        WinSettings.RemoveFillers, libraryForClean, WinSettings.RemoveRepeats, WinSettings.RemoveStutters);
                }
                else
                {
                    if (mixedLangCount > 1)
                        DiagLog.Log("mixed-language clean: segments no longer reconstruct the raw (a decode lane amended it) — whole-text cleaning under the session language (honest fallback)");
                    text = raw;
                    // phrase seeds and inflection adjudication; fail-open: any
                    // error skips, the raw path stays intact
                    try
                    {
                        // Lower-cased spoken forms of the merged library, compared ordinally, form
                        // the known-word set passed to seeds and adjudication.
                        var cleanerLibrary = new HashSet<string>(libraryForClean.Select(e => e.Spoken.ToLowerInvariant()), StringComparer.Ordinal);
                        var seeds = VoiceProfileStoreWin.Seeds;
                        var (seeded, seedNotes) = PersonalCorpusStore.ApplyPhraseSeeds(raw, seeds, cleanerLibrary);
                        text = seeded;
                        // The TH pack applies honorifics and adds "khun" and the detected names to
                        // the known-word set, so the following steps treat them as known words.
                        if (WinSettings.CountryPack == "TH")
                        {
                            var honorifics = ThaiHonorifics.Apply(text);
                            foreach (var note in honorifics.Notes) DiagLog.Log(note);
                            text = honorifics.Text;
                            cleanerLibrary.Add("khun");
                            foreach (var name in honorifics.Names) cleanerLibrary.Add(name);
                        }
                        foreach (var (spoken, written) in seedNotes)
                            DiagLog.Log($"inflection: phrase seed \"{spoken}\" -> \"{written}\" — automatic; raw kept verbatim in History");
                        // The local function reads corpus, which is assigned on the next line;
                        // it is only published through PersonalUseCount after that assignment, so
                        // the null-forgiving read never sees null.
                        PersonalCorpus? corpus = null; int CorpusUses(string word) => FuzzyDictionary.PhraseUseCount(word, corpus!.Unigram, corpus.Bigram);
                        // The corpus is built from at most the first 2000 History entries and
                        // feeds the PersonalUseCount lookup.
                        corpus = PersonalCorpus.Build(History.Load().Take(2000).Select(h => h.Text), CylaTix.Core.HomophoneMap.SegmentationPhrases);
                        var established = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var e in libraryForClean)
                            if (e.Enabled && !e.Replacement.Contains(' ') && e.Replacement.All(char.IsLetter) && e.Replacement.Length >= 5) established[e.Replacement.ToLowerInvariant()] = e.Replacement;   // single-word library entries
                        var ledgerCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                        foreach (var pair in VoiceProfileStoreWin.Pairs)
                        {
                            var correctedKey = pair.Corrected.ToLowerInvariant();
                            // Keeps the highest evidence count per corrected word. Example: two
                            // pairs correcting to "foo" with counts 2 and 5 store 5.
                            ledgerCounts[correctedKey] = Math.Max(ledgerCounts.TryGetValue(correctedKey, out var n) ? n : 0, pair.EvidenceCount);
                            // only learned pairs earn the established role
                            if (VoiceProfileLedger.LearnedTokenPair(pair.Heard, pair.Corrected) && !established.ContainsKey(correctedKey)) established[correctedKey] = pair.Corrected;
                        }
                        // These statics must be set before Adjudicate runs, and they stay set
                        // after this dictation.
                        InflectionAdjudicator.LedgerUseCount = ledgerCounts;
                        InflectionAdjudicator.EstablishedTargets = established;
                        InflectionAdjudicator.KnownToChecker = TextCleaner.LivingVocabulary;
                        FuzzyDictionary.PersonalUseCount = CorpusUses;
                        var (adjudicated, verdicts) = InflectionAdjudicator.Adjudicate(text, corpus, seeds, cleanerLibrary);
                        text = adjudicated;
                        foreach (var verdict in verdicts)
                            DiagLog.Log($"inflection: {verdict.Lane} \"{verdict.From}\" -> \"{verdict.To}\" ({verdict.Reason}) — automatic; raw kept verbatim in History");
                    }
                    catch (Exception e) { DiagLog.Log($"inflection: phrase seeds skipped ({e.Message})"); }
                    // Runs whether or not the try above succeeded; on failure `text` holds
                    // whatever the last completed step produced, starting from raw.
                    text = TextCleaner.Clean(text, WinSettings.RemoveFillers,
                        Languages.CleanerCode(localeForClean), libraryForClean, WinSettings.RemoveRepeats, WinSettings.RemoveStutters);
                }
                if (WinSettings.AiFormatting)
                {
                    // deterministic formatter: a document shape gives back its
                    // paragraphs and list items; anything else is left as cleaned
                    var t = DocFormatter.Format(text, out bool changed);
                    // Only a changed document shape gets the library re-applied; otherwise the
                    // cleaned text is kept as is.
                    if (changed)
                    {
                        text = FuzzyDictionary.Apply(t, libraryForClean);
                        DiagLog.Log("ai formatting: deterministic rules applied (letters/lists, 0ms, no model)");
                    }
                }
                if (TextCleaner.LastConvertedSpokenMark)
                {
                    // The counter is stored as a string, and an unparsable value counts as 0. The
                    // tip is shown at most five times, for stored counts 0 to 4.
                    int coachShown = int.TryParse(WinSettings.PunctuationCoachShown, out var v) ? v : 0;
                    if (coachShown < 5)
                    {
                        WinSettings.PunctuationCoachShown = (coachShown + 1).ToString();
                        _pill.Notice("Tip: no need to say \"comma\" or \"question mark\" — CylaTix adds punctuation for you", 5d);
                    }
                }
                // The text is saved to History before pasting, so it survives any delivery
                // failure.
                History.Append(raw, text, captureSeconds, localeForClean, clipStems);
                WriteKaraokeSidecar(clipStems, clipUnits, text);
                journal?.Complete("delivered — History has it");
                bool endingUnclear = _engine.EndingUnclear;
                // Each delivery gets its own generation, and the posted time is reset so typing is
                // judged only against this paste.
                int generation = ++_verdictGeneration;
                _lastPastePostedAt = DateTime.MaxValue;
                _verdictPending = true;
                // The verdict may arrive later on another thread. It clears the pending flag and
                // is routed with the generation captured here, so a newer dictation makes it moot.
                var delivery = TextInserter.Paste(text, target, false, (verdict, pid) =>
                {
                    _verdictPending = false;
                    OnPasteVerdict(generation, verdict, pid, text, target, endingUnclear);
                });
                // Only a posted paste awaits a verdict.
                if (delivery != TextInserter.Delivery.Posted) _verdictPending = false;
                switch (delivery)
                {
                    case TextInserter.Delivery.Posted:
                        _lastPastePostedAt = DateTime.UtcNow; TextInserter.NotePastePosted();
                        HoldPriority.End("paste posted");
                        if (endingUnclear) _pill.Notice("The last words were unclear — check the ending", 3.5);
                        else _pill.SetState(PillState.Idle);
                        break;
                    case TextInserter.Delivery.WrongWindow:
                        // A paste that went to the wrong window shows the card immediately,
                        // without waiting for a verdict.
                        ShowRecoveryCard(text, RecoveryCardClass.ProvableFailure, target, endingUnclear);
                        break;
                    case TextInserter.Delivery.NowhereToGo:
                        _pill.Notice("Didn't land? Press Ctrl+V — your text is on the clipboard", 6.0);
                        break;
                    case TextInserter.Delivery.ClipboardFailed:
                        _pill.Notice("Couldn't reach the clipboard — the text is in History", 3.5);
                        break;
                }
            }
            catch (Exception e)
            {
                DiagLog.Log($"dictation: FAILED — {e}");
                // The journal is rescued rather than completed, so next-launch recovery can still
                // offer this audio.
                journal?.RescueOnExit("decode failed — kept for next-launch recovery");
                _pill.Notice("Something went wrong — please try again", 3.5);
            }
        });
    }

    // write the karaoke sidecar for the just-saved dictation: the word timings
    // of each kept clip, merged across clips by their measured durations
    private void WriteKaraokeSidecar(List<string> clipStems, Dictionary<string, List<TimedWord>> clipUnits, string finalText)
    {
        // A stem without timings contributes an empty list, keeping each clip lined up with its
        // duration. The sidecar is skipped when there are no clips, when the text is empty, or
        // when no clip has timings. It is saved next to the first clip, and any error is only
        // logged.
        try
        {
            if (clipStems.Count == 0 || finalText.Length == 0) return;
            var perClip = new List<IReadOnlyList<KaraokeAlign.HeardWord>>();
            var durations = new List<double>();
            foreach (var stem in clipStems)
            {
                var units = clipUnits.TryGetValue(stem, out var pieces) ? pieces : [];
                perClip.Add([.. units.Select(w => new KaraokeAlign.HeardWord(w.Word, w.Start, w.End, 1.0f))]);
                durations.Add(DiagnosticAudioStore.ClipSeconds(stem));
            }
            if (perClip.All(s => s.Count == 0))
            {
                DiagLog.Log("history karaoke: no token times for this dictation — no sidecar (Play stays plain)");
                return;
            }
            var merged = KaraokeAlign.MergedClipWords(perClip, durations);
            var sidecar = KaraokeSidecar.Build(finalText, merged, finalText, Version);
            sidecar.Save(DiagnosticAudioStore.SidecarPath(clipStems[0]));
            DiagLog.Log($"history karaoke: sidecar saved for {clipStems[0]} — {sidecar.Starts.Count} of {sidecar.Words.Count} words timed, {sidecar.Suspects.Count} suspect(s) red-marked");
        }
        catch (Exception e) { DiagLog.Log($"history karaoke: sidecar not saved — {e.Message}"); }
    }

    /// <summary>
    /// Frozen segments are taken in order, and empty ones are skipped. The open tail is decoded
    /// here only if it holds at least 2400 samples, using the session's plan when it has one. The
    /// tail is journaled even when it decodes empty, while only non-empty text joins the result.
    /// </summary>
    private string TranscribeRollingCapture(RollingSession rolling, List<string> clipStems,
        Dictionary<string, List<TimedWord>> clipUnits, List<string> segmentTexts, CrashJournal? journal)
    {
        var raw = new List<string>();
        foreach (var frozen in rolling.Frozen)
        {
            if (frozen.Text.Length == 0) continue;
            raw.Add(frozen.Text);
            segmentTexts.Add(frozen.Text);
            if (frozen.ClipStem is not null)
            {
                clipStems.Add(frozen.ClipStem);
                if (frozen.Units is not null) clipUnits[frozen.ClipStem] = frozen.Units;
            }
        }
        // the still-running tail, decoded at release
        int openSegStart = rolling.OpenSegmentStart;
        int liveEnd = rolling.LiveEnd;
        var openSamples = rolling.OpenSegmentSamples();
        string journalCode = Languages.CleanerCode(Languages.Normalize(WinSettings.LocaleID));
        if (openSamples.Length >= 2400)
        {
            var plan = rolling.OpenPlan();
            string tailDecoded = plan is not null
                ? _engine.TranscribeRolling(openSamples, plan, rolling, openSegStart)
                : _engine.Transcribe(openSamples);
            string? tailStem = _engine.LastKeptClipStem;
            if (tailStem is not null)
            {
                clipStems.Add(tailStem);
                if (_engine.LastUnits is { } tailUnits) clipUnits[tailStem] = tailUnits;
            }
            journal?.Append(new CrashJournal.Line
            {
                Kind = "segment", Start = openSegStart, End = liveEnd, Text = tailDecoded, Conf = 1f,
                Lang = tailDecoded.Length > 0 ? MixedLanguageRouting.LanguageLabel(tailDecoded, journalCode) : null
            });
            if (tailDecoded.Length > 0)
            {
                raw.Add(tailDecoded);
                segmentTexts.Add(tailDecoded);
            }
        }
        if (rolling.Frozen.Count > 0)
            DiagLog.Log($"rolling decode: release assembled {raw.Count} part(s) — {rolling.Frozen.Count} segment(s) were frozen complete during capture; only the open tail decoded at release");

        // An empty string sends the caller down its "nothing caught" path.
        return raw.Count == 0 ? "" : ParagraphJoiner.Join(raw);
    }

    /// <summary>
    /// Breaks are in seconds, and the capture end is appended as the last boundary. Example: 80,000
    /// samples with breaks [1.2, 1.6] give 0–19200 (decoded), 19200–25600 (0.4 s, skipped) and
    /// 25600–80000 (decoded).
    /// </summary>
    private string TranscribeWithParagraphs(float[] samples, IReadOnlyList<double> breaks, List<string> clipStems,
        Dictionary<string, List<TimedWord>> clipUnits, List<string> segmentTexts, CrashJournal? journal = null)
    {
        string journalCode = Languages.CleanerCode(Languages.Normalize(WinSettings.LocaleID));
        void NoteClip()
        {
            string? stem = _engine.LastKeptClipStem;
            if (stem is null) return;
            clipStems.Add(stem);
            if (_engine.LastUnits is { } units) clipUnits[stem] = units;
        }
        void JournalSegment(int start, int end, string text) =>
            journal?.Append(new CrashJournal.Line
            {
                Kind = "segment", Start = start, End = end, Text = text, Conf = 1f,
                Lang = text.Length > 0 ? MixedLanguageRouting.LanguageLabel(text, journalCode) : null
            });

        // The breaks are empty when pause paragraphs are disabled; the capture then decodes whole.
        if (breaks.Count == 0)
        {
            string whole = _engine.Transcribe(samples);
            NoteClip();
            JournalSegment(0, samples.Length, whole);
            if (whole.Length > 0) segmentTexts.Add(whole);
            return whole;
        }

        var pieces = new List<string>();
        double previous = 0;
        foreach (double boundary in breaks.Concat(new[] { samples.Length / 16000.0 }))
        {
            int from = Math.Clamp((int)(previous * 16000), 0, samples.Length);
            int to = Math.Clamp((int)(boundary * 16000), 0, samples.Length);
            previous = boundary;
            // Pieces shorter than 16000 samples (one second) are not decoded.
            if (to - from < 16000) continue;   // skip sub-second pieces
            var segment = _engine.Transcribe(samples[from..to]);
            NoteClip();
            JournalSegment(from, to, segment);
            if (segment.Length > 0) pieces.Add(segment);
        }
        // When every piece was skipped or decoded empty, the whole capture is decoded instead.
        // Clip stems from the piece decodes are cleared first, so only the whole-capture clip is
        // kept.
        if (pieces.Count == 0)
        {
            DiagLog.Log("pause paragraphs: no usable segments — decoding the whole capture instead");
            clipStems.Clear();
            string whole = _engine.Transcribe(samples);
            NoteClip();
            JournalSegment(0, samples.Length, whole);
            if (whole.Length > 0) segmentTexts.Add(whole);
            return whole;
        }

        if (pieces.Count > 1)
            DiagLog.Log($"pause paragraphs: {pieces.Count} segments joined ({breaks.Count} tracked pauses)");
        segmentTexts.AddRange(pieces);
        return ParagraphJoiner.Join(pieces);
    }

    /// <summary>
    /// The normalized locale is persisted. Locales that use SenseVoice map to Chinese and all
    /// others to English, and the model reloads in the background.
    /// </summary>
    public void ActivateLocale(string localeId)
    {
        var normalized = Languages.Normalize(localeId);
        WinSettings.LocaleID = normalized;
        Language = Languages.UsesSenseVoice(normalized) ? DictationLanguage.Chinese : DictationLanguage.English;
        Task.Run(() => _engine.Load(Language));
        WarmEar.Shared?.SessionChanged(Language);
    }

    public void Dispose()
    {
        // The rolling session is cancelled and the capture stopped before the timers and engine
        // go, and the journal is rescued before the engine is disposed.
        _rolling?.Cancel();
        _audio.Stop();
        _liveLineTimer.Dispose();
        _residentKeeper?.Dispose();
        CrashJournal.Current?.RescueOnExit("app exit with work in flight");
        // The hook is disposed before the engine, so no late key event can begin a capture against
        // a disposed engine.
        _hotkey.Dispose();
        _engine.Dispose();
        WarmEar.Shared?.Dispose();
    }
}
