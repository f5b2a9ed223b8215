/*
 * Tests NewsService. LoadAsync is expected to read news.php from the test server first. With the
 * server stopped it should use the cache it wrote in the game folder, and with that cache deleted
 * it should use the given fallback list. Parse is expected to drop items with unsafe links, clear
 * unsafe images, shorten long text and reformat dates.
 */
using ZenbeTra.Core;

namespace ZenbeTra.Tests;

public class NewsTests
{
    [Fact]
    public async Task LoadAsync_ReadsApi_ThenCache_ThenFallback()
    {
        using var server = new StubServer().Start();
        File.WriteAllText(Path.Combine(server.Data, "news.json"), """
            { "version": "1", "items": [ { "title": "Winter-Event", "url": "https://evvarex.example/news/1", "date": "2026-12-10" } ] }
            """);
        var news = new NewsService(StubServer.Http, server.Config.ApiUrl + "/");
        var fallback = new[] { new NewsItem { Title = "Manifest", Url = "https://evvarex.example/m" }, new NewsItem { Title = "Fremd", Url = "https://other.example/" } };

        // The year-month-day date from the API is expected in day.month.year form.
        Assert.Equal("10.12.2026", Assert.Single(await news.LoadAsync(fallback)).Date);
        server.Stop();
        // The server is stopped, so this item can only come from the cache the first call wrote.
        Assert.Equal("Winter-Event", Assert.Single(await news.LoadAsync(fallback)).Title);
        File.Delete(StubServer.Game(".patcher-news-cache.json"));
        // The fallback item on another host is expected to be filtered out, leaving one.
        Assert.Equal("Manifest", Assert.Single(await news.LoadAsync(fallback)).Title);
    }

    [Fact]
    public void Parse_DropsUnsafeLinks_ClearsUnsafeImages_CutsLongText_FormatsDate()
    {
        var items = NewsService.Parse($$"""
            { "items": [
              { "title": "{{new string('T', 150)}}", "summary": "{{new string('S', 300)}}", "url": "https://evvarex.example/a",
                "image": "http://evvarex.example/a.png", "date": "2026-01-31" },
              { "title": "Port", "url": "https://evvarex.example:8443/b" },
              { "title": "Http", "url": "http://evvarex.example/c" },
              { "title": "Fremd", "url": "https://evil.example/d" },
              { "title": "Datum", "url": "https://evvarex.example/e", "image": "https://evvarex.example/e.png", "date": "31.01.2026" } ] }
            """);

        // Only the first and last items should survive; an explicit port, plain http and a foreign
        // host each drop an item.
        Assert.Equal(new[] { "a", "e" }, items.Select(i => i.Url[^1..]));
        // The title is cut from 150 to 100 characters and the summary from 300 to 221. The http
        // image is cleared and the date reformatted.
        Assert.Equal((100, 221, "", "31.01.2026"), (items[0].Title.Length, items[0].Summary.Length, items[0].Image, items[0].Date));
        // An https image on the same host is kept. A date not given as year-month-day is expected
        // to come back empty.
        Assert.Equal(("https://evvarex.example/e.png", ""), (items[1].Image, items[1].Date));
    }
}
