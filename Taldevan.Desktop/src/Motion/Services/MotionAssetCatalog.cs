/*
 * Turns motion references into MotionAsset descriptions and picks random bundled motions for a
 * state. Resolve either builds a file-less marketplace asset from three GUIDs, or resolves a path
 * by source (catalog, character or bundled), keeps it inside its root folder and requires an
 * existing .vrma file. SelectRandom maps a state to a bundled subfolder, lists its .vrma files in
 * name order and draws one, trying to avoid the file it last returned for that state. The shared
 * mutable state is the last-pick map and the random generator, both guarded by one lock.
 */
namespace Taldevan.Desktop.Features.Motion.Services;

using Taldevan.Desktop.Features.Motion.Models;

public sealed class MotionAssetCatalog
{
    /// <summary>
    /// Always a full path; without a constructor argument it is Assets/Motions under the
    /// application base directory.
    /// </summary>
    private readonly string _bundledRoot;
    private readonly Random _random = new();
    /// <summary>
    /// Remembers the path last returned per state so that consecutive SelectRandom calls for one
    /// state tend to differ.
    /// </summary>
    private readonly Dictionary<MotionStateKey, string> _lastSelectedByState = [];
    /// <summary>
    /// Serializes use of _random and _lastSelectedByState, since neither Random nor Dictionary
    /// supports concurrent use.
    /// </summary>
    private readonly object _selectionGate = new();

    public MotionAssetCatalog(string? bundledRoot = null)
    {
        _bundledRoot = string.IsNullOrWhiteSpace(bundledRoot) ? ResolveDefaultBundledRoot() : Path.GetFullPath(bundledRoot);
    }

    public MotionAsset Resolve(MotionAssetRef assetRef, string? characterDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(assetRef);

        // All three GUIDs must be present and non-empty; otherwise control falls through to
        // ResolvePath, where "marketplace" is not a handled source and it throws.
        if (string.Equals(assetRef.Source, "marketplace", StringComparison.OrdinalIgnoreCase)
            && assetRef.ProductId is { } productId
            && productId != Guid.Empty
            && assetRef.ReleaseId is { } releaseId
            && releaseId != Guid.Empty
            && assetRef.ItemId is { } itemId
            && itemId != Guid.Empty)
        {
            // No file is checked: the path is empty, the id is the item GUID in "N" form (32 hex
            // digits, no hyphens), and the display name is the trimmed Id or that same string.
            return new MotionAsset(itemId.ToString("N"), string.IsNullOrWhiteSpace(assetRef.Id) ? itemId.ToString("N") : assetRef.Id.Trim(), string.Empty, "marketplace", "vrma");
        }

        var resolvedPath = ResolvePath(assetRef, characterDirectory);
        if (!File.Exists(resolvedPath))
        {
            throw new FileNotFoundException($"モーションファイルが見つかりません: {resolvedPath}");
        }

        // This runs after the existence check, so a missing file with another extension is
        // reported as missing.
        if (!string.Equals(Path.GetExtension(resolvedPath), ".vrma", StringComparison.OrdinalIgnoreCase))
        {
            throw new FileNotFoundException($".vrma形式のモーションファイルだけ利用できます: {resolvedPath}");
        }

        var kind = "vrma";
        var displayName = ResolveDisplayName(assetRef, resolvedPath);
        // A blank source falls back to "character", the same default ResolvePath applies.
        var source = string.IsNullOrWhiteSpace(assetRef.Source) ? "character" : assetRef.Source.Trim();
        var motionId = ResolveMotionId(assetRef, resolvedPath);
        return new MotionAsset(motionId, displayName, resolvedPath, source, kind);
    }

    public MotionAsset SelectRandom(MotionStateKey state)
    {
        // A state with no bundled folder mapping fails here, before any disk access.
        if (!MotionStateSelection.TryFromState(state, out var selection))
        {
            throw new FileNotFoundException($"組み込みの基本モーションが見つからない状態です: {state.Value}");
        }

        // The folder is listed outside the lock; only picking and recording the pick are
        // serialized.
        var candidates = ResolveCandidates(selection).ToArray();
        if (candidates.Length == 0)
        {
            throw new FileNotFoundException($"{selection.DisplayName} の .vrma ファイルが見つかりません: {ResolveDirectory(selection)}");
        }

        MotionCandidate selected;
        lock (_selectionGate)
        {
            selected = SelectCandidate(state, candidates);
            _lastSelectedByState[state] = selected.Path;
        }

        // For folder name F and file wave.vrma the id is "F/wave", while the display name keeps
        // the extension.
        var id = $"{selection.FolderName}/{Path.GetFileNameWithoutExtension(selected.Path)}";
        return new MotionAsset(id, Path.GetFileName(selected.Path), selected.Path, "bundled", "vrma");
    }

    private IEnumerable<MotionCandidate> ResolveCandidates(MotionStateSelection selection)
    {
        var directory = ResolveDirectory(selection);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        // Only top-level files are listed, sorted case-insensitively so a candidate's index is
        // stable for unchanged folder contents.
        return Directory
            .EnumerateFiles(directory, "*.vrma", SearchOption.TopDirectoryOnly)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => new MotionCandidate(path));
    }

    private string ResolveDirectory(MotionStateSelection selection) => Path.GetFullPath(Path.Combine(_bundledRoot, selection.FolderName));

    private MotionCandidate SelectCandidate(MotionStateKey state, MotionCandidate[] candidates)
    {
        if (candidates.Length == 1)
        {
            return candidates[0];
        }

        // On the first call for a state, last stays null, so any draw counts as different.
        _lastSelectedByState.TryGetValue(state, out var last);
        // With two candidates, all eight draws hit the previous file with probability 1/256; the
        // final unchecked draw below may then repeat it.
        const int maxAttempts = 8;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var candidate = candidates[_random.Next(candidates.Length)];
            if (!string.Equals(candidate.Path, last, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return candidates[_random.Next(candidates.Length)];
    }

    private string ResolvePath(MotionAssetRef assetRef, string? characterDirectory)
    {
        if (assetRef is null)
        {
            throw new FileNotFoundException("モーションファイルの参照情報がありません。");
        }

        var source = string.IsNullOrWhiteSpace(assetRef.Source) ? "character" : assetRef.Source.Trim();
        var path = assetRef.Path;
        // A catalog reference with a path resolves like a character path; without one, a non-empty
        // MotionId points to the cached download location.
        if (string.Equals(source, "catalog", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(path)
                ? assetRef.MotionId is { } motionId && motionId != Guid.Empty
                    ? MotionCatalogCacheService.BuildDefaultCachePath(motionId)
                    : throw new FileNotFoundException("カタログモーションのIDがありません。")
                : ResolveCharacterScopedPath(path, characterDirectory);
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new FileNotFoundException("モーションファイルのパスがありません。");
        }

        if (string.Equals(source, "character", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveCharacterScopedPath(path, characterDirectory);
        }

        if (string.Equals(source, "bundled", StringComparison.OrdinalIgnoreCase))
        {
            var bundledRoot = _bundledRoot;
            // A rooted bundled path must already lie inside the bundled root; a relative one is
            // combined with it and checked the same way, so ".." segments cannot leave it.
            if (Path.IsPathRooted(path))
            {
                var fullPath = Path.GetFullPath(path);
                if (!IsPathUnderRoot(fullPath, bundledRoot))
                {
                    throw new FileNotFoundException($"組み込みモーションフォルダー外のファイルは指定できません: {path}");
                }

                return fullPath;
            }

            return ResolveUnderRoot(bundledRoot, path, "組み込みモーションフォルダー外のファイルは指定できません");
        }

        throw new FileNotFoundException($"未対応のモーションファイル種別です: {source}");
    }

    private static string ResolveCharacterScopedPath(string path, string? characterDirectory)
    {
        // A rooted path is returned unchecked when no character directory is given; with one, it
        // must lie inside that directory.
        if (Path.IsPathRooted(path))
        {
            var fullPath = Path.GetFullPath(path);
            if (string.IsNullOrWhiteSpace(characterDirectory))
            {
                return fullPath;
            }

            if (!IsPathUnderRoot(fullPath, characterDirectory))
            {
                throw new FileNotFoundException($"キャラクターフォルダー外のモーションは指定できません: {path}");
            }

            return fullPath;
        }

        // A relative path has nothing to resolve against without a character directory.
        if (string.IsNullOrWhiteSpace(characterDirectory))
        {
            throw new FileNotFoundException("キャラクターのモーションフォルダーを利用できません。");
        }

        return ResolveUnderRoot(characterDirectory, path, "キャラクターフォルダー外のモーションは指定できません");
    }

    private static string ResolveDefaultBundledRoot() => Path.Combine(AppContext.BaseDirectory, "Assets", "Motions");

    private static string ResolveMotionId(MotionAssetRef assetRef, string path)
    {
        // Id precedence: catalog MotionId in "N" form, then trimmed Id, then the file name without
        // extension.
        return string.Equals(assetRef.Source, "catalog", StringComparison.OrdinalIgnoreCase)
            && assetRef.MotionId is { } motionId
            && motionId != Guid.Empty
            ? motionId.ToString("N")
            : !string.IsNullOrWhiteSpace(assetRef.Id)
            ? assetRef.Id.Trim()
            : Path.GetFileNameWithoutExtension(path);
    }

    private static string ResolveDisplayName(MotionAssetRef assetRef, string path) => string.IsNullOrWhiteSpace(assetRef.Id) ? Path.GetFileName(path) : assetRef.Id.Trim();

    private static string ResolveUnderRoot(string root, string path, string escapeMessage)
    {
        // GetFullPath collapses ".." before the check, e.g. root C:\chars\a with path ..\b\x.vrma
        // becomes C:\chars\b\x.vrma and is rejected.
        var fullPath = Path.GetFullPath(Path.Combine(root, path));
        if (!IsPathUnderRoot(fullPath, root))
        {
            throw new FileNotFoundException($"{escapeMessage}: {path}");
        }

        return fullPath;
    }

    private static bool IsPathUnderRoot(string fullPath, string root)
    {
        // The added separator stops a sibling such as Motions2 passing as inside Motions, and also
        // makes the root folder itself fail; comparison ignores case.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(fullPath).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private sealed record MotionCandidate(string Path);
}
