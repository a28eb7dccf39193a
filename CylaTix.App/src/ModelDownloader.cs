using System.Net;
using System.Net.Http.Headers;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// Fetches a speech model's files, one by one, from the published sherpa-onnx model files (the
/// model's Hugging Face repository, then a mirror of it), with retries. A file arrives as
/// <c>&lt;file&gt;.part</c> and is renamed when whole; a later call resumes a partial file with an
/// HTTP Range request, so a failed download keeps its progress. The spec's marker is written
/// last. CYLATIX_SERVER_URL, when set, is the only source.
/// </summary>
public static class ModelDownloader
{
    private const int Attempts = 3;
    private static readonly HttpClient Http = new();

    private static string[] Sources(ParakeetEngine.ModelSpec spec, string file) =>
        Environment.GetEnvironmentVariable("CYLATIX_SERVER_URL") is { Length: > 0 } s
            ? [$"{s.TrimEnd('/')}/models/{spec.Name}/{file}"]
            : [$"https://huggingface.co/csukuangfj/{spec.Name}/resolve/main/{file}",
               $"https://hf-mirror.com/csukuangfj/{spec.Name}/resolve/main/{file}"];

    /// <summary>Downloads every file of the spec not yet on disk, then writes its marker. Throws when
    /// a file could not be had from any source after all retries.</summary>
    public static async Task DownloadAsync(ParakeetEngine.ModelSpec spec, IProgress<(double Fraction, string Status)> progress)
    {
        Directory.CreateDirectory(spec.Dir);
        for (int i = 0; i < spec.Files.Length; i++)
        {
            var file = spec.Files[i];
            if (File.Exists(spec.PathOf(file))) continue;   // whole from an earlier call
            int index = i;
            await FetchAsync(Sources(spec, file), spec.PathOf(file), fraction =>
                progress.Report(((index + fraction) / spec.Files.Length,
                    $"Downloading the {spec.DisplayName} — file {index + 1} of {spec.Files.Length} ({fraction:P0})")));
        }
        File.WriteAllText(spec.MarkerPath, DateTime.UtcNow.ToString("o"));
        progress.Report((1, $"The {spec.DisplayName} is ready"));
        DiagLog.Log($"model: {spec.Name} downloaded");
    }

    private static async Task FetchAsync(string[] urls, string target, Action<double> report)
    {
        var part = target + ".part";
        Exception? last = null;
        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            foreach (var url in urls)
            {
                try
                {
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
                    using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    // The part no longer fits the file served: drop it, the next try starts over.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) File.Delete(part);
                    response.EnsureSuccessStatusCode();
                    // A server that ignores the range sends the whole file again: start over.
                    if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
                    long total = have + (response.Content.Headers.ContentLength ?? 0);
                    await using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create))
                    await using (var body = await response.Content.ReadAsStreamAsync())
                    {
                        var buffer = new byte[1 << 16];
                        int n;
                        while ((n = await body.ReadAsync(buffer)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, n));
                            have += n;
                            if (total > 0) report((double)have / total);
                        }
                    }
                    File.Move(part, target, overwrite: true);
                    return;
                }
                catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
                {
                    last = e;
                    DiagLog.Log($"model: {Path.GetFileName(target)} from {url} failed (attempt {attempt}) — {e.Message}");
                }
            }
            if (attempt < Attempts) await Task.Delay(TimeSpan.FromSeconds(attempt));
        }
        throw new IOException($"couldn't download {Path.GetFileName(target)}", last);
    }
}
