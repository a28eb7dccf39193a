namespace CylaTix.Core;

/// <summary>
/// CYLATIX_SERVER_URL: when set (e.g. to the stand-in server under stubs/Server), the one server
/// the sign-in, backend, feedback, realtime, update and model-file calls go to instead of their
/// own hosts.
/// </summary>
public static class ServerOverride
{
    /// <summary>The variable's value; null when it is unset or empty.</summary>
    public static string? Url => Environment.GetEnvironmentVariable("CYLATIX_SERVER_URL") is { Length: > 0 } v ? v : null;
}
