/*
 * Reads and writes the display settings of a plain-text game config in which each line holds a
 * key, whitespace and a value. Load gathers every key into a dictionary and maps WINDOWED and
 * BORDERLESS to a DisplayMode and WIDTH and HEIGHT to a Resolution. Save rewrites in place only
 * the keys it owns and appends any it did not find. Both go through Split, so they agree on what
 * counts as an entry. DesktopResolution and Resolutions call user32, so they need Windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZenbeTra.Core;

/// <summary>
/// Liest und schreibt die Anzeige-Schlüssel der Spielkonfiguration (Zeilen "KEY wert").
/// Alle anderen Zeilen bleiben unverändert und in ihrer Reihenfolge.
/// </summary>
internal sealed class GameDisplayConfig
{
    /// <summary>
    /// Candidate sizes in no required order; Resolutions filters them against the desktop and sorts
    /// them.
    /// </summary>
    private static readonly Resolution[] Common =
    {
        new(800, 600), new(1024, 768), new(1280, 720), new(1280, 800), new(1280, 1024), new(1366, 768),
        new(1440, 900), new(1600, 900), new(1680, 1050), new(1920, 1080), new(1920, 1200),
        new(2560, 1080), new(2560, 1440), new(3440, 1440), new(3840, 2160)
    };

    private readonly string _path;

    public GameDisplayConfig(string path) => _path = path;

    public (DisplayMode, Resolution) Load()
    {
        var values = new Dictionary<string, string>();
        if (File.Exists(_path))
            foreach (var line in File.ReadAllLines(_path))
                if (Split(line) is { } entry) values[entry.Key] = entry.Value;
        // WINDOWED 0 gives Fullscreen whatever BORDERLESS says, and only WINDOWED 1 with
        // BORDERLESS 1 gives Borderless. Anything else gives Windowed, including missing keys or
        // WINDOWED 1 with BORDERLESS 0. Because later lines overwrite earlier ones, the last
        // occurrence of a key wins.
        var mode = values.GetValueOrDefault("WINDOWED") == "0" ? DisplayMode.Fullscreen
            : values.GetValueOrDefault("WINDOWED") == "1" && values.GetValueOrDefault("BORDERLESS") == "1" ? DisplayMode.Borderless
            : DisplayMode.Windowed;
        // Each dimension falls back on its own: WIDTH 1920 with no HEIGHT loads as 1920 × 768.
        return (mode, new Resolution(Number(values, "WIDTH", 1024), Number(values, "HEIGHT", 768)));
    }

    /// <summary>WIDTH und HEIGHT werden nur ersetzt, wenn sich die Auflösung gegenüber <paramref name="previous"/> geändert hat.</summary>
    public void Save(DisplayMode mode, Resolution resolution, Resolution previous)
    {
        // Both mode keys are always written as the inverse of Load's mapping, so every mode
        // round-trips: Fullscreen 0/0, Borderless 1/1, Windowed 1/0.
        var values = new Dictionary<string, string>
        {
            ["WINDOWED"] = mode == DisplayMode.Fullscreen ? "0" : "1",
            ["BORDERLESS"] = mode == DisplayMode.Borderless ? "1" : "0"
        };
        if (resolution != previous)
        {
            values["WIDTH"] = resolution.Width.ToString();
            values["HEIGHT"] = resolution.Height.ToString();
        }
        // The file is read again at save time, so lines written since Load are kept.
        var lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
        var missing = new HashSet<string>(values.Keys);
        for (var i = 0; i < lines.Count; i++)
        {
            // Every line with an owned key is replaced, duplicates included, and rewritten with a
            // tab. Untouched lines keep their original spacing.
            if (Split(lines[i]) is not { } entry || !values.TryGetValue(entry.Key, out var value)) continue;
            lines[i] = entry.Key + "\t" + value;
            missing.Remove(entry.Key);
        }
        // Keys that were not found go after all existing lines, so a missing file ends up holding
        // only the owned keys.
        lines.AddRange(values.Where(v => missing.Contains(v.Key)).Select(v => v.Key + "\t" + v.Value));
        File.WriteAllLines(_path, lines);
    }

    /// <summary>Größe des Hauptbildschirms in Pixeln.</summary>
    public static Resolution DesktopResolution => new(GetSystemMetrics(0), GetSystemMetrics(1));

    /// <summary>Gängige Auflösungen, die auf den Bildschirm passen, dazu Desktop und aktuelle, aufsteigend.</summary>
    public static IReadOnlyList<Resolution> Resolutions(Resolution current)
    {
        var desktop = DesktopResolution;
        // The desktop and current sizes are always offered if they fit, and a current size larger
        // than the desktop is dropped. Distinct relies on record equality, so a desktop of
        // 1920×1080 shows up once.
        return Common.Append(desktop).Append(current)
            .Where(r => r.Width <= desktop.Width && r.Height <= desktop.Height)
            .Distinct().OrderBy(r => r.Width).ThenBy(r => r.Height).ToList();
    }

    private static KeyValuePair<string, string>? Split(string line)
    {
        // A null separator splits on whitespace into at most two parts, so "WIDTH   1280" gives
        // "WIDTH" and "1280" and the value keeps any inner spaces. A blank line gives no parts and
        // is not an entry. A comment line becomes an entry with key "//", which Save never
        // rewrites.
        var parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? null : new(parts[0], parts.Length > 1 ? parts[1] : "");
    }

    /// <summary>
    /// A missing key passes null to TryParse, which fails and yields the fallback.
    /// </summary>
    private static int Number(Dictionary<string, string> values, string key, int fallback) =>
        int.TryParse(values.GetValueOrDefault(key), out var n) ? n : fallback;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
