using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using CylaTix.Core;
using static CylaTix.Core.Telemetry;

namespace CylaTix.App;

/// <summary>
/// Opt-in tester mode. Entirely inert unless the admin marks this device as a tester AND the user
/// accepts the consent screen. Nothing here ever runs for a normal device: no log upload, no bundle,
/// no shared-dictionary sync.
/// </summary>
public static class TesterMode
{
    public static bool Active => WinSettings.TesterActive;

    private static bool _consentShown;
    private static int _uploadInFlight;   // 1 while a bundle upload runs; taken with Interlocked

    /// <summary>Rechecks check-in for a fresh collect flag.</summary>
    public static Func<Task<CheckinResult?>>? Recheck;

    /// <summary>Called from the check-in result (startup, refreshes and the collect poll).</summary>
    public static void HandleCheckin(CheckinResult result, PillWindow pill, bool fromPoll = false)
    {
        // The admin removing the tester flag deactivates locally and stops both the timer and the
        // live line. This runs whatever consent was given.
        if (result.Tester != true)
        {
            if (WinSettings.TesterActive)
            {
                WinSettings.TesterActive = false;
                DiagLog.Log("tester mode: admin removed the flag — deactivated");
            }
            StopCollectPoll();
            return;
        }

        switch (result.TesterConsent)
        {
            case "accepted":
                if (!WinSettings.TesterActive)
                {
                    WinSettings.TesterActive = true;
                    DiagLog.Log("tester mode: ACTIVE (accepted earlier)");
                }
                StartCollectPoll(pill); // 5-minute recheck while tester mode is active
                if (!fromPoll)
                {
                    // This runs as fire-and-forget. Failures are logged inside the merge and never
                    // reach the check-in path.
                    _ = Task.Run(SyncSharedDictionaryAsync); // one-way: admin's shared corrections → mine
                }
                // _uploadInFlight, taken in one atomic step, stops a timer tick and a live-line ring
                // from both starting a bundle at once. UploadBundleAsync catches every exception
                // itself, so the continuation that clears the flag always runs.
                if (result.CollectRequested == true && Interlocked.CompareExchange(ref _uploadInFlight, 1, 0) == 0)
                {
                    DiagLog.Log("tester mode: admin requested a diagnostic bundle — collecting" + (fromPoll ? " (live poll)" : ""));
                    _ = Task.Run(async () => { await UploadBundleAsync(); Volatile.Write(ref _uploadInFlight, 0); });
                }
                break;

            case "declined":
                WinSettings.TesterActive = false;
                StopCollectPoll();
                break;

            default:
                // No answer yet — ask, once per run (and again at the next start if dismissed
                // without deciding).
                bool collect = result.CollectRequested == true;
                // The consent window must be built on the UI thread. The collect flag is captured
                // now so an upload can follow acceptance straight away.
                Dispatcher.UIThread.Post(() => AskConsent(pill, collect));
                break;
        }
    }

    // ------------------------------------------------------------------
    // Collect poll: every 5 minutes, and whenever the live line rings, the check-in is rechecked;
    // a bundle is uploaded only when the admin has requested one.
    // ------------------------------------------------------------------

    private static System.Threading.Timer? _pollTimer;
    private static PillWindow? _pollPill;

    private static readonly TesterLiveLine LiveLine = new();

    private static void StartCollectPoll(PillWindow pill)
    {
        _pollPill = pill;
        // If the timer already exists, the live line is already running. Returning here keeps
        // repeated check-ins from starting a second timer or socket loop. Only the pill reference
        // is updated.
        if (_pollTimer is not null)
        {
            return;
        }

        _pollTimer = new System.Threading.Timer(
            _ => { _ = Task.Run(async () => await RecheckAndMaybeSnapAsync()); },
            null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

        LiveLine.Start(Telemetry.DeviceId, () => _ = Task.Run(async () => await RecheckAndMaybeSnapAsync()));
        DiagLog.Log("tester mode: collect poll armed (~5 min) + live line");
    }

    private static async Task RecheckAndMaybeSnapAsync()
    {
        // Guard against a detached/late Task firing after the flag flipped — same inert-unless-
        // armed rule as everything else here.
        if (!WinSettings.TesterActive || _pollPill is null || Recheck is null)
        {
            return;
        }

        var fresh = await Recheck();
        if (fresh is not null)
        {
            // fromPoll is true here, so a poll-driven check-in never starts another
            // shared-dictionary sync. StartCollectPoll returns early because the timer exists, so
            // it only refreshes the stored pill.
            HandleCheckin(fresh, _pollPill, true); // re-uploads iff collect_requested (re-entry-guarded)
        }
    }

    private static void StopCollectPoll()
    {
        // Setting these to null lets the next StartCollectPoll arm a fresh timer and live line.
        _pollTimer?.Dispose();
        _pollTimer = null;
        LiveLine.Stop();
    }

    /// <summary>Upload a fresh bundle now (collect_requested path).</summary>
    public static Task UploadBundleNowAsync() => UploadBundleAsync();

    private static async Task UploadBundleAsync()
    {
        try
        {
            var root = AppPaths.Root;
            var staging = Path.Combine(root, "tester-bundle-staging");
            // Leftovers from an earlier run that threw before cleanup are removed, so they can't
            // leak into this bundle.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            foreach (var name in new[] { "debug.log", "history.json", "dictionary.json", "settings.json" })
            {
                var src = Path.Combine(root, name);
                if (File.Exists(src)) File.Copy(src, Path.Combine(staging, name));
            }
            var diagSrc = Path.Combine(root, "diagnostics");
            if (Directory.Exists(diagSrc))
            {
                var diagDst = Path.Combine(staging, "diagnostics");
                Directory.CreateDirectory(diagDst);
                foreach (var f in Directory.GetFiles(diagSrc)) File.Copy(f, Path.Combine(diagDst, Path.GetFileName(f)));
            }
            var zipPath = Path.Combine(root, "tester-bundle.zip");
            // ZipFile.CreateFromDirectory throws if the target already exists.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            ZipFile.CreateFromDirectory(staging, zipPath);

            var bytes = await File.ReadAllBytesAsync(zipPath);
            // Colons are replaced by hyphens so the stamp is usable in a file name, in the form
            // yyyy-MM-ddTHH-mm-ssZ.
            var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH-mm-ss'Z'");
            var path = Telemetry.DeviceId + "/bundle-" + stamp + ".zip";
            if (await Telemetry.UploadTesterBundleAsync(bytes, path))
            {
                await Telemetry.TesterBundleUploadedAsync(path);
                DiagLog.Log($"tester bundle: uploaded {path} ({bytes.Length / 1024}KB)");
            }
            else
            {
                DiagLog.Log("tester bundle: upload FAILED — will retry at the next check-in");
            }
            // Cleanup runs after both a successful and a failed upload. After an exception, the
            // leftovers are removed by the next run.
            Directory.Delete(staging, true);
            File.Delete(zipPath);
        }
        catch (Exception ex)
        {
            DiagLog.Log("tester bundle: FAILED — " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Shared dictionary: one-way merge from the hosted pool (admin's corrections), only while
    // tester mode is active. Conflict rule: existing local entry (case-insensitive spoken) WINS —
    // the tester's own dictionary is never overwritten. Nothing here pushes entries back.
    // ------------------------------------------------------------------
    private static async Task SyncSharedDictionaryAsync()
    {
        var shared = await Telemetry.FetchSharedDictionaryAsync();
        // A failed fetch (null) and an empty pool both leave the local file untouched.
        if (shared is null || shared.Count == 0)
        {
            return;
        }
        try
        {
            var path = Path.Combine(AppPaths.Root, "dictionary.json");
            var list = File.Exists(path)
                ? JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(File.ReadAllText(path)) ?? new()
                : new List<Dictionary<string, object?>>();
            // Existing keys are trimmed and lowercased, as the dictionary reads them. Entries with no
            // spoken value map to the empty string.
            var existing = new HashSet<string>(list.Select(e =>
                e.TryGetValue("spoken", out var s) ? s?.ToString()?.Trim().ToLowerInvariant() ?? "" : ""));
            int added = 0;
            foreach (var row in shared)
            {
                // Rows missing either field, or with blank text, are skipped rather than failing
                // the whole merge.
                if (!row.TryGetValue("spoken", out var spoken) || !row.TryGetValue("replacement", out var repl)) continue;
                if (string.IsNullOrWhiteSpace(spoken) || string.IsNullOrWhiteSpace(repl)) continue;
                // The case-insensitive match means a local entry always wins, whatever its enabled
                // state. An added row joins the set, so a later row that differs only by case or
                // surrounding spaces is not added again.
                if (!existing.Add(spoken.Trim().ToLowerInvariant())) continue; // local wins
                list.Add(new Dictionary<string, object?> { ["spoken"] = spoken.Trim(), ["replacement"] = repl.Trim(), ["enabled"] = true });
                added++;
            }
            // The file is rewritten only when something was added, so an unchanged dictionary
            // keeps its original formatting.
            if (added > 0)
            {
                File.WriteAllText(path, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
                DiagLog.Log($"tester dictionary: merged {added} shared entr{(added == 1 ? "y" : "ies")} (yours always win)");
            }
        }
        catch (Exception ex)
        {
            DiagLog.Log("tester dictionary: merge FAILED — " + ex.Message);
        }
    }

    // ------------------------------------------------------------------

    private static void AskConsent(PillWindow pill, bool collectRequested)
    {
        // The window is shown at most once per process run. The flag is not persisted, so an
        // undecided user is asked again at the next start.
        if (_consentShown)
        {
            return;
        }
        _consentShown = true;

        var window = new Window
        {
            Title = "Become a CylaTix tester?",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        // Escape closes the window without a decision. The consent state stays unanswered.
        window.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) window.Close(); }; // easy-exit

        var body = new TextBlock
        {
            Text = "The developer has marked this PC as a tester device.\n\n" +
                   "If you accept, this PC's local dictation data — history (spoken and final text), " +
                   "the last audio clips, the app's log, your dictionary, and settings — becomes " +
                   "AVAILABLE for diagnosis. Nothing is collected automatically: data is only " +
                   "retrieved when you send a feedback report, or when the developer asks for it to " +
                   "investigate a problem you've told us about.\n\n" +
                   "One important habit: only your most recent dictations keep their audio — every " +
                   "new dictation overwrites the oldest clip. So when something goes wrong, please " +
                   "report it RIGHT AWAY, before dictating much more. Just describe what happened — " +
                   "no need to reproduce it; we'll retrieve the clip. The sooner you report, the " +
                   "more likely the evidence still exists.\n\n" +
                   "A \"Tester mode\" marker stays visible in the tray menu the whole time. If you " +
                   "decline, nothing changes — no dictation data ever leaves this PC.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(20),
        };

        var accept = new Button { Content = "Accept — enable tester mode" };
        var decline = new Button { Content = "Decline" };
        accept.Click += (_, _) =>
        {
            window.Close();
            DiagLog.Log("tester mode: consent ACCEPTED");
            // The flag is set before the server records consent so polling starts at once. The
            // consent call, dictionary sync and optional upload then run in order off the UI
            // thread.
            WinSettings.TesterActive = true;
            StartCollectPoll(pill);
            pill.Notice("Tester mode is on — thank you for helping", 4);
            _ = Task.Run(async () =>
            {
                await Telemetry.TesterConsentAsync("accepted");
                await SyncSharedDictionaryAsync();
                if (collectRequested)
                {
                    await UploadBundleAsync();
                }
            });
        };
        // Declining only reports to the server. Nothing local was enabled, so nothing has to be
        // undone.
        decline.Click += (_, _) =>
        {
            window.Close();
            DiagLog.Log("tester mode: consent declined");
            _ = Task.Run(() => Telemetry.TesterConsentAsync("declined"));
        };

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(20, 0, 20, 20),
            Spacing = 10,
            Children = { decline, accept },
        };

        window.Content = new StackPanel { Children = { body, buttons } };
        window.Show();
        window.Activate();
    }
}

/// <summary>
/// WebSocket subscription to the per-device broadcast channel. A backed-off reconnect loop keeps the
/// subscription self-healing. Inert unless started.
/// </summary>
public sealed class TesterLiveLine
{
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private int _ref;
    private double _backoff = 5;
    private Action? _onRing;

    private DateTime _lastReconnectLog = DateTime.MinValue;
    private int _suppressedLogs;
    private DateTime? _connectedAt;
    private string _channel = "";

    public void Start(string deviceId, Action onRing)
    {
        // The channel is lowercased here, and IsRing matches the topic by suffix against this same
        // string. Both sides must stay in the same form.
        _channel = "collect:" + deviceId.ToLowerInvariant();
        _onRing = onRing;
        // Any earlier loop is cancelled before a new token is made, so two loops never share one
        // _onRing.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        _socket?.Dispose();
        _socket = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                _socket = socket;
                // CYLATIX_SERVER_URL http://… gives ws://…, https://… gives wss://….
                var uri = Environment.GetEnvironmentVariable("CYLATIX_SERVER_URL") is { Length: > 0 } v ? "ws" + v[4..] + "/realtime/v1/websocket?apikey=YOUR_ANON_KEY&vsn=1.0.0"
                    : "wss://realtime.example/realtime/v1/websocket?apikey=YOUR_ANON_KEY&vsn=1.0.0";
                await socket.ConnectAsync(new Uri(uri), ct);
                await SendAsync(socket, new
                {
                    topic = "realtime:" + _channel,
                    @event = "phx_join",
                    payload = new { config = new { broadcast = new { self = false, ack = false }, @private = false } },
                    @ref = NextRef()
                }, ct);
                // Heartbeat every 25 seconds keeps the joined channel alive. Send errors are
                // swallowed because a dead socket is handled by the receive loop reconnecting.
                using var heartbeat = new Timer(
                    _ => { try { _ = SendAsync(socket, new { topic = "phoenix", @event = "heartbeat", payload = new { }, @ref = NextRef() }, ct); } catch { } },
                    null, TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(25));

                var buffer = new byte[16384];
                while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    var text = await ReceiveTextAsync(socket, buffer, ct);
                    if (text is null) break;
                    // _connectedAt is set on the first message received, not on connect. A socket
                    // that opens but never delivers anything does not count as healthy, so it does
                    // not reset the backoff.
                    _connectedAt ??= DateTime.UtcNow;
                    if (IsRing(text))
                    {
                        DiagLog.Log("tester mode: live collect line rang — checking now");
                        _onRing?.Invoke();
                    }
                }
            }
            catch { /* reconnect below */ }
            if (ct.IsCancellationRequested) return;
            // A join that held for over a minute earns a fresh fast first retry — a blip
            // doesn't inherit a backoff from two hours ago.
            bool wasHealthy = _connectedAt is not null
                && (DateTime.UtcNow - _connectedAt.Value).TotalSeconds >= 60;
            _connectedAt = null;
            // Backoff runs 5, 10, 20, 40, 60, 60 seconds. It resets to 5 only after a connection
            // that lasted at least 60 seconds.
            if (wasHealthy) _backoff = 5;
            // ContinueWith swallows the cancellation from Stop. The loop then ends through its
            // while condition instead of throwing out of RunAsync.
            await Task.Delay(TimeSpan.FromSeconds(_backoff), ct).ContinueWith(_ => { });
            _backoff = Math.Min(_backoff * 2, 60);
            // Disconnects happen on every sleep/wake and network blip — log the reconnect
            // diagnostically, but no more than once a minute; escalating backoff stays silent.
            if ((DateTime.UtcNow - _lastReconnectLog).TotalSeconds >= 60)
            {
                string tally = _suppressedLogs > 0 ? $" (+{_suppressedLogs} quieter retries)" : "";
                DiagLog.Log("tester live line: reconnecting" + tally);
                _lastReconnectLog = DateTime.UtcNow;
                _suppressedLogs = 0;
            }
            else
            {
                _suppressedLogs++;
            }
        }
    }

    /// <summary>
    /// Interlocked is used because the heartbeat timer thread and the receive loop both draw refs.
    /// </summary>
    private string NextRef() => Interlocked.Increment(ref _ref).ToString();

    private static async Task SendAsync(ClientWebSocket socket, object message, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(message);
        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, ct);
    }

    private static async Task<string?> ReceiveTextAsync(ClientWebSocket socket, byte[] buffer, CancellationToken ct)
    {
        var sb = new StringBuilder();
        WebSocketReceiveResult result;
        // A message may span several frames, so chunks are appended until EndOfMessage. A Close
        // frame returns null, which ends the inner loop and triggers a reconnect.
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
        while (!result.EndOfMessage);
        return sb.ToString();
    }

    /// <summary>
    /// Any malformed or unexpected message counts as no ring rather than breaking the receive loop.
    /// </summary>
    private bool IsRing(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            return root.TryGetProperty("event", out var ev) && ev.GetString() == "broadcast"
                && root.TryGetProperty("topic", out var topic) && (topic.GetString()?.EndsWith(_channel) ?? false)
                && root.TryGetProperty("payload", out var payload) && payload.TryGetProperty("event", out var inner)
                && inner.GetString() == "collect";
        }
        catch { return false; }
    }
}
