// A loopback stand-in for the update feed (latest.json and the zip it names) and the model-file host,
// used because the app's release feed and model sources are placeholders. The zip holds one small
// text file, not a build: an auto-update from it is downloaded and checksum-verified, then stops at
// "no CylaTix.exe" and falls back to the notice. Model files are blank placeholders (the speech
// stand-in only checks that they exist).
using System.IO.Compression;
using System.Security.Cryptography;

namespace CylaTix.Server;

/// <summary>GET /latest.json, the update zip, and GET /models/&lt;model folder&gt;/&lt;file name&gt;.</summary>
public static class Downloads
{
    public static void Map(WebApplication app, State state)
    {
        var zip = UpdateZip();
        var sha = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
        // winVersion is the state's win_version; the default win-5.6 is newer than the app's win-5.5.
        app.MapGet("/latest.json", (HttpRequest req) => Results.Json(new
        {
            winVersion = (string?)state.Read()["win_version"] ?? "win-5.6",
            winUrl = $"{req.Scheme}://{req.Host}/updates/cylatix-update.zip",
            winSha256 = sha,
        }));
        app.MapGet("/updates/cylatix-update.zip", () => Results.File(zip, "application/zip"));

        // Range requests let a downloader resume a partial file.
        var blank = new byte[1024];
        app.MapMethods("/models/{**path}", ["GET", "HEAD"], () =>
            Results.File(blank, "application/octet-stream", enableRangeProcessing: true));
    }

    private static byte[] UpdateZip()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("README.txt").Open()))
            w.Write("CylaTix stand-in update payload — not a build.\n");
        return ms.ToArray();
    }
}
