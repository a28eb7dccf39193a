using System.Text;

namespace CylaTix.Core;

/// <summary>
/// Keeps the literal captured audio AND the raw decoder text of the most recent dictations, 30 deep per kind, so a
/// later triage can replay a result. Local only, debug evidence.
/// </summary>
public static class DiagnosticAudioStore
{
    private const int KeepCount = 30;

    private static string Folder
    {
        get
        {
            var dir = Path.Combine(AppPaths.Root, "diagnostics");
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Returns the clip's file stem on success (History links it back to its audio for retranscription);
    /// null when the audio couldn't be kept.</summary>
    public static string? Keep(float[] samples, string rawText) => Keep(samples, rawText, "dictation");

    /// <summary>A silent or no-text result is the most common bug report; it gets its own ring.</summary>
    public static void KeepEmptyResult(float[] samples)
        => Keep(samples, "(EMPTY RESULT — engine returned no text)", "empty");

    private static string? Keep(float[] samples, string rawText, string prefix)
    {
        try
        {
            // Local time to the millisecond; two Keeps in the same millisecond with the same
            // prefix overwrite each other.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            var stem = prefix + "_" + stamp;
            File.WriteAllBytes(Path.Combine(Folder, stem + ".wav"), WavData(samples));
            File.WriteAllText(Path.Combine(Folder, stem + ".txt"), rawText, Encoding.UTF8);
            // Pruning runs after the write, so the ring keeps the new clip and the newest 29 older
            // ones.
            Prune(prefix);
            DiagLog.Log($"diagnostics: kept {samples.Length / 16000.0:0.0}s audio + raw transcript ({prefix}, rolling last {KeepCount}, local only)");
            return stem;
        }
        catch (Exception ex)
        {
            DiagLog.Log($"diagnostics: couldn't keep audio — {ex.Message}");
            return null;
        }
    }

    /// <summary>Path of a stored clip. Never null, but may point at a file the ring has since rolled off.</summary>
    public static string WavPath(string stem) => Path.Combine(Folder, stem + ".wav");

    /// <summary>A stored clip's length in seconds, from its file size (16 kHz mono 16-bit after the
    /// 44-byte header).</summary>
    public static double ClipSeconds(string stem) => (new FileInfo(WavPath(stem)).Length - 44) / 32000.0;

    /// <summary>Path of a clip's karaoke sidecar, beside its audio and raw transcript.</summary>
    public static string SidecarPath(string stem) => Path.Combine(Folder, stem + ".karaoke.json");

    /// <summary>Deletes a clip together with its History entry.</summary>
    public static void Delete(string stem)
    {
        try
        {
            File.Delete(Path.Combine(Folder, stem + ".wav"));
            File.Delete(Path.Combine(Folder, stem + ".txt"));
            File.Delete(SidecarPath(stem));
            DiagLog.Log($"diagnostics: deleted clip {stem} with its History entry");
        }
        catch
        {
            // The rolling Keep() prune picks the pair up later.
        }
    }

    /// <summary>Newest KeepCount clips of a prefix kept; stems carry their timestamp, so name order is age order.</summary>
    private static void Prune(string prefix)
    {
        var stems = Directory.GetFiles(Folder, prefix + "_*.wav")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(s => s != null)
            .OrderBy(s => s)
            .ToList();

        // Names sort oldest first, so the first Count - 30 stems are removed; at 30 or fewer
        // nothing is deleted.
        for (int i = 0; i < stems.Count - KeepCount; i++)
        {
            try
            {
                File.Delete(Path.Combine(Folder, stems[i] + ".wav"));
                File.Delete(Path.Combine(Folder, stems[i] + ".txt"));
                File.Delete(SidecarPath(stems[i]!));
            }
            catch { }
        }
    }

    private static byte[] WavData(float[] samples)
    {
        var dataSize = samples.Length * 2;
        using var ms = new MemoryStream(44 + dataSize);
        using var bw = new BinaryWriter(ms);
        // RIFF size is file length minus 8: 36 header bytes after it plus the data.
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + dataSize);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt ")); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
        // Mono 16 kHz 16-bit: byte rate 16000 × 2 = 32000, block align 2; the input is assumed to
        // be 16 kHz already.
        bw.Write(16000); bw.Write(32000); bw.Write((short)2); bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data")); bw.Write(dataSize);
        foreach (var s in samples) bw.Write((short)(Math.Clamp(s, -1f, 1f) * 32767f));
        return ms.ToArray();
    }
}
