using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaTix.Core;

/// <summary>
/// In-flight crash protection: while a recording runs, its audio and its journaled segments land on disk
/// (amortized appends), so an interrupted dictation can be recovered on the next launch. Completing a dictation
/// deletes its journal.
/// </summary>
public sealed class CrashJournal
{
    /// <summary>
    /// Written once to meta.json at Begin; a missing or unreadable meta makes PendingJournals
    /// delete the folder.
    /// </summary>
    public sealed class Meta
    {
        [JsonPropertyName("localeID")] public string LocaleID { get; set; } = "en-US";
        [JsonPropertyName("startedAt")] public string StartedAt { get; set; } = "";
        [JsonPropertyName("sourceRate")] public int SourceRate { get; set; } = 16000;
    }

    public sealed class Line
    {
        /// <summary>
        /// Kind is "segment" or "window"; recovery handles only those two values.
        /// </summary>
        [JsonPropertyName("kind")] public string Kind { get; set; } = "segment";
        [JsonPropertyName("start")] public int Start { get; set; }
        [JsonPropertyName("end")] public int End { get; set; }
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("conf")] public float Conf { get; set; }

        [JsonPropertyName("lang"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Lang { get; set; }
    }

    /// <summary>The journal currently open, if any. The next launch scans the journal folder for inflight-* stubs.</summary>
    public static CrashJournal? Current;
    public const string RecoveryMarker = "recovered — the recording ended unexpectedly";

    /// <summary>FABLED_JOURNAL_DIR, when set and non-empty, overrides the journal folder; unset, it resolves to
    /// the journal folder under the app's data root.</summary>
    public static string Folder => Environment.GetEnvironmentVariable("FABLED_JOURNAL_DIR") is { Length: > 0 } scoped
        ? scoped : Path.Combine(AppPaths.Root, "journal");

    /// <summary>Namespaced inflight-* so dictation pickup never sees it; folder delete at end-of-dictation is the tombstone.</summary>
    public static CrashJournal? Begin(string localeID, int sourceRate)
    {
        // Fixed-width UTC stamp with dashes instead of colons, so it is a valid folder name and
        // sorts by time; the invariant culture keeps the Gregorian year whatever the user's
        // calendar.
        var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH-mm-ss.fff", CultureInfo.InvariantCulture);
        var dir = Path.Combine(Folder, "inflight-" + stamp);
        try
        {
            Directory.CreateDirectory(dir);
            var journal = new CrashJournal(dir);
            var meta = new Meta { LocaleID = localeID, StartedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), SourceRate = sourceRate };
            File.WriteAllText(Path.Combine(dir, "meta.json"), JsonSerializer.Serialize(meta));
            journal._audioStream = new FileStream(journal._audioPath, FileMode.Create, FileAccess.Write, FileShare.Read);
            journal._linesStream = new FileStream(journal._linesPath, FileMode.Create, FileAccess.Write, FileShare.Read);
            // The timer fires on a pool thread every 3s; FlushNow swaps the pending buffer under
            // the lock and writes outside it, so Ingest never waits on disk I/O. Flushes take
            // _flushLock, so a tick that overlaps a slow flush or a rescue waits its turn.
            journal._flushTimer = new Timer(_ => journal.FlushNow(), null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
            Current = journal;
            DiagLog.Log($"crash journal: open ({Path.GetFileName(dir)}) — audio flushes every 3s at {sourceRate} Hz, segments as they decode");
            return journal;
        }
        catch (Exception ex)
        {
            DiagLog.Log($"crash journal: couldn't open ({ex.Message}) — dictation proceeds unjournaled");
            return null;
        }
    }

    private readonly string _dir;
    private readonly string _audioPath;
    private readonly string _linesPath;
    private readonly object _lock = new();
    /// <summary>Held for a whole flush, from taking the batch to writing it, so batches reach the
    /// file one at a time and in order.</summary>
    private readonly object _flushLock = new();
    private readonly List<float> _pending = new();
    private FileStream? _audioStream, _linesStream;
    private Timer? _flushTimer;
    private bool _completed;
    public int FlushedSamples { get; private set; }

    private CrashJournal(string dir)
    {
        _dir = dir;
        _audioPath = Path.Combine(dir, "audio.pcm");
        _linesPath = Path.Combine(dir, "lines.jsonl");
    }

    /// <summary>Mono float samples at the journal's source rate; buffered until the next flush.</summary>
    public void Ingest(float[] monoSamples)
    {
        lock (_lock)
        {
            if (_completed) return;
            _pending.AddRange(monoSamples);
        }
    }

    public void FlushNow()
    {
        lock (_flushLock)
        {
            float[] batch;
            lock (_lock)
            {
                if (_completed || _pending.Count == 0) return;
                batch = _pending.ToArray();
                _pending.Clear();
            }
            var stream = _audioStream;
            if (stream is null) return;
            try
            {
                var bytes = new byte[batch.Length * 2];
                for (int i = 0; i < batch.Length; i++)
                {
                    // Clamped to [-1, 1] before scaling, so 1.0 maps to 32767 and -1.0 to -32767;
                    // without the clamp an out-of-range sample would wrap on the short cast.
                    var pcm = (short)(Math.Clamp(batch[i], -1f, 1f) * 32767f);
                    // Little-endian 16-bit PCM, low byte first, matching BitConverter.ToInt16 on
                    // little-endian hosts in ReadAudio16k.
                    bytes[i * 2] = (byte)(pcm & 0xFF);
                    bytes[i * 2 + 1] = (byte)((pcm >> 8) & 0xFF);
                }
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes through the OS cache to disk, so a process or power crash keeps
                // everything written up to this flush.
                stream.Flush(true);
                // FlushedSamples counts only batches that reached disk; a failed write drops its batch
                // and leaves the count unchanged.
                lock (_lock) FlushedSamples += batch.Length;
            }
            catch (Exception ex)
            {
                DiagLog.Log($"crash journal: audio flush failed ({ex.Message})");
            }
        }
    }

    public void Append(Line line)
    {
        var stream = _linesStream;
        // The stream is read before the completed check, so a Complete racing this call can
        // dispose it mid-write; the catch below absorbs that.
        lock (_lock) { if (_completed) return; }
        if (stream is null) return;
        try
        {
            // One JSON object per line (JSONL); a torn final line from a crash fails to parse
            // alone and is skipped on recovery.
            var text = JsonSerializer.Serialize(line) + "\n";
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
            DiagLog.Log($"crash journal: segment journaled ({line.Text.Length} chars, lang {line.Lang ?? "-"}, span {line.Start}-{line.End})");
        }
        catch (Exception ex)
        {
            DiagLog.Log($"crash journal: line append failed ({ex.Message})");
        }
    }

    /// <summary>End-of-dictation tombstone: dispose + delete the whole inflight folder. A failed delete leaves the
    /// journal for the next launch's scan.</summary>
    public void Complete(string reason)
    {
        // The flag is set under the lock before disposing, so Ingest and FlushNow stop touching
        // the buffer and streams; a second call returns at once.
        lock (_lock) { if (_completed) return; _completed = true; }
        _flushTimer?.Dispose();
        try { _audioStream?.Dispose(); } catch { }
        try { _linesStream?.Dispose(); } catch { }
        try { Directory.Delete(_dir, true); } catch { }
        if (ReferenceEquals(Current, this)) Current = null;
        DiagLog.Log($"crash journal: completed ({reason}) — journal deleted");
    }

    /// <summary>Quit-with-dictation safety net: flushes the pending audio, marks the journal completed so a late
    /// callback can't append to the disposed streams, and CLOSES it rather than deleting, so the next launch
    /// treats it like any other interrupted journal.</summary>
    public void RescueOnExit(string reason)
    {
        // Only the check runs here; FlushNow must run before the flag is set, since it returns
        // early once the journal is completed.
        lock (_lock) { if (_completed) return; }
        // Held across the flush and the flag, so a timer flush still writing finishes first and
        // one that comes later finds the journal completed: no batch is lost to the disposal below.
        lock (_flushLock)
        {
            FlushNow();
            lock (_lock) { _completed = true; }
        }
        _flushTimer?.Dispose();
        try { _audioStream?.Dispose(); } catch { }
        try { _linesStream?.Dispose(); } catch { }
        if (ReferenceEquals(Current, this)) Current = null;
        DiagLog.Log($"crash journal: QUIT RESCUE ({reason}) — in-flight work journaled for next-launch recovery ({FlushedSamples} samples on disk)");
    }

    /// <summary>Scan the journal folder for inflight-* leftovers other than the open journal: every one found is
    /// an uncompleted dictation.</summary>
    public static List<PendingJournal> PendingJournals()
    {
        var result = new List<PendingJournal>();
        if (!Directory.Exists(Folder)) return result;
        foreach (var dir in Directory.GetDirectories(Folder))
        {
            if (!Path.GetFileName(dir).StartsWith("inflight-")) continue;
            // The live journal also has an inflight-* folder and must not be offered for recovery
            // or purged while it records.
            if (Current is not null && dir == Current._dir) continue;
            Meta? meta = null;
            try { meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(Path.Combine(dir, "meta.json"))); } catch { }
            if (meta is null)
            {
                // No readable meta: an unusable stub. Purge it and say so.
                try { Directory.Delete(dir, true); } catch { }
                DiagLog.Log($"crash journal: unreadable stub removed ({Path.GetFileName(dir)})");
                continue;
            }
            var audioPath = Path.Combine(dir, "audio.pcm");
            var samples = 0;
            // Two bytes per 16-bit sample, at the source rate: a 64,000-byte file at 16000 Hz
            // gives 32,000 samples, or 2s.
            try { samples = (int)(new FileInfo(audioPath).Length / 2); } catch { }
            var lines = new List<Line>();
            try
            {
                var linesPath = Path.Combine(dir, "lines.jsonl");
                if (File.Exists(linesPath)) foreach (var l in File.ReadAllLines(linesPath))
                {
                    if (l.Trim().Length == 0) continue;
                    // Each line parses on its own, so one corrupt line doesn't lose the others.
                    try { var line = JsonSerializer.Deserialize<Line>(l); if (line is not null) lines.Add(line); } catch { }
                }
            }
            catch { }
            result.Add(new PendingJournal { Dir = dir, Meta = meta, Lines = lines, AudioPath = audioPath, AudioSampleCount = samples });
        }
        // Timestamps are fixed-length UTC, so lexicographic order is chronological.
        return result.OrderBy(j => j.Meta.StartedAt).ToList();
    }

    /// <summary>Load the journal's PCM as 16 kHz float (linear-interpolation resample).</summary>
    public static float[]? ReadAudio16k(PendingJournal journal)
    {
        try
        {
            var bytes = File.ReadAllBytes(journal.AudioPath);
            var sampleCount = bytes.Length / 2;
            if (sampleCount == 0) return Array.Empty<float>();
            var floats = new float[sampleCount];
            // Dividing by 32767 reverses the write scaling, so 32767 becomes 1.0; -32768 lands
            // just below -1.0.
            for (int i = 0; i < sampleCount; i++) floats[i] = BitConverter.ToInt16(bytes, i * 2) / 32767f;
            return Resample(floats, journal.Meta.SourceRate, RollingCadence.Rate);
        }
        catch (Exception ex)
        {
            DiagLog.Log($"crash journal: audio read failed ({ex.Message})");
            return null;
        }
    }

    public static float[] Resample(float[] input, int fromRate, int toRate)
    {
        if (fromRate == toRate || input.Length == 0) return input;
        // Long math avoids overflow: 48,000 samples from 48000 Hz to 16000 Hz gives 16,000 output
        // samples.
        var count = (int)((long)input.Length * toRate / fromRate);
        var output = new float[count];
        var ratio = (double)fromRate / toRate;
        for (int i = 0; i < count; i++)
        {
            var src = i * ratio;
            var idx = (int)src;
            var frac = src - idx;
            // Indices are clamped to the last sample, so the final output points interpolate
            // against the edge instead of reading past the array.
            var a = input[Math.Min(idx, input.Length - 1)];
            var b = input[Math.Min(idx + 1, input.Length - 1)];
            output[i] = (float)(a + (b - a) * frac);
        }
        return output;
    }

    /// <summary>Recovery fusion: journaled segments in start order, then the window(s) past the segments chained
    /// by coverage, then the tail text. Overlaps collapse via StitchPair.</summary>
    public static List<(string Text, string? Lang)> AssembleParts(IReadOnlyList<Line> lines, string tailText, string? tailLang)
    {
        var parts = new List<(string Text, string? Lang)>();
        var segments = lines.Where(l => l.Kind == "segment").OrderBy(l => l.Start).ToList();
        foreach (var s in segments)
            if (s.Text.Length > 0) parts.Add((s.Text, s.Lang));
        // Windows that start before the furthest segment end are treated as covered by segments
        // and ignored.
        var coveredEnd = segments.Count > 0 ? segments.Max(s => s.End) : 0;
        var windows = CoverageChain(lines.Where(l => l.Kind == "window" && l.Start >= coveredEnd).OrderBy(l => l.Start).ToList());
        if (windows.Count > 0)
        {
            // The first window's text is used even when empty; only later empty windows are
            // skipped.
            var chained = windows[0].Text;
            foreach (var w in windows.Skip(1))
                if (w.Text.Length > 0) chained = Windowing.StitchPair(chained, w.Text);
            // When no windows remain, the tail text is added plainly below, not stitched.
            if (tailText.Length > 0) chained = Windowing.StitchPair(chained, tailText);
            if (chained.Length > 0) parts.Add((chained, tailLang));
            return parts;
        }
        if (tailText.Length > 0) parts.Add((tailText, tailLang));
        return parts;
    }

    /// <summary>Chain overlapping windows by COVERAGE, not end-time, using the indices RollingCadence picks.</summary>
    public static List<Line> CoverageChain(IReadOnlyList<Line> windows)
    {
        return RollingCadence.CoverageChainIndices(windows.Select(w => (w.Start, w.End)).ToList())
            .Select(idx => windows[idx]).ToList();
    }

    /// <summary>Where to start decoding the tail: after the last journaled line, moved 4s back when a window lies
    /// past the last segment, so the decoder shares context with what is already covered.</summary>
    public static int TailDecodeStart(IReadOnlyList<Line> lines, int audioSamples16k)
    {
        // Line ends are in 16 kHz samples, the same units as audioSamples16k.
        var confirmedSampleEnd = lines.Count > 0 ? lines.Max(l => l.End) : 0;
        if (confirmedSampleEnd <= 0) return 0;
        var segmentEnd = lines.Where(l => l.Kind == "segment").Select(l => l.End).DefaultIfEmpty(0).Max();
        var hasCoverageOverlap = lines.Any(l => l.Kind == "window" && l.Start >= segmentEnd);
        return hasCoverageOverlap
            ? Math.Max(0, Math.Min(confirmedSampleEnd - 64_000, audioSamples16k))
            : Math.Max(0, Math.Min(confirmedSampleEnd, audioSamples16k));
    }

    public sealed class PendingJournal
    {
        public required string Dir { get; init; }
        public required Meta Meta { get; init; }
        public required List<Line> Lines { get; init; }
        public required string AudioPath { get; init; }
        public required int AudioSampleCount { get; init; }
    }
}
