using System.Net;
using System.Net.Sockets;

namespace CylaTix.Tests;

/// <summary>A loopback HTTP host on a free port, set as CYLATIX_SERVER_URL, for the tests that
/// stand in for a server of their own: each request goes to <c>handle</c> on its own task.</summary>
internal static class LoopbackHost
{
    public static HttpListener Start(Func<HttpListenerContext, Task> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => handle(context));
            }
        });
        Environment.SetEnvironmentVariable("CYLATIX_SERVER_URL", url);
        return listener;
    }
}
