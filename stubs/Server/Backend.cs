// A loopback stand-in for the app's backend — device check-in, client config, tester mode (consent,
// shared dictionary, bundle uploads, the realtime collect line) and feedback reports — used because
// the app's backend project is a placeholder host. Answers come from the operator's state file;
// uploads and reports are written into the data folder.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CylaTix.Server;

/// <summary>The /rest/v1 rpc and table calls, the storage buckets and the realtime websocket.</summary>
public static class Backend
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static void Map(WebApplication app, State state)
    {
        // Records the device under "checkins" and answers with the state's flags.
        app.MapPost("/rest/v1/rpc/device_checkin", (JsonObject body) =>
        {
            var s = state.Read(s =>
            {
                if (s["checkins"] is not JsonObject checkins) s["checkins"] = checkins = new JsonObject();
                checkins[((string?)body["p_id"] ?? "").ToLowerInvariant()] = new JsonObject
                {
                    ["version"] = body["p_version"]?.DeepClone(),
                    ["os"] = body["p_os"]?.DeepClone(),
                    ["model"] = body["p_model"]?.DeepClone(),
                    ["last_seen"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                };
            });
            var reply = new JsonObject();
            foreach (var key in new[] { "disabled", "require_registration", "tester", "tester_consent", "collect_requested" })
                reply[key] = s[key]?.DeepClone();
            return Results.Json(reply);
        });

        app.MapPost("/rest/v1/rpc/client_config", () =>
            Results.Json(state.Read()["client_config"]?.DeepClone() ?? new JsonObject()));

        app.MapPost("/rest/v1/rpc/tester_consent", (JsonObject body) =>
        {
            state.Read(s => s["tester_consent"] = body["p_consent"]?.DeepClone());
            return Results.NoContent();
        });

        // A bundle answers the collect request, so the flag is cleared.
        app.MapPost("/rest/v1/rpc/tester_bundle_uploaded", (JsonObject body) =>
        {
            state.Read(s =>
            {
                if (s["bundles"] is not JsonArray bundles) s["bundles"] = bundles = new JsonArray();
                bundles.Add(body["p_path"]?.DeepClone());
                s["collect_requested"] = false;
            });
            return Results.NoContent();
        });

        // Rows of {"spoken", "replacement"} strings.
        app.MapPost("/rest/v1/rpc/tester_shared_dictionary", () =>
            Results.Json(state.Read()["shared_dictionary"]?.DeepClone() ?? new JsonArray()));

        // Uploads land in <data>/storage/<bucket>/<path>.
        foreach (var bucket in new[] { "feedback-audio", "tester-bundles" })
            app.MapPost($"/storage/v1/object/{bucket}/{{**path}}", async (string path, HttpRequest req) =>
            {
                var file = Path.Combine(state.Folder, "storage", bucket, path);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await using (var f = File.Create(file)) await req.Body.CopyToAsync(f);
                Console.WriteLine($"stored {bucket}/{path}");
                return Results.Ok(new { Key = $"{bucket}/{path}" });
            });

        // Each report row becomes one file in <data>/feedback_reports.
        app.MapPost("/rest/v1/feedback_reports", (JsonObject row) =>
        {
            var dir = Path.Combine(state.Folder, "feedback_reports");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
            File.WriteAllText(file, row.ToJsonString(Indented));
            Console.WriteLine($"feedback report: {file}");
            return Results.StatusCode(201);
        });

        app.Map("/realtime/v1/websocket", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await Realtime(ws, state);
        });
    }

    /// <summary>Phoenix channel protocol, as much as TesterLiveLine uses: phx_join and heartbeat get an
    ///  ok phx_reply; once joined on realtime:collect:&lt;device&gt;, a "collect" broadcast goes out
    ///  each time the state's collect_requested turns true.</summary>
    private static async Task Realtime(WebSocket ws, State state)
    {
        var sending = new SemaphoreSlim(1);
        string? joined = null;
        async Task Send(object message)
        {
            await sending.WaitAsync();
            try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default); }
            finally { sending.Release(); }
        }

        var ring = Task.Run(async () =>
        {
            var rung = false;
            while (ws.State == WebSocketState.Open)
            {
                await Task.Delay(1000);
                if (joined is not { } topic) continue;
                // A state file caught half-written, or a socket closing mid-send, is tried again next second.
                try
                {
                    var collect = (bool?)state.Read()["collect_requested"] == true;
                    if (collect && !rung)
                        await Send(new { topic, @event = "broadcast", payload = new { type = "broadcast", @event = "collect", payload = new { } }, @ref = (string?)null });
                    rung = collect;
                }
                catch { }
            }
        });

        var buffer = new byte[16384];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                ValueWebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer.AsMemory(), default);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
                        break;
                    }
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                }
                while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;

                var m = JsonNode.Parse(text.ToString())!;
                var (ev, topic) = ((string?)m["event"], (string?)m["topic"]);
                if (ev == "phx_join" && topic?.StartsWith("realtime:collect:") == true) joined = topic;
                if (ev is "phx_join" or "heartbeat")
                    await Send(new { topic, @event = "phx_reply", payload = new { status = "ok", response = new { } }, @ref = (string?)m["ref"] });
            }
        }
        catch (WebSocketException) { /* the app went away */ }
        await ring;
    }
}
