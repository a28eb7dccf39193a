using System.Text.Json;
using CylaTix.Core;
using SherpaOnnx;

namespace CylaTix.App;

/// <summary>
/// A warm second speech engine, applying WarmEarPolicy's decisions. It is
/// built by the shared ParakeetEngine.BuildRecognizer factory and held on its
/// own OfflineRecognizer. WitnessDecode gives a second reading of a short audio
/// window. It returns null when the matching ear isn't resident, and then the
/// caller keeps what was heard.
///
/// Admission is re-read in RefreshAndApply from the fetched client config.
/// When the fetch fails, the last cached flags are used. A flag that is absent
/// for this memory tier counts as on. The AlwaysWarm tier holds the ear all the
/// time. ReleaseWhenIdle checks every minute and releases an idle ear, never
/// while dictation is busy, then re-warms it at the next capture start.
/// </summary>
public sealed class WarmEar : IDisposable
{
    /// <summary>
    /// Set by the host; this class never assigns it.
    /// </summary>
    public static WarmEar? Shared;

    readonly object _lock = new();
    OfflineRecognizer? _second;
    // Which model _second holds.
    DictationLanguage _secondModel = DictationLanguage.Chinese;
    WarmEarPolicy.Tier _tier = WarmEarPolicy.Tier.ReleaseWhenIdle;
    bool _loading;
    bool _disposed;   // set by Dispose; a load that finishes afterwards frees its engine
    bool _keepWarm;
    DateTime _lastActivity = DateTime.UtcNow;
    System.Threading.Timer? _idleTimer;
    static string CachePath => Path.Combine(CylaTix.Core.AppPaths.Root, "warm-ear.json");

    // Supplied by the host: true while a take is in flight, so the idle
    // release never frees the ear under a decode.
    public Func<bool> DictationBusy = () => false;

    // GetGCMemoryInfo().TotalAvailableMemoryBytes stands in for the machine
    // RAM the tier policy means.
    static ulong PhysicalMemoryBytes => (ulong)Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);

    /// <summary>
    /// The second ear for the current session, picked by SecondEarFor from
    /// whether the session is Chinese. A Parakeet ear holds the English model,
    /// and any other ear holds the Chinese one.
    /// </summary>
    WarmEarPolicy.SecondEar SessionEar => WarmEarPolicy.SecondEarFor(_session == DictationLanguage.Chinese);
    /// <summary>
    /// Parakeet maps to the English model; every other ear maps to Chinese.
    /// </summary>
    DictationLanguage EarModel => SessionEar == WarmEarPolicy.SecondEar.Parakeet
        ? DictationLanguage.English
        : DictationLanguage.Chinese;

    // The last applied session language.
    DictationLanguage _session;

    /// <param name="session">The active dictation language — picks the second
    /// ear.</param>
    public void RefreshAndApply(DictationLanguage session)
    {
        _session = session;
        var memory = PhysicalMemoryBytes;
        _tier = WarmEarPolicy.TierFor(memory);
        // The config fetch runs off the caller's thread, so Apply runs on the thread pool.
        Task.Run(async () =>
        {
            var flags = LoadCachedFlags();
            var fetched = await Telemetry.FetchClientConfigAsync();
            if (fetched is not null) { flags = fetched; SaveCachedFlags(fetched); }
            // Per-memory-tier rollout flag; an absent key counts as on.
            var key = WarmEarPolicy.FleetFlagKey(memory);
            // A missing key gives true; only an explicit false turns the ear off.
            Apply(!flags.TryGetValue(key, out var enabled) || enabled);
        });
    }

    /// <summary>A capture just started — bump the idle clock. If the ear was
    /// released while idle, re-warm it in the background (the paste never
    /// waits on it).</summary>
    public void CaptureStarted()
    {
        _lastActivity = DateTime.UtcNow;
        // Before the policy is applied, or while it is off, a capture never loads an ear.
        if (!_keepWarm) return;
        if (IsWarm(EarModel)) return;
        var model = EarModel;
        // A model that isn't downloaded is skipped quietly.
        if (!ParakeetEngine.SpecFor(model).IsPresent) return;
        DiagLog.Log($"warm ear: capture started with a cold ear — background re-warm kicked ({ModelName(model)}; the paste never waits)");
        LoadSecondInBackground(model, "re-warm complete — the second ear is resident again");
    }

    /// <summary>The session language changed — release the ear held for the
    /// old session and load the one the new session needs.</summary>
    public void SessionChanged(DictationLanguage session)
    {
        if (_session == session) return;
        _session = session;
        _lastActivity = DateTime.UtcNow;
        if (!_keepWarm) return;
        var model = EarModel;
        lock (_lock)
        {
            // The ear already held matches the new session, so nothing changes.
            if (_second is not null && _secondModel == model) return;
            if (_second is not null)
            {
                _second.Dispose();
                _second = null;
                DiagLog.Log($"warm ear: session language changed — released the {ModelName(_secondModel)} ear to hold {ModelName(model)} instead");
            }
        }
        // The load runs outside the lock because building a recognizer is slow.
        if (ParakeetEngine.SpecFor(model).IsPresent)
            LoadSecondInBackground(model, "second ear swapped and resident");
    }

    public bool IsWarm(DictationLanguage model) { lock (_lock) return _second is not null && _secondModel == model; }

    /// <summary>
    /// Decode the window (16 kHz mono) with the warm second engine. Null when
    /// the resident ear isn't <paramref name="ear"/> — the caller treats that
    /// exactly like an error and keeps what was heard.
    /// </summary>
    /// <param name="ear">The model this window is meant for.</param>
    public string? WitnessDecode(float[] samples16k, DictationLanguage ear)
    {
        lock (_lock)
        {
            // The lock is held for the whole decode, so an idle release or a swap can't dispose
            // the recognizer mid-decode.
            if (_second is null || _secondModel != ear) return null;
            using var stream = _second.CreateStream();
            stream.AcceptWaveform(16000, samples16k);
            _second.Decode(stream);
            return stream.Result.Text.Trim();
        }
    }

    void Apply(bool wanted)
    {
        _keepWarm = wanted;
        // The old timer is dropped first, so repeated Apply calls keep at most one timer running.
        _idleTimer?.Dispose();
        _idleTimer = null;
        if (!wanted)
        {
            // Flag off: any ear still resident is released.
            DiagLog.Log("warm ear: fleet policy off for this memory tier — the collapse-pair lane stands down (no second ear held)");
            lock (_lock) { _second?.Dispose(); _second = null; }
            return;
        }
        // Only this tier gets the 60 s idle check; AlwaysWarm never releases.
        if (_tier == WarmEarPolicy.Tier.ReleaseWhenIdle)
            _idleTimer = new System.Threading.Timer(_ => ReleaseIfIdle(), null,
                TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        var tierNote = _tier == WarmEarPolicy.Tier.AlwaysWarm
            ? "held warm always (16 GB+ machine)"
            : "warm with idle release (~10 min; re-warms at each capture start)";
        var model = EarModel;
        if (!ParakeetEngine.SpecFor(model).IsPresent)
        {
            DiagLog.Log($"warm ear: fleet policy on, but the {ModelName(model)} model isn't downloaded — nothing to hold warm (it joins when the model lands)");
            return;
        }
        if (IsWarm(model)) { DiagLog.Log($"warm ear: policy on — second engine already resident ({tierNote})"); return; }
        DiagLog.Log($"warm ear: fleet policy on — loading the second engine ({ModelName(model)}) in the background ({tierNote})");
        LoadSecondInBackground(model, "second engine ready — evidence-flagged spans get their second listen instantly");
    }

    /// <summary>
    /// Builds the recognizer for <paramref name="model"/> off-thread and
    /// stores it as the resident ear. Only one load runs at a time; a request
    /// made while a load is in flight is dropped.
    /// </summary>
    void LoadSecondInBackground(DictationLanguage model, string readyLine)
    {
        // The check and the set happen under one lock, so two callers can't both start a load.
        lock (_lock) { if (_loading) return; _loading = true; }
        Task.Run(() =>
        {
            try
            {
                var second = ParakeetEngine.BuildRecognizer(model);
                lock (_lock)
                {
                    if (_disposed) { second.Dispose(); return; }
                    // The previous ear is disposed only once the new one is built, so a failed
                    // build leaves the old ear in place.
                    _second?.Dispose();
                    _second = second;
                    _secondModel = model;
                }
                // Resets the idle clock so a fresh load isn't released at the next timer tick.
                _lastActivity = DateTime.UtcNow;
                DiagLog.Log($"warm ear: {readyLine} ({ModelName(model)})");
            }
            catch (Exception ex)
            {
                // Load failure: the pair simply doesn't run; flagged spans
                // ship on the first ear alone.
                DiagLog.Log($"warm ear: load failed ({ex.Message}) — flagged spans ship on the first ear alone");
            }
            finally { lock (_lock) { _loading = false; } }
        });
    }

    void ReleaseIfIdle()
    {
        if (!_keepWarm || _tier != WarmEarPolicy.Tier.ReleaseWhenIdle) return;
        var idle = (DateTime.UtcNow - _lastActivity).TotalSeconds;
        // The idle threshold lives in WarmEarPolicy.ShouldRelease.
        if (!WarmEarPolicy.ShouldRelease(_tier, idle)) return;
        // While a take is in flight its tail may decode through this ear —
        // never free it underneath a decode.
        if (DictationBusy()) return;
        lock (_lock)
        {
            if (_second is null) return;
            _second.Dispose();
            _second = null;
            DiagLog.Log($"warm ear: idle release — no dictation for {idle / 60:0} minutes, the second ear ({ModelName(_secondModel)}) gave its memory back (re-warms at the next capture start)");
        }
    }

    /// <summary>The ear's human name for log lines.</summary>
    static string ModelName(DictationLanguage model) =>
        model == DictationLanguage.Chinese ? "SenseVoice" : "Parakeet";

    // Cached rollout flags by key — best-effort; an absent or corrupt file
    // reads empty.
    static Dictionary<string, bool> LoadCachedFlags()
    {
        // Read or parse errors are swallowed and give an empty set, which counts every flag as on.
        try { if (File.Exists(CachePath)) return JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(CachePath)) ?? new(); } catch { }
        return new();
    }
    static void SaveCachedFlags(Dictionary<string, bool> flags)
    {
        // A failed write only loses the cache; the fetched flags still apply this time.
        try { File.WriteAllText(CachePath, JsonSerializer.Serialize(flags)); } catch { }
    }

    public void Dispose()
    {
        _idleTimer?.Dispose();
        lock (_lock) { _second?.Dispose(); _second = null; _disposed = true; }
    }
}
