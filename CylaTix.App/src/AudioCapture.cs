using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CylaTix.App;

/// Records from the default input device via WasapiCapture. NAudio delivers at the
/// device's native mix rate (often 48k stereo, sometimes 44.1k or a non-standard rate);
/// we keep that rate here and hand back 16 kHz mono at Stop() after resampling.
public sealed class AudioCapture
{
    private WasapiCapture? _capture;
    private readonly List<float> _samples = new();
    private readonly object _lock = new();

    private int _sourceRate = 48000;
    public int SourceRate => _sourceRate;
    public event Action<float>? LevelChanged;
    /// Per callback chunk: its own mean level + its native-rate frame count.
    public event Action<float, int>? Chunk;
    /// Invoked on the audio capture thread with each chunk's mono samples at the device's
    /// native rate — the hook for the Live Text tap. No UI work; keep the sink fast.
    public event Action<float[]>? MonoSamples;

    public void Start()
    {
        lock (_lock) _samples.Clear();
        _capture = new WasapiCapture(); // default mic, shared mode, device's native format
        var format = _capture.WaveFormat;
        _sourceRate = format.SampleRate;
        var channels = format.Channels;
        var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat;

        // This runs on the capture thread while Stop and TrimHead run elsewhere, which is why
        // appends take the lock.
        _capture.DataAvailable += (_, e) =>
        {
            var chunk = ToMonoFloats(e.Buffer, e.BytesRecorded, channels, isFloat, format.BitsPerSample);
            lock (_lock) _samples.AddRange(chunk);
            if (chunk.Length > 0)
            {
                var mean = Core.RampCompensation.Mean(chunk);
                LevelChanged?.Invoke(mean);
                Chunk?.Invoke(mean, chunk.Length);       // native-rate frames
                MonoSamples?.Invoke(chunk);              // Live Text tap: native-rate mono
            }
        };
        _capture.StartRecording();
        Core.DiagLog.Log($"audio: capture started ({_sourceRate} Hz, {channels}ch, {(isFloat ? "float" : "pcm")})");
    }

    /// Drops the first `deviceSamples` native-rate frames of the accumulated take, in place,
    /// under the same lock.
    public void TrimHead(long deviceSamples)
    {
        lock (_lock)
        {
            // The count is clamped, so trimming past the end empties the take instead of throwing.
            // Zero or negative does nothing.
            var n = (int)Math.Min(deviceSamples, _samples.Count);
            if (n > 0) _samples.RemoveRange(0, n);
        }
    }

    /// Stops capture and returns the full take as 16 kHz mono float32.
    public float[] Stop()
    {
        // A failing StopRecording is ignored so disposal and returning the take still happen.
        try { _capture?.StopRecording(); } catch { }
        _capture?.Dispose();
        _capture = null;
        float[] raw;
        lock (_lock)
        {
            raw = _samples.ToArray();
            _samples.Clear();
        }
        return Resample(raw, _sourceRate, 16000);
    }

    private static float[] ToMonoFloats(byte[] buffer, int bytes, int channels, bool isFloat, int bits)
    {
        // Non-float input is decoded as signed 16-bit and scaled by 1/32768, so -32768 maps to
        // -1.0.
        var bytesPerSample = isFloat ? 4 : bits / 8;
        // Integer division drops a trailing partial frame. For example, 1,001 bytes of 16-bit
        // stereo is 4 bytes per frame, giving 250 frames.
        var frames = bytes / (bytesPerSample * channels);
        var mono = new float[frames];
        for (var f = 0; f < frames; f++)
        {
            float sum = 0;
            for (var ch = 0; ch < channels; ch++)
            {
                var idx = (f * channels + ch) * bytesPerSample;
                sum += isFloat
                    ? BitConverter.ToSingle(buffer, idx)
                    : BitConverter.ToInt16(buffer, idx) / 32768f;
            }
            // Channels are averaged rather than summed, so mono stays in the source's range.
            mono[f] = sum / channels;
        }
        return mono;
    }

    /// Linear-interpolation resampler. No anti-alias filter.
    private static float[] Resample(float[] input, int fromRate, int toRate)
    {
        // When the rates match, the same array is returned uncopied.
        if (fromRate == toRate || input.Length == 0) return input;
        // The product is computed in long because input.Length * 16000 overflows int once the take
        // passes about 134,000 samples, under 3 s at 48 kHz. For example, 48,000 samples at 48 kHz
        // give 16,000.
        var outLen = (int)((long)input.Length * toRate / fromRate);
        var output = new float[outLen];
        var ratio = (double)fromRate / toRate;
        for (var i = 0; i < outLen; i++)
        {
            var src = i * ratio;
            var i0 = (int)src;
            var frac = src - i0;
            // Both indices are clamped so the last output samples never read past the end.
            var a = input[Math.Min(i0, input.Length - 1)];
            var b = input[Math.Min(i0 + 1, input.Length - 1)];
            output[i] = (float)(a + (b - a) * frac);
        }
        return output;
    }
}
