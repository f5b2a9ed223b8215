/*
 * Tests UpdateService over the test server. A quick check is expected to find missing files,
 * resized files and same-size files with other content, while files marked once are fetched only
 * when missing. A deep check should find an in-place change that the quick check takes from its
 * hash cache. Downloads that don't match the manifest should throw and leave the live file alone.
 * A manifest with a path leaving the game folder should be refused whole.
 */
using System.Net;
using ZenbeTra.Core;

namespace ZenbeTra.Tests;

public class PatchTests
{
    /// <summary>
    /// A Progress with no handler, so reports go nowhere.
    /// </summary>
    private static readonly Progress<Progress> NoProgress = new();

    private static readonly (string Name, string Content)[] Files =
        { ("a.txt", "alpha"), ("b.txt", "bravo"), ("c.txt", "charlie"), ("keep.cfg", "server"), ("new.cfg", "server") };

    private static StubServer GameServer()
    {
        // Only the once flags are given here; the server's manifest adds each served file with its
        // size and hash.
        var server = new StubServer("""
            { "version": "1.0", "files": [ { "path": "game/keep.cfg", "once": true }, { "path": "game/new.cfg", "once": true } ] }
            """);
        foreach (var (name, content) in Files) server.Serve("game/" + name, content);
        return server.Start();
    }

    [Fact]
    public async Task Patch_DownloadsMissingResizedAndChangedFiles_OnceFilesOnlyWhenMissing()
    {
        using var server = GameServer();
        // b.txt differs in size. c.txt has the same length as "charlie" with other content, so
        // only a hash catches it. keep.cfg differs but is marked once, and new.cfg is missing.
        StubServer.Write(StubServer.Game("game/b.txt"), "bravo, longer");
        StubServer.Write(StubServer.Game("game/c.txt"), "charlix");
        StubServer.Write(StubServer.Game("game/keep.cfg"), "player's own");
        var update = new UpdateService(server.Config, StubServer.Http);

        var outdated = await update.FindOutdatedAsync(deep: false, NoProgress);
        Assert.Equal(new[] { "game/a.txt", "game/b.txt", "game/c.txt", "game/new.cfg" }, outdated.Select(f => f.Path).Order());
        await update.DownloadAsync(outdated, NoProgress);

        Assert.Equal("alpha", File.ReadAllText(StubServer.Game("game/a.txt")));
        Assert.Equal("charlie", File.ReadAllText(StubServer.Game("game/c.txt")));
        Assert.Equal("player's own", File.ReadAllText(StubServer.Game("game/keep.cfg")));
        // A fresh service that finds nothing outdated shows every download landed with matching
        // content.
        Assert.Empty(await new UpdateService(server.Config, StubServer.Http).FindOutdatedAsync(deep: false, NoProgress));
    }

    [Fact]
    public async Task Repair_FindsInPlaceChangeThatQuickCheckServesFromCache()
    {
        using var server = GameServer();
        // Every file matches, so this first quick check only fills the hash cache.
        foreach (var (name, content) in Files) StubServer.Write(StubServer.Game("game/" + name), content);
        var update = new UpdateService(server.Config, StubServer.Http);
        Assert.Empty(await update.FindOutdatedAsync(deep: false, NoProgress));

        var file = StubServer.Game("game/b.txt");
        // "BRAVO" has the same length as "bravo", and ChangeInPlace keeps the write time, so size
        // and time both look unchanged.
        StubServer.ChangeInPlace(file, "BRAVO");

        Assert.Empty(await update.FindOutdatedAsync(deep: false, NoProgress));
        var outdated = await update.FindOutdatedAsync(deep: true, NoProgress);
        Assert.Equal("game/b.txt", Assert.Single(outdated).Path);
        await update.DownloadAsync(outdated, NoProgress);
        Assert.Equal("bravo", File.ReadAllText(file));
    }

    [Theory]
    [InlineData("chArlie", "Prüfsumme")]
    [InlineData("charlie and more", "größer")]
    public async Task Download_ServedBytesNotMatchingManifest_ThrowsAndKeepsLiveFile(string served, string error)
    {
        using var server = GameServer();
        StubServer.Write(StubServer.Game("game/c.txt"), "old");
        var update = new UpdateService(server.Config, StubServer.Http);
        // The manifest is fixed before the served bytes change, so it still lists the size and
        // hash of "charlie". "chArlie" then fails the hash and the longer text exceeds the size.
        var file = (await update.LoadManifestAsync()).Files.Where(f => f.Path == "game/c.txt").ToList();
        server.Serve("game/c.txt", served);

        var e = await Assert.ThrowsAsync<InvalidDataException>(() => update.DownloadAsync(file, NoProgress));
        Assert.Contains(error, e.Message);
        Assert.Equal("old", File.ReadAllText(StubServer.Game("game/c.txt")));
        // c.txt is the only local file, so this shows no partial or temp download was left beside
        // it.
        Assert.Single(Directory.GetFiles(StubServer.Game("game")));
    }

    [Fact]
    public async Task Manifest_PathLeavingGameFolder_RejectsWholeManifest()
    {
        // FixedAnswer returns this body for every request, so the unused port in PatchUrl is never
        // contacted.
        var http = new HttpClient(new FixedAnswer("""{ "files": [ { "path": "ok.txt" }, { "path": "../outside.txt" } ] }"""));
        var update = new UpdateService(new PatcherConfig { PatchUrl = "http://127.0.0.1:1/patch" }, http);

        await Assert.ThrowsAsync<InvalidDataException>(() => update.LoadManifestAsync());
        // A rejected manifest must not be kept even in part.
        Assert.Null(update.Manifest);
    }

    private sealed class FixedAnswer(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }
}
