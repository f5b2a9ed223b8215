/*
 * Before start, compares the game folder with the manifest held by UpdateService. Every critical
 * file must exist, match its listed size and match its hash. Every file whose extension is in the
 * manifest's strict list must be listed. Findings come back as IntegrityIssue records. Quarantine
 * can then move the named files under _quarantine in the game folder, which the scan skips, so
 * moved files are not reported again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZenbeTra.Core;

/// <summary>Ein Befund der Integritätsprüfung; Path ist relativ mit '/', wie im Manifest.</summary>
public sealed record IntegrityIssue(string Kind, string Path, string Detail);

/// <summary>Prüft vor dem Start kritische Dateien und sucht fremde Module im Spielordner.</summary>
public sealed class IntegrityService
{
    private readonly UpdateService _update;

    public IntegrityService(UpdateService update) => _update = update;

    public async Task<List<IntegrityIssue>> CheckAsync(IProgress<Progress> p)
    {
        // Reuses a manifest that is already loaded and fetches one only if none is held.
        var m = _update.Manifest ?? await _update.LoadManifestAsync();
        var issues = new List<IntegrityIssue>();
        var critical = m.Files.Where(f => f.Critical).ToList();
        for (var i = 0; i < critical.Count; i++)
        {
            var f = critical[i];
            p.Report(new Progress("verify", 100.0 * i / Math.Max(1, critical.Count), f.Path));
            var full = UpdateService.SafePath(f.Path);
            var info = new FileInfo(full);
            // Checks run from cheapest to dearest, so only files of the right size get hashed.
            if (!info.Exists) issues.Add(new("MISSING", f.Path, "Datei fehlt"));
            else if (info.Length != f.Size) issues.Add(new("MODIFIED", f.Path, $"Größe {info.Length} statt {f.Size} Bytes"));
            // Forced, so a change that kept size and write time is caught as well.
            else if (!string.Equals(await _update.Hasher.GetAsync(f.Path, full, true), f.Hash, StringComparison.OrdinalIgnoreCase))
                issues.Add(new("MODIFIED", f.Path, "Prüfsumme weicht ab"));
        }
        // The hasher is saved once after the loop rather than once per file.
        _update.Hasher.Save();

        var listed = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var strict = new HashSet<string>(m.StrictExtensions, StringComparer.OrdinalIgnoreCase);
        // The trailing separator keeps a sibling folder such as "_quarantineX" from being skipped.
        var quarantine = Path.Combine(PatcherConfig.GameDir, "_quarantine") + Path.DirectorySeparatorChar;
        foreach (var file in Directory.EnumerateFiles(PatcherConfig.GameDir, "*", new EnumerationOptions { RecurseSubdirectories = true }))
        {
            // Path.GetExtension keeps the dot, so strict entries match only in the form ".dll", in
            // any case.
            if (file.StartsWith(quarantine, StringComparison.OrdinalIgnoreCase) || !strict.Contains(Path.GetExtension(file))) continue;
            // Relative paths use '/' so they compare with manifest paths.
            var rel = Path.GetRelativePath(PatcherConfig.GameDir, file).Replace('\\', '/');
            if (!listed.Contains(rel)) issues.Add(new("DLL_INJECTED", rel, "Unbekanntes Modul, nicht im Manifest"));
        }
        return issues;
    }

    /// <summary>Verschiebt die Dateien nach _quarantine/, ohne dort Vorhandenes zu überschreiben.</summary>
    public static void Quarantine(List<IntegrityIssue> issues)
    {
        foreach (var issue in issues)
        {
            var target = Path.Combine(PatcherConfig.GameDir, "_quarantine", issue.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var free = target;
            // Existing names are never overwritten: target, then target.1, target.2 and so on, as
            // with hook.DLL.1 in the tests.
            for (var n = 1; File.Exists(free); n++) free = target + "." + n;
            File.Move(UpdateService.SafePath(issue.Path), free);
            Log.Warn("In Quarantäne verschoben: " + issue.Path);
        }
    }
}
