using CylaTix.Core;
using SherpaOnnx;
using TimedWord = CylaTix.Core.Windowing.TimedWord;

namespace CylaTix.App;

/// <summary>
/// The session's speech engine: English on a Parakeet-TDT transducer, Chinese on SenseVoice,
/// both through sherpa-onnx. Long audio is decoded in overlapping windows joined by the
/// <see cref="Windowing"/> stitchers; every finished transcript passes the phantom gates and the
/// tail rescue, and its audio is kept in the diagnostics ring.
/// </summary>
public sealed class ParakeetEngine : IDisposable
{
    /// <summary>One language's model: its folder under <see cref="AppPaths.ModelsDir"/> (named as
    /// the published sherpa-onnx model) and its files. <see cref="ModelDownloader"/> writes the
    /// marker last, so the model is present only once every file is whole.</summary>
    public sealed record ModelSpec(string Name, string DisplayName, string[] Files)
    {
        public string Dir => Path.Combine(AppPaths.ModelsDir, Name);
        public string MarkerPath => Path.Combine(Dir, ".complete");
        public bool IsPresent => File.Exists(MarkerPath);
        public string PathOf(string file) => Path.Combine(Dir, file);
    }

    public static ModelSpec SpecFor(DictationLanguage language) => language == DictationLanguage.Chinese
        ? new("sherpa-onnx-sense-voice-zh-en-ja-ko-yue-2024-07-17", "Chinese speech engine",
            ["model.int8.onnx", "tokens.txt"])
        : new("sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8", "English speech engine",
            ["encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt"]);

    /// <summary>A new recogniser for the language's model; the caller owns it. Throws when the
    /// model files are missing.</summary>
    public static OfflineRecognizer BuildRecognizer(DictationLanguage language)
    {
        var spec = SpecFor(language);
        var config = new OfflineRecognizerConfig();
        config.ModelConfig.Tokens = spec.PathOf("tokens.txt");
        config.ModelConfig.NumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        if (language == DictationLanguage.Chinese)
        {
            config.ModelConfig.SenseVoice.Model = spec.PathOf("model.int8.onnx");
            config.ModelConfig.SenseVoice.UseInverseTextNormalization = 1;
        }
        else
        {
            config.ModelConfig.Transducer.Encoder = spec.PathOf("encoder.int8.onnx");
            config.ModelConfig.Transducer.Decoder = spec.PathOf("decoder.int8.onnx");
            config.ModelConfig.Transducer.Joiner = spec.PathOf("joiner.int8.onnx");
            config.ModelConfig.ModelType = "nemo_transducer";
        }
        return new OfflineRecognizer(config);
    }

    /// <summary>Speech-level steps: one value per 0.1 s (1600 samples), true where the step's mean
    /// level reaches half the given mean level (and stays above near-digital silence).</summary>
    public static bool[] SpeechLevelMask(float[] samples16k, float meanLevel)
    {
        var mask = new bool[samples16k.Length / 1600];
        var threshold = Math.Max(0.0012f, meanLevel * 0.5f);
        for (int i = 0; i < mask.Length; i++)
            mask[i] = RampCompensation.Mean(samples16k.AsSpan(i * 1600, 1600)) >= threshold;
        return mask;
    }

    /// <summary>The tail reading's length: the ending decoded alone is the second reading the
    /// tail rescue compares with the whole clip's.</summary>
    private const int TailSamples = 6 * 16000;

    // The keeper timer can decode while a release decode runs, and a load can swap the
    // recogniser: every use of it holds this lock.
    private readonly object _lock = new();
    private OfflineRecognizer? _recognizer;
    private DictationLanguage _language;

    public bool IsReady { get { lock (_lock) return _recognizer is not null; } }
    /// <summary>The diagnostics clip of the last transcript; null when it was empty or not kept.</summary>
    public string? LastKeptClipStem { get; private set; }
    /// <summary>The last transcript's words with their times in the clip; null when it was empty.</summary>
    public List<TimedWord>? LastUnits { get; private set; }
    /// <summary>Mean |sample| of the last transcribed audio.</summary>
    public float LastMeanLevel { get; private set; }
    /// <summary>The last transcript's two readings of its ending did not agree.</summary>
    public bool EndingUnclear { get; private set; }

    /// <summary>Loads the language's model (synchronous; throws when it is missing). The old model
    /// serves until the new one is ready. Loads run one at a time, so callers asking at once for
    /// the same model (a pipeline start beside a language activation) build it once.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void Load(DictationLanguage language)
    {
        lock (_lock) if (_recognizer is not null && _language == language) return;
        var recognizer = BuildRecognizer(language);
        lock (_lock)
        {
            _recognizer?.Dispose();
            _recognizer = recognizer;
            _language = language;
        }
        DiagLog.Log($"engine: {SpecFor(language).DisplayName} loaded");
    }

    /// <summary>A whole clip: the quiet head boosted, decoded in one pass or, over
    /// <see cref="Windowing.SinglePassCapSeconds"/>, in overlapping windows.</summary>
    public string Transcribe(float[] samples16k)
    {
        LastMeanLevel = RampCompensation.Mean(samples16k);
        var (audio, _) = RampCompensation.Apply(samples16k);
        RampCompensation.NoteNormalLevel(LastMeanLevel);
        var plan = new List<(int Start, int End)>();
        int width = (int)(Windowing.WindowSeconds * 16000);
        int step = width - (int)(Windowing.WindowOverlapSeconds * 16000);
        if (audio.Length <= Windowing.SinglePassCapSeconds * 16000) plan.Add((0, audio.Length));
        else for (int start = 0; plan.Count == 0 || plan[^1].End < audio.Length; start += step)
            plan.Add((start, Math.Min(audio.Length, start + width)));
        var (raw, units) = Windowed(audio, plan, null, 0);
        return Finish(samples16k, raw, units);
    }

    /// <summary>A rolling segment at release: the plan's windows (relative to the segment start
    /// <paramref name="absStart"/>) come from the session's cached decodes where it has them, and
    /// each seam is judged against the session's cached seam witness.</summary>
    public string TranscribeRolling(float[] audio, List<(int Start, int End)> plan, RollingSession session, int absStart)
    {
        LastMeanLevel = RampCompensation.Mean(audio);
        var (raw, units) = Windowed(audio, plan, session, absStart);
        return Finish(audio, raw, units);
    }

    /// <summary>One rolling window, decoded as is; unit times are relative to the window.</summary>
    public (string Text, List<TimedWord> Units) RollingWindowDecode(float[] audio16k) => Decode(audio16k);

    private (string Text, List<TimedWord> Units) Decode(float[] samples)
    {
        lock (_lock)
        {
            if (_recognizer is null) throw new InvalidOperationException("the speech model is not loaded");
            using var stream = _recognizer.CreateStream();
            stream.AcceptWaveform(16000, samples);
            _recognizer.Decode(stream);
            var result = stream.Result;
            return (result.Text.Trim(), Windowing.WordUnitsFromTokens(result.Tokens, result.Timestamps, result.Durations, 0));
        }
    }

    private static List<TimedWord> Shifted(List<TimedWord> units, int samples) =>
        units.Select(u => u with { Start = u.Start + samples / 16000.0, End = u.End + samples / 16000.0 }).ToList();

    /// <summary>Decodes the plan's windows and stitches them. With a rolling session, cached window
    /// decodes are used and every seam gets a second listen from its witness window.</summary>
    private (string Text, List<TimedWord> Units) Windowed(float[] audio, List<(int Start, int End)> plan,
        RollingSession? session, int absStart)
    {
        var texts = new List<string>();
        var pieces = new List<List<TimedWord>>();
        foreach (var (start, end) in plan)
        {
            var (text, units) = session?.CachedDecode(absStart + start, absStart + end)
                ?? Decode(audio[start..Math.Min(end, audio.Length)]);
            texts.Add(text);
            pieces.Add(Shifted(units, start));
        }
        var stitched = Windowing.StitchWindowsTimed(pieces);
        if (session is null || plan.Count < 2) return (Windowing.StitchWindows(texts), stitched);

        bool changed = false;
        // The whole capture's mean level, so the seams are judged under the thresholds the
        // background windows decoded under.
        var mask = SpeechLevelMask(audio, session.WholeCaptureMeanLevel());
        bool Voiced(IEnumerable<TimedWord> words) => SecondListen.SustainedSpeech(words.Sum(w =>
            mask.Skip((int)(w.Start * 10)).Take((int)Math.Ceiling((w.End - w.Start) * 10)).Count(v => v)), 0.1);
        foreach (var (from, to) in SecondListen.SeamRegions(plan.Skip(1).Select(w => w.Start / 16000.0),
                     Windowing.WindowOverlapSeconds, audio.Length / 16000.0))
        {
            // The witness window is centred on the seam, 3 s each side, as the session pre-decoded it.
            int center = (int)((from + to) / 2 * 16000);
            int wStart = Math.Max(0, center - 48000), wEnd = Math.Min(audio.Length, center + 48000);
            var witnessUnits = session.CachedWitness(absStart + wStart, absStart + wEnd);
            if (witnessUnits is null)
            {
                DiagLog.Log($"rolling decode: seam witness at {(absStart + center) / 16000.0:0.0}s decoded from scratch (cache miss)");
                witnessUnits = Decode(audio[wStart..wEnd]).Units;
            }
            var main = stitched.Where(u => u.Start >= from && u.Start < to).ToList();
            var witness = Shifted(witnessUnits, wStart).Where(u => u.Start >= from && u.Start < to).ToList();
            var mainWords = main.Select(u => SecondListen.NormalizeWord(u.Word)).ToList();
            var witnessWords = witness.Select(u => SecondListen.NormalizeWord(u.Word)).ToList();
            var mainExtras = SecondListen.FunctionWordExtras(mainWords, witnessWords);
            var witnessExtras = SecondListen.FunctionWordExtras(witnessWords, mainWords);
            var verdict = SecondListen.SeamVerdict(mainWords, witnessWords,
                mainExtras is not null && Voiced(mainExtras.Select(i => main[i])),
                witnessExtras is not null && Voiced(witnessExtras.Select(i => witness[i])));
            if (verdict is not (SecondListen.SeamVerdictKind.TakeWitness or SecondListen.SeamVerdictKind.TakeWitnessPresence))
                continue;
            int at = main.Count > 0 ? stitched.IndexOf(main[0]) : stitched.Count(u => u.Start < from);
            stitched.RemoveRange(at, main.Count);
            stitched.InsertRange(at, witness);
            changed = true;
            DiagLog.Log($"rolling decode: seam at {(absStart + center) / 16000.0:0.0}s took the witness's wording ({verdict})");
        }
        return (changed ? string.Join(" ", stitched.Select(u => u.Word)) : Windowing.StitchWindows(texts), stitched);
    }

    /// <summary>The common ending of every transcript: unspelled words filled in, the phantom gates,
    /// the tail rescue, and the clip kept for diagnostics.</summary>
    private string Finish(float[] samples, string raw, List<TimedWord> units)
    {
        EndingUnclear = false;
        var text = raw;

        // A word the recogniser heard but could not spell: a fresh recognition of its span (with
        // half a second either side) lands it.
        for (int i = 0; i < units.Count; i++)
        {
            if (!units[i].Word.Contains("<unk>")) continue;
            var marker = UnspelledWord.Markers([units[i]])[0];
            int from = Math.Max(0, (int)((marker.Start - 0.5) * 16000));
            int to = Math.Min(samples.Length, (int)((marker.End + 0.5) * 16000));
            var heard = to > from ? Decode(samples[from..to]).Text : "";
            var landing = UnspelledWord.Landing(heard, marker.Stem,
                i > 0 ? units[i - 1].Word : null, i + 1 < units.Count ? units[i + 1].Word : null);
            text = UnspelledWord.Replace(text, marker.Stem, landing ?? marker.Stem);
        }

        double seconds = samples.Length / 16000.0;
        float peak = RampCompensation.Peak(samples);
        if (PhantomGates.IsWholePhantom(text) || PhantomGates.IsHallucinatedSilence(text, LastMeanLevel, peak)
            || PhantomGates.IsImpossibleSpeech(text, seconds) || PhantomGates.IsPhantomThankYou(text, seconds, LastMeanLevel))
        {
            if (text.Length > 0) DiagLog.Log($"engine: phantom transcript suppressed ({text.Length}ch over {seconds:0.0}s, level {LastMeanLevel:0.0000})");
            text = "";
        }
        else text = PhantomGates.StripTrailingPhantomYeah(text, samples);

        // Tail rescue: the last seconds decoded alone are a second reading of the ending. Words the
        // whole reading dropped there are appended, or replace its truncated last one or two words;
        // words only the whole reading has are stripped when the clip ends in an isolated burst,
        // and otherwise mark the ending unclear.
        if (text.Length > 0 && samples.Length > 2 * TailSamples)
        {
            var tail = Decode(samples[^TailSamples..]).Text;
            if (TailRescue.Merge(text, tail) is { } merged) text = merged;
            else if (TailRescue.MergeSubstituting(text, tail) is { } substituted) text = substituted.Text;
            else switch (TailRescue.TrailingAgreement(text, tail, out var stripped))
            {
                case TailRescue.Agreement.Stripped when TailRescue.HasIsolatedTrailingBurst(samples):
                    text = stripped!;
                    break;
                case TailRescue.Agreement.Stripped:
                case TailRescue.Agreement.Unanchored:
                    EndingUnclear = true;
                    break;
            }
        }

        LastUnits = text.Length > 0 ? units : null;
        LastKeptClipStem = text.Length > 0 ? DiagnosticAudioStore.Keep(samples, raw) : null;
        // All-zero audio (the resident keeper's priming) is not a result worth keeping.
        if (text.Length == 0 && peak > 0) DiagnosticAudioStore.KeepEmptyResult(samples);
        return text;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _recognizer?.Dispose();
            _recognizer = null;
        }
    }
}
