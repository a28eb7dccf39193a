namespace CylaTix.Core;

/// <summary>
/// The single shared owner of the UIA lane verdicts: every caller mutates the
/// same instance, which saves to disk. Loads lazily on first access and
/// writes while it holds the lock — one small JSON file.
/// </summary>
public static class UiaLaneMemoryStore
{
    private static readonly object Lock = new();

    private static UiaLaneMemory? _shared;

    private static string FilePath => Path.Combine(AppPaths.Root, "uia-lane-memory.json");

    public static UiaLaneMemory Shared
    {
        get
        {
            // The lock means concurrent first callers all get the same instance, loaded only once.
            lock (Lock)
            {
                if (_shared is not null)
                {
                    return _shared;
                }

                string? json = null;
                try
                {
                    if (File.Exists(FilePath))
                    {
                        json = File.ReadAllText(FilePath);
                    }
                }
                catch
                {
                    // Unreadable memory file → start fresh; never block startup.
                }

                // Whether the file is missing or unreadable, a null json yields an empty memory.
                _shared = UiaLaneMemory.FromJson(json);
                return _shared;
            }
        }
    }

    public static void Save()
    {
        lock (Lock)
        {
            // Nothing is written before the first access to Shared, so an untouched store never
            // overwrites the file.
            if (_shared is null)
            {
                return;
            }

            try
            {
                File.WriteAllText(FilePath, _shared.ToJson());
            }
            catch
            {
                // Disk failure costs only the file; the in-memory verdicts hold.
            }
        }
    }
}
