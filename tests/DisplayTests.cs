/*
 * Tests GameDisplayConfig on a fresh temp copy of a small config. It checks a save-and-load round
 * trip for all three modes and that an unchanged resolution leaves WIDTH and HEIGHT as they were.
 * It also checks the defaults and file creation when no file exists.
 */
using ZenbeTra.Core;

namespace ZenbeTra.Tests;

public class DisplayTests
{
    /// <summary>
    /// The file starts as Fullscreen at 1280×1024 with no BORDERLESS key, plus comment, volume and
    /// language lines that Save must keep.
    /// </summary>
    private static readonly string[] Lines = { "// Spielkonfiguration", "WIDTH   1280", "HEIGHT  1024", "MUSIC_VOLUME 0.5", "WINDOWED 0", "LANGUAGE de" };

    private static string ConfigFile()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("zenbetra-").FullName, "metin2.cfg");
        File.WriteAllLines(file, Lines);
        return file;
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void SaveThenLoad_GivesModeAndResolution_KeepsOtherLines(int index)
    {
        var mode = (DisplayMode)index;
        var file = ConfigFile();
        var config = new GameDisplayConfig(file);
        // previous is 1280×1024, so saving 1920×1080 counts as a change and rewrites WIDTH and
        // HEIGHT.
        var (_, previous) = config.Load();

        config.Save(mode, new Resolution(1920, 1080), previous);

        Assert.Equal((mode, new Resolution(1920, 1080)), config.Load());
        var kept = new[] { "// Spielkonfiguration", "MUSIC_VOLUME 0.5", "LANGUAGE de" };
        // Where keeps file order, so this checks that the foreign lines survive both unchanged and
        // in order.
        Assert.Equal(kept, File.ReadAllLines(file).Where(kept.Contains));
    }

    [Fact]
    public void BorderlessWithPreviousResolution_LeavesSizeLinesAsTheyWere()
    {
        var file = ConfigFile();
        var config = new GameDisplayConfig(file);
        var (mode, previous) = config.Load();
        Assert.Equal((DisplayMode.Fullscreen, new Resolution(1280, 1024)), (mode, previous));

        config.Save(DisplayMode.Borderless, previous, previous);

        var lines = File.ReadAllLines(file);
        // The resolution equals previous, so the first four lines, spacing included, stay exactly
        // as written.
        Assert.Equal(Lines[..4], lines[..4]);
        // WINDOWED 0 is rewritten in place with a tab, LANGUAGE keeps its place after it, and
        // BORDERLESS is appended because the file had none.
        Assert.Equal(new[] { "WINDOWED\t1", "LANGUAGE de", "BORDERLESS\t1" }, lines[4..]);
        Assert.Equal((DisplayMode.Borderless, previous), config.Load());
    }

    [Fact]
    public void MissingFile_LoadsWindowed1024x768_AndSaveCreatesIt()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("zenbetra-").FullName, "metin2.cfg");
        var config = new GameDisplayConfig(file);
        Assert.Equal((DisplayMode.Windowed, new Resolution(1024, 768)), config.Load());

        // 800×600 differs from 1024×768, so the new file gets all four keys.
        config.Save(DisplayMode.Fullscreen, new Resolution(800, 600), new Resolution(1024, 768));

        Assert.Equal((DisplayMode.Fullscreen, new Resolution(800, 600)), config.Load());
    }
}
