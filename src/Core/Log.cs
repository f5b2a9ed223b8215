/*
 * Appends timestamped lines with a level to patcher.log in the game folder. A lock serialises
 * writers in this process so lines don't interleave, and any exception, such as a missing folder,
 * is swallowed.
 */
using System;
using System.IO;

namespace ZenbeTra.Core;

/// <summary>Schreibt patcher.log in den Spielordner; ein Schreibfehler wird ignoriert.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(PatcherConfig.GameDir, "patcher.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
