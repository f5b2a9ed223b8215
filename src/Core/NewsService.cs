/*
 * Fetches the launcher news from the API's news.php with a six-second limit. The body goes through
 * Parse, which filters links, caps the item count and trims text. A successfully parsed body is
 * cached in the game folder. On any failure the cached body is parsed instead, and if that also
 * fails, the caller's fallback list is used after the same link filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTra.Core;

public sealed class NewsService
{
    private readonly HttpClient _http;
    private readonly string _apiUrl;
    public NewsService(HttpClient http, string apiUrl) { _http = http; _apiUrl = apiUrl; }

    /// <summary>Holt die Startseitennews; faellt bei Netzfehlern auf den Cache und zuletzt auf die übergebene Liste zurueck.</summary>
    public async Task<List<NewsItem>> LoadAsync(IEnumerable<NewsItem>? fallback = null)
    {
        // The cache sits next to the executable, so every install keeps its own copy.
        var cache = Path.Combine(PatcherConfig.GameDir, ".patcher-news-cache.json");
        string? body = null;
        try
        {
            // The one token covers both the request and the body read, so a slow body also counts
            // against the six seconds.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            using var response = await _http.GetAsync(_apiUrl.TrimEnd('/') + "/news.php", cancel.Token);
            response.EnsureSuccessStatusCode();
            body = await response.Content.ReadAsStringAsync(cancel.Token);
            // The limit counts characters, not bytes. The same 262,144 bound gates the cache read
            // below.
            if (body.Length > 262_144) throw new InvalidDataException("News-Antwort zu groß");
            var parsed = Parse(body);
            // The cache is written only after Parse succeeds, so a malformed body never replaces a
            // good cache. Write errors are swallowed.
            try { File.WriteAllText(cache, body); } catch { }
            return parsed;
        }
        catch (Exception e)
        {
            Log.Warn("News: " + e.Message);
            // A missing cache file makes FileInfo.Length throw. That exception is swallowed, so
            // control falls through to the fallback list.
            try { if (new FileInfo(cache).Length < 262_144) return Parse(File.ReadAllText(cache)); } catch { }
            // Fallback items are filtered by link and capped at 100, but their text is not trimmed
            // the way Parse trims it.
            return (fallback ?? Array.Empty<NewsItem>()).Where(x => SafeLink(x.Url)).Take(100).ToList();
        }
    }

    /// <summary>
    /// Accepts only an absolute https URL on one fixed host, on the default port, with no user
    /// info. For example, an explicit port such as :8443 fails.
    /// </summary>
    public static bool SafeLink(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" &&
        uri.Host.Equals("evvarex.example", StringComparison.OrdinalIgnoreCase) && uri.IsDefaultPort &&
        string.IsNullOrEmpty(uri.UserInfo);

    /// <summary>
    /// A null deserialization result throws. Items whose Url fails SafeLink are dropped and the
    /// first 100 remaining are kept. Title is cut to 100 characters, and Summary to 220 plus an
    /// ellipsis. Image is blanked unless it passes SafeLink.
    /// </summary>
    public static List<NewsItem> Parse(string json) =>
        (JsonSerializer.Deserialize<NewsFeed>(json, Json.Options)
            ?? throw new InvalidDataException("Ungültige News")).Items
        .Where(x => SafeLink(x.Url)).Take(100)
        .Select(x => new NewsItem
        {
            Title = x.Title.Length > 100 ? x.Title[..100] : x.Title,
            Summary = x.Summary.Length > 220 ? x.Summary[..220] + "…" : x.Summary,
            Image = SafeLink(x.Image) ? x.Image : "",
            Version = x.Version,
            Date = DateTime.TryParseExact(x.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
                    ? date.ToString("dd.MM.yyyy") : "",
            Url = x.Url
        }).ToList();
}
