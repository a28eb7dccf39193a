using CylaTix.Core;
using TimedWord = CylaTix.Core.Windowing.TimedWord;

namespace CylaTix.App;

/// <summary>
/// The rolling decode session: windows decode DURING capture — a background
/// task closes windows behind live as audio appends, pauses and the 20-minute hard
/// freeze-cadence ceiling close whole segments, and frozen audio leaves RAM once the
/// journal's flushed PCM file covers it. The release path then consumes the cached window
/// decodes and seam witnesses. Cache keys are window BOUNDS.
/// </summary>
public sealed class RollingSession
{
    public sealed record FrozenSegment(string Text, string? Lang, string? ClipStem,
        int AbsStart, int AbsEnd, bool Forced, List<TimedWord>? Units = null);

    private readonly ParakeetEngine _engine;
    private readonly AudioCapture _audio;
    private readonly PauseTracker _pauses;
    private readonly CrashJournal? _journal;
    private readonly int _sourceRate;
    private readonly string _journalCode;

    private readonly object _bufLock = new();
    private readonly List<float> _buf16k = new();
    private readonly List<float> _devicePending = new();
    private double _devicePos;
    private int _trimmedBase;   // absolute 16 kHz index of the first retained sample
    private long _deviceTrimmed;
    private bool _headFrozen;

    private int _segStart;      // absolute start of the OPEN segment
    private int _coverageEnd;   // fully decoded through this absolute index
    private int _lastAcceptedBreak;
    /// <summary>
    /// These caches carry no lock. Only the background loop writes them, and FinalizeForRelease
    /// hands back that loop's task.
    /// </summary>
    private readonly Dictionary<int, List<(int Start, int End)>> _planWindows = new();
    private readonly Dictionary<(int Start, int End), (string Text, List<TimedWord> Units)> _decodeCache = new();
    private readonly Dictionary<(int Start, int End), List<TimedWord>> _witnessCache = new();
    private readonly List<int> _witnessBacklog = new();   // pending seam witnesses
    private readonly HashSet<int> _consumedBreaks = new();
    private readonly List<FrozenSegment> _frozen = new();
    private readonly Task _loop;
    // Per-window language votes keyed by their segment's start — a window saves
    // WITH the segment it resolves to.
    private readonly Dictionary<int, List<LanguageMixing.Family?>> _mixVotes = new();
    public bool MixingActive => _mixing;

    /// <summary>
    /// Empty when the segment never voted.
    /// </summary>
    public IReadOnlyList<LanguageMixing.Family?> MixingVotes(int segStart) =>
        _mixVotes.TryGetValue(segStart, out var v) ? v : Array.Empty<LanguageMixing.Family?>();
    private volatile bool _ended;
    private readonly bool _mixing;

    public RollingSession(ParakeetEngine engine, AudioCapture audio, PauseTracker pauses,
        CrashJournal? journal, int sourceRate, string journalCode, Func<RollingSession?>? holder = null)
    {
        _holder = holder;
        _engine = engine;
        _audio = audio;
        _pauses = pauses;
        _journal = journal;
        _sourceRate = sourceRate;
        _journalCode = journalCode;
        // Mixing never runs for a journal code starting with "zh".
        _mixing = WinSettings.MixLanguages
            && !journalCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        // The loop starts only after every field is assigned, since it reads them from another
        // thread.
        _loop = Task.Run(Loop);
    }

    // ---- audio ingestion ----

    /// <summary>Device-rate mono appended here (the capture callback is the timestamp authority);
    /// linear resample to the shared 16 kHz.</summary>
    public void Ingest(float[] deviceMono)
    {
        lock (_bufLock)
        {
            if (_ended) return;
            _devicePending.AddRange(deviceMono);
            double ratio = _sourceRate / 16000d;
            // Interpolation reads index i and i+1, so the loop stops while the next device sample
            // has not arrived.
            while (_devicePos + 1 < _devicePending.Count)
            {
                int i = (int)_devicePos;
                double f = _devicePos - i;
                float a = _devicePending[i], b = _devicePending[i + 1];
                _buf16k.Add((float)(a + (b - a) * f));
                _devicePos += ratio;
            }
            // Keeps one device sample behind the current index and leaves the fractional position
            // in _devicePos, so interpolation carries across callbacks. At 48 kHz the ratio is 3:
            // each 16 kHz sample steps three device samples.
            int consumed = Math.Max(0, (int)_devicePos - 1);
            if (consumed > 0) { _devicePending.RemoveRange(0, consumed); _devicePos -= consumed; }
        }
    }

    /// <summary>
    /// Absolute 16 kHz end of capture. It keeps growing across trims because _trimmedBase absorbs
    /// the dropped samples.
    /// </summary>
    private int Live { get { lock (_bufLock) return _trimmedBase + _buf16k.Count; } }

    private float[]? Slice(int absStart, int absEnd)
    {
        lock (_bufLock)
        {
            int i = absStart - _trimmedBase, j = absEnd - _trimmedBase;
            // Null when the range was trimmed away, reaches past live, or is empty; callers treat
            // null as "skip".
            if (i < 0 || j > _buf16k.Count || j <= i) return null;
            var s = new float[j - i];
            _buf16k.CopyTo(i, s, 0, j - i);
            return s;
        }
    }

    // ---- the background loop ----

    public bool Activated { get; private set; }
    public float? HeadBoost { get; private set; }
    public IReadOnlyList<FrozenSegment> Frozen => _frozen;
    private readonly Func<RollingSession?>? _holder;
    private readonly object _liveLock = new();
    private int _liveWordCount;
    private int _frozenWords;
    private double _droppedSumAbs;
    private int _droppedCount;
    public int LiveWordCount { get { lock (_liveLock) return _liveWordCount; } }   // the HUD total

    private async Task Loop()
    {
        while (!_ended)
        {
            try { await Task.Delay(400); } catch { return; }
            if (_ended) return;
            // ONE SESSION OWNS THE MICROPHONE: a session the controller no longer
            // HOLDS stands down instead of decoding the next dictation's live capture.
            if (RollingCadence.SessionSuperseded(_holder?.Invoke(), this))
            {
                _ended = true;
                DiagLog.Log("rolling decode: SUPERSEDED SESSION STOOD DOWN — the controller "
                          + "holds a newer dictation's session; this one was never ended and "
                          + "stops here before it can decode another dictation's audio (the "
                          + "one-session law)");
                return;
            }
            // A failed pass is logged and the loop carries on at the next 400 ms tick.
            try { Pass(); }
            catch (Exception e) { DiagLog.Log($"rolling decode: background pass failed ({e.Message}) — the release path decodes classically"); }
        }
    }

    private void Pass()
    {
        int live = Live;
        if (!Activated)
        {
            // Nothing decodes until 10 s have been captured.
            if (live / 16000.0 < RollingCadence.ActivateAfterSeconds) return;
            Activated = true;
            FreezeHead(live);
            DiagLog.Log($"rolling decode: activated at {live / 16000.0:0.0}s — windows decode in the background from here");
        }

        // Honored pauses close the open segment (more than 1.2 s of audio behind them,
        // min-gap spacing).
        foreach (double breakSec in _pauses.TakeBreaks())
        {
            int breakAbs = (int)(breakSec * 16000);
            // A break is marked consumed before the acceptability check, so a rejected pause is
            // never reconsidered on a later pass.
            if (_consumedBreaks.Contains(breakAbs)) continue;
            // 19200 samples is 1.2 s. A pause needs more audio than that after it before it may
            // close a segment.
            if (live - breakAbs <= 19200) continue;
            _consumedBreaks.Add(breakAbs);
            bool accepted = RollingCadence.BreakAcceptable(breakAbs, _lastAcceptedBreak, live);
            if (!accepted) continue;
            _lastAcceptedBreak = breakAbs;
            FreezeSegment(breakAbs, forced: false);
            if (_ended) return;
        }

        // The 20-minute hard ceiling — hours-scale RAM rule: a continuous capture freezes
        // on its own whenever no pause arrives.
        double openSeconds = (live - _segStart) / 16000.0;
        // 1200 s is the 20-minute ceiling, measured from the open segment's start.
        if (openSeconds >= RollingCadence.ForcedFreezeSeconds)
        {
            // Without a quiet run, the cut falls 2 s (32000 samples) before live.
            int cut = QuietestRecentCut(live) ?? (live - 32000);
            DiagLog.Log($"rolling decode: FORCED segment freeze at {cut / 16000.0:0.0}s — 20 minutes without a pause break (hours-scale RAM rule; the cut sits in the quietest recent moment)");
            // A forced cut also resets the break spacing, so the next pause is measured from it.
            _lastAcceptedBreak = cut;
            FreezeSegment(cut, forced: true);
            if (_ended) return;
        }

        // Launch the next due window (one per pass keeps the loop light).
        {
            var window = RollingCadence.WindowToClose(_segStart, _coverageEnd, live);
            if (window is { } w)
            {
                DecodeWindow(w, _segStart);
                _coverageEnd = w.End;
                // Seam witness: pre-decode the full window whose center is the seam
                // (cached under those exact bounds — release consumption is a cache HIT).
                if (_planWindows.TryGetValue(_segStart, out var ws) && ws.Count >= 2)
                    _witnessBacklog.Add(RollingCadence.SeamWitnessCenter(ws[^1].Start));
                RefreshLiveCount();
            }
            // Seam witnesses run ONLY behind a closing window, one per pass. A live seam
            // shows in the final log as a from-scratch witness miss — never as a missing word.
            if (!_ended && _witnessBacklog.Count > 0)
            {
                int center = _witnessBacklog[0];
                // The center is dequeued before the attempt, so a seam whose 6 s window is not yet
                // fully captured (Slice returns null) is not retried here.
                _witnessBacklog.RemoveAt(0);
                WitnessSeam(center);
            }
        }
    }

    // ---- decode actions (background loop only) ----

    private void FreezeHead(int live)
    {
        // Runs at most once, and only while nothing has been trimmed, so absolute index 0 is still
        // buffer index 0.
        if (_headFrozen || _trimmedBase != 0) return;
        _headFrozen = true;
        // 160000 samples is the first 10 s.
        int n = Math.Min(live, 160000);
        var head = Slice(0, n);
        if (head is null) return;
        var (boosted, boost) = RampCompensation.Apply(head, 16000);
        // With no boost the buffer stays untouched, and since _headFrozen is already set there is
        // no retry.
        if (boost is null) return;
        HeadBoost = boost;
        // Ingest may have appended meanwhile; only the boosted prefix is overwritten.
        lock (_bufLock)
        {
            // Window bounds [0, n) re-decode the SAME samples later — replacing the buffer
            // region in place keeps byte identity between every window from here on.
            for (int i = 0; i < boosted.Length && i < _buf16k.Count; i++) _buf16k[i] = boosted[i];
        }
        DiagLog.Log($"rolling decode: head frozen at activation (ramp boost ×{boost:0.0} over the first 10s — the same samples every later decode sees)");
    }

    private void DecodeWindow((int Start, int End) window, int forSegment)
    {
        var audio = Slice(window.Start, window.End);
        if (audio is null) return;
        try
        {
            var (text, units) = _engine.RollingWindowDecode(audio);
            _decodeCache[window] = (text, units);
            if (!_planWindows.TryGetValue(forSegment, out var plan)) _planWindows[forSegment] = plan = new();
            plan.Add(window);
            string? votedLabel = null;
            if (_mixing)
            {
                // The same 16 kHz samples go to the Chinese witness when its
                // model is warm.
                string? chText = null;
                var warm = WarmEar.Shared;
                if (warm is not null && warm.IsWarm(DictationLanguage.Chinese))
                {
                    try { chText = warm.WitnessDecode(audio, DictationLanguage.Chinese); }
                    catch { /* witness failure degrades the query to English-only */ }
                }
                var vote = LanguageMixing.ClassifyWindow(text, null, chText);
                if (!_mixVotes.TryGetValue(forSegment, out var votes)) _mixVotes[forSegment] = votes = new();
                votes.Add(vote);
                votedLabel = LanguageMixing.WindowLabel(vote, chText, _journalCode);
                if (vote.HasValue)
                    DiagLog.Log($"language mixing: window {window.Start / 16000.0:0.0}-{window.End / 16000.0:0.0}s voted {vote.ToString()!.ToLowerInvariant()}{(votedLabel is null ? "" : $" ({votedLabel})")}");
            }
            _journal?.Append(new CrashJournal.Line
            {
                Kind = "window", Start = window.Start, End = window.End,
                Text = text.Trim(), Conf = 1f, Lang = votedLabel,
            });
        }
        catch (Exception e)
        {
            DiagLog.Log($"rolling decode: window decode failed ({e.Message}) — the release path will decode it fresh");
        }
    }

    private void WitnessSeam(int centerSample)
    {
        // 48000 samples is 3 s each side. Near the start the window is clamped at 0 and so is
        // shorter.
        const int half = 48000;
        int start = Math.Max(0, centerSample - half);
        int end = centerSample + half;
        var audio = Slice(start, end);
        if (audio is null) return;
        // Near-silent windows are not decoded.
        if (RampCompensation.Peak(audio) < 0.004f) return;
        try
        {
            var words = _engine.RollingWindowDecode(audio).Units;
            if (words is not null)
            {
                _witnessCache[(start, end)] = words;
                DiagLog.Log($"rolling decode: seam witness pre-decoded at {centerSample / 16000.0:0.0}s (cache hit at release)");
            }
        }
        catch (Exception e) { DiagLog.Log($"rolling decode: seam witness pre-decode failed ({e.Message}) — release decodes it fresh"); }
    }

    private void FreezeSegment(int cut, bool forced)
    {
        int start = _segStart;
        if (cut <= start || cut > Live) return;
        // Window planning starves near a cut: keep only windows that start before the cut
        // and decode the remainder window first so the frozen segment's plan reaches the cut.
        if (_planWindows.TryGetValue(start, out var windows) && windows.Count > 0)
        {
            // Windows starting at or after the cut belong to the next segment and leave this plan.
            var closed = windows.Where(w => w.Start < cut).ToList();
            _planWindows[start] = closed;
            int closedEnd = closed.Count > 0 ? closed.Max(w => w.End) : start;
            int l = Math.Min(closedEnd, cut);
            if (RollingCadence.RemainderWindow(start, l, cut) is { } r
                && (r.End > l || l == cut)) DecodeWindow(r, start);
        }
        var audio = Slice(start, cut);
        if (audio is null) return;
        try
        {
            // Re-read because the remainder decode above may have added a window.
            windows = _planWindows.TryGetValue(start, out var planned) ? planned : new List<(int Start, int End)>();
            var plan = RollingCadence.PlanForRelease(windows, start, cut);
            // No release plan means the whole segment is transcribed in one call.
            string text = plan is null ? _engine.Transcribe(audio)
                : _engine.TranscribeRolling(audio, plan, this, start);
            // Mixed-language routing: a segment that decoded as Mandarin carries a
            // language label.
            string? lang = text.Length > 0 ? MixedLanguageRouting.LanguageLabel(text, _journalCode) : null;
            _journal?.Append(new CrashJournal.Line
            {
                Kind = "segment", Start = start, End = cut,
                Text = text, Conf = 1f, Lang = lang,
            });
            // LastKeptClipStem and LastUnits are read straight after the transcribe call so they
            // describe this segment.
            _frozen.Add(new FrozenSegment(text, lang, _engine.LastKeptClipStem,
                start, cut, forced, _engine.LastUnits));
            _frozenWords += WordCounter.Count(text);
            DiagLog.Log($"rolling decode: segment {_frozen.Count} frozen{(forced ? " (forced)" : "")} at {cut / 16000.0:0.0}s — fully processed during capture ({text.Length}ch, {lang ?? "-"})");
        }
        catch (Exception e)
        {
            DiagLog.Log($"rolling decode: segment freeze failed ({e.Message}) — the release path decodes it classically");
            // Returning here leaves _segStart unchanged, so the open segment keeps its old start
            // and its audio.
            return;
        }
        _segStart = cut;
        _coverageEnd = cut;
        RefreshLiveCount();

        // RAM release: the journal's PCM file is the short-term ledger; frozen audio
        // leaves the process once it is on disk and flushed. Always on, behind a 480 s
        // floor.
        if (Live / 16000.0 >= RollingCadence.TrimAfterSeconds && _journal is not null)
        {
            // RELEASE THE RAM ONLY ONCE THE JOURNAL'S FILE COVERS THE CUT: trimming before
            // the segment's PCM is flushed loses the frozen span's audio. Trimming advances
            // the absolute base so downstream filters keep absolute coordinates.
            _journal.FlushNow();
            // At least 480 s of total capture (absolute end, not what RAM still holds) is required
            // first. Both sides of this check are in seconds because the journal counts
            // device-rate samples: at 48 kHz a cut at 600 s (9,600,000) needs 28,800,000 flushed
            // samples before anything is dropped.
            if ((double)_journal.FlushedSamples / _sourceRate >= cut / 16000.0)
            {
                // Accumulate the frozen span's mean |sample| first — the WHOLE capture's
                // speech-level mask depends on it (WholeCaptureMeanLevel).
                lock (_bufLock)
                {
                    int n = cut - _trimmedBase;
                    if (n > 0 && n <= _buf16k.Count)
                    {
                        // The sum is taken before RemoveRange because these samples are gone
                        // afterwards, and WholeCaptureMeanLevel would otherwise average only the
                        // retained tail.
                        for (int i = 0; i < n; i++) _droppedSumAbs += Math.Abs(_buf16k[i]);
                        _droppedCount += n;
                        _buf16k.RemoveRange(0, n);
                        _trimmedBase = cut;
                    }
                }
                // Maps the cut to a device-rate index (600 s at 48 kHz is 28,800,000). Only the
                // part beyond what was already trimmed goes to the capture, so a repeat release
                // never trims the same samples twice.
                long keepFrom = (long)(cut / 16000.0 * _sourceRate);
                long ramDrop = keepFrom - _deviceTrimmed;
                if (ramDrop > 0) { _audio.TrimHead(ramDrop); _deviceTrimmed = keepFrom; }
                DiagLog.Log($"rolling decode: released {(cut - (_trimmedBase == cut ? 0 : _trimmedBase)) / 16000.0:0.0}s-mark frozen-segment audio from RAM (the journal's PCM file keeps it on disk)");
            }
        }
    }

    private int? QuietestRecentCut(int live)
    {
        // The last 300 s of the open segment, cut in the latest 0.5 s run of quiet
        // (five 0.1 s mask steps).
        int n = Math.Min(live - _segStart, 4800000);
        // The search spans at most 4800000 samples (300 s); under 1 s of open audio there is
        // nothing to search.
        if (n <= 16000) return null;
        var part = Slice(live - n, live);
        if (part is null) return null;
        var mask = ParakeetEngine.SpeechLevelMask(part, RampCompensation.Mean(part));
        int run = 0;
        for (int i = mask.Length - 1; i >= 0; i--)
        {
            if (mask[i]) { run = 0; continue; }
            // Scanning backward, i is the earliest step of the run, so the cut sits 2.5 steps
            // (0.25 s) after it, mid-run. A run found at step 2990 cuts (2990 + 2.5) × 1600 =
            // 4,788,000 samples into the slice.
            if (++run >= 5) return live - n + (int)((i + run / 2.0) * 0.1 * 16000);
        }
        return null;
    }

    private void RefreshLiveCount()
    {
        int live = 0;
        if (_planWindows.TryGetValue(_segStart, out var windows) && windows.Count > 0)
        {
            var texts = RollingCadence.CoverageChainIndices(windows)
                .Select(i => _decodeCache.TryGetValue(windows[i], out var c) ? c.Text : "")
                .Where(t => t.Length > 0).ToList();
            // The HUD total is frozen words plus the stitched text of the open segment's covering
            // windows.
            if (texts.Count > 0) live = WordCounter.Count(Windowing.StitchWindows(texts));
        }
        lock (_liveLock) _liveWordCount = _frozenWords + live;
    }

    // ---- release handoff ----

    /// <summary>Await the background task's current pass (it owns the caches) and stop it.</summary>
    public Task FinalizeForRelease()
    {
        // The loop checks _ended after each delay and each freeze, so the returned task completes
        // once the current pass stops.
        _ended = true;
        return _loop;
    }

    /// <summary>The rolling gate's fast empty tail: stop the background
    /// loop WITHOUT awaiting the in-flight decode pass.</summary>
    public void Cancel() => _ended = true;

    public int OpenSegmentStart => _segStart;
    public float[] OpenSegmentSamples() => Slice(_segStart, Live) ?? Array.Empty<float>();
    public List<(int Start, int End)>? OpenPlan()
    {
        int live = Live;
        var w = _planWindows.TryGetValue(_segStart, out var p) ? p : new List<(int, int)>();
        return RollingCadence.PlanForRelease(w, _segStart, live);
    }
    public (string Text, List<TimedWord> Units)? CachedDecode(int absStart, int absEnd) =>
        _decodeCache.TryGetValue((absStart, absEnd), out var c) ? c : null;
    public List<TimedWord>? CachedWitness(int absStart, int absEnd)
    {
        // An exact key hit wins; otherwise the first tolerant match in dictionary order is
        // returned.
        if (_witnessCache.TryGetValue((absStart, absEnd), out var c)) return c;
        // An exact (start, end) key can miss a holder whose bounds differ from the cached
        // witness window: any cached window the cadence rules accept serves the holder.
        foreach (var ((s, e), units) in _witnessCache)
            if (RollingCadence.WitnessKeyMatches(s, e, absStart, absEnd)) return units;
        return null;
    }
    /// <summary>Whole-capture mean |sample| (the frozen spans plus the live tail) — the
    /// engine's speech-level mask denominator, so release-time decodes use the SAME
    /// thresholds the background windows decoded under.</summary>
    public float WholeCaptureMeanLevel()
    {
        lock (_bufLock)
        {
            double abs = _droppedSumAbs;
            int n = _droppedCount;
            foreach (float f in _buf16k) { abs += Math.Abs(f); }
            n += _buf16k.Count;
            // Zero when no samples have arrived.
            return n > 0 ? (float)(abs / n) : 0f;
        }
    }

    public int LiveEnd => Live;

}
