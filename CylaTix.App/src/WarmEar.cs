using System.Text.Json;
using CylaTix.Core;
using SherpaOnnx;

namespace CylaTix.App;

/// <summary>
/// The WARM EAR: a second recognition engine, opposite the session model,
/// held resident so flagged spans can get a second listen without a model
/// load. Whether it is held is decided by the fleet flag for this machine's
/// memory tier (<see cref="WarmEarPolicy"/>), read from the cached
/// <c>client_config</c> and refreshed live. Policy off = no second ear. On the
/// balanced tier the ear is released when idle and re-warmed in the background
/// at the next capture start (<see cref="CaptureStarted"/>).</summary>
public sealed class WarmEar : IDisposable
{
    public static WarmEar? Shared;

    /// <summary>The held second engine; <see cref="_secondModel"/> records
    /// which model it is.</summary>
    private OfflineRecognizer? _second;
    /// <summary>
    /// Meaningful only while _second is non-null.
    /// </summary>
    private DictationLanguage _secondModel = DictationLanguage.Chinese;
    // The memory tier, computed at every RefreshAndApply. WarmWithIdleRelease: warm hold
    // with idle release, re-warmed at the next capture start. Other tiers:
    // hold warm, no release.
    private WarmEarPolicy.Tier _tier = WarmEarPolicy.Tier.WarmWithIdleRelease;
    /// <summary>
    /// Set on capture start, on a session change and after a load; the idle release measures from
    /// it.
    /// </summary>
    private DateTime _lastActivity = DateTime.UtcNow;

    /// <summary>Single-flight flag for the background load.</summary>
    private bool _loading;
    /// <summary>Set by Dispose; a load that finishes afterwards frees its engine.</summary>
    private bool _disposed;
    /// <summary>
    /// The last fleet answer; false until the first Apply runs.
    /// </summary>
    private bool _keepWarm;
    private System.Threading.Timer? _idleTimer;
    private readonly object _lock = new();

    /// <summary>Set while a span decode borrows the held ear; the idle release
    /// waits while it returns true.</summary>
    public Func<bool> DictationBusy = () => false;

    /// <summary>The current session language, updated by every refresh and
    /// session change; every load/release decision below reads it.</summary>
    private DictationLanguage _session;
    private WarmEarPolicy.SecondEar SessionEar =>
        WarmEarPolicy.SecondEarFor(_session == DictationLanguage.Chinese);
    /// <summary>The model the second ear holds for this session.</summary>
    private DictationLanguage EarModel =>
        SessionEar == WarmEarPolicy.SecondEar.SenseVoice
            ? DictationLanguage.Chinese : DictationLanguage.English;

    /// <summary>Read the fleet config — the cached copy first, then live,
    /// off the caller's thread — and apply it. A flag absent from the config
    /// counts as on.</summary>
    public void RefreshAndApply(DictationLanguage session)
    {
        // Session and tier are set on the caller's thread. Apply runs later on a pool thread,
        // after the network fetch.
        _session = session;
        var memory = PhysicalMemoryBytes;
        _tier = WarmEarPolicy.TierFor(memory);
        Task.Run(async () =>
        {
            var flags = LoadCachedFlags();
            // The cache is rewritten only from a live answer. With no network and no cache, the
            // flags are empty.
            var live = await Telemetry.FetchClientConfigAsync();
            if (live != null)
            {
                flags = live;
                SaveCachedFlags(live);
            }
            // ONE key, chosen from THIS machine's memory; an absent key
            // means on.
            var key = WarmEarPolicy.FleetFlagKey(memory);
            // An absent key counts as on, so with no cache and no network the ear is held.
            Apply(flags.TryGetValue(key, out var enabled) ? enabled : true);
        });
    }

    /// <summary>Record activity on every capture start; when the policy wants
    /// the ear held but it is cold (released while idle), re-warm it in the
    /// background so the paste never waits. Language changes are handled by
    /// <see cref="SessionChanged"/>.</summary>
    public void CaptureStarted()
    {
        _lastActivity = DateTime.UtcNow;
        if (!_keepWarm) return;
        if (IsWarm(EarModel)) return;
        // the ear was released while idle — re-warm it now; the model
        // check gates the load.
        var need = EarModel;
        if (!ParakeetEngine.SpecFor(need).IsPresent) return;
        DiagLog.Log($"warm ear: capture started with a cold ear — background re-warm kicked ({ModelName(need)}; the paste never waits)");
        LoadSecondInBackground(need, "re-warm complete — the second ear is resident again");
    }

    /// <summary>Session language changes: when the held ear is no longer the
    /// model this session needs, release it immediately and load the right
    /// one in the background. Same language — nothing.</summary>
    public void SessionChanged(DictationLanguage session)
    {
        // Checked before the keep-warm gate, so the session is tracked even while the policy is
        // off.
        if (_session == session) return;   // a per-rotation echo — not a change
        _session = session;
        _lastActivity = DateTime.UtcNow;
        if (!_keepWarm) return;
        var need = EarModel;
        lock (_lock)
        {
            if (_second != null && _secondModel == need) return;    // already right
            if (_second != null)
            {
                // release the wrong ear immediately, no waiting out the idle window
                _second.Dispose(); _second = null;
                DiagLog.Log($"warm ear: session language changed — released the {ModelName(_secondModel)} ear to hold {ModelName(need)} instead");
            }
        }
        // Runs outside the lock because LoadSecondInBackground takes it. If a load is already in
        // flight, even one for the old model, this request is dropped.
        if (ParakeetEngine.SpecFor(need).IsPresent)
            LoadSecondInBackground(need, "second ear swapped and resident");
    }

    /// <summary>True when the held second engine is resident and is the given
    /// model.</summary>
    public bool IsWarm(DictationLanguage model) { lock (_lock) return _second != null && _secondModel == model; }

    /// <summary>Decode these samples through the warm engine (already
    /// resident — one decode, not a model load). Null when the warm ear is
    /// cold or the model differs.</summary>
    public string? WitnessDecode(float[] samples16k, DictationLanguage ear)
    {
        lock (_lock)
        {
            // The decode runs under the lock, so a release, swap or newly loaded engine waits
            // until it finishes.
            if (_second == null || _secondModel != ear) return null;
            using var s = _second.CreateStream();
            // The samples are fed as 16 kHz audio.
            s.AcceptWaveform(16000, samples16k);
            _second.Decode(s);
            return s.Result.Text.Trim();
        }
    }

    /// <summary>Apply the fleet answer. Off: release the held ear. On: on the
    /// balanced tier arm a 60 s timer for <see cref="ReleaseIfIdle"/>, then load
    /// the second engine in the background if its model is present and it is
    /// not already resident.</summary>
    private void Apply(bool wanted)
    {
        _keepWarm = wanted;
        // Every Apply drops the old timer first, so repeated refreshes never leave two timers
        // running.
        _idleTimer?.Dispose(); _idleTimer = null;
        if (!wanted)
        {
            DiagLog.Log("warm ear: fleet policy off for this memory tier — the collapse-pair lane stands down (no second ear held)");
            lock (_lock) { _second?.Dispose(); _second = null; }
            return;
        }
        // The 60 s period only sets how often idleness is checked. ShouldRelease decides the
        // threshold.
        if (_tier == WarmEarPolicy.Tier.WarmWithIdleRelease)
            _idleTimer = new System.Threading.Timer(_ => ReleaseIfIdle(), null,
                TimeSpan.FromSeconds(60),
                TimeSpan.FromSeconds(60));
        var tierLine = _tier == WarmEarPolicy.Tier.AlwaysWarm
            ? "held warm always (16 GB+ machine)"
            : "warm with idle release (~10 min; re-warms at each capture start)";
        var need = EarModel;
        if (!ParakeetEngine.SpecFor(need).IsPresent)
        {
            DiagLog.Log($"warm ear: fleet policy on, but the {ModelName(need)} model isn't downloaded — nothing to hold warm (it joins when the model lands)");
            return;
        }
        if (IsWarm(need))
        {
            DiagLog.Log($"warm ear: policy on — second engine already resident ({tierLine})");
            return;
        }
        DiagLog.Log($"warm ear: fleet policy on — loading the second engine ({ModelName(need)}) in the background ({tierLine})");
        LoadSecondInBackground(need,
            $"second engine ready — evidence-flagged spans get their second listen instantly");
    }

    private void LoadSecondInBackground(DictationLanguage model, string readyLine)
    {
        lock (_lock)
        {
            // A request made while a load runs is dropped, not queued.
            if (_loading) return;   // single-flight
            _loading = true;
        }
        Task.Run(() =>
        {
            try
            {
                var rec = ParakeetEngine.BuildRecognizer(model);
                // The engine is built outside the lock so IsWarm and WitnessDecode are not blocked
                // during the load. It is installed under the lock, disposing any engine already
                // held; after a Dispose it is freed instead.
                lock (_lock)
                {
                    if (_disposed) { rec.Dispose(); return; }
                    _second?.Dispose(); _second = rec; _secondModel = model;
                }
                _lastActivity = DateTime.UtcNow;
                DiagLog.Log($"warm ear: {readyLine} ({ModelName(model)})");
            }
            catch (Exception ex)
            {
                DiagLog.Log("warm ear: load failed (" + ex.Message + ") — flagged spans ship on the first ear alone");
            }
            finally { lock (_lock) { _loading = false; } }
        });
    }

    /// <summary>Release rule, run by the 60 s timer on the balanced tier only:
    /// drop the warm second engine once the policy says it has been idle long
    /// enough, so its memory is not held while nobody dictates.</summary>
    private void ReleaseIfIdle()
    {
        // A later refresh can change the tier while an old callback is in flight, so both gates
        // are rechecked here.
        if (!_keepWarm || _tier != WarmEarPolicy.Tier.WarmWithIdleRelease) return;
        var idleSeconds = (DateTime.UtcNow - _lastActivity).TotalSeconds;
        if (!WarmEarPolicy.ShouldRelease(_tier, idleSeconds)) return;
        // The release is time-only; the one extra gate is a span decode that
        // is currently using the held ear.
        if (DictationBusy()) return;
        lock (_lock)
        {
            if (_second == null) return;
            _second.Dispose(); _second = null;
            DiagLog.Log($"warm ear: idle release — no dictation for {idleSeconds / 60.0:0} minutes, the second ear ({ModelName(_secondModel)}) gave its memory back (re-warms at the next capture start)");
        }
    }

    private static string ModelName(DictationLanguage model)
        => model == DictationLanguage.Chinese ? "SenseVoice" : "Parakeet";

    // The cached copy of the fleet flags, written whenever a live fetch succeeds.
    private static string CachePath => System.IO.Path.Combine(AppPaths.Root, "warm-ear.json");

    /// <summary>The memory figure the tiering reads — .NET's GC memory info
    /// (no P/Invoke needed), never negative.</summary>
    private static ulong PhysicalMemoryBytes => (ulong)Math.Max(0L, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);

    private static Dictionary<string, bool> LoadCachedFlags()
    {
        // A missing, unreadable or malformed cache yields an empty map, so every flag counts as
        // on.
        try { if (File.Exists(CachePath)) return JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(CachePath)) ?? new(); }
        catch { }
        return new();
    }
    private static void SaveCachedFlags(Dictionary<string, bool> flags)
    {
        // Failures are ignored; the next successful live fetch writes the cache again.
        try { File.WriteAllText(CachePath, JsonSerializer.Serialize(flags)); }
        catch { }
    }

    public void Dispose()
    {
        _idleTimer?.Dispose();
        // Disposed under the lock, so a decode in progress finishes first.
        lock (_lock) { _second?.Dispose(); _second = null; _disposed = true; }
    }
}
