/*
 * Caches each backend-and-user pair's character profile list as one JSON file under a root folder,
 * named by CharacterRecoveryStore.ScopeKey. Saves are serialized through a single-slot semaphore
 * and written to a temporary file that then replaces the cache file; loads read without taking
 * that gate.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Desktop.Features.Characters.Services;

public sealed class DesktopCharacterSnapshotStore
{
    private readonly string _root;
    /// <summary>
    /// Only SaveAsync waits on this gate, so concurrent saves in this instance never interleave
    /// their temp-file writes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DesktopCharacterSnapshotStore(string root) => _root = root;

    public async Task SaveAsync(Uri backend, Guid userId, IReadOnlyList<CharacterProfile> profiles, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var path = CachePath(backend, userId);
            Directory.CreateDirectory(_root);
            var values = profiles.Select(profile => new CachedProfile(profile, profile.DirectoryPath, profile.PromptText, profile.MotionMap, profile.ExpressionMap)).ToArray();
            // Writing to "<path>.tmp" and then moving it over the target means the cache file is
            // replaced whole and never holds a partial write.
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(values), cancellationToken).ConfigureAwait(false);
            File.Move(path + ".tmp", path, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<CharacterProfile>> LoadAsync(Uri backend, Guid userId, CancellationToken cancellationToken)
    {
        var path = CachePath(backend, userId);
        // A missing cache file, or one holding JSON null, yields an empty list rather than an
        // error.
        if (!File.Exists(path))
            return [];
        var values = JsonSerializer.Deserialize<CachedProfile[]>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)) ?? [];
        // The four values kept beside each profile are written back over it, so what is loaded for
        // them comes from these separate fields, not from the nested profile.
        return values.Select(item => item.Profile with
        {
            DirectoryPath = item.DirectoryPath,
            PromptText = item.PromptText,
            MotionMap = item.MotionMap,
            ExpressionMap = item.ExpressionMap,
        }).ToArray();
    }

    private string CachePath(Uri backend, Guid userId) => Path.Combine(_root, CharacterRecoveryStore.ScopeKey(backend, userId) + ".json");

    private sealed record CachedProfile(
        CharacterProfile Profile,
        string? DirectoryPath,
        string PromptText,
        CharacterMotionMap MotionMap,
        CharacterExpressionMap ExpressionMap);
}
