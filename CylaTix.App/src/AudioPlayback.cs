using Avalonia.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CylaTix.App;

/// The History page's player: an entry's retained clips played as one concatenated
/// sequence. Toggling a different entry stops whatever's playing.
internal static class AudioPlayback
{
    private static readonly object Lock = new();
    private static WasapiOut? _output;
    private static List<WaveFileReader> _readers = new();   // one per clip, disposed with the rest
    private static string? _key;                            // identifies what's playing
    private static bool _paused;
    private static Action? _resetLabel;                     // the page button's label reset, fired once when playback ends
    private static bool _stopping;                          // suppress the PlaybackStopped re-entry

    public enum State { Playing, Paused, Stopped }

    public static string? CurrentKey { get { lock (Lock) return _key; } }
    public static bool IsPaused { get { lock (Lock) return _paused; } }

    /// <summary>Seconds played so far across the concatenated clips (the output device's own
    /// position, so it holds still while paused); 0 when nothing is loaded.</summary>
    public static double PositionSeconds
    {
        get
        {
            lock (Lock)
            {
                if (_output == null) return 0;
                return (double)_output.GetPosition() / _output.OutputWaveFormat.AverageBytesPerSecond;
            }
        }
    }

    public static State Toggle(string key, IReadOnlyList<string> wavPaths, Action resetLabel)
    {
        if (!OperatingSystem.IsWindows()) return State.Stopped; // NAudio.Wasapi targets Windows only
        lock (Lock)
        {
            // Same entry already loaded → pause/resume it.
            if (_key == key && _output != null)
            {
                if (_paused) { _output.Play(); _paused = false; return State.Playing; }
                _output.Pause(); _paused = true; return State.Paused;
            }
        }

        // Calling Stop here also resets the previously playing entry's button label.
        Stop(); // different entry (or none) → tear down whatever was playing
        try
        {
            lock (Lock)
            {
                // Each reader joins _readers as it opens, for the catch's Stop to dispose.
                foreach (var p in wavPaths) _readers.Add(new WaveFileReader(p));
                var tracks = _readers.Select(r => r.ToSampleProvider()).ToArray();
                var concatenated = new ConcatenatingSampleProvider(tracks);
                _output = new WasapiOut();
                _output.Init(concatenated.ToWaveProvider16());
                _key = key;
                _paused = false;
                // The last Stop left this true, and it must be cleared or the end-of-clip event
                // would be ignored.
                _stopping = false;
                _resetLabel = resetLabel;
                // End-of-clip (or a device error) → drop to Stopped and reset the page button's label.
                // A replaced output's event, posted after the next start, is ignored.
                var output = _output;
                _output.PlaybackStopped += (_, _) => { lock (Lock) { if (_stopping || _output != output) return; } Stop(); };
                _output.Play();
                Core.DiagLog.Log($"history playback: playing {wavPaths.Count} clip(s) for entry {key}");
                return State.Playing;
            }
        }
        catch (Exception e)
        {
            Core.DiagLog.Log($"history playback: couldn't play — {e.Message}");
            // Readers already opened are disposed here if a later clip won't open or WasapiOut
            // setup fails.
            Stop();
            return State.Stopped;
        }
    }

    public static void Stop()
    {
        Action? reset;
        lock (Lock)
        {
            // This is set before stopping the output so the resulting PlaybackStopped is ignored.
            _stopping = true;
            reset = _resetLabel;
            // Taking and clearing the callback makes the label reset fire at most once per
            // playback.
            _resetLabel = null;
            _key = null;
            _paused = false;
            try { _output?.Stop(); } catch { /* ignore */ }
            try { _output?.Dispose(); } catch { /* ignore */ }
            _output = null;
            foreach (var r in _readers) { try { r.Dispose(); } catch { /* ignore */ } }
            _readers = new List<WaveFileReader>();
        }
        // The reset is posted outside the lock to the UI thread, because Stop may run on the
        // playback thread.
        if (reset != null) Dispatcher.UIThread.Post(reset);
    }
}
