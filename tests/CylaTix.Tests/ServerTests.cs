/*
 * Runs the app's clients for sign-in, devices, feedback, update checks and check-in against the
 * StandIn server. The StandInServer fixture starts that server in-process once and shares it
 * across the facts through IClassFixture. Each ServerTests instance makes its own home folder,
 * sets it as XDG_CONFIG_HOME and points CYLATIX_SERVER_URL at the fixture, then clears the URL and
 * deletes the folder in Dispose. Sign-in codes are read from the server's console output, and
 * server-side state is changed by rewriting state.json in the fixture's data folder.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using CylaTix.App;
using CylaTix.Core;
using CylaTix.Server;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CylaTix.Tests;

/// <summary>The stand-in server, started in-process on a free loopback port with a temp data folder.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    /// <summary>
    /// Empty until InitializeAsync has started the server.
    /// </summary>
    public string Url { get; private set; } = "";
    public string Data { get; } = Path.Combine(Path.GetTempPath(), "cylatix-server-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free loopback port, and the data flag points the server at
        // this temp folder.
        _app = StandIn.Build(["--urls", "http://127.0.0.1:0", "--data", Data, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        // After the start, the bound URL carries the real port that clients must use.
        Url = _app.Urls.Single();
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before its data folder is deleted.
        await _app!.DisposeAsync();
        Directory.Delete(Data, true);
    }
}

/// <summary>The app's service clients against the stand-in server (CYLATIX_SERVER_URL), each test with
/// its own app folder.</summary>
[Collection("AppState")]
public sealed class ServerTests : IClassFixture<StandInServer>, IDisposable
{
    private readonly StandInServer _server;
    private readonly string _home = Path.Combine(Path.GetTempPath(), "cylatix-home-" + Guid.NewGuid().ToString("N"));

    public ServerTests(StandInServer server)
    {
        _server = server;
        Directory.CreateDirectory(_home); // GetFolderPath gives "" for a folder that doesn't exist
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
        Environment.SetEnvironmentVariable("CYLATIX_SERVER_URL", server.Url);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CYLATIX_SERVER_URL", null);
        Directory.Delete(_home, true);
    }

    /// <summary>Asks for a sign-in code and reads it off the console, where the stand-in server prints it.</summary>
    private static async Task<string> PrintedCode(string email)
    {
        // Console output is swapped for a writer while the code is requested. The finally restores
        // it even if the assertion throws.
        var console = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(console);
        try { Assert.Null(await AccountClient.RequestCodeAsync(email)); }
        finally { Console.SetOut(stdout); }
        // Picks the six digits the server prints after "email: ".
        return Regex.Match(console.ToString(), Regex.Escape(email) + @": (\d{6})").Groups[1].Value;
    }

    [Fact]
    public async Task Sign_in_with_the_printed_code_saves_the_session_and_lists_this_device()
    {
        var code = await PrintedCode("ann@example.com");

        // Adding one modulo a million, padded to six digits, always differs from the real code;
        // for example, 999999 becomes 000000.
        var wrong = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");
        Assert.Equal("That code didn't match — check it and try again.", await AccountClient.VerifyAsync("ann@example.com", wrong));
        // A null result means success: the session file is written, the email is remembered, and
        // this device is listed.
        Assert.Null(await AccountClient.VerifyAsync("ann@example.com", code));
        Assert.True(File.Exists(Path.Combine(AppPaths.Root, "account.json")));
        Assert.Equal("ann@example.com", AccountClient.SignedInEmail);
        Assert.Contains(await AccountClient.FetchMyDevicesAsync(), d => d.IsThisDevice);
    }

    [Fact]
    public async Task Sign_out_after_the_access_token_expired_still_frees_the_devices_slot()
    {
        async Task SignIn() => Assert.Null(await AccountClient.VerifyAsync("bo@example.com", await PrintedCode("bo@example.com")));
        await SignIn();
        var device = Telemetry.DeviceId;
        // An hour idle: the saved access token has expired, so the server no longer takes it.
        var session = AccountClient.Current!;
        (session.AccessToken, session.ExpiresAt) = ("expired", DateTimeOffset.UtcNow.AddMinutes(-5));
        // The saved file gets the expired token too, not only the session held in memory.
        File.WriteAllText(Path.Combine(AppPaths.Root, "account.json"), System.Text.Json.JsonSerializer.Serialize(session));
        await AccountClient.SignOutAsync();
        Assert.Null(AccountClient.Current);

        File.Delete(Path.Combine(AppPaths.Root, "device-id.txt"));   // the same account on another device
        await SignIn();
        // The first device no longer appears after signing in again, so the sign-out freed its
        // slot.
        Assert.DoesNotContain(await AccountClient.FetchMyDevicesAsync(), d => d.Id == device);
    }

    [Fact]
    public async Task Feedback_report_and_its_clip_land_in_the_servers_data_folder()
    {
        // The three-byte clip is sent as one attachment named "clip".
        Assert.True(await FeedbackClient.SubmitAsync("it misheard me", "hello world", "en-US", "win-5.5", "error",
            [(new byte[] { 1, 2, 3 }, "clip")], []));

        // Exactly one report file is expected in the server's feedback_reports folder.
        var report = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(_server.Data, "feedback_reports")).Single()))!;
        Assert.Equal("it misheard me", (string?)report["description"]);
        var clip = (string)report["audio_paths"]![0]!["path"]!;
        // The stored clip bytes match what was sent.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(_server.Data, "storage", "feedback-audio", clip)));
    }

    [Fact]
    public void Hub_report_a_problem_sends_an_error_report_with_the_clip_and_then_drops_the_attachment()
    {
        // 1600 silent samples are kept as a diagnostic clip, and its stem is attached to a history
        // entry.
        var stem = DiagnosticAudioStore.Keep(new float[1600], "hello world")!;
        History.Append("hello world", "Hello world.", 0.1, "en-US", [stem]);
        var (pill, controller, hub) = HeadlessUi.Run(() =>
        {
            var p = new PillWindow();
            var c = new DictationController(p);
            var h = new HubWindow(c, _ => { });
            h.Open();
            AppUiTests.Click(AppUiTests.ButtonNamed(h, "Settings"));
            // A feature idea picked earlier must not carry over to a problem report.
            AppUiTests.All<ComboBox>(h).Single(b => b.ItemsSource is string[] t && t.Contains("A feature idea")).SelectedIndex = 2;
            AppUiTests.Click(AppUiTests.ButtonNamed(h, "History"));
            AppUiTests.Click(AppUiTests.ButtonNamed(h, "Report a problem"));
            Assert.Contains("Attached:", AppUiTests.Texts(h));
            AppUiTests.Click(AppUiTests.ButtonNamed(h, "Send report"));
            return (p, c, h);
        });

        // Polls up to 100 times at 100 ms, running pending UI jobs each time, until the
        // "Attached:" chip disappears.
        bool chip = true;
        for (int i = 0; i < 100 && chip; i++)
        {
            Thread.Sleep(100);
            chip = HeadlessUi.Run(() => { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); return AppUiTests.Texts(hub).Contains("Attached:"); });
        }
        // The windows and controller are torn down on the UI thread before the assertions.
        HeadlessUi.Run(() => { hub.CloseForExit(); controller.Dispose(); pill.Close(); });
        Assert.False(chip);
        // The report is found by the written text quoted in its description.
        var report = Directory.GetFiles(Path.Combine(_server.Data, "feedback_reports"))
            .Select(f => JsonNode.Parse(File.ReadAllText(f))!)
            .Single(r => ((string)r["description"]!).Contains("CylaTix wrote:\n“Hello world.”"));
        Assert.Equal("error", (string?)report["report_type"]);
        Assert.Single(report["audio_paths"]!.AsArray());
    }

    [Fact]
    public async Task Update_check_reports_the_newer_version_from_the_feed()
    {
        var notice = new TaskCompletionSource<string>();
        // The last callback returns true.
        UpdateChecker.Start(DictationController.Version, m => notice.TrySetResult(m), () => true);

        // Auto-update is on by default: the zip is fetched and verified, has no CylaTix.exe, and the notice follows.
        Assert.Equal("Update available — get CylaTix win-5.6 at cylatix.example", await notice.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains("auto-update: checksum verified", File.ReadAllText(Path.Combine(AppPaths.Root, "debug.log")));
    }

    [Fact]
    public async Task Update_check_compares_versions_part_by_part_from_the_first_check()
    {
        // Auto-update is switched off here, so only the notice is produced.
        WinSettings.AutoUpdate = false;   // the notice alone, no install
        var statePath = Path.Combine(_server.Data, "state.json");
        // Rewrites the version in the server's state file, then asks for a check.
        async Task<string> Offer(string version)
        {
            var state = JsonNode.Parse(File.ReadAllText(statePath))!;
            state["win_version"] = version;
            File.WriteAllText(statePath, state.ToJsonString());
            return await UpdateChecker.CheckNowAsync();
        }
        try
        {
            // Also before the pipeline's Start has handed the checker its version.
            Assert.Equal("You're on the newest version (win-5.5).", await Offer("win-5.5"));
            // Parts compare as numbers, so 5.10 is newer than 5.5, and 5.5.1 is newer than 5.5.
            Assert.Equal("Update available — get CylaTix win-5.10 at cylatix.example", await Offer("win-5.10"));
            Assert.Equal("Update available — get CylaTix win-5.5.1 at cylatix.example", await Offer("win-5.5.1"));
        }
        finally { await Offer("win-5.6"); }
    }

    [Fact]
    public async Task A_second_update_check_while_an_install_runs_starts_no_second_install()
    {
        // A feed of its own, whose payload (not a zip, so the install ends in the notice) is held
        // back until the test lets it go.
        var zip = "not a zip"u8.ToArray();
        var zipRequests = 0;
        var release = new TaskCompletionSource();
        using var feed = LoopbackHost.Start(async context =>
        {
            // latest.json offers win-9.0, with a URL back to this host and the SHA-256 of the
            // payload. Every other path returns the payload.
            byte[] body = context.Request.Url!.AbsolutePath == "/latest.json"
                ? System.Text.Encoding.UTF8.GetBytes($$"""{"winVersion":"win-9.0","winUrl":"{{context.Request.Url.GetLeftPart(UriPartial.Authority)}}/u.zip","winSha256":"{{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(zip))}}"}""")
                : zip;
            // The reference comparison picks out the payload request, which is counted and then
            // held until release.
            if (body == zip) { Interlocked.Increment(ref zipRequests); await release.Task; }
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        // Both checks report the download, but after 1.5 s only one payload request has arrived.
        Assert.StartsWith("Downloading CylaTix win-9.0", await UpdateChecker.CheckNowAsync());
        Assert.StartsWith("Downloading CylaTix win-9.0", await UpdateChecker.CheckNowAsync());
        await Task.Delay(1500);
        Assert.Equal(1, zipRequests);
        release.SetResult();
        var log = Path.Combine(AppPaths.Root, "debug.log");
        // Waits up to about 10 s for the log to record the failed install, once the non-zip
        // payload has been released.
        for (int i = 0; i < 100 && !File.ReadAllText(log).Contains("auto-update FAILED"); i++) await Task.Delay(100);
    }

    [Fact]
    public async Task Checkin_require_registration_false_turns_the_sign_in_gate_off()
    {
        var statePath = Path.Combine(_server.Data, "state.json");
        var state = JsonNode.Parse(File.ReadAllText(statePath))!;
        state["require_registration"] = false;
        File.WriteAllText(statePath, state.ToJsonString());

        var checkin = await Telemetry.CheckInAsync(DictationController.Version, "Test PC", "Linux");
        // A false from the check-in turns the gate off, and the choice is saved in the app folder.
        DictationController.RegistrationRequired = checkin!.RequireRegistration ?? true; // as DictationController.Start does
        Assert.Equal("false", File.ReadAllText(Path.Combine(AppPaths.Root, "registration-required.txt")));
    }
}
