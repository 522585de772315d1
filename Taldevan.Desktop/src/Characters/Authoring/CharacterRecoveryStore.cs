/*
 * Keeps one current crash-recovery snapshot per account scope on disk, with the files the draft
 * references copied beside it. Each save writes a new checkpoint directory, rewrites JSON path
 * strings to point at the copies, and verifies the written JSON. It then switches a "current"
 * pointer file to the checkpoint's name. Loading follows that pointer, and completing or
 * discarding deletes the whole scope directory. One semaphore serialises every public operation.
 */
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldevan.Desktop.Features.Characters.Authoring;

public sealed class CharacterRecoveryStore
{
    public const int SchemaVersion = 1;

    private readonly string _root;
    /// <summary>
    /// Held by every public method. LoadCoreAsync doesn't take it, so SaveAsync and CompleteAsync
    /// can call it under their own hold without blocking on a non-reentrant semaphore.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CharacterRecoveryStore(string? root = null) =>
        _root = root ?? DaldalixDesktopProduct.ResolveLocalAppDataPath("UpdateRecovery");

    /// <summary>
    /// Hashes the backend URI and user ID with SHA-256 into 64 uppercase hex characters, the exact
    /// shape ScopeRoot accepts.
    /// </summary>
    public static string ScopeKey(Uri backend, Guid userId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{backend.AbsoluteUri}|{userId:D}")));

    public async Task SaveAsync(CharacterRecoverySnapshot snapshot, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var scopeRoot = ScopeRoot(snapshot.Scope);
            var existing = await LoadCoreAsync(snapshot.Scope, cancellationToken).ConfigureAwait(false);
            // A snapshot of a different draft is never overwritten. The same draft may be saved
            // again, which moves the pointer to a new checkpoint.
            if (existing is not null && !SameDraft(existing.Draft, snapshot.Draft))
                throw new IOException("別の編集内容の一時保存が残っています。復元または明示的に破棄してから更新してください。");

            var checkpoint = Guid.NewGuid().ToString("N");
            var directory = Path.Combine(scopeRoot, checkpoint);
            Directory.CreateDirectory(directory);
            // Only non-blank rooted paths are copied. Relative paths are skipped, and duplicates
            // are removed using case-sensitive comparison.
            var files = snapshot.Draft.MotionPreviewPaths
                .Concat([ReadPath(snapshot.Draft.Inputs, "VrmPath"),
                         ReadPath(snapshot.Draft.Inputs, "PreviewImagePath"),
                         ReadPath(snapshot.Editor, "CardImageResultPath")])
                .Where(path => !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var source in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each copy gets a fresh random name that keeps the source extension. CreateNew
                // makes a name collision fail instead of overwriting.
                var target = Path.Combine(directory, Guid.NewGuid().ToString("N") + Path.GetExtension(source));
                await using var input = File.OpenRead(source!);
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                replacements[source!] = target;
            }

            var serialized = JsonSerializer.SerializeToNode(snapshot)!;
            // Any string in the serialized snapshot that equals a copied source path is swapped
            // for its copy, not only under the keys read above.
            ReplacePaths(serialized, replacements);
            var dataPath = Path.Combine(directory, "snapshot.json");
            await File.WriteAllTextAsync(dataPath, serialized.ToJsonString(), cancellationToken).ConfigureAwait(false);
            // The file is read back and deserialized before the pointer moves, so a snapshot that
            // can't be read doesn't become current.
            if (JsonSerializer.Deserialize<CharacterRecoverySnapshot>(await File.ReadAllTextAsync(dataPath, cancellationToken)) is null)
                throw new IOException("一時保存内容を確認できませんでした。");

            var pointer = Path.Combine(scopeRoot, "current");
            // Writing a temporary file and then renaming it over "current" avoids leaving a
            // half-written pointer.
            await File.WriteAllTextAsync(pointer + ".tmp", checkpoint, cancellationToken).ConfigureAwait(false);
            File.Move(pointer + ".tmp", pointer, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CharacterRecoverySnapshot?> LoadAsync(string scope, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadCoreAsync(scope, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<CharacterRecoverySnapshot?> LoadCoreAsync(string scope, CancellationToken cancellationToken)
    {
        var root = ScopeRoot(scope);
        var pointer = Path.Combine(root, "current");
        if (!File.Exists(pointer))
            return null;
        var checkpoint = await File.ReadAllTextAsync(pointer, cancellationToken).ConfigureAwait(false);
        // The pointer must hold a 32-digit GUID in N format. Anything else, such as a path, is
        // rejected before it is joined to the scope root.
        if (!Guid.TryParseExact(checkpoint, "N", out _))
            throw new IOException("一時保存の参照が不正です。");
        var snapshot = JsonSerializer.Deserialize<CharacterRecoverySnapshot>(
            await File.ReadAllTextAsync(Path.Combine(root, checkpoint, "snapshot.json"), cancellationToken).ConfigureAwait(false));
        // A differing schema version or recorded scope is raised as an error, not treated as a
        // miss, so a mismatched checkpoint isn't used.
        if (snapshot is null || snapshot.SchemaVersion != SchemaVersion || snapshot.Scope != scope)
            throw new IOException("一時保存の形式またはアカウントが一致しません。");
        return snapshot;
    }

    private static bool SameDraft(CharacterDraftRecoveryData left, CharacterDraftRecoveryData right)
    {
        // Two drafts are the same if they share a non-null create operation ID, or if the left has
        // a non-blank character ID equal to the right's. For example, a new draft with an
        // operation ID but no character ID matches only by operation.
        if (left.CreateOperationId is not null && left.CreateOperationId == right.CreateOperationId)
            return true;
        return !string.IsNullOrWhiteSpace(left.CharacterId) &&
               left.CharacterId == right.CharacterId;
    }

    public async Task CompleteAsync(string scope, string? characterId, Guid? operationId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var snapshot = await LoadCoreAsync(scope, cancellationToken).ConfigureAwait(false);
            // Deletes only when the stored draft matches by non-blank character ID or by non-null
            // operation ID. For example, characterId "c1" against a stored "c2" with operationId
            // null returns without deleting.
            if (snapshot is null ||
                ((string.IsNullOrWhiteSpace(characterId) || snapshot.Draft.CharacterId != characterId) &&
                 (operationId is null || snapshot.Draft.CreateOperationId != operationId)))
                return;
            // Removes the scope root, including every checkpoint directory and the pointer, not
            // just the current checkpoint.
            Directory.Delete(ScopeRoot(scope), true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DiscardAsync(string scope, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var root = ScopeRoot(scope);
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private string ScopeRoot(string scope)
    {
        // Guards the path join: only 64 hex digits, the shape ScopeKey produces, can name a
        // directory under the root.
        if (scope.Length != 64 || !scope.All(Uri.IsHexDigit))
            throw new ArgumentException("Invalid recovery scope.");
        return Path.Combine(_root, scope);
    }

    private static string? ReadPath(Dictionary<string, JsonElement> values, string key)
    {
        if (values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String)
            return value.GetString();
        return null;
    }

    private static void ReplacePaths(JsonNode node, IReadOnlyDictionary<string, string> replacements)
    {
        if (node is JsonObject obj)
        {
            // ToArray copies the properties first because values are reassigned during the loop.
            foreach (var property in obj.ToArray())
            {
                if (property.Value is JsonValue value &&
                    value.TryGetValue<string>(out var path) &&
                    replacements.TryGetValue(path, out var replacement))
                {
                    obj[property.Key] = replacement;
                }
                else if (property.Value is not null)
                {
                    ReplacePaths(property.Value, replacements);
                }
            }
            return;
        }
        if (node is JsonArray array)
        {
            for (var i = 0; i < array.Count; i++)
            {
                if (array[i] is JsonValue value && value.TryGetValue<string>(out var path) &&
                    replacements.TryGetValue(path, out var replacement))
                {
                    array[i] = replacement;
                }
                else if (array[i] is not null)
                {
                    ReplacePaths(array[i]!, replacements);
                }
            }
        }
    }
}
