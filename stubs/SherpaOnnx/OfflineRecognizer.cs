// A stand-in for the sherpa-onnx .NET binding (namespace SherpaOnnx), used because no package
// registry this project can reach serves it. It holds only the members CylaTix calls. The
// decoding is handed on to Debian's pocketsphinx (packages pocketsphinx, pocketsphinx-en-us):
// the accepted samples go to a 16 kHz mono 16-bit WAV, `pocketsphinx_continuous -infile F.wav
// -time yes` prints one line per word with its start and end seconds, and those words come back
// as word-start tokens (U+2581) with their times. English only: every config, the SenseVoice one
// included, decodes with pocketsphinx's en-us model (Debian ships no Chinese one). Like the real
// recogniser, it refuses a config whose model files are missing.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SherpaOnnx;

/// <summary>The encoder, decoder and joiner of a transducer model.</summary>
public struct OfflineTransducerModelConfig
{
    public string Encoder;
    public string Decoder;
    public string Joiner;
}

/// <summary>A SenseVoice model.</summary>
public struct OfflineSenseVoiceModelConfig
{
    public string Model;
    public int UseInverseTextNormalization;
}

public struct OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer;
    public OfflineSenseVoiceModelConfig SenseVoice;
    public string Tokens;
    public int NumThreads;
    public string ModelType;
}

public struct OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig;
}

/// <summary>The decoded text, its tokens (U+2581 marks a word start) and each token's start and
/// duration in seconds.</summary>
public sealed class OfflineRecognizerResult
{
    public string Text { get; init; } = "";
    public string[] Tokens { get; init; } = [];
    public float[] Timestamps { get; init; } = [];
    public float[] Durations { get; init; } = [];
}

/// <summary>One utterance's audio; <see cref="OfflineRecognizer.Decode"/> fills its result.</summary>
public sealed class OfflineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    internal int SampleRate = 16000;

    public OfflineRecognizerResult Result { get; internal set; } = new();

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        Samples.AddRange(samples);
    }

    public void Dispose() { }
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var m = config.ModelConfig;
        var files = string.IsNullOrEmpty(m.SenseVoice.Model)
            ? new[] { m.Transducer.Encoder, m.Transducer.Decoder, m.Transducer.Joiner, m.Tokens }
            : new[] { m.SenseVoice.Model, m.Tokens };
        foreach (var f in files)
            if (string.IsNullOrEmpty(f) || !File.Exists(f))
                throw new ArgumentException($"model file missing: {f}");
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream)
    {
        var wav = Path.Combine(Path.GetTempPath(), "sherpa-stub-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            File.WriteAllBytes(wav, Wav(stream.Samples, stream.SampleRate));
            var psi = new ProcessStartInfo("pocketsphinx_continuous")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (var a in new[] { "-infile", wav, "-time", "yes", "-logfn", "/dev/null" }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            var words = new List<(string Word, float Start, float End)>();
            // Word lines are "word start end confidence"; the hypothesis lines between them are not.
            foreach (var line in output.Split('\n'))
            {
                var f = line.Trim().Split(' ');
                if (f.Length != 4
                    || !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var start)
                    || !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var end)
                    || !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    continue;
                // <s>, </s>, <sil>, [NOISE], ++BREATH++ are fillers; "to(2)" is an alternate pronunciation.
                if (f[0].Length == 0 || "<[+".Contains(f[0][0])) continue;
                var word = f[0].Split('(')[0];
                words.Add((word, start, end));
            }
            stream.Result = new OfflineRecognizerResult
            {
                Text = string.Join(" ", words.Select(w => w.Word)),
                Tokens = words.Select(w => "\u2581" + w.Word).ToArray(),
                Timestamps = words.Select(w => w.Start).ToArray(),
                Durations = words.Select(w => w.End - w.Start).ToArray(),
            };
        }
        finally { try { File.Delete(wav); } catch { } }
    }

    private static byte[] Wav(List<float> samples, int rate)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Count * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Count * 2);
        foreach (var s in samples) w.Write((short)(Math.Clamp(s, -1f, 1f) * 32767f));
        w.Flush();
        return ms.ToArray();
    }

    public void Dispose() { }
}
