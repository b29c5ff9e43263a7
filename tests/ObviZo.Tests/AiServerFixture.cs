using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ObviZo.Tests;

/// <summary>The stand-in AI server (stubs/ai-server), started on a free loopback port for the tests that use it.</summary>
public sealed class AiServerFixture : IDisposable
{
    private readonly Process _server;

    /// <summary>http://127.0.0.1:PORT, with no path.</summary>
    public string Root { get; }

    /// <summary>What the README puts into ai_server_url.</summary>
    public string Url => Root + "/v1";

    public AiServerFixture()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The stand-in is built in the test build's own configuration (bin/<Configuration>/net10.0).
        var dll = Path.Combine(TestDb.RepoRoot(), "stubs", "ai-server", "bin", dir.Parent!.Name, "net10.0", "AiServer.dll");

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}";

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(dll);
        start.ArgumentList.Add(port.ToString());
        _server = Process.Start(start)!;
        var ready = Task.Run(() =>
        {
            string? line;
            while ((line = _server.StandardOutput.ReadLine()) != null)
                if (line.StartsWith("listening on ", StringComparison.Ordinal)) return true;
            return false;
        });
        if (!ready.Wait(TimeSpan.FromSeconds(30)) || !ready.Result)
        {
            Dispose();
            throw new InvalidOperationException("the stand-in AI server did not start: " + dll);
        }
    }

    public void Dispose()
    {
        if (!_server.HasExited) _server.Kill(entireProcessTree: true);
        _server.WaitForExit(5000);
        _server.Dispose();
    }
}
