using System;
using System.IO;
using System.Text.Json;

namespace ZenbeTra.Core;

/// <summary>
/// Konfiguration des Patchers. Leere patcher.json reicht – die Defaults sind produktiv.
/// Der Spielordner ist IMMER der Ordner der EXE; eine Pfadangabe wird ignoriert.
/// </summary>
public sealed class PatcherConfig
{
    /// <summary>Öffentliche Build-Version.</summary>
    public const string Version = "2.0.2";
    /// <summary>
    /// Stored without a trailing separator. SafePath appends one before its prefix check.
    /// </summary>
    public static string GameDir { get; } = AppContext.BaseDirectory.TrimEnd('\\', '/');

    public static PatcherConfig Load()
    {
        var cfg = new PatcherConfig();
        var file = Path.Combine(GameDir, "patcher.json");
        try
        {
            if (File.Exists(file))
            {
                // A file holding only "null" deserializes to null and keeps the defaults.
                var loaded = JsonSerializer.Deserialize<PatcherConfig>(File.ReadAllText(file), Json.Options);
                if (loaded is not null) cfg = loaded;
            }
        }
        catch (Exception e) { Log.Error($"patcher.json fehlerhaft, Standardwerte werden benutzt: {e.Message}"); }
        // Lokale HTTP-Adressen bleiben für lokale Tests erlaubt; alles andere muss HTTPS sein.
        if (!IsAllowedUrl(cfg.PatchUrl)) cfg.PatchUrl = new PatcherConfig().PatchUrl;
        if (!IsAllowedUrl(cfg.ApiUrl)) cfg.ApiUrl = new PatcherConfig().ApiUrl;
        return cfg;
    }

    /// <summary>
    /// Plain http is accepted only for loopback with an explicit port, because the prefix includes
    /// the colon. A rejected URL falls back to its default.
    /// </summary>
    private static bool IsAllowedUrl(string url) =>
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase) ||
        (url.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase));

    /// <summary>Basis-URL zu manifest.json und files/. Kein Trailing Slash nötig.</summary>
    public string PatchUrl { get; set; } = "https://evvarex.example/patch-v2";
    public string ApiUrl { get; set; } = "https://evvarex.example/api";
    public string GameExe { get; set; } = "MassiClient.exe";
    public string WebsiteUrl { get; set; } = "https://evvarex.example";
    public string DiscordUrl { get; set; } = "";
    public bool AllowStartWithoutTicket { get; set; } = true;
    /// <summary>Spielserver, dessen Erreichbarkeit das Fenster anzeigt.</summary>
    public string ServerHost { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 11002;
}

public static class Json
{
    /// <summary>
    /// Case-insensitive so that camelCase keys in manifest.json, patcher.json and the news feed
    /// match the properties.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
}
