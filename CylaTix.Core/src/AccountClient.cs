using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace CylaTix.Core;

/// <summary>
/// Talks to the account server's /auth and /devices endpoints, syncs the
/// how-many-devices-is-this-account rule with the server and exposes the local
/// session state.
/// </summary>
public static class AccountClient
{
    private static string ProjectUrl => Environment.GetEnvironmentVariable("CYLATIX_SERVER_URL") is { Length: > 0 } v ? v : "https://accounts.example";
    private const string AnonKey = "YOUR_ANON_KEY";

    /// <summary>
    /// The session file sits under AppPaths.Root, so every signed-in check depends on that folder
    /// being readable.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.Root, "account.json");

    public sealed class Session
    {
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("userID")] public string UserId { get; set; } = "";
        [JsonPropertyName("accessToken")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("refreshToken")] public string RefreshToken { get; set; } = "";
        [JsonPropertyName("expiresAt")] public DateTimeOffset ExpiresAt { get; set; }
    }

    public sealed class ClaimedDevice
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("model")] public string Model { get; set; } = "";
        [JsonPropertyName("app_version")] public string AppVersion { get; set; } = "";
        [JsonPropertyName("last_seen")] public string LastSeen { get; set; } = "";
        public bool IsThisDevice => string.Equals(Id, Telemetry.DeviceId, StringComparison.OrdinalIgnoreCase);
    }

    public static Session? Current
    {
        // Reads the file fresh on every access and returns a new object each time, so changes to a
        // returned Session last only if it is serialized back to FilePath. A missing, unreadable
        // or malformed file yields null, which every caller treats as signed out.
        get { try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(FilePath)) : null; } catch { return null; } }
    }

    public static string? SignedInEmail => Current?.Email;

    /// <summary>Emails a 6-digit code. create_user:true so a first-time request works too.
    ///  Returns null on success, else a user-facing message.</summary>
    public static async Task<string?> RequestCodeAsync(string email)
    {
        // The reply body is ignored; only the status picks the message.
        var (status, _) = await CallAsync("/auth/v1/otp", new() { ["email"] = email, ["create_user"] = true });
        return status switch
        {
            >= 200 and < 300 => null,
            429 => "Please wait a moment before requesting another code.",
            0 => "Couldn't reach the server — are you online?",
            _ => "Couldn't send the code. Try again.",
        };
    }

    /// <summary>Exchanges the emailed code for a session, then links this device to the account
    ///  (claim_device — fails if the account is already at its device limit and this isn't one
    ///  of its existing devices). Returns null on success, else a user-facing message.</summary>
    public static async Task<string?> VerifyAsync(string email, string code)
    {
        var (status, body) = await CallAsync("/auth/v1/verify", new()
        {
            ["type"] = "email", ["email"] = email, ["token"] = code,
        });
        // Status 0 means no response at all. Every other failure status is reported as a wrong
        // code.
        if (status is < 200 or >= 300)
            return status == 0 ? "Couldn't reach the server — are you online?"
                               : "That code didn't match — check it and try again.";

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var session = new Session
            {
                Email = root.GetProperty("user").TryGetProperty("email", out var em) ? em.GetString() ?? email : email,
                UserId = root.GetProperty("user").GetProperty("id").GetString() ?? "",
                AccessToken = root.GetProperty("access_token").GetString() ?? "",
                RefreshToken = root.GetProperty("refresh_token").GetString() ?? "",
                ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(root.GetProperty("expires_in").GetDouble()),
            };

            var err = await ClaimDeviceAsync(session.AccessToken);
            // Any parse failure in the reply, including a missing user, token or expires_in field,
            // lands in the catch below before anything is written.
            if (err != null) return err;      // nothing was saved locally — the device is NOT linked
            // Only now do we keep the session locally; a failed/limited claim above writes nothing.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
            DiagLog.Log("account: signed in, device claimed");
            return null;
        }
        catch
        {
            return "Unexpected server reply. Try again.";
        }
    }

    private static async Task<string?> ClaimDeviceAsync(string accessToken)
    {
        var (status, body) = await CallAsync("/rest/v1/rpc/claim_device", new()
        {
            ["p_device"] = Telemetry.DeviceId,
        }, accessToken);
        if (status is < 200 or >= 300)
            return "Signed in, but the device couldn't be linked. Try again.";
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A reply without a boolean "claimed" field throws and falls to the generic
            // link-failure message.
            if (doc.RootElement.GetProperty("claimed").GetBoolean()) return null;
            var reason = doc.RootElement.TryGetProperty("reason", out var r) ? r.GetString() : null;
            return reason == "device limit reached"
                ? $"This account already has {(doc.RootElement.TryGetProperty("limit", out var l) ? l.GetInt32() : 0)} devices — sign out one first."
                : "Signed in, but the device couldn't be linked. Try again.";
        }
        catch { return "Signed in, but the device couldn't be linked. Try again."; }
    }

    public static async Task SignOutAsync()
    {
        // An expired token is refreshed first, or the server would refuse the unclaim and the
        // device would keep one of the account's slots.
        await RefreshIfNeededAsync();
        var s = Current;
        if (s != null)
        {
            // Unclaim runs before logout because it needs the access token that logout ends. Both
            // results are ignored, so the local file is deleted even when the server is
            // unreachable.
            await CallAsync("/rest/v1/rpc/unclaim_device", new() { ["p_device"] = Telemetry.DeviceId }, s.AccessToken);
            await CallAsync("/auth/v1/logout", new(), s.AccessToken);
        }
        // Deleting the file is what signs the user out locally, whatever the server replied.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
        DiagLog.Log("account: signed out, device unclaimed");
    }

    /// <summary>Refreshes the session when it is within two minutes of expiring.</summary>
    public static async Task RefreshIfNeededAsync()
    {
        var session = Current;
        // A session with 120 seconds or less left, or already past ExpiresAt (a negative
        // difference), is refreshed. For example, 90 s left refreshes, while 300 s left returns
        // without a request.
        if (session == null || (session.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds > 120) return;

        var (status, body) = await CallAsync("/auth/v1/token?grant_type=refresh_token", new()
        {
            ["refresh_token"] = session.RefreshToken,
        });
        if (status is 0 or 429 or >= 500) return;   // unreachable or server trouble now, try again later
        if (status is < 200 or >= 300)              // genuinely rejected — drop the stale session
        {
            DiagLog.Log($"account: session refresh rejected ({status}) — signed out");
            try { File.Delete(FilePath); } catch { }
            return;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            session.AccessToken = doc.RootElement.GetProperty("access_token").GetString() ?? "";
            session.RefreshToken = doc.RootElement.GetProperty("refresh_token").GetString() ?? "";
            session.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(doc.RootElement.GetProperty("expires_in").GetDouble());
            File.WriteAllText(FilePath, JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
            DiagLog.Log("account: session refreshed");
        }
        catch { }
    }

    /// <summary>Lists devices claimed on this signed-in account, most recent first.
    ///  An empty list means "couldn't reach the server" as far as the caller is concerned.</summary>
    public static async Task<List<ClaimedDevice>> FetchMyDevicesAsync()
    {
        await RefreshIfNeededAsync();
        // A null list distinguishes failure from a genuinely empty device list, which is returned
        // as is.
        var (list, unauthorized) = await FetchDevicesOnceAsync();
        if (list != null) return list;

        // 401 means the access token itself was rejected, NOT that the session is gone — refresh
        // once unconditionally and retry (the expiry-driven refresh can still leave a
        // borderline-fresh token that the server disagrees with).
        if (unauthorized)
        {
            DiagLog.Log("account: device list got 401 — refreshing the session and retrying once");
            await ForceRefreshAsync();
            var (retry, _) = await FetchDevicesOnceAsync();
            if (retry != null) return retry;
        }
        // An empty list covers no session, network failure, non-401 errors and a failed retry
        // alike.
        return new();
    }

    /// <summary>Removes ANY device off the account by id (so you can recover from
    ///  "this device is logged in elsewhere" by kicking the old one).
    ///  Returns whether the server accepted it.</summary>
    public static async Task<bool> UnclaimOtherDeviceAsync(string deviceId)
    {
        await RefreshIfNeededAsync();
        var session = Current;
        if (session == null) return false;
        var (status, _) = await CallAsync("/rest/v1/rpc/unclaim_device", new()
        {
            ["p_device"] = deviceId.ToLowerInvariant(),
        }, session.AccessToken);
        return status is >= 200 and < 300;
    }

    private static async Task ForceRefreshAsync()
    {
        var session = Current;
        if (session == null) return;
        var (status, body) = await CallAsync("/auth/v1/token?grant_type=refresh_token", new()
        {
            ["refresh_token"] = session.RefreshToken,
        });
        // A rejected or unreachable refresh here leaves the saved session untouched. The retry in
        // FetchMyDevicesAsync then fails again and the caller gets an empty list.
        if (status is < 200 or >= 300) return;
        try
        {
            using var doc = JsonDocument.Parse(body);
            session.AccessToken = doc.RootElement.GetProperty("access_token").GetString() ?? "";
            session.RefreshToken = doc.RootElement.GetProperty("refresh_token").GetString() ?? "";
            session.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(doc.RootElement.GetProperty("expires_in").GetDouble());
            File.WriteAllText(FilePath, JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    internal static async Task<(List<ClaimedDevice>? list, bool unauthorized)> FetchDevicesOnceAsync()
    {
        var session = Current;
        if (session == null) return (null, false);
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.Add("apikey", AnonKey);
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {session.AccessToken}");
            var r = await client.GetAsync($"{ProjectUrl}/rest/v1/devices?select=id,model,app_version,last_seen&order=last_seen.desc");
            // Only 401 sets the unauthorized flag. Any other non-success status returns null with
            // false, so no forced refresh is attempted.
            if (!r.IsSuccessStatusCode) return (null, r.StatusCode == HttpStatusCode.Unauthorized);
            var body = await r.Content.ReadAsStringAsync();
            // A JSON null body deserializes to null, which the caller handles the same as a failed
            // request.
            return (JsonSerializer.Deserialize<List<ClaimedDevice>>(body), false);
        }
        catch { return (null, false); }   // network failure, not an auth problem
    }

    /// <summary>POST with a JSON body; returns (statusCode, body). statusCode 0 = unreachable.</summary>
    private static async Task<(int status, string body)> CallAsync(string path, Dictionary<string, object?> body, string? bearer = null)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.Add("apikey", AnonKey);
            // Without a bearer token the anon key doubles as the Authorization token, as in the
            // OTP, verify and refresh calls.
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {bearer ?? AnonKey}");
            var resp = await client.PostAsync($"{ProjectUrl}{path}",
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            // Any HTTP response, including 4xx and 5xx, returns its real status. Only thrown
            // exceptions map to 0, which callers read as "unreachable".
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync());
        }
        catch { return (0, ""); }
    }
}
