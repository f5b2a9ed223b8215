using System.Net;
using System.Net.Sockets;
using ZenbeTra.Core;
using ZenbeTra.Stubs;

// Every test works in the one game folder (the test output folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenbeTra.Tests;

/// <summary>The stand-in server, started in-process on a free port over a data folder of the test's own.</summary>
internal sealed class StubServer : IDisposable
{
    public static readonly HttpClient Http = new();
    public string Data { get; } = Directory.CreateTempSubdirectory("zenbetra-").FullName;
    public int Port { get; } = FreePort();
    private PatchServer? _server;

    public StubServer(string manifestJson = "{\"version\":\"1.0\"}")
    {
        File.WriteAllText(Path.Combine(Data, "manifest.json"), manifestJson);
        Directory.CreateDirectory(Path.Combine(Data, "files"));
        // Clean game folder: no files of earlier tests, no hash or news cache.
        foreach (var dir in new[] { "game", "_quarantine" })
            if (Directory.Exists(Game(dir))) Directory.Delete(Game(dir), true);
        File.Delete(Game(".patcher-hashcache.json"));
        File.Delete(Game(".patcher-news-cache.json"));
    }

    public PatcherConfig Config => new() { PatchUrl = $"http://127.0.0.1:{Port}/patch", ApiUrl = $"http://127.0.0.1:{Port}/api" };

    public StubServer Start()
    {
        _server = new PatchServer(Data, Port, 0);
        return this;
    }

    public void Stop() => _server?.Dispose();

    /// <summary>Writes a file that the server serves under files/.</summary>
    public void Serve(string rel, string content) => Write(Path.Combine(Data, "files", rel), content);

    public static string Game(string rel) => Path.Combine(PatcherConfig.GameDir, rel);

    public static void Write(string full, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    /// <summary>Rewrites a file of the same size and keeps its write time, so only a forced hash sees the change.</summary>
    public static void ChangeInPlace(string full, string content)
    {
        var written = File.GetLastWriteTimeUtc(full);
        File.WriteAllText(full, content);
        File.SetLastWriteTimeUtc(full, written);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(Data, true);
    }
}
