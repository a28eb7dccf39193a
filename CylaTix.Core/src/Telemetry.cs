/*
 * Talks to a remote project's RPC and storage endpoints over HTTP: a launch check-in, a fetch of
 * boolean client switches, tester consent reports, tester bundle uploads and a shared-dictionary
 * fetch. Every request carries the same anon key in both the apikey and the Bearer Authorization
 * headers. Most request bodies identify the install through DeviceId, which is read from
 * device-id.txt, or written there on first use. Each method catches its own exceptions and returns
 * null, false or nothing, logging only in a few cases. A successful bundle upload is meant to be
 * followed by TesterBundleUploadedAsync with the same path.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace CylaTix.Core;

/// <summary>
/// Pings the telemetry endpoint at launch — the payload is a small set of
/// public metrics (build version, kind, OS version, machine model, a per-device
/// identifier), nothing more. Safe to fail: this must never block or break the app.
/// </summary>
public static class Telemetry
{
    /// <summary>
    /// Shape of the device_checkin reply; fields absent from the JSON keep their defaults, so the
    /// nullable ones stay null rather than false.
    /// </summary>
    public sealed class CheckinResult
    {
        [JsonPropertyName("disabled")] public bool Disabled { get; set; }
        [JsonPropertyName("require_registration")] public bool? RequireRegistration { get; set; }
        [JsonPropertyName("tester")] public bool? Tester { get; set; }
        [JsonPropertyName("tester_consent")] public string? TesterConsent { get; set; }
        [JsonPropertyName("collect_requested")] public bool? CollectRequested { get; set; }
    }

    /// <summary>
    /// RPC calls POST to this prefix followed by the function name, such as device_checkin.
    /// </summary>
    private static string BaseUrl => ProjectUrl + "/rest/v1/rpc/";

    /// <summary>
    /// A non-empty CYLATIX_SERVER_URL environment variable overrides the built-in address; an unset
    /// or empty variable falls through to the default.
    /// </summary>
    public static string ProjectUrl => Environment.GetEnvironmentVariable("CYLATIX_SERVER_URL") is { Length: > 0 } v ? v : "https://telemetry-project.example";
    public const string PublicAnonKey = "YOUR_ANON_KEY";
    private const string AnonKey = PublicAnonKey;

    /// <summary>Stable per-install identifier — generated once, then reused.</summary>
    public static string DeviceId
    {
        get
        {
            var path = System.IO.Path.Combine(AppPaths.Root, "device-id.txt");
            // Once the file exists, its trimmed contents are returned unchanged on every later
            // read, and the file is read again on each access.
            if (System.IO.File.Exists(path))
                return System.IO.File.ReadAllText(path).Trim();
            // First use stores a new GUID as lowercase text.
            var fresh = Guid.NewGuid().ToString().ToLowerInvariant();
            System.IO.File.WriteAllText(path, fresh);
            return fresh;
        }
    }

    public static async Task<CheckinResult?> CheckInAsync(string version, string model, string osVersion)
    {
        try
        {
            // Builds its own client with the same two headers that AnonClient sets, but with a 10
            // second timeout.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.Add("apikey", AnonKey);
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + AnonKey);

            // p_build_kind is fixed "plain" here.
            var body = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["p_id"] = DeviceId,
                ["p_version"] = version,
                ["p_build_kind"] = "plain",
                ["p_os"] = osVersion,
                ["p_model"] = model,
                ["p_expires_on"] = null,
            });

            // A timeout or network failure throws into the catch below, which logs and returns
            // null.
            var response = await http.PostAsync(
                BaseUrl + "device_checkin",
                new StringContent(body, Encoding.UTF8, "application/json"));
            // A non-success status returns null without writing to the log.
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            // Property names must match the JsonPropertyName spellings exactly; a literal JSON
            // null reply gives null, and a malformed body throws into the catch.
            return JsonSerializer.Deserialize<CheckinResult>(json);
        }
        catch
        {
            // Telemetry is opportunistic — never surface a failure to the user.
            DiagLog.Log("telemetry: check-in skipped (offline or error)");
            return null;
        }
    }

    // -- Client config: project-level boolean switches set server-side.

    public static async Task<Dictionary<string, bool>?> FetchClientConfigAsync()
    {
        try
        {
            // Uses an 8 second timeout, and the request body is an empty JSON object.
            using var http = AnonClient(timeoutSeconds: 8);
            var response = await http.PostAsync(BaseUrl + "client_config",
                new StringContent("{}", Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode) return null;

            var raw = await response.Content.ReadAsStringAsync();
            // Because the target value type is object, each value arrives as a JsonElement.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, object?>>(raw);
            if (parsed == null) return null;
            var result = new Dictionary<string, bool>();
            // Only JSON true and false values are kept; numbers, strings, nulls and nested objects
            // are dropped, so {"a":true,"b":1} yields just a=true.
            foreach (var (key, value) in parsed)
                if (value is JsonElement el && (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False))
                    result[key] = el.GetBoolean();
            return result;
        }
        catch { return null; }
    }

    // -- Tester diagnostics: bundle transport --

    /// <summary>Shared HTTP client carrying the public project's anon key headers.</summary>
    private static HttpClient AnonClient(int timeoutSeconds = 30)
    {
        // Each call builds a new client, which the caller disposes through its using declaration.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        http.DefaultRequestHeaders.Add("apikey", AnonKey);
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + AnonKey);
        return http;
    }

    public static async Task TesterConsentAsync(string consent)
    {
        try
        {
            using var http = AnonClient(timeoutSeconds: 30);
            var body = JsonSerializer.Serialize(new { p_device = DeviceId, p_consent = consent });
            // The response status is not checked; only an exception is logged.
            await http.PostAsync(BaseUrl + "tester_consent",
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch { DiagLog.Log("tester: consent report skipped (offline)"); }
    }

    /// <summary>Uploads a zip to the tester-bundles bucket; the caller then reports
    /// the stored path through <see cref="TesterBundleUploadedAsync"/>.</summary>
    public static async Task<bool> UploadTesterBundleAsync(byte[] zip, string path)
    {
        try
        {
            using var http = AnonClient(timeoutSeconds: 120);
            // The zip bytes are sent as the raw request body, not as multipart form data.
            var content = new ByteArrayContent(zip);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            // path is appended as given after the tester-bundles bucket segment of the storage
            // URL.
            var response = await http.PostAsync(
                ProjectUrl + "/storage/v1/object/tester-bundles/" + path, content);
            // True only for a 2xx status; exceptions, including the 120 second timeout, return
            // false.
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public static async Task TesterBundleUploadedAsync(string path)
    {
        try
        {
            using var http = AnonClient(timeoutSeconds: 30);
            var body = JsonSerializer.Serialize(new { p_device = DeviceId, p_path = path });
            // Status and exceptions are both ignored here, and nothing is logged.
            await http.PostAsync(BaseUrl + "tester_bundle_uploaded",
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    public static async Task<List<Dictionary<string, string>>?> FetchSharedDictionaryAsync()
    {
        try
        {
            using var http = AnonClient(timeoutSeconds: 30);
            var body = JsonSerializer.Serialize(new { p_device = DeviceId });
            var response = await http.PostAsync(BaseUrl + "tester_shared_dictionary",
                new StringContent(body, Encoding.UTF8, "application/json"));
            // A null result covers both failed requests and a literal JSON null reply; an empty
            // array gives an empty list.
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync();
            // Each element must be an object whose values are all JSON strings; any other value
            // type throws and becomes null.
            return JsonSerializer.Deserialize<List<Dictionary<string, string>>>(json);
        }
        catch { return null; }
    }
}
