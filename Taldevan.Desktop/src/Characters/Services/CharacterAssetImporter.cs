/*
 * Copies a user-chosen preview PNG, VRM model or VRMA motion clip into a character's directory and
 * returns the copy's path relative to that directory, using forward slashes. The public import
 * methods only choose a destination and a required extension, then hand off to CopyAssetAsync.
 * CopyAssetAsync validates the source, picks a free name through ResolveUniqueDestination,
 * confirms the result stays inside the character directory, and then streams the bytes. The
 * character's DirectoryPath must be set before any import.
 */
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Characters.Services;

public sealed class CharacterAssetImporter
{
    public Task<string> ImportPreviewImageAsync(CharacterProfile character, string sourcePath, CancellationToken cancellationToken)
    {
        // An existing preview.png is kept, so a second import is stored as preview-2.png.
        return CopyAssetAsync(character, sourcePath, "preview.png", ".png", cancellationToken);
    }

    public Task<string> ImportVrmAsync(CharacterProfile character, string sourcePath, CancellationToken cancellationToken)
    {
        return CopyAssetAsync(
            character,
            sourcePath,
            System.IO.Path.Combine("vrm", "character.vrm"),
            ".vrm",
            cancellationToken);
    }

    public Task<string> ImportMotionAsync(
        CharacterProfile character,
        string state,
        string sourcePath,
        CancellationToken cancellationToken)
    {
        // The state is trimmed and lowercased, so a null, empty or whitespace-only state fails the
        // check below with ArgumentException.
        var normalizedTarget = NormalizeMotionTarget(state);
        if (string.IsNullOrWhiteSpace(normalizedTarget))
            throw new ArgumentException($"Unsupported motion state: {state}", nameof(state));

        // The clip keeps its source file name, so its extension is the same one that
        // CopyAssetAsync checks against .vrma.
        var fileName = System.IO.Path.GetFileName(sourcePath);

        return CopyAssetAsync(
            character,
            sourcePath,
            System.IO.Path.Combine("motions", NormalizeMotionTargetFolder(normalizedTarget), fileName),
            ".vrma",
            cancellationToken);
    }

    private static string NormalizeMotionTarget(string value)
    {
        return value?.Trim().ToLowerInvariant() ?? string.Empty;
    }

    private static string NormalizeMotionTargetFolder(string target)
    {
        if (MotionStateCatalog.TryGet(new MotionStateKey(target), out var state))
            return state.FolderPath;

        // For a state that is not in the catalog, each invalid file-name character and each dot
        // becomes '-', and leading or trailing dashes, dots and spaces are trimmed. For example,
        // "my.pose" becomes "my-pose", while "../" becomes "---", trims to empty, and falls back
        // to "custom".
        var invalidChars = System.IO.Path.GetInvalidFileNameChars();
        var sanitized = new string(target
            .Select(ch => invalidChars.Contains(ch) || ch == '.' ? '-' : ch)
            .ToArray())
            .Trim('-', '.', ' ');
        return string.IsNullOrWhiteSpace(sanitized) ? "custom" : sanitized;
    }

    private static async Task<string> CopyAssetAsync(
        CharacterProfile character,
        string sourcePath,
        string relativeDestination,
        string requiredExtension,
        CancellationToken cancellationToken)
    {
        // All checks run before any file is written: the directory must be set, the source must
        // exist, and the extension must match ignoring case, so ".PNG" passes for ".png".
        if (string.IsNullOrWhiteSpace(character.DirectoryPath))
            throw new InvalidOperationException("Character directory is not loaded.");

        if (!System.IO.File.Exists(sourcePath))
            throw new System.IO.FileNotFoundException("Asset file was not found.", sourcePath);

        var extension = System.IO.Path.GetExtension(sourcePath);
        if (!string.Equals(extension, requiredExtension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Asset must be a {requiredExtension} file.");

        var destination = ResolveUniqueDestination(character.DirectoryPath, relativeDestination);
        // The trailing separator makes the prefix test exact, so a root ending in "chars/a" does
        // not accept a destination under "chars/ab".
        var rootPath = System.IO.Path.GetFullPath(character.DirectoryPath)
            .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
            + System.IO.Path.DirectorySeparatorChar;
        if (!destination.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Destination escaped character directory: {relativeDestination}");
        }

        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination) ?? character.DirectoryPath);

        await using var source = System.IO.File.OpenRead(sourcePath);
        await using var target = System.IO.File.Create(destination);
        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);

        // The result uses '/' on every platform, for example "vrm/character.vrm".
        return System.IO.Path.GetRelativePath(character.DirectoryPath, destination)
            .Replace(System.IO.Path.DirectorySeparatorChar, '/');
    }

    private static string ResolveUniqueDestination(string root, string relativeDestination)
    {
        // A free path is returned as a full path; otherwise name-2, name-3 and so on are tried in
        // the same folder until one is free, so a taken character.vrm gives character-2.vrm.
        var destination = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relativeDestination));
        if (!System.IO.File.Exists(destination))
            return destination;

        var directory = System.IO.Path.GetDirectoryName(destination) ?? root;
        var baseName = System.IO.Path.GetFileNameWithoutExtension(destination);
        var extension = System.IO.Path.GetExtension(destination);

        for (var index = 2; ; index++)
        {
            var candidate = System.IO.Path.Combine(directory, $"{baseName}-{index}{extension}");
            if (!System.IO.File.Exists(candidate))
                return candidate;
        }
    }
}
