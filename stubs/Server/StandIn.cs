// A loopback stand-in for the sign-in service, backend, update feed and model files the app calls:
// this file builds the server — loopback addresses only, the data folder, and the four parts.
namespace CylaTix.Server;

/// <summary>Builds the stand-in server from its command line.</summary>
public static class StandIn
{
    /// <summary>--urls (default http://127.0.0.1:5080) must name loopback addresses. The data folder is
    ///  --data, else CYLATIX_SERVER_DATA, else ./server-data.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Per-request logs would bury the printed sign-in codes.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        if (builder.Configuration["urls"] is not { Length: > 0 } urls)
            builder.WebHost.UseUrls(urls = "http://127.0.0.1:5080");
        if (urls.Split(';').Any(u => !Uri.TryCreate(u, UriKind.Absolute, out var uri) || !uri.IsLoopback))
            throw new ArgumentException($"The stand-in listens on loopback only, not {urls}.");
        var state = new State(Path.GetFullPath(
            builder.Configuration["data"] ?? builder.Configuration["CYLATIX_SERVER_DATA"] ?? "server-data"));
        Console.WriteLine($"CylaTix stand-in: data folder {state.Folder}, state file {state.FilePath}");

        var app = builder.Build();
        app.UseWebSockets();
        SignIn.Map(app, state);
        Backend.Map(app, state);
        Downloads.Map(app, state);
        return app;
    }
}
