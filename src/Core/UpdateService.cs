/*
 * Keeps the game folder in line with the server manifest. LoadManifestAsync fetches the manifest,
 * checks every path and stores it in Manifest. FindOutdatedAsync reuses that stored manifest to
 * compare each local file by size and hash. DownloadAsync streams each outdated file into a temp
 * file, checks its size and hash, and moves it over the target. File locks from other processes
 * are retried with backoff. AcquireUpdateLock returns a stream whose lifetime is the exclusive
 * hold on the folder.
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

public sealed class UpdateService
{
    private readonly PatcherConfig _cfg;
    private readonly HttpClient _http;
    public Manifest? Manifest { get; private set; }
    public FileHasher Hasher { get; } = new();

    public UpdateService(PatcherConfig cfg, HttpClient http) { _cfg = cfg; _http = http; }

    public async Task<Manifest> LoadManifestAsync(CancellationToken ct = default)
    {
        // Cache-Buster, damit kein Proxy eine alte Cache-Antwort zementiert.
        var url = _cfg.PatchUrl.TrimEnd('/') + "/manifest.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var json = await _http.GetStringAsync(url, ct);
        var m = JsonSerializer.Deserialize<Manifest>(json, Json.Options) ?? throw new InvalidDataException("Manifest leer");
        // Every path is validated before Manifest is replaced, so one bad entry rejects the whole
        // manifest.
        foreach (var file in m.Files) SafePath(file.Path);
        Manifest = m;
        return m;
    }

    public static string SafePath(string rel)
    {
        // Empty, rooted or colon-containing paths are refused before any resolution happens.
        if (string.IsNullOrWhiteSpace(rel) || Path.IsPathRooted(rel) || rel.Contains(':')) throw new InvalidDataException("Ungueltiger Pfad im Manifest: " + rel);
        var root = Path.GetFullPath(PatcherConfig.GameDir + Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The root carries a trailing separator, so a sibling folder such as "Game2" cannot pass
        // as a prefix of "Game". A path like "../x" resolves outside the root and throws.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ungueltiger Pfad im Manifest: " + rel);
        return full;
    }

    /// <summary>Eine Exklusivsperre verhindert zwei gleichzeitige Patcher im selben Spielordner.</summary>
    public static FileStream AcquireUpdateLock()
    {
        try
        {
            // FileShare.None makes a second open fail with a sharing violation for as long as the
            // caller keeps the returned stream undisposed.
            return new FileStream(Path.Combine(PatcherConfig.GameDir, ".patcher-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException e) when (IsSharingViolation(e))
        {
            throw new InvalidOperationException("Ein anderes Patcher-Fenster aktualisiert diesen Spielordner bereits. Schließe das zweite Fenster und drücke danach Reparieren.", e);
        }
    }

    /// <summary>
    /// The low 16 bits hold the Win32 code: 32 is a sharing violation and 33 is a lock violation.
    /// </summary>
    private static bool IsSharingViolation(IOException e) => (e.HResult & 0xFFFF) is 32 or 33;

    /// <summary>Wartet kurz auf Antivirus/Indexer, bevor ein Lock als echter Fehler gemeldet wird.</summary>
    private static async Task<T> RetryLockedAsync<T>(Func<Task<T>> operation, string file, IProgress<Progress> progress, CancellationToken ct,
        bool replacing = false)
    {
        // Delays are 150, 300, 600, then 1200 ms (capped) for attempts 0–6, about 5.85 s in total.
        // The eighth failure throws. Sharing violations are always retried, but access-denied
        // (code 5) is retried only when replacing.
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try { return await operation(); }
            catch (Exception e) when (e is IOException io && IsSharingViolation(io) ||
                                      replacing && e is UnauthorizedAccessException && (e.HResult & 0xFFFF) == 5)
            {
                if (attempt == 7) throw new InvalidOperationException($"Kein Zugriff auf {Path.GetFileName(file)}. Schließe Spiel und weitere Patcher-Fenster und drücke Reparieren. Prüfe bei erneutem Fehler die Schreibrechte des Spielordners.", e);
                // Percent 0 with the stage "locked" lets the UI show a waiting state.
                progress.Report(new Progress("locked", 0, Path.GetFileName(file)));
                await Task.Delay(Math.Min(1200, 150 << attempt), ct);
            }
        }
    }

    /// <summary>Listet alle Dateien, die fehlen oder deren Hash nicht stimmt.</summary>
    public async Task<List<ManifestFile>> FindOutdatedAsync(bool deep, IProgress<Progress> p, CancellationToken ct = default)
    {
        var m = Manifest ?? await LoadManifestAsync(ct);
        var todo = new List<ManifestFile>();
        for (var i = 0; i < m.Files.Count; i++)
        {
            var f = m.Files[i];
            // Math.Max guards against division by zero on an empty list.
            p.Report(new Progress("check", 100.0 * i / Math.Max(1, m.Files.Count), f.Path));
            var full = SafePath(f.Path);
            var info = new FileInfo(full);
            // Once-Dateien werden nur angelegt, falls sie fehlen.
            if (f.Once)
            {
                if (!info.Exists) todo.Add(f);
                continue;
            }
            // A missing file or a size mismatch is listed without hashing.
            if (!info.Exists || info.Length != f.Size) { todo.Add(f); continue; }
            var hash = await RetryLockedAsync(() => Hasher.GetAsync(f.Path, full, deep, ct), f.Path, p, ct);
            if (!string.Equals(hash, f.Hash, StringComparison.OrdinalIgnoreCase)) todo.Add(f);
        }
        // Saved once, after all files are checked.
        Hasher.Save();
        return todo;
    }

    /// <summary>Lädt fehlende Dateien per HTTP und prüft jeden Hash nach.</summary>
    public async Task DownloadAsync(List<ManifestFile> files, IProgress<Progress> p, CancellationToken ct = default)
    {
        // The game must be closed. This is checked again for each file and right before each move.
        GameSession.RequireClosed(_cfg.GameExe);
        // If the total is zero, progress reports 100 instead of dividing by zero.
        var total = files.Sum(f => f.Size);
        long done = 0;
        var buffer = new byte[64 * 1024];
        foreach (var f in files)
        {
            GameSession.RequireClosed(_cfg.GameExe);
            var full = SafePath(f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            var url = _cfg.PatchUrl.TrimEnd('/') + "/files/" + string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString));
            // The random suffix plus CreateNew keeps concurrent or leftover temp files from being
            // reused.
            var tmp = full + ".part-" + Guid.NewGuid().ToString("N");
            try
            {
                // ResponseHeadersRead lets the body stream instead of being buffered whole in
                // memory.
                using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();
                    await using var src = await resp.Content.ReadAsStreamAsync(ct);
                    await using var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);
                    long received = 0;
                    int n;
                    while ((n = await src.ReadAsync(buffer, ct)) > 0)
                    {
                        received += n;
                        // Oversize data aborts at once instead of after the whole body arrives.
                        if (received > f.Size) throw new InvalidDataException(f.Path + ": Download ist größer als erwartet.");
                        await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                        done += n;
                        p.Report(new Progress("download", total > 0 ? 100.0 * done / total : 100, f.Path));
                    }
                    if (received != f.Size) throw new InvalidDataException(f.Path + ": Download ist unvollständig.");
                }
                // The temp file is hashed before it replaces anything, so a corrupt download never
                // overwrites a working file.
                var hash = await RetryLockedAsync(() => FileHasher.HashAsync(tmp, ct), f.Path, p, ct);
                if (!string.Equals(hash, f.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{f.Path}: Prüfsumme stimmt nicht (Download beschädigt).");
                // The replacing flag lets access-denied be retried here, since the target may
                // still be held briefly after the game exits.
                await RetryLockedAsync(() => {
                    GameSession.RequireClosed(_cfg.GameExe);
                    File.Move(tmp, full, true);
                    return Task.FromResult(true);
                }, f.Path, p, ct, replacing: true);
            }
            finally { try { File.Delete(tmp); } catch (IOException io) { Log.Warn("Temporäre Datei konnte nicht entfernt werden: " + io.Message); } catch (UnauthorizedAccessException denied) { Log.Warn("Temporäre Datei konnte nicht entfernt werden: " + denied.Message); } }
            // Dropping the entry stops the hasher from returning a value computed for the old
            // file.
            Hasher.Forget(f.Path);
            Log.Info("Aktualisiert: " + f.Path);
        }
        Hasher.Save();
    }
}
