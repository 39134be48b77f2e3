/*
 * Keeps SHA-256 hashes keyed by full path, case-insensitively, in a JSON file under local
 * application data, so a stored hash is reused only while the file's size and last write time
 * still match. Load builds the cache once. Get, Set and Clear then share the dictionary under one
 * lock, and Save writes it back only when Set or Clear has marked it dirty. Read and write
 * failures are logged and leave the cache empty or unsaved instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CalbeFen.Launcher.Services;

/// <summary>
/// Remembers the hashes of files so a check only reads them again when they
/// change. Each entry records size and last write time; anything that does
/// not match its recorded identity is rehashed.
/// </summary>
internal sealed class HashCache
{
    public sealed record Entry(long Size, long Ticks, string Sha256);

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalbeFen", "patch-state.json");

    private Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private bool _dirty;

    public static HashCache Load()
    {
        var cache = new HashCache();
        try
        {
            // A file of 64 MiB or more is not read, so the cache starts empty.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length < 64L * 1024 * 1024)
            {
                var entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath));
                if (entries is not null)
                {
                    // Rebuilding the dictionary restores the case-insensitive comparer, which
                    // deserialization does not keep.
                    cache._entries = new Dictionary<string, Entry>(entries, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            LauncherLog.Warn("patch-state.json no se pudo leer; se comprobarán los archivos de nuevo", ex);
        }

        return cache;
    }

    /// <summary>The recorded hash for this exact file, or null when unknown.</summary>
    public string? Get(FileInfo info)
    {
        lock (_sync)
        {
            // A hit needs both size and ticks to match. A file rewritten with the same length has
            // new ticks, so the result is null.
            return _entries.TryGetValue(info.FullName, out var entry)
                && entry.Size == info.Length
                && entry.Ticks == info.LastWriteTimeUtc.Ticks
                    ? entry.Sha256
                    : null;
        }
    }

    public void Set(FileInfo info, string sha256)
    {
        // Refresh rereads size and timestamp from disk instead of using values the FileInfo
        // already holds.
        info.Refresh();
        var entry = new Entry(info.Length, info.LastWriteTimeUtc.Ticks, sha256);
        lock (_sync)
        {
            // Record equality compares all three values, so storing an identical entry leaves the
            // cache clean and Save skips writing.
            if (!_entries.TryGetValue(info.FullName, out var existing) || existing != entry)
            {
                _entries[info.FullName] = entry;
                _dirty = true;
            }
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _entries.Clear();
            _dirty = true;
        }
    }

    public void Save()
    {
        string json;
        lock (_sync)
        {
            if (!_dirty)
            {
                return;
            }

            json = JsonSerializer.Serialize(_entries);
            _dirty = false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            // The temp file is moved over the old one, so an interrupted write leaves the previous
            // file in place.
            File.WriteAllText(temp, json);
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Warn("No pude guardar patch-state.json", ex);
        }
    }
}
