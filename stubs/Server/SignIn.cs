// A loopback stand-in for the sign-in service (/auth/v1 and the account's device rows), used because
// the app's account server is a placeholder host. A plain stand-in: the 6-digit code is printed on
// this console instead of emailed, and nothing is approved without it. Users, sessions and claimed
// devices live in memory until the server stops.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CylaTix.Server;

/// <summary>Email-code sign-in, session refresh and sign-out, and the claim/unclaim/list of devices.</summary>
public static class SignIn
{
    private sealed record User(string Id, string Email);

    public static void Map(WebApplication app, State state)
    {
        var gate = new object();
        var codes = new Dictionary<string, string>();                    // email → code
        var users = new Dictionary<string, User>();                      // email → user
        var access = new Dictionary<string, User>();                     // access token → user
        var refresh = new Dictionary<string, User>();                    // refresh token → user
        var devices = new Dictionary<string, Dictionary<string, string>>(); // user id → device id → claimed at

        // The session reply AccountClient reads: access_token, refresh_token, expires_in, user.id/email.
        object NewSession(User user)
        {
            var (at, rt) = (Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
            access[at] = user;
            refresh[rt] = user;
            return new { access_token = at, token_type = "bearer", expires_in = 3600, refresh_token = rt, user = new { id = user.Id, email = user.Email } };
        }
        User? UserOf(HttpRequest req) =>
            req.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") && access.TryGetValue(h[7..], out var u) ? u : null;

        app.MapPost("/auth/v1/otp", (JsonObject body) =>
        {
            if ((string?)body["email"] is not { Length: > 0 } email) return Results.BadRequest();
            var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            lock (gate) codes[email.ToLowerInvariant()] = code;
            Console.WriteLine($"sign-in code for {email}: {code}");
            return Results.Ok(new { });
        });

        app.MapPost("/auth/v1/verify", (JsonObject body) =>
        {
            var email = ((string?)body["email"] ?? "").ToLowerInvariant();
            lock (gate)
            {
                if (!codes.TryGetValue(email, out var code) || code != (string?)body["token"])
                    return Results.Json(new { error = "invalid", error_description = "Token has expired or is invalid" }, statusCode: 403);
                codes.Remove(email);
                if (!users.TryGetValue(email, out var user)) users[email] = user = new(Guid.NewGuid().ToString(), email);
                return Results.Ok(NewSession(user));
            }
        });

        app.MapPost("/auth/v1/token", (string grant_type, JsonObject body) =>
        {
            lock (gate)
            {
                if (grant_type != "refresh_token" || !refresh.Remove((string?)body["refresh_token"] ?? "", out var user))
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                return Results.Ok(NewSession(user));
            }
        });

        app.MapPost("/auth/v1/logout", (HttpRequest req) =>
        {
            lock (gate) access.Remove(req.Headers.Authorization.ToString().Replace("Bearer ", ""));
            return Results.NoContent();
        });

        app.MapPost("/rest/v1/rpc/claim_device", (HttpRequest req, JsonObject body) =>
        {
            var device = ((string?)body["p_device"] ?? "").ToLowerInvariant();
            var limit = (int?)state.Read()["device_limit"] ?? 3;
            lock (gate)
            {
                if (UserOf(req) is not { } user) return Results.Unauthorized();
                if (!devices.TryGetValue(user.Id, out var mine)) devices[user.Id] = mine = new();
                if (!mine.ContainsKey(device) && mine.Count >= limit)
                    return Results.Ok(new { claimed = false, reason = "device limit reached", limit });
                mine[device] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                return Results.Ok(new { claimed = true });
            }
        });

        app.MapPost("/rest/v1/rpc/unclaim_device", (HttpRequest req, JsonObject body) =>
        {
            lock (gate)
            {
                if (UserOf(req) is not { } user) return Results.Unauthorized();
                if (devices.TryGetValue(user.Id, out var mine)) mine.Remove(((string?)body["p_device"] ?? "").ToLowerInvariant());
                return Results.NoContent();
            }
        });

        // Model, version and last seen come from the device's latest check-in, when it has one.
        app.MapGet("/rest/v1/devices", (HttpRequest req) =>
        {
            var checkins = state.Read()["checkins"] as JsonObject;
            lock (gate)
            {
                if (UserOf(req) is not { } user) return Results.Unauthorized();
                var rows = (devices.TryGetValue(user.Id, out var mine) ? mine : new()).Select(d => new
                {
                    id = d.Key,
                    model = (string?)checkins?[d.Key]?["model"] ?? "",
                    app_version = (string?)checkins?[d.Key]?["version"] ?? "",
                    last_seen = (string?)checkins?[d.Key]?["last_seen"] ?? d.Value,
                });
                return Results.Ok(rows.OrderByDescending(r => r.last_seen).ToList());
            }
        });
    }
}
