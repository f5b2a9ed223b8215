/*
 * Computes lowercase hex SHA-256 hashes of files and remembers each one per relative path in a
 * JSON file in the game directory, so that unchanged files need not be reread. The constructor
 * loads that file. GetAsync reads and fills the in-memory dictionary, and Forget drops an entry.
 * Changes reach disk only when Save is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZenbeTra.Core;

/// <summary>
/// SHA-256 with persistent metadata cache (size + mtime).
/// Forced hashing bypasses the cache and recomputes every byte.
/// </summary>
public sealed class FileHasher
{
    private readonly Dictionary<string, Entry> _cache;
    private readonly string _cacheFile = Path.Combine(PatcherConfig.GameDir, ".patcher-hashcache.json");

    public FileHasher()
    {
        // A missing, unreadable or malformed cache file, or a JSON null, yields an empty cache
        // instead of an error.
        try { _cache = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_cacheFile)) ?? new(); }
        catch { _cache = new(); }
    }

    public static async Task<string> HashAsync(string path, System.Threading.CancellationToken ct = default)
    {
        // The 1 MiB buffer and the sequential-scan hint suit a single forward pass over large
        // files.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.SequentialScan);
        var digest = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>File hash, served from the metadata cache when size and mtime are unchanged.</summary>
    public async Task<string> GetAsync(string relPath, string fullPath, bool force, System.Threading.CancellationToken ct = default)
    {
        var fi = new FileInfo(fullPath);
        // Both the length and the last-write ticks must match exactly. For example, a file
        // rewritten at the same size but with a new timestamp is hashed again.
        if (!force && _cache.TryGetValue(relPath, out var e) &&
            e.Size == fi.Length && e.Ticks == fi.LastWriteTimeUtc.Ticks)
            return e.Hash;
        var hash = await HashAsync(fullPath, ct);
        // Stores the new hash with the size and time it was checked against, overwriting any older
        // entry for this path.
        _cache[relPath] = new Entry(fi.Length, fi.LastWriteTimeUtc.Ticks, hash);
        return hash;
    }

    public void Forget(string relPath) => _cache.Remove(relPath);

    public void Save()
    {
        try { File.WriteAllText(_cacheFile, JsonSerializer.Serialize(_cache)); }
        catch (Exception ex) { Log.Warn("Hash-Cache: " + ex.Message); }
    }

    private sealed record Entry(long Size, long Ticks, string Hash);
}
