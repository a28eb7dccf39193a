using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaTix.App;

// Checks the release feed at launch and then every 24 h. A newer winVersion
// gives one notice line ("Update available — get CylaTix <v> at ...").
// There are no popups and no silent downloads unless auto-update allows them.
//
// With WinSettings.AutoUpdate on, the same line can offer a quiet install
// instead. The payload `winUrl` points at is downloaded and checked against
// `winSha256` before anything is applied. It is staged while the app runs.
// At a quiet moment a detached helper waits for this process to exit, copies
// the new build in and relaunches it. Any detour — feed fields absent,
// download or checksum failure — falls back to the notice line above. A failed
// manual check reads "Couldn't check for updates — are you online?", never an
// HTTP code.
public static class UpdateChecker
{
    /// <summary>
    /// Defaults hold until Start runs: the running version is the app's own, notices go nowhere
    /// and every moment counts as quiet.
    /// </summary>
    static string _version = DictationController.Version;
    static Action<string> _notify = _ => { };
    static Func<bool> _isQuiet = () => true;
    static int _installing;   // 1 while a SilentInstallAsync runs

    static string FeedUrl => Environment.GetEnvironmentVariable("CYLATIX_SERVER_URL") is { Length: > 0 } v ? v + "/latest.json" : "https://raw.githubusercontent.com/example-org/cylatix-releases/main/latest.json";

    sealed class Feed
    {
        [JsonPropertyName("winVersion")] public string? WinVersion { get; set; }
        // Without winUrl/winSha256 the check stays notice-only.
        [JsonPropertyName("winUrl")] public string? WinUrl { get; set; }
        [JsonPropertyName("winSha256")] public string? WinSha256 { get; set; }
    }

    // The Windows tag's "win-" prefix is stripped and the rest compares part by part, so 5.10 is
    // newer than 5.9 and 5.6.1 newer than 5.6; a missing part counts as 0, and a version that
    // doesn't parse counts as 0.
    static Version Numeric(string v)
    {
        var t = v.Replace("win-", "");
        return Version.TryParse(t.Contains('.') ? t : t + ".0", out var n)
            ? new Version(n.Major, n.Minor, Math.Max(n.Build, 0), Math.Max(n.Revision, 0)) : new Version();
    }

    // The update staging dir, under AppPaths.Root; cleared before each staged
    // update.
    static string StagingDir =>
        Path.Combine(CylaTix.Core.AppPaths.Root, "update-staging");

    // "Check for Updates…": the same feed check, returning a one-line result.
    // If auto-update is on and the feed carries a payload, an available update
    // installs in the background. The notice line is the fallback for anything
    // the installer can't complete.
    public static async Task<string> CheckNowAsync()
    {
        try
        {
            // A new client per check with a 10 s timeout; a timeout throws and lands in the catch
            // below, so the user sees the offline line.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var feed = JsonSerializer.Deserialize<Feed>(await http.GetStringAsync(FeedUrl));
            var latest = feed?.WinVersion;
            // Versions compare part by part after stripping "win-": "win-2.10" beats a running 2.9.
            // A feed without winVersion reads as up to date.
            if (latest is null || Numeric(latest) <= Numeric(_version))
            {
                CylaTix.Core.DiagLog.Log($"update check (manual): up to date ({_version})");
                return $"You're on the newest version ({_version}).";
            }
            CylaTix.Core.DiagLog.Log($"update check (manual): {latest} available (running {_version})");
            // The payload must be a .zip with a non-empty checksum; anything less gives the notice
            // line.
            if (CylaTix.Core.WinSettings.AutoUpdate
                && feed!.WinUrl is { } zipUrl && zipUrl.EndsWith(".zip")
                && feed.WinSha256 is { Length: > 0 } sha)
            {
                // Not awaited, so the menu reply comes back at once. SilentInstallAsync catches
                // its own failures and reports through the callback that Start stored.
                _ = Task.Run(() => SilentInstallAsync(latest, zipUrl, sha, _notify, _isQuiet));
                return $"Downloading CylaTix {latest} in the background — nothing more to do.";
            }
            return $"Update available — get CylaTix {latest} at cylatix.example";
        }
        catch (Exception ex)
        {
            CylaTix.Core.DiagLog.Log($"update check (manual): failed — {ex.Message}");
            return "Couldn't check for updates — are you online?";
        }
    }

    /// <summary>
    /// Stores the version and callbacks that CheckNowAsync also uses, then starts the background
    /// loop.
    /// </summary>
    public static void Start(string currentVersion, Action<string> notify, Func<bool> isQuiet)
    {
        _version = currentVersion;
        _notify = notify;
        _isQuiet = isQuiet;
        _ = Task.Run(async () =>
        {
            // The loop never ends. A failed check is only logged, and the next try comes after the
            // usual delay.
            while (true)
            {
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    var feed = JsonSerializer.Deserialize<Feed>(
                        await http.GetStringAsync(FeedUrl));
                    var latest = feed?.WinVersion;
                    if (latest is not null && Numeric(latest) > Numeric(currentVersion))
                    {
                        CylaTix.Core.DiagLog.Log($"update check: {latest} available (running {currentVersion})");
                        // Auto-update on + a checksummed payload → try the
                        // silent install; ANY failure inside falls straight
                        // back to the notice line (never a popup).
                        if (CylaTix.Core.WinSettings.AutoUpdate
                            && feed!.WinUrl is { } zipUrl && zipUrl.EndsWith(".zip")
                            && feed.WinSha256 is { Length: > 0 } sha)
                            await SilentInstallAsync(latest, zipUrl, sha, notify, isQuiet);
                        else
                            notify($"Update available — get CylaTix {latest} at cylatix.example");
                    }
                    else CylaTix.Core.DiagLog.Log($"update check: up to date ({currentVersion})");
                }
                catch (Exception ex) { CylaTix.Core.DiagLog.Log($"update check: skipped — {ex.Message}"); }
                // The delay follows every pass, failed or not, so checks run at most once per 24
                // h.
                await Task.Delay(TimeSpan.FromHours(24));
            }
        });
    }

    // The silent-install line: download the zip → verify SHA-256 from the
    // feed → stage it → wait for a quiet moment → hand off to a detached
    // helper that waits for us to exit and robocopy-mirrors the new build over
    // the running folder. The helper then relaunches the app and cleans up.
    static async Task SilentInstallAsync(string version, string zipUrl, string expectedSha,
                                         Action<string> notify, Func<bool> isQuiet)
    {
        // One install at a time: a manual check while the loop's install waits for a quiet
        // moment leaves the staging dir to that install.
        if (Interlocked.Exchange(ref _installing, 1) == 1) return;
        try
        {
            CylaTix.Core.DiagLog.Log($"auto-update: downloading {version} from {zipUrl}");
            // A longer timeout than the feed check, since this fetches the whole build.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var bytes = await http.GetByteArrayAsync(zipUrl);
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
            // Case-insensitive, so the feed may give the hex in either case.
            if (!digest.Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                CylaTix.Core.DiagLog.Log($"auto-update FAILED: checksum mismatch (got {digest[..12]}…) — falling back to the notice");
                notify($"Update available — get CylaTix {version} at cylatix.example");
                return;
            }
            CylaTix.Core.DiagLog.Log($"auto-update: checksum verified ({digest[..12]}…)");
            // Leftovers from an earlier attempt are cleared, since extraction throws on files that
            // already exist.
            if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true);
            Directory.CreateDirectory(StagingDir);
            var zipPath = Path.Combine(StagingDir, "update.zip");
            await File.WriteAllBytesAsync(zipPath, bytes);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, StagingDir);
            // The zip is removed so it isn't mirrored into the app folder when the staging root
            // itself is the payload.
            File.Delete(zipPath);
            // A single top-level folder is the payload; otherwise the staging
            // root is.
            var subdirs = Directory.GetDirectories(StagingDir);
            var payload = subdirs.Length == 1 ? subdirs[0] : StagingDir;
            if (!File.Exists(Path.Combine(payload, "CylaTix.exe")))
            {
                CylaTix.Core.DiagLog.Log("auto-update FAILED: staged payload has no CylaTix.exe — falling back to the notice");
                notify($"Update available — get CylaTix {version} at cylatix.example");
                return;
            }

            // Wait for a quiet moment, as reported by the host, polling every
            // 30 s. After 24 h the install goes ahead anyway.
            var waited = 0;
            // 2880 polls × 30 s = 86,400 s, which is 24 h.
            while (waited < 2880)
            {
                if (isQuiet()) break;
                await Task.Delay(TimeSpan.FromSeconds(30));
                waited++;
            }

            // Trims the trailing separator, because "dir\" inside quotes would escape the closing
            // quote on robocopy's command line.
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var ourPid = Environment.ProcessId;
            // The helper lives in the staging dir, and its own final rmdir removes it.
            var helper = Path.Combine(StagingDir, "update.cmd");
            // The helper waits for this process to exit and mirrors the staged
            // build with up to 10 retries. It then relaunches the new exe and
            // removes the staging dir.
            await File.WriteAllTextAsync(helper,
                "@echo off\n" +
                ":wait\n" +
                $"tasklist /FI \"PID eq {ourPid}\" 2>NUL | find \"{ourPid}\" >NUL\n" +
                $"if not errorlevel 1 (\n  timeout /t 1 /nobreak >NUL\n  goto wait\n)\n" +
                $"robocopy \"{payload}\" \"{appDir}\" /E /R:10 /W:1 >NUL\n" +
                $"start \"\" \"{Path.Combine(appDir, "CylaTix.exe")}\"\n" +
                "timeout /t 2 /nobreak >NUL\n" +
                $"rmdir /S /Q \"{StagingDir}\"");

            // The helper polls tasklist once a second until our PID is gone; only then are the
            // app's files free to overwrite.
            CylaTix.Core.DiagLog.Log($"auto-update: quiet moment — launching helper swap ({version}), exiting");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/C \"{helper}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                // Neither the install root nor the staging dir, so the copy finds the one unlocked
                // and the final rmdir the other; the relaunched app inherits it too.
                WorkingDirectory = Path.GetTempPath()
            });
            // Exiting is what lets the helper's wait loop end. Nothing after this point runs.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Any I/O, network or extraction error in the steps above ends here as a plain notice.
            CylaTix.Core.DiagLog.Log($"auto-update FAILED: {ex.Message} — falling back to the notice");
            notify($"Update available — get CylaTix {version} at cylatix.example");
        }
        finally { _installing = 0; }
    }
}
