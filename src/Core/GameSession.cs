/*
 * Finds game client processes by the exe's file name without extension, and RequireClosed throws
 * while any such process exists.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ZenbeTra.Core;

/// <summary>Erkennt, ob der Spielclient läuft.</summary>
public static class GameSession
{
    public static bool IsRunning(string gameExe)
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(gameExe));
        // Only the count is needed, so the handles are released at once.
        foreach (var p in processes) p.Dispose();
        return processes.Length > 0;
    }

    public static void RequireClosed(string gameExe)
    {
        if (IsRunning(gameExe))
            throw new InvalidOperationException("Das Spiel läuft noch. Schließe das Spiel zuerst und versuche es dann erneut.");
    }
}
