/*
 * Decodes image files into Avalonia bitmaps and memoizes them under a key built from the full
 * path, file length and last-write ticks. A rewritten file therefore gets a fresh entry, while an
 * unchanged file reuses its bitmap. Failed decodes are cached as null, so they are not retried
 * until the file's length or timestamp changes. BuildSnapshotKey exposes the same key, so callers
 * can tell when an image has changed. Entries are only ever added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Media.Imaging;

namespace Taldevan.Desktop.Features.Characters.Library.Services;

/// <summary>
/// Loads Character tile images and caches decoded bitmaps.
/// </summary>
public sealed class CharacterTileImageLoader
{
    private readonly object _cacheLock = new();
    private readonly Dictionary<string, Bitmap?> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Loads an image through the cache for UI push callers.
    /// </summary>
    public Bitmap? LoadCached(string? source)
    {
        // A blank or missing path returns null without touching the cache.
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            return null;
        }

        return LoadFileCached(source);
    }

    public static string BuildSnapshotKey(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            // A blank source yields an empty key, and a path that does not exist yields its
            // trimmed text.
            return string.Empty;
        }

        if (!File.Exists(source))
        {
            return source.Trim();
        }

        return BuildFileCacheKey(source);
    }

    private Bitmap? LoadFileCached(string source)
    {
        return GetOrAdd(BuildFileCacheKey(source), () =>
        {
            try
            {
                return new Bitmap(source);
            }
            catch
            {
                return null;
            }
        });
    }

    private Bitmap? GetOrAdd(string cacheKey, Func<Bitmap?> factory)
    {
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(cacheKey, out var cachedBitmap))
            {
                return cachedBitmap;
            }
        }

        // Decoding runs outside the lock so a slow file does not block other lookups. If two
        // threads decode the same key, the recheck keeps whichever result was stored first, and
        // both callers receive it.
        var bitmap = factory();
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(cacheKey, out var cachedBitmap))
            {
                return cachedBitmap;
            }

            _cache[cacheKey] = bitmap;
            return bitmap;
        }
    }

    private static string BuildFileCacheKey(string source)
    {
        try
        {
            var fullPath = Path.GetFullPath(source);
            var fileInfo = new FileInfo(fullPath);
            return $"{fullPath}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}";
        }
        catch
        {
            // If the path or its metadata cannot be read, the trimmed source string becomes the
            // key.
            return source.Trim();
        }
    }
}
