/*
 * Appends UTC-timestamped lines to debug.log in the app data folder, passing all writers through
 * one lock and swallowing every error.
 */
using System;
using System.IO;
using System.Text;

namespace CylaTix.Core;

/// <summary>Tiny file logger.</summary>
public static class DiagLog
{
    private static readonly object Lock = new();

    public static void Log(string message)
    {
        try
        {
            // The lock keeps concurrent appends from this process from interleaving.
            lock (Lock)
            {
                var path = Path.Combine(AppPaths.Root, "debug.log");
                File.AppendAllText(path, $"{DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss'Z'} {message}\n", Encoding.UTF8);
            }
        }
        catch { /* logging must never throw */ }
    }
}
