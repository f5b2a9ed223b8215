// Stand-in for the game's patch and web server and for the game server, for local runs and the
// tests only. It listens on 127.0.0.1 and serves a data folder:
//   GET  /patch/manifest.json  manifest.json of the folder, with path, size and SHA-256 of every file under files/
//   GET  /patch/files/<path>   that file
//   GET  /api/news.php         news.json
//   POST /api/launch.php       a random ticket, or banned when the machine is listed in banned.txt
//   POST /api/report.php       appends the report to reports.log
// A TCP port that accepts and closes connections stands in for the game server.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace ZenbeTra.Stubs;

public sealed class PatchServer : IDisposable
{
    private readonly string _data;
    private readonly HttpListener _http = new();
    private readonly TcpListener _game;

    public PatchServer(string data, int port, int gamePort)
    {
        _data = Path.GetFullPath(data);
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        _game = new TcpListener(IPAddress.Loopback, gamePort);
        _game.Start();
        _ = Task.Run(ServeHttpAsync);
        _ = Task.Run(ServeGameAsync);
    }

    /// <summary>Arguments: data folder, HTTP port (8080), game server port (11002).</summary>
    public static void Main(string[] args)
    {
        var port = args.Length > 1 ? int.Parse(args[1]) : 8080;
        var gamePort = args.Length > 2 ? int.Parse(args[2]) : 11002;
        using var server = new PatchServer(args.Length > 0 ? args[0] : "stubs/data", port, gamePort);
        Console.WriteLine($"Patch: http://127.0.0.1:{port}/patch  API: http://127.0.0.1:{port}/api  Game server: 127.0.0.1:{gamePort}  (Ctrl+C ends)");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose()
    {
        _http.Close();
        _game.Stop();
    }

    private async Task ServeGameAsync()
    {
        try { while (true) (await _game.AcceptTcpClientAsync()).Dispose(); }
        catch (Exception) { }
    }

    private async Task ServeHttpAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        (int Status, byte[] Body) answer;
        try
        {
            answer = (request.HttpMethod, path) switch
            {
                ("GET", "/patch/manifest.json") => (200, Manifest()),
                ("GET", _) when path.StartsWith("/patch/files/") => FileAt(path["/patch/files/".Length..]),
                ("GET", "/api/news.php") => (200, File.ReadAllBytes(Path.Combine(_data, "news.json"))),
                ("POST", "/api/launch.php") => (200, Launch(Form(request))),
                ("POST", "/api/report.php") => (200, Report(Form(request))),
                _ => (404, Array.Empty<byte>())
            };
        }
        catch (Exception e)
        {
            Console.WriteLine($"{request.HttpMethod} {path}: {e.Message}");
            answer = (500, Encoding.UTF8.GetBytes(e.Message));
        }
        context.Response.StatusCode = answer.Status;
        context.Response.ContentLength64 = answer.Body.Length;
        context.Response.OutputStream.Write(answer.Body);
        context.Response.Close();
    }

    /// <summary>Built on each request, so files changed under files/ are served with their new size and hash.</summary>
    private byte[] Manifest()
    {
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(_data, "manifest.json")))!.AsObject();
        var flags = (manifest["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .ToDictionary(f => (string)f["path"]!, f => f);
        var root = Path.Combine(_data, "files");
        var files = new JsonArray();
        foreach (var full in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order())
        {
            var rel = Path.GetRelativePath(root, full).Replace('\\', '/');
            using var stream = File.OpenRead(full);
            var file = new JsonObject
            {
                ["path"] = rel,
                ["size"] = stream.Length,
                ["hash"] = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()
            };
            if (flags.TryGetValue(rel, out var flag))
                foreach (var name in new[] { "critical", "once" })
                    if ((bool?)flag[name] == true) file[name] = true;
            files.Add(file);
        }
        manifest["files"] = files;
        return Encoding.UTF8.GetBytes(manifest.ToJsonString());
    }

    private (int, byte[]) FileAt(string escaped)
    {
        var root = Path.Combine(_data, "files") + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, string.Join(Path.DirectorySeparatorChar, escaped.Split('/').Select(Uri.UnescapeDataString))));
        return full.StartsWith(root) && File.Exists(full) ? (200, File.ReadAllBytes(full)) : (404, Array.Empty<byte>());
    }

    private static NameValueCollection Form(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return HttpUtility.ParseQueryString(reader.ReadToEnd());
    }

    private byte[] Launch(NameValueCollection form)
    {
        var machine = form["machine"] ?? "";
        var bannedFile = Path.Combine(_data, "banned.txt");
        var banned = File.Exists(bannedFile) && File.ReadLines(bannedFile).Any(l => l.Trim().Equals(machine, StringComparison.OrdinalIgnoreCase));
        var answer = banned
            ? new JsonObject { ["ticket"] = "", ["banned"] = true, ["message"] = $"Der Rechner {machine} ist gesperrt." }
            : new JsonObject { ["ticket"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), ["banned"] = false, ["message"] = "" };
        Console.WriteLine($"launch: {machine} {form["version"]} -> {(banned ? "banned" : "ticket")}");
        return Encoding.UTF8.GetBytes(answer.ToJsonString());
    }

    private byte[] Report(NameValueCollection form)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{form["kind"]}\t{form["detail"]}\t{form["version"]}\t{form["machine"]}";
        lock (this) File.AppendAllText(Path.Combine(_data, "reports.log"), line + Environment.NewLine);
        Console.WriteLine("report: " + line);
        return Encoding.UTF8.GetBytes("OK");
    }
}
