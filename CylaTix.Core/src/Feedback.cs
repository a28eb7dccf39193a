/*
 * Builds and sends dictation feedback reports and remembers which history items were already
 * reported. FeedbackPrefill supplies the starting report text. ReportedItems holds reported ids in
 * memory as a JSON string array, and ReportedItemsStore keeps one shared instance: it loads from a
 * file under the app root on first access and writes back only when Save is called, both under one
 * lock. FeedbackClient.SubmitAsync reads the debug log tail, uploads each audio clip, then posts
 * one JSON row listing only the clips that uploaded. Failures are caught rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CylaTix.Core
{
    /// <summary>Prefilled text for a report about a dictation that came out
    /// wrong.</summary>
    public static class FeedbackPrefill
    {
        /// <summary>
        /// The dictated text is concatenated as is between curly quotes, so a null argument leaves
        /// the quotes empty.
        /// </summary>
        public static string ReportBody(string dictationText)
            => "Reporting a dictation that came out wrong.\n\nCylaTix wrote:\n“" + dictationText
               + "”\n\nMy notes (say what went wrong — if you can, dictate the problem again here):";
    }

    /// <summary>The set of history item ids already reported, compared
    /// case-insensitively, with a JSON round-trip.</summary>
    public sealed class ReportedItems
    {
        /// <summary>
        /// With the case-insensitive comparer, "ABC" and "abc" count as one id, so marking a
        /// duplicate changes nothing.
        /// </summary>
        private readonly HashSet<string> _ids = new(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string historyId) => _ids.Contains(historyId);

        public void Mark(string historyId) => _ids.Add(historyId);

        /// <summary>
        /// Writes a plain JSON array of strings in set enumeration order, the same shape FromJson
        /// reads back.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(_ids.ToList());

        /// <summary>Empty set for blank or unreadable JSON.</summary>
        public static ReportedItems FromJson(string? json)
        {
            var items = new ReportedItems();
            // Null, empty or whitespace input returns the empty set without parsing.
            if (string.IsNullOrWhiteSpace(json))
                return items;
            try
            {
                // A JSON null literal yields a null list, hence the check; malformed JSON throws
                // before anything is added and the catch returns the empty set.
                var ids = JsonSerializer.Deserialize<List<string>>(json);
                if (ids != null)
                    foreach (var id in ids)
                        items._ids.Add(id);
            }
            catch { /* best effort */ }
            return items;
        }
    }

    /// <summary>The shared <see cref="ReportedItems"/>, loaded lazily from
    /// reported-items.json under the app root and saved back on request.</summary>
    public static class ReportedItemsStore
    {
        /// <summary>
        /// One lock guards both the first load and Save, so two first callers cannot build two
        /// instances and Save cannot write during a load.
        /// </summary>
        private static readonly object Lock = new();
        private static ReportedItems? _shared;

        private static string FilePath => Path.Combine(AppPaths.Root, "reported-items.json");

        public static ReportedItems Shared
        {
            get
            {
                lock (Lock)
                {
                    // After the first load the same instance is returned every time; later changes
                    // to the file are not re-read.
                    if (_shared != null)
                        return _shared;
                    string? json = null;
                    try
                    {
                        // A missing or unreadable file leaves json null, which gives an empty set
                        // that stays cached for the rest of the process.
                        if (File.Exists(FilePath))
                            json = File.ReadAllText(FilePath);
                    }
                    catch { /* best effort */ }
                    _shared = ReportedItems.FromJson(json);
                    return _shared;
                }
            }
        }

        public static void Save()
        {
            lock (Lock)
            {
                // If Shared was never read there is nothing in memory, so Save writes no file.
                if (_shared == null)
                    return;
                try
                {
                    File.WriteAllText(FilePath, _shared.ToJson());
                }
                catch { /* best effort */ }
            }
        }
    }

    /// <summary>
    /// Dictation feedback: log tail + dated recordings + a clip's transcript
    /// history, sent to the feedback_reports table and the feedback-audio
    /// bucket, with device_id = Telemetry.DeviceId.
    ///
    /// Row columns on feedback_reports: device_id, description, dictated_text,
    /// log_tail, app_version, locale, model, report_type, audio_paths,
    /// history_sample.
    ///
    /// The audio is uploaded first; ANY failure is swallowed (logged only) —
    /// feedback never breaks the app.
    /// </summary>
    public static class FeedbackClient
    {
        /// <summary>
        /// A non-empty CYLATIX_SERVER_URL overrides the base address; an unset or empty variable
        /// falls back to the built-in one.
        /// </summary>
        private static string SupabaseUrl => Environment.GetEnvironmentVariable("CYLATIX_SERVER_URL") is { Length: > 0 } v ? v : "https://feedback.example";
        private const string AnonKey = "SUPABASE_ANON_KEY_PLACEHOLDER";

        /// <returns>true when the report POST itself succeeded.</returns>
        public static async Task<bool> SubmitAsync(
            string description, string dictatedText, string locale,
            string appVersion, string reportType,
            IReadOnlyList<(byte[] Data, string Label)> audio,
            IReadOnlyList<Dictionary<string, string>> historySample)
        {
            string logTail = "";
            try
            {
                var logPath = Path.Combine(AppPaths.Root, "debug.log");
                if (File.Exists(logPath))
                {
                    // Reads the whole log and keeps the last 400 lines joined with \n; a shorter
                    // log is sent whole, and any read failure leaves logTail empty.
                    var lines = File.ReadAllLines(logPath);
                    logTail = string.Join("\n", lines.TakeLast(400));
                }
            }
            catch { /* best effort */ }

            var audioPaths = new List<Dictionary<string, string>>();
            // All clips share one Unix-seconds stamp S, and the 1-based index keeps the names
            // distinct: {DeviceId}/S-1.wav, {DeviceId}/S-2.wav.
            long stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            for (int i = 0; i < audio.Count; i++)
            {
                string path = $"{Telemetry.DeviceId}/{stamp}-{i + 1}.wav";
                try
                {
                    // Each upload gets its own client with a 30-second timeout, disposed after
                    // that clip.
                    using var http = NewClient(30);
                    var content = new ByteArrayContent(audio[i].Data);
                    content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                    var resp = await http.PostAsync(
                        $"{SupabaseUrl}/storage/v1/object/feedback-audio/{path}", content);
                    // Only clips that uploaded successfully enter audioPaths, so the row never
                    // points at a missing object; a failed clip is logged and the loop moves on.
                    if (resp.IsSuccessStatusCode)
                        audioPaths.Add(new Dictionary<string, string>
                        {
                            ["path"] = path,
                            ["label"] = audio[i].Label
                        });
                    else
                        DiagLog.Log($"feedback: audio upload FAILED for {path} ({(int)resp.StatusCode})");
                }
                catch (Exception ex)
                {
                    DiagLog.Log($"feedback: audio upload FAILED for {path} — {ex.Message}");
                }
            }

            // Keys are the feedback_reports column names; audio_paths serializes as a list of
            // {path, label} objects and model is fixed.
            var row = new Dictionary<string, object>
            {
                ["device_id"] = Telemetry.DeviceId,
                ["description"] = description,
                ["dictated_text"] = dictatedText,
                ["log_tail"] = logTail,
                ["app_version"] = appVersion,
                ["locale"] = locale,
                ["model"] = "Windows PC",
                ["report_type"] = reportType,
                ["audio_paths"] = audioPaths,
                ["history_sample"] = historySample
            };
            try
            {
                using var http = NewClient(10);
                var content = new StringContent(
                    JsonSerializer.Serialize(row), Encoding.UTF8, "application/json");
                var resp = await http.PostAsync($"{SupabaseUrl}/rest/v1/feedback_reports", content);
                // The result reflects only this POST, so failed audio uploads still allow a true
                // return.
                if (resp.IsSuccessStatusCode)
                {
                    DiagLog.Log($"feedback: report sent ({reportType}, {audioPaths.Count} clip(s))");
                    return true;
                }
                DiagLog.Log($"feedback: report POST failed ({(int)resp.StatusCode})");
                return false;
            }
            catch (Exception ex)
            {
                DiagLog.Log($"feedback: report POST failed — {ex.Message}");
                return false;
            }
        }

        private static HttpClient NewClient(int timeoutSeconds)
        {
            // Both headers carry the same key and sit in the default headers, so every request
            // made with this client sends them.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            http.DefaultRequestHeaders.Add("apikey", AnonKey);
            http.DefaultRequestHeaders.Add("Authorization", $"Bearer {AnonKey}");
            return http;
        }
    }
}
