/*
 * Reports this device to a remote backend over HTTP and reads back per-device answers, build-wide
 * switches and a shared dictionary. Each call builds a short-lived HttpClient that sends the
 * anonymous key both as the apikey header and as a bearer token, then posts JSON to a named RPC
 * function or a zip to a storage bucket. Exceptions are caught inside every method, so being
 * offline or failing ends as null, false or nothing rather than a throw. Calls made for one device
 * identify it through DeviceId, which creates and saves an id the first time it is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CylaTix.Core
{
    /// <summary>
    /// Check-ins, client switches, tester consent, tester bundle uploads and the shared
    /// dictionary, all through the reporting backend's RPC and storage endpoints.
    /// </summary>
    public static class Telemetry
    {
        /// <summary>
        /// RPC function names are appended to this base; the bundle upload posts to a separate
        /// storage path instead.
        /// </summary>
        const string BaseUrl = "https://reporting.example/rest/v1/rpc/";
        /// <summary>
        /// Sent twice on every request: once as the apikey header and once after "Bearer " in
        /// Authorization.
        /// </summary>
        const string AnonKey = "YOUR_SUPABASE_ANON_KEY";

        /// <summary>
        /// Public copies so code outside this class can reach the same backend with the same key.
        /// </summary>
        public const string ProjectUrl = "https://reporting.example";
        public const string PublicAnonKey = AnonKey;

    /// <summary>
    /// Every read goes to disk. When the id file exists its trimmed text is returned; otherwise a
    /// new lowercase GUID is written and returned, so later reads give the same id. File errors
    /// propagate from the getter, but every caller in this class reads it inside a try.
    /// </summary>
    public static string DeviceId
        {
            get
            {
                string p = Path.Combine(AppPaths.Root, "device-id.txt");
                if (File.Exists(p)) return File.ReadAllText(p).Trim();
                string id = Guid.NewGuid().ToString().ToLowerInvariant();
                File.WriteAllText(p, id);
                return id;
            }
        }

        /// Returns the parsed check-in answer, or null on any failure.
        public static async System.Threading.Tasks.Task<CheckinResult> CheckInAsync(
            string version, string model, string osVersion)
        {
            try
            {
                // Same headers as AnonClient, with a 10-second timeout.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                client.DefaultRequestHeaders.Add("apikey", AnonKey);
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + AnonKey);

                // The build kind is always "plain" and p_expires_on is sent as a JSON null.
                string body = JsonSerializer.Serialize(new
                {
                    p_id = DeviceId,
                    p_version = version,
                    p_build_kind = "plain",
                    p_os = osVersion,
                    p_model = model,
                    p_expires_on = (DateTime?)null
                });

                var resp = await client.PostAsync(BaseUrl + "device_checkin",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                // A non-success status returns null without logging; only exceptions reach the log
                // below.
                if (!resp.IsSuccessStatusCode) return null;

                string json = await resp.Content.ReadAsStringAsync();
                // Fields map through the JsonPropertyName attributes on CheckinResult; absent
                // fields keep their defaults, and a literal JSON null body yields null.
                return JsonSerializer.Deserialize<CheckinResult>(json);
            }
            catch
            {
                // Also covers timeouts, surfaced as cancellation, and malformed JSON.
                DiagLog.Log("telemetry: check-in skipped (offline or error)");
                return null;
            }
        }

        /// <summary>
        /// The build-wide switches. Null means the report could not be taken
        /// (offline, an error) and the caller must keep what it had.
        /// </summary>
        public static async System.Threading.Tasks.Task<Dictionary<string, bool>> FetchClientConfigAsync()
        {
            try
            {
                using var client = AnonClient(8);
                var resp = await client.PostAsync(BaseUrl + "client_config",
                    new StringContent("{}", Encoding.UTF8, "application/json"));
                if (!resp.IsSuccessStatusCode) return null;

                var raw = await resp.Content.ReadAsStringAsync();
                // With object as the value type, each value comes back as a JsonElement, which the
                // loop below inspects.
                var dict = JsonSerializer.Deserialize<Dictionary<string, object>>(raw);
                if (dict == null) return null;

                // Only bools mean anything as a switch. Anything else is ignored.
                var switches = new Dictionary<string, bool>();
                foreach (var (k, v) in dict)
                {
                    // Example: {"a":true,"b":"yes","c":false} becomes {a:true, c:false}.
                    if (v is JsonElement je && (je.ValueKind == JsonValueKind.True || je.ValueKind == JsonValueKind.False))
                        switches[k] = je.GetBoolean();
                }
                // An empty dictionary means a successful reply with no boolean switches, which
                // differs from the null returned on failure.
                return switches;
            }
            catch { return null; } // offline: the caller keeps what it has (see the method comment)
        }

        /// <summary>
        /// Defaults to 30 seconds; callers own the client and dispose it with using.
        /// </summary>
        static HttpClient AnonClient(int timeoutSeconds = 30)
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds),
                DefaultRequestHeaders =
                {
                    { "apikey", AnonKey },
                    { "Authorization", "Bearer " + AnonKey },
                },
            };
        }

        /// <summary>Best-effort: offline just doesn't report.</summary>
        public static async System.Threading.Tasks.Task TesterConsentAsync(string consent)
        {
            try
            {
                using var client = AnonClient();
                var body = JsonSerializer.Serialize(new { p_device_id = DeviceId, p_consent = consent });
                // The response status is not checked, so only an exception counts as a failure
                // here.
                await client.PostAsync(BaseUrl + "tester_consent", new StringContent(body, Encoding.UTF8, "application/json"));
            }
            catch { DiagLog.Log("tester: consent report skipped (offline)"); }
        }

        /// <summary>
        /// Puts the zip into the tester-bundles bucket.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> UploadTesterBundleAsync(byte[] zip, string path)
        {
            try
            {
                // A longer 120-second timeout, since the request carries the whole zip.
                using var client = AnonClient(120);
                var content = new ByteArrayContent(zip);
                content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
                var resp = await client.PostAsync(
                    "https://reporting.example/storage/v1/object/tester-bundles/" + path, content);
                // True only for a success status; any exception gives false.
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>Records the uploaded bundle's path for this device.</summary>
        public static async System.Threading.Tasks.Task TesterBundleUploadedAsync(string path)
        {
            try
            {
                using var client = AnonClient();
                var body = JsonSerializer.Serialize(new { p_device_id = DeviceId, p_path = path });
                // As with consent, failures of any kind are dropped without logging.
                await client.PostAsync(BaseUrl + "tester_bundle_uploaded", new StringContent(body, Encoding.UTF8, "application/json"));
            }
            catch { }
        }

        /// <summary>
        /// The shared dictionary for this device. Returns null on any failure: the caller
        /// keeps what it had.
        /// </summary>
        public static async System.Threading.Tasks.Task<List<Dictionary<string, string>>> FetchSharedDictionaryAsync()
        {
            try
            {
                using var client = AnonClient();
                var body = JsonSerializer.Serialize(new { p_device_id = DeviceId });
                var resp = await client.PostAsync(BaseUrl + "tester_shared_dictionary",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                if (!resp.IsSuccessStatusCode) return null;
                // Each row must map strings to strings; a number or nested value throws a
                // JsonException, which the catch turns into null.
                return JsonSerializer.Deserialize<List<Dictionary<string, string>>>(await resp.Content.ReadAsStringAsync());
            }
            catch { return null; }
        }

        /// <summary>
        /// Disabled reads as false when the field is absent; the other flags are nullable so absent
        /// and false stay distinct.
        /// </summary>
        public sealed class CheckinResult
        {
            [System.Text.Json.Serialization.JsonPropertyName("disabled")]
            public bool Disabled { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("require_registration")]
            public bool? RequireRegistration { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("tester")]
            public bool? Tester { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("tester_consent")]
            public string TesterConsent { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("collect_requested")]
            public bool? CollectRequested { get; set; }
        }
    }
}
