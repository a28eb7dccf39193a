/*
 * Resolves the per-user data folder and its models subfolder; each getter creates its directory on
 * every read, so the returned paths always exist.
 */
using System;
using System.IO;

namespace CylaTix.Core;

/// <summary>Per-user app data locations.</summary>
public static class AppPaths
{
    // %APPDATA%\CylaTix, created on first use.
    public static string Root
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CylaTix");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string ModelsDir
    {
        get
        {
            // Reading Root here also creates the parent folder.
            var dir = Path.Combine(Root, "models");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
