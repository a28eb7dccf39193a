/*
 * Runs ParakeetEngine on a real WAV clip, CrashRecovery on journals built by hand, and
 * ModelDownloader against a loopback HTTP server. Each instance points XDG_CONFIG_HOME at a new
 * temporary folder, so model files, journals, history and kept clips all start empty.
 * PlaceholderModel writes every model file plus the marker that makes a spec count as present.
 * Journal lays out the files an unfinished dictation leaves behind, and Serve records each
 * request's path with its Range header so the tests can check resumption and retries.
 */
using System.Net;
using System.Text.Json;
using CylaTix.App;
using CylaTix.Core;
using Xunit;

namespace CylaTix.Tests;

/// <summary>The speech engine over the SherpaOnnx stand-in (pocketsphinx), crash recovery and the
/// model download. Data/speech.wav says "please send the quarterly report to the finance team by
/// friday" (festival, 16 kHz mono 16-bit).</summary>
[Collection("AppState")]
public class EngineTests
{
    public EngineTests()
    {
        // The GUID keeps each instance's folder unique.
        var root = Path.Combine(Path.GetTempPath(), "cylatix-engine-" + Guid.NewGuid().ToString("N"));
        // GetFolderPath answers "" for a folder that does not exist.
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
    }

    private static float[] Speech()
    {
        var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "speech.wav"));
        // The first 44 bytes are the WAV header, and every sample after it is two bytes of 16-bit
        // PCM, scaled by 32767 into floats of about -1 to 1.
        var samples = new float[(bytes.Length - 44) / 2];
        for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(bytes, 44 + i * 2) / 32767f;
        return samples;
    }

    /// <summary>Placeholder model files and the marker: the stand-in only checks they exist.</summary>
    private static ParakeetEngine.ModelSpec PlaceholderModel()
    {
        var spec = ParakeetEngine.SpecFor(DictationLanguage.English);
        Directory.CreateDirectory(spec.Dir);
        foreach (var file in spec.Files) File.WriteAllText(spec.PathOf(file), "placeholder");
        // The marker is an empty file. Deleting it alone is enough to make a spec not present.
        File.WriteAllText(spec.MarkerPath, "");
        return spec;
    }

    [Fact]
    public void Transcribe_hears_the_words_with_rising_times_and_keeps_the_clip()
    {
        PlaceholderModel();
        using var engine = new ParakeetEngine();
        engine.Load(DictationLanguage.English);

        var text = engine.Transcribe(Speech());

        Assert.Contains("quarterly report to the finance team", text);
        var starts = engine.LastUnits!.Select(u => u.Start).ToList();
        // There is one unit per spoken word, and the assertion after this one requires strictly
        // rising start times.
        Assert.Equal(text.Split(' ').Length, starts.Count);
        Assert.True(starts.Zip(starts.Skip(1)).All(p => p.First < p.Second));
        // The kept clip's stem resolves to a WAV file that exists on disk.
        Assert.True(File.Exists(DiagnosticAudioStore.WavPath(engine.LastKeptClipStem!)));
    }

    [Fact]
    public void A_missing_model_is_not_present_and_will_not_load()
    {
        // The marker and one model file are both removed, so the spec is not present and Load
        // throws, leaving the engine not ready.
        var spec = PlaceholderModel();
        File.Delete(spec.MarkerPath);
        File.Delete(spec.PathOf("encoder.int8.onnx"));
        using var engine = new ParakeetEngine();

        Assert.False(spec.IsPresent);
        Assert.ThrowsAny<Exception>(() => engine.Load(DictationLanguage.English));
        Assert.False(engine.IsReady);
    }

    [Fact]
    public void CrashRecovery_decodes_the_tail_and_files_a_cleaned_recovered_entry()
    {
        PlaceholderModel();
        // The journal holds the first second's segment; the speech after it is the tail to decode.
        var dir = Journal(new float[16000].Concat(Speech()).ToArray(), "Um, hello team.");
        var pill = HeadlessUi.Run(() => new PillWindow());

        CrashRecovery.Run(pill);

        var entry = History.Load()[0];
        Assert.True(entry.Recovered);
        // The recovered raw text starts with the journaled segment and goes on with the decoded
        // tail. The cleaned text drops the filler, and the journal folder is removed once the
        // entry is filed.
        Assert.StartsWith("Um, hello team.", entry.RawText);
        Assert.Contains("quarterly report", entry.RawText);
        Assert.DoesNotContain("Um", entry.Text);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void CrashRecovery_keeps_a_journal_of_audio_alone_when_the_model_will_not_load()
    {
        var spec = PlaceholderModel();
        File.Delete(spec.PathOf("encoder.int8.onnx"));   // marked present, yet the load throws
        var dir = Journal(Speech());

        CrashRecovery.Run(HeadlessUi.Run(() => new PillWindow()));

        Assert.True(File.Exists(Path.Combine(dir, "audio.pcm")));   // left for a launch whose model loads
        Assert.Empty(History.Load());
    }

    [Fact]
    public void CrashRecovery_keeps_the_journal_while_history_does_not_load()
    {
        var dir = Journal(new float[16000], "Hello team.");
        File.WriteAllText(Path.Combine(AppPaths.Root, "history.json"), "[{\"id\":");   // caught half-written

        CrashRecovery.Run(HeadlessUi.Run(() => new PillWindow()));

        Assert.True(File.Exists(Path.Combine(dir, "lines.jsonl")));   // filed at a launch whose History loads
    }

    /// <summary>An unclean journal as a crash leaves it: its meta, its audio and, when given, one
    /// journaled segment over the first second.</summary>
    private static string Journal(float[] audio, string? segmentText = null)
    {
        // Crash recovery looks for journals in CrashJournal.Folder.
        var dir = Path.Combine(CrashJournal.Folder, "inflight-2026-01-01T00-00-00.000");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "meta.json"), JsonSerializer.Serialize(
            new CrashJournal.Meta { LocaleID = "en-US", StartedAt = "2026-01-01T00:00:00Z", SourceRate = 16000 }));
        // Each sample is scaled by 32767 and truncated to a 16-bit value, two bytes per sample,
        // matching the 16000 source rate in the meta.
        File.WriteAllBytes(Path.Combine(dir, "audio.pcm"), audio.SelectMany(s => BitConverter.GetBytes((short)(s * 32767f))).ToArray());
        if (segmentText is not null)
            File.WriteAllText(Path.Combine(dir, "lines.jsonl"), JsonSerializer.Serialize(
                new CrashJournal.Line { Kind = "segment", Start = 0, End = 16000, Text = segmentText }) + "\n");
        return dir;
    }

    /// <summary>A loopback stand-in for the model server: every file is <paramref name="body"/>,
    /// served from a Range start when asked, or <paramref name="status"/> alone.</summary>
    private static (HttpListener Listener, List<string> Requests) Serve(byte[] body, int status = 200)
    {
        var requests = new List<string>();
        var listener = LoopbackHost.Start(async context =>
        {
            var range = context.Request.Headers["Range"];
            lock (requests) requests.Add(context.Request.Url!.AbsolutePath + " " + range);
            // "bytes=2000-" gives an offset of 2000. Without a Range header the whole body is
            // sent.
            int from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            // A ranged request gets 206, a plain one 200, and any other status set for the server
            // is sent on its own with no body.
            context.Response.StatusCode = status != 200 ? status : range is null ? 200 : 206;
            if (status == 200)
            {
                context.Response.ContentLength64 = body.Length - from;
                await context.Response.OutputStream.WriteAsync(body.AsMemory(from));
            }
            context.Response.Close();
        });
        return (listener, requests);
    }

    [Fact]
    public async Task Download_resumes_a_partial_file_and_writes_the_marker_last()
    {
        var spec = ParakeetEngine.SpecFor(DictationLanguage.Chinese);
        // The bytes count 0 to 255 over and over across 5000 bytes, so resuming from the wrong
        // offset would change the file.
        var body = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        Directory.CreateDirectory(spec.Dir);
        // A .part file holding the first 2000 bytes, which the download must resume from and
        // complete.
        File.WriteAllBytes(spec.PathOf("model.int8.onnx") + ".part", body[..2000]);
        var (listener, requests) = Serve(body);
        try { await ModelDownloader.DownloadAsync(spec, new Progress<(double, string)>()); }
        finally { listener.Close(); Environment.SetEnvironmentVariable("CYLATIX_SERVER_URL", null); }

        // Only the partial file is requested from an offset.
        Assert.Contains($"/models/{spec.Name}/model.int8.onnx bytes=2000-", requests);
        Assert.Equal(body, File.ReadAllBytes(spec.PathOf("model.int8.onnx")));
        // The server returns the same body for every file, so tokens.txt gets the full 5000 bytes
        // as well.
        Assert.Equal(body, File.ReadAllBytes(spec.PathOf("tokens.txt")));
        Assert.True(spec.IsPresent);
    }

    [Fact]
    public async Task Download_that_never_succeeds_throws_after_its_retries_and_writes_no_marker()
    {
        var spec = ParakeetEngine.SpecFor(DictationLanguage.Chinese);
        var (listener, requests) = Serve([], 404);
        try { await Assert.ThrowsAsync<IOException>(() => ModelDownloader.DownloadAsync(spec, new Progress<(double, string)>())); }
        finally { listener.Close(); Environment.SetEnvironmentVariable("CYLATIX_SERVER_URL", null); }

        // Three requests reach the server before the IOException, and with no marker written the
        // spec stays not present.
        Assert.Equal(3, requests.Count);
        Assert.False(spec.IsPresent);
    }
}
