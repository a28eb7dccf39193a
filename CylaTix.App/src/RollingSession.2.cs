using CylaTix.Core;
using static CylaTix.Core.Windowing;

namespace CylaTix.App;

/// <summary>
/// The rolling decode controller: windows decode while the speaker is still
/// talking, in segments ended by a recorded pause break (or a forced freeze
/// after 20 minutes without one), so the hotkey release usually just
/// stitches, decodes the short open tail, and pastes.
/// </summary>
public sealed class RollingSession
{
    /// <summary>One frozen pause-bounded segment: fully decoded during capture, its
    /// transcript final. <see cref="AbsStart"/>/<see cref="AbsEnd"/> are absolute 16 kHz
    /// sample positions.</summary>
    public sealed record FrozenSegment(string Text, string? Lang, string? ClipStem, int AbsStart, int AbsEnd, bool Forced);

    private readonly ParakeetEngine _engine;
    private readonly AudioCapture _audio;
    private readonly PauseTracker _pauses;
    private readonly CrashJournal? _journal;
    private readonly int _sourceRate;     // the device rate — the capture file's coordinates
    private readonly string _journalCode;

    // When active, every decoded window casts a language vote; each segment
    // carries its own windows' votes.
    private readonly bool _mixing;
    private readonly Dictionary<int, List<LanguageMixing.Family?>> _mixVotes = new();
    private int _frozenWords;

    // --- audio: 16 kHz mirror of the device stream, trimmed from the head at
    // segment freezes ---
    private readonly object _bufLock = new();
    /// <summary>
    /// Invariant: absolute 16 kHz sample a is stored at index a - _trimmedBase. Every read has to
    /// go through Slice so trimmed positions come back as null and never as shifted data.
    /// </summary>
    private readonly List<float> _buf16k = new();         // absolute sample a at index a - _trimmedBase
    private readonly List<float> _devicePending = new();  // device-rate samples not yet fully consumed
    private double _devicePos;                            // fractional position within _devicePending
    private int _trimmedBase;
    private long _deviceTrimmed;                          // device samples trimmed away so far
    private bool _headFrozen;                             // the head ramp boost, applied once
    public bool Activated { get; private set; }           // flips at the first 10s of captured audio
    public float? HeadBoost { get; private set; }         // the ramp gain this capture applied, for exit logging

    // --- segments ---
    private int _segStart;                                // absolute start of the open segment
    private readonly List<FrozenSegment> _frozen = new();
    public IReadOnlyList<FrozenSegment> Frozen => _frozen;

    // --- coverage ---
    private int _coverageEnd;                             // absolute end of covered open-segment audio
    private readonly Dictionary<int, List<(int Start, int End)>> _planWindows = new(); // per segment: decoded windows, in order
    private readonly Dictionary<(int, int), (string Text, List<TimedWord> Words)> _decodeCache = new();
    private readonly Dictionary<(int, int), List<TimedWord>> _witnessCache = new();   // pre-decoded seam witnesses
    private readonly List<int> _witnessBacklog = new();   // seams awaiting pre-decode, in pass order
    private readonly HashSet<int> _consumedBreaks = new(); // break cut-points already read off the tracker
    private int _lastAcceptedBreak;                       // the last accepted pause-bounded cut
    private double _droppedSumAbs;                        // abs-sum and count folded as audio is trimmed away,
    private int _droppedCount;                            // so the whole-capture level keeps its meaning

    private volatile bool _ended;
    private readonly Task _loop;

    public RollingSession(ParakeetEngine engine, AudioCapture audio, PauseTracker pauses,
        CrashJournal? journal, int sourceRate, string journalCode)
    {
        _engine = engine;
        _audio = audio;
        _pauses = pauses;
        _journal = journal;
        _sourceRate = sourceRate;
        _journalCode = journalCode;
        _mixing = WinSettings.MixLanguages && !journalCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        _loop = Task.Run(Loop);
    }

    /// <summary>Per-segment window votes, insertion order = time order. Empty with
    /// mixing off.</summary>
    public IReadOnlyList<LanguageMixing.Family?> MixingVotes(int segStart) =>
        _mixVotes.TryGetValue(segStart, out var v) ? v : Array.Empty<LanguageMixing.Family?>();

    public bool MixingActive => _mixing;

    public void Ingest(float[] deviceMono)
    {
        // Linear resampling to 16 kHz: paint every output whose source pair
        // is already buffered, keep the fractional position for the next chunk.
        lock (_bufLock)
        {
            if (_ended) return;
            _devicePending.AddRange(deviceMono);
            double step = _sourceRate / 16000.0;
            // Needs both j and j + 1 buffered, so the last device sample always waits for the next
            // chunk before it can produce an output.
            while (_devicePos + 1 < _devicePending.Count)
            {
                // Linear interpolation between the two device samples straddling the output
                // position. Example at 48 kHz: step is 3.0, so positions 0, 3, 6 read whole
                // samples with t = 0; at 44.1 kHz the step is 2.75625 and t varies.
                int j = (int)_devicePos;
                double t = _devicePos - j;
                float a = _devicePending[j], b = _devicePending[j + 1];
                _buf16k.Add((float)(a + (b - a) * t));
                _devicePos += step;
            }
            // Consumed source frames leave the front of the accumulator.
            int consumed = Math.Max(0, (int)_devicePos - 1);
            // One source frame before the current position is kept so the next pair can still read
            // it, and subtracting the consumed count keeps _devicePos relative to the new front.
            if (consumed > 0) { _devicePending.RemoveRange(0, consumed); _devicePos -= consumed; }
        }
    }

    private int Live { get { lock (_bufLock) return _trimmedBase + _buf16k.Count; } }

    private float[]? Slice(int absStart, int absEnd)
    {
        lock (_bufLock)
        {
            int s = absStart - _trimmedBase, e = absEnd - _trimmedBase;
            // Ranges that are partly trimmed, not yet captured or empty come back as null, and
            // callers treat null as "skip".
            if (s < 0 || e > _buf16k.Count || e <= s) return null;
            var a = new float[e - s];
            _buf16k.CopyTo(s, a, 0, e - s);
            return a;
        }
    }

    // ---------------------------------------------------------------- lookahead loop

    private async Task Loop()
    {
        while (!_ended)
        {
            try { await Task.Delay(400); } catch { break; }
            if (_ended) break;
            try { Pass(); }
            catch (Exception ex) { DiagLog.Log($"rolling decode: background pass failed ({ex.Message}) — the release path decodes classically"); }
        }
    }

    private void Pass()
    {
        int live = Live;
        if (!Activated)
        {
            if (live / 16000.0 < 10) return;
            Activated = true;
            FreezeHead(live);
            DiagLog.Log($"rolling decode: activated at {live / 16000.0:0.0}s — windows decode in the background from here");
        }

        // (1) Freeze completed segments at pause breaks.
        foreach (double b in _pauses.TakeBreaks())
        {
            int cut = (int)(b * 16000);
            // 19200 samples is 1.2 s. A break that close to the live edge is skipped without being
            // recorded as consumed, so a later pass can still take it once more audio follows.
            if (_consumedBreaks.Contains(cut) || live - cut <= 19200) continue;
            // The cut is marked consumed before the acceptability check, so a rejected break is
            // never evaluated again.
            _consumedBreaks.Add(cut);
            if (!CylaTix.Core.RollingCadence.BreakAcceptable(cut, _lastAcceptedBreak, live)) continue;
            _lastAcceptedBreak = cut;
            FreezeSegment(cut, forced: false);
            if (_ended) return;
        }
        // 20 minutes without a pause break also freezes, at the quietest recent moment.
        if ((live - _segStart) / 16000.0 >= 1200)
        {
            // 32000 samples is 2 s back from live, used when no half second of silence turns up.
            int cut = QuietestRecentCut(live) ?? (live - 32000);
            DiagLog.Log($"rolling decode: FORCED segment freeze at {cut / 16000.0:0.0}s — 20 minutes without a pause break (hours-scale RAM rule; the cut sits in the quietest recent moment)");
            _lastAcceptedBreak = cut;
            FreezeSegment(cut, forced: true);
            if (_ended) return;
        }

        // (2) Decode the newest completed window.
        var wn = CylaTix.Core.RollingCadence.WindowToClose(_segStart, _coverageEnd, live);
        // With no window ready, the pass still spends its time on one queued seam witness.
        if (wn is not (int wstart, int wend)) { DrainSeamBacklog(); return; }
        {
            DecodeWindow((wstart, wend), forSegment: _segStart);
            _coverageEnd = wend;
            // Queue the previous window's trailing seam for pre-decode once the
            // next window proves it exists.
            if (_planWindows.TryGetValue(_segStart, out var planned) && planned.Count >= 2)
            {
                // Only the previous window's seam is queued. The newest window has no successor
                // yet, so its seam can't be witnessed.
                _witnessBacklog.Add(CylaTix.Core.RollingCadence.SeamWitnessCenter(planned[^1].Start));
            }
            RefreshLiveCount();
        }
        DrainSeamBacklog();
    }

    private void DrainSeamBacklog()
    {
        if (_ended || _witnessBacklog.Count == 0) return;
        int s = _witnessBacklog[0];
        _witnessBacklog.RemoveAt(0);
        WitnessSeam(s);
    }

    private void FreezeHead(int live)
    {
        // Runs only while nothing has been trimmed, because index 0 must still be absolute sample
        // 0 for the write-back below to land on the head.
        if (_headFrozen || _trimmedBase != 0) return;
        _headFrozen = true;

        // Boost the 10 s head once and WRITE THE BOOSTED SAMPLES BACK: every
        // later window reads RAM, so all decodes see the same corrected audio.
        int n = Math.Min(live, 160000);
        float[]? head = Slice(0, n);
        if (head is null) return;
        var (boosted, boost) = CylaTix.Core.RampCompensation.Apply(head, 16000);
        if (boost is null) return;
        HeadBoost = boost;
        lock (_bufLock)
        {
            // The index bound covers a buffer that, under the lock, is shorter than the boosted
            // copy.
            for (int i = 0; i < boosted.Length && i < _buf16k.Count; i++) _buf16k[i] = boosted[i];
        }
        DiagLog.Log($"rolling decode: head frozen at activation (ramp boost ×{boost:0.0} over the first 10s — the same samples every later decode sees)");
    }

    private void DecodeWindow((int Start, int End) w, int forSegment)
    {
        float[]? slice = Slice(w.Start, w.End);
        if (slice is null) return;
        try
        {
            var (text, words) = _engine.RollingWindowDecode(slice);
            // The cache key is the exact (start, end) pair, and CachedDecode at release only hits
            // on that same pair.
            _decodeCache[w] = (text, words);
            if (!_planWindows.TryGetValue(forSegment, out var plan)) _planWindows[forSegment] = plan = new();
            plan.Add(w);
            string? label = null; // for the crash journal below, when mixing made the pick
            if (_mixing)
            {
                // The window's script from the model's own output, plus the
                // Chinese witness decode when that model is warm.
                string? witness = null;
                if (WarmEar.Shared is { } ear && ear.IsWarm(DictationLanguage.Chinese))
                {
                    try { witness = ear.WitnessDecode(slice, DictationLanguage.Chinese); }
                    catch { witness = null; }
                }
                LanguageMixing.Family? fam = CylaTix.Core.LanguageMixing.ClassifyWindow(text, null, witness);
                if (!_mixVotes.TryGetValue(forSegment, out var vs)) _mixVotes[forSegment] = vs = new();
                vs.Add(fam);
                label = CylaTix.Core.LanguageMixing.WindowLabel(fam, witness, _journalCode);
                if (fam.HasValue)
                    DiagLog.Log($"language mixing: window {w.Start / 16000.0:0.0}-{w.End / 16000.0:0.0}s voted {fam.ToString()!.ToLowerInvariant()}{(label is null ? "" : " (" + label + ")")}");
            }
            // Conf is a fixed 1 and Lang is only set when mixing produced a label.
            _journal?.Append(new CrashJournal.Line { Kind = "window", Start = w.Start, End = w.End, Text = text.Trim(), Conf = 1f, Lang = label });
        }
        catch (Exception ex) { DiagLog.Log($"rolling decode: window decode failed ({ex.Message}) — the release path will decode it fresh"); }
    }

    private void WitnessSeam(int centerSample)
    {
        // 48000 samples gives 3 s on each side of the seam, a 6 s witness clipped at 0.
        const int half = 48000;
        int s = Math.Max(0, centerSample - half), e = centerSample + half;
        float[]? slice = Slice(s, e);
        // A near-silent seam (peak below 0.004) isn't worth decoding. A slice that doesn't fit the
        // buffer is skipped too.
        if (slice is null || RampCompensation.Peak(slice) < 0.004f) return;
        try
        {
            var words = _engine.RollingWindowDecode(slice).Item2;
            if (words is not null)
            {
                _witnessCache[(s, e)] = words;
                DiagLog.Log($"rolling decode: seam witness pre-decoded at {centerSample / 16000.0:0.0}s (cache hit at release)");
            }
        }
        catch (Exception ex) { DiagLog.Log($"rolling decode: seam witness pre-decode failed ({ex.Message}) — release decodes it fresh"); }
    }

    // ---------------------------------------------------------------- freezing

    private void FreezeSegment(int cut, bool forced)
    {
        int segStart = _segStart;
        // A cut at or before the open segment's start, or past the live edge, does nothing.
        if (cut <= segStart || cut > Live) return;

        // Keep the windows that start before the cut and decode whatever
        // remainder of [segStart, cut) the lookahead hasn't covered yet.
        if (_planWindows.TryGetValue(segStart, out var open) && open.Count > 0)
        {
            var kept = open.Where(w => w.Start < cut).ToList();
            _planWindows[segStart] = kept;
            int coveredEnd = Math.Min(kept.Count > 0 ? kept.Max(w => w.End) : segStart, cut);
            if (CylaTix.Core.RollingCadence.RemainderWindow(segStart, coveredEnd, cut) is (int rs, int re)
                && (re > coveredEnd || coveredEnd == cut))
                DecodeWindow((rs, re), forSegment: segStart);
        }

        float[]? samples = Slice(segStart, cut);
        if (samples is null) return;
        try
        {
            string text = CylaTix.Core.RollingCadence.PlanForRelease(
                _planWindows.GetValueOrDefault(segStart) ?? new(), segStart, cut) is { } planned
                ? _engine.TranscribeRolling(samples, planned, this, segStart)
                : _engine.Transcribe(samples);
            string? lang = text.Length > 0 ? CylaTix.Core.MixedLanguageRouting.LanguageLabel(text, _journalCode) : null;
            _journal?.Append(new CrashJournal.Line { Kind = "segment", Start = segStart, End = cut, Text = text, Conf = 1f, Lang = lang });
            _frozen.Add(new FrozenSegment(text, lang, _engine.LastKeptClipStem, segStart, cut, forced));
            _frozenWords += CylaTix.Core.WordCounter.Count(text);
            DiagLog.Log($"rolling decode: segment {_frozen.Count} frozen{(forced ? " (forced)" : "")} at {cut / 16000.0:0.0}s — fully processed during capture ({text.Length}ch, {lang ?? "-"})");
        }
        catch (Exception ex)
        {
            DiagLog.Log($"rolling decode: segment freeze failed ({ex.Message}) — the release path decodes it classically");
            // Returning here leaves _segStart unchanged, so the same span stays open and the
            // release path decodes it.
            return; // don't trim audio or cache for a segment that didn't decode
        }

        // The segment bookkeeping advances only after a successful decode and append.
        _segStart = cut;
        _coverageEnd = cut;
        RefreshLiveCount();

        // Trim the frozen span from RAM once the capture is long enough for
        // that to matter, and only when the journal's file already holds it.
        if (Live / 16000.0 >= 480 && _journal is not null)
        {
            _journal.FlushNow();   // wraps NOW, so the mark below means "already a file"
            // This compares seconds in two coordinate systems: journal device samples over the
            // device rate against the cut over 16 kHz. RAM is released only once the file already
            // reaches past the cut.
            if ((double)_journal.FlushedSamples / _sourceRate >= cut / 16000.0)
            {
                lock (_bufLock)
                {
                    int drop = cut - _trimmedBase;
                    if (drop > 0 && drop <= _buf16k.Count)
                    {
                        // The trimmed samples' absolute sum and count are folded into running
                        // totals so WholeCaptureMeanLevel still averages over the whole capture.
                        for (int i = 0; i < drop; i++) _droppedSumAbs += Math.Abs(_buf16k[i]);
                        _droppedCount += drop;
                        _buf16k.RemoveRange(0, drop);
                        _trimmedBase = cut;
                    }
                }
                // The cut is converted to device-rate samples for the capture's own buffer.
                // _deviceTrimmed makes each trim incremental, so no span is dropped twice.
                long deviceCut = (long)(cut / 16000.0 * _sourceRate);
                long deviceDrop = deviceCut - _deviceTrimmed;
                if (deviceDrop > 0)
                {
                    _audio.TrimHead(deviceDrop);
                    _deviceTrimmed = deviceCut;
                }
                DiagLog.Log($"rolling decode: released {(cut - (_trimmedBase == cut ? 0 : _trimmedBase)) / 16000.0:0.0}s-mark frozen-segment audio from RAM (the journal's PCM file keeps it on disk)");
            }
        }
    }

    /// <summary>The OPEN segment's quietest recent cut: walking back from the
    /// newest audio, the middle of the first half second without speech.</summary>
    private int? QuietestRecentCut(int live)
    {
        // The search is capped at 4800000 samples, which is the last 300 s.
        int dur = Math.Min(live - _segStart, 4800000);
        if (dur <= 16000) return default;
        var a = Slice(live - dur, live);
        if (a is null) return default;
        bool[] speech = ParakeetEngine.SpeechLevelMask(a, RampCompensation.Mean(a));
        int run = 0;
        for (int i = speech.Length - 1; i >= 0; i--)
        {
            if (speech[i]) run = 0;
            else
            {
                run++;
                // The speech mask is read as 0.1 s steps, so a run of 5 is half a second. The
                // returned cut is the run's midpoint, converted back to absolute samples: i +
                // run/2 steps × 1600 samples.
                if (run >= 5) return live - dur + (int)((i + run / 2.0) * 0.1 * 16000);
            }
        }
        return default;
    }

    private void RefreshLiveCount()
    {
        int words = 0;
        if (_planWindows.TryGetValue(_segStart, out var windows) && windows.Count > 0)
        {
            var texts = CylaTix.Core.RollingCadence.CoverageChainIndices(windows)
                .Select(i => _decodeCache.TryGetValue(windows[i], out var c) ? c.Text : "")
                .Where(t => t.Length > 0).ToList();
            // Only the windows on the coverage chain are stitched, so overlapping windows don't
            // count their words twice.
            if (texts.Count > 0) words = CylaTix.Core.WordCounter.Count(CylaTix.Core.Windowing.StitchWindows(texts));
        }
        // The live count is frozen words plus the open segment's stitched words, and it sits under
        // its own lock because it is read from outside the loop.
        lock (_liveLock) _liveWordCount = _frozenWords + words;
    }

    public int LiveWordCount { get { lock (_liveLock) return _liveWordCount; } }
    private readonly object _liveLock = new();
    private int _liveWordCount;

    // ---------------------------------------------------------------- handoff

    /// <summary>Stop the lookahead loop — finalization owns the engine from here.
    /// The returned task completes once the pass in flight has finished.</summary>
    public Task FinalizeForRelease()
    {
        // The loop sees _ended at its next check and exits. Awaiting the returned task waits out
        // any pass already running before the engine is used elsewhere.
        _ended = true;
        return _loop;
    }
    public void Cancel() { _ended = true; }

    /// <summary>Mean absolute level of the whole capture, including audio already
    /// trimmed from RAM.</summary>
    public float WholeCaptureMeanLevel()
    {
        lock (_bufLock)
        {
            double sum = _droppedSumAbs; int count = _droppedCount;
            foreach (float x in _buf16k) { sum += Math.Abs(x); count++; }
            return count > 0 ? (float)(sum / count) : 0f;
        }
    }

    // ---------------------------------------------------------------- release-time reads

    public int OpenSegmentStart => _segStart;

    public int LiveEnd => Live;

    /// <summary>
    /// When the open range can't be sliced, this returns an empty array instead of null.
    /// </summary>
    public float[] OpenSegmentSamples() => Slice(_segStart, Live) ?? Array.Empty<float>();

    /// <summary>The OPEN segment's release plan, built from the windows the
    /// rolling decode already ran.</summary>
    public List<(int Start, int End)>? OpenPlan()
    {
        int live = Live;
        var iw = _planWindows.GetValueOrDefault(_segStart) ?? new();
        return CylaTix.Core.RollingCadence.PlanForRelease(iw, _segStart, live);
    }

    /// <summary>A finished rolling decode for exactly this absolute range.</summary>
    public (string Text, List<TimedWord> Words)? CachedDecode(int absStart, int absEnd) =>
        _decodeCache.TryGetValue((absStart, absEnd), out var found) ? found : null;

    /// <summary>A pre-decoded seam witness for this range: an exact key, or a
    /// cached witness whose range matches it.</summary>
    public List<TimedWord>? CachedWitness(int absStart, int absEnd)
    {
        if (_witnessCache.TryGetValue((absStart, absEnd), out var found)) return found;
        // This linear scan over all witnesses runs only when the exact key misses.
        foreach (var ((s, e), words) in _witnessCache)
            if (CylaTix.Core.RollingCadence.WitnessKeyMatches(s, e, absStart, absEnd)) return words;
        return default;
    }
}
