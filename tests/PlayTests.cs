/*
 * Tests the start path. IntegrityService should flag a critical file changed in place, a missing
 * critical file and an unlisted DLL, and Quarantine should move the DLL beside an earlier
 * quarantined copy. LaunchService runs against the test server with a shell script as the game
 * exe. It checks the ticket argument, the report line, a banned machine and both outcomes when the
 * API is down.
 */
using ZenbeTra.Core;

namespace ZenbeTra.Tests;

public class PlayTests
{
    [Fact]
    public async Task Play_FindsChangedCriticalFileAndForeignDll_QuarantineMovesIt()
    {
        using var server = new StubServer("""
            { "version": "1.0", "files": [ { "path": "game/client.bin", "critical": true }, { "path": "game/gone.bin", "critical": true } ] }
            """);
        server.Serve("game/client.bin", "original");
        // gone.bin is served but never written locally, so it must be reported as MISSING.
        server.Serve("game/gone.bin", "x");
        server.Start();
        var update = new UpdateService(server.Config, StubServer.Http);
        var client = StubServer.Game("game/client.bin");
        StubServer.Write(client, "original");
        // This fills the hash cache with the original hash, so only the forced hash in CheckAsync
        // can catch the change below.
        await update.FindOutdatedAsync(deep: false, new Progress<Progress>());
        StubServer.ChangeInPlace(client, "ORIGINAL");
        // The upper-case extension exercises the case-insensitive strict-extension match.
        StubServer.Write(StubServer.Game("game/sub/hook.DLL"), "foreign");
        // An existing copy forces the ".1" suffix, and since it lies under _quarantine the scan
        // must also skip it.
        StubServer.Write(StubServer.Game("_quarantine/game/sub/hook.DLL"), "quarantined before");

        var issues = await new IntegrityService(update).CheckAsync(new Progress<Progress>());

        Assert.Contains(issues, i => i is { Kind: "MODIFIED", Path: "game/client.bin" });
        Assert.Contains(issues, i => i is { Kind: "MISSING", Path: "game/gone.bin" });
        // Limiting the check to paths under game/ keeps out any other modules in the shared game
        // folder.
        var foreign = issues.Where(i => i.Path.StartsWith("game/")).Where(i => i.Kind == "DLL_INJECTED").ToList();
        Assert.Equal("game/sub/hook.DLL", Assert.Single(foreign).Path);
        IntegrityService.Quarantine(foreign);
        Assert.False(File.Exists(StubServer.Game("game/sub/hook.DLL")));
        Assert.Equal("quarantined before", File.ReadAllText(StubServer.Game("_quarantine/game/sub/hook.DLL")));
        Assert.Equal("foreign", File.ReadAllText(StubServer.Game("_quarantine/game/sub/hook.DLL.1")));
        // After the move, neither hook file may be reported, because _quarantine is skipped.
        Assert.DoesNotContain(await new IntegrityService(update).CheckAsync(new Progress<Progress>()), i => i.Path.Contains("hook"));
    }

    /// <summary>A script standing in for the game exe; run in the game folder, it writes its arguments to game/args.txt.</summary>
    private static PatcherConfig WithGame(PatcherConfig cfg)
    {
        var exe = StubServer.Game("game/client.sh");
        // LaunchService runs the script with the game folder as working directory. It writes the
        // argument count and the arguments, giving "1:<ticket>" or "0:".
        StubServer.Write(exe, "#!/bin/sh\necho \"$#:$*\" > game/args.txt\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        cfg.GameExe = "game/client.sh";
        return cfg;
    }

    private static async Task<string> GameArguments()
    {
        var file = StubServer.Game("game/args.txt");
        // Polls up to 100 × 50 ms, five seconds in all, for the process to write the file, then
        // waits 50 ms more so the write can finish.
        for (var i = 0; i < 100 && !File.Exists(file); i++) await Task.Delay(50);
        await Task.Delay(50);
        return File.ReadAllText(file).Trim();
    }

    [Fact]
    public async Task Launch_StartsGameWithTicket_AndReportsFindings()
    {
        using var server = new StubServer().Start();
        var launch = new LaunchService(WithGame(server.Config), StubServer.Http);

        await launch.ReportAsync("DLL_INJECTED", "game/hook.dll: fremd");
        var result = await launch.LaunchAsync("1.0");

        Assert.Equal((true, false), (result.Started, result.Banned));
        // The server's ticket is 16 random bytes as upper-case hex, so 32 characters passed as a
        // single argument.
        Assert.Matches("^1:[0-9A-F]{32}$", await GameArguments());
        // The server's Report writes the fields tab-separated in this order, after a timestamp.
        Assert.Contains($"DLL_INJECTED\tgame/hook.dll: fremd\t{PatcherConfig.Version}\t{Environment.MachineName}",
            File.ReadAllText(Path.Combine(server.Data, "reports.log")));
    }

    [Fact]
    public async Task Launch_BannedMachine_IsNotStarted()
    {
        using var server = new StubServer().Start();
        // The server matches lines trimmed and case-insensitively against the posted machine name.
        File.WriteAllText(Path.Combine(server.Data, "banned.txt"), "other\n" + Environment.MachineName + "\n");

        var result = await new LaunchService(WithGame(server.Config), StubServer.Http).LaunchAsync("1.0");

        Assert.Equal((false, true), (result.Started, result.Banned));
        Assert.Contains("gesperrt", result.Message);
        // No args file means the script never ran.
        Assert.False(File.Exists(StubServer.Game("game/args.txt")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Launch_ApiDown_StartsWithoutTicketOnlyWhenAllowed(bool allow)
    {
        // The server is never started, so nothing listens on its port and every request fails.
        using var server = new StubServer();
        var cfg = WithGame(server.Config);
        cfg.AllowStartWithoutTicket = allow;
        // ReportAsync must return normally even though the post fails.
        await new LaunchService(cfg, StubServer.Http).ReportAsync("MISSING", "never thrown");

        var result = await new LaunchService(cfg, StubServer.Http).LaunchAsync("1.0");

        Assert.Equal((allow, false), (result.Started, result.Banned));
        // "0:" means the script ran with no arguments, so the game was started without a ticket.
        if (allow) Assert.Equal("0:", await GameArguments());
        else Assert.Contains("nicht erreichbar", result.Message);
    }
}
