/*
 * Classes that the server's manifest and news JSON are deserialized into. The manifest carries
 * news, events and the list of files to keep in sync, each with its expected size and hash. A news
 * feed carries its own item list.
 */
using System.Collections.Generic;

namespace ZenbeTra.Core;

/// <summary>manifest.json auf dem Server.</summary>
public sealed class Manifest
{
    public string Version { get; set; } = "";
    public List<NewsItem> News { get; set; } = new();
    public List<NewsItem> Events { get; set; } = new();
    public List<ManifestFile> Files { get; set; } = new();
    public List<string> StrictExtensions { get; set; } = new() { ".dll", ".asi", ".mix", ".m3d", ".flt", ".pyd" };
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Expected byte count. UpdateService compares it before hashing and stops any download that
    /// grows past it.
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// Compared without regard to case against the computed hash.
    /// </summary>
    public string Hash { get; set; } = "";
    public bool Critical { get; set; }
    /// <summary>Datei wird nur angelegt, falls sie fehlt – nie überschrieben.</summary>
    public bool Once { get; set; }
}

/// <summary>Eine Zeile im News-Bereich des Spielstarters.</summary>
public sealed class NewsItem
{
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Url { get; set; } = "";
    public string Image { get; set; } = "";
    /// <summary>
    /// The feed sends this as yyyy-MM-dd. NewsService rewrites it to dd.MM.yyyy, or to empty if it
    /// does not match that format.
    /// </summary>
    public string Date { get; set; } = "";
    public string Version { get; set; } = "";
}

public sealed class NewsFeed
{
    public string Version { get; set; } = "";
    public List<NewsItem> Items { get; set; } = new();
}
