// A loopback stand-in for the sign-in service, backend, update feed and model files the app calls:
// this file is the operator's state file (state.json in the data folder) that the backend answers from.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CylaTix.Server;

/// <summary>
/// state.json: what check-ins answer (disabled, require_registration, tester, tester_consent,
/// collect_requested), client_config, shared_dictionary, win_version and device_limit, plus what the
/// server writes back (checkins, tester_consent, bundles). Read afresh on every request, so edits by
/// hand take effect at once.
/// </summary>
public sealed class State
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly object _lock = new();

    public string Folder { get; }
    public string FilePath => Path.Combine(Folder, "state.json");

    public State(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        // The gate stays on (require_registration true) until the operator turns it off.
        if (!File.Exists(FilePath)) Save(new JsonObject
        {
            ["disabled"] = false,
            ["require_registration"] = true,
            ["tester"] = false,
            ["tester_consent"] = null,
            ["collect_requested"] = false,
            ["client_config"] = new JsonObject(),
            ["shared_dictionary"] = new JsonArray(),
            ["win_version"] = "win-5.6",
            ["device_limit"] = 3,
        });
    }

    /// <summary>Reads the file; with a change, applies it and writes the file back.</summary>
    public JsonObject Read(Action<JsonObject>? change = null)
    {
        lock (_lock)
        {
            var state = JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject();
            if (change is null) return state;
            change(state);
            Save(state);
            return state;
        }
    }

    private void Save(JsonObject state) => File.WriteAllText(FilePath, state.ToJsonString(Indented));
}
