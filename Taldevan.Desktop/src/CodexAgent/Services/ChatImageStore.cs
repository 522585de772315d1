using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Keeps chat images as files under RootPath, one folder per conversation. A storage key is
/// "conversation/file". Files are written to a ".tmp" name first and then moved into place;
/// purges move a conversation's folder under ".trash" before deleting it.
/// </summary>
public sealed class ChatImageStore : IChatImageStore
{
    private const string TemporaryExtension = ".tmp";
    private const string TrashFolderName = ".trash";

    public ChatImageStore(string baseDirectory)
    {
        RootPath = Path.Combine(Path.GetFullPath(baseDirectory), "ChatImages");
    }

    public string RootPath { get; }

    public async Task<AgentImageAttachment> SaveAsync(
        string conversationId,
        AgentImageAttachment attachment,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        var bytes = await ReadPayloadAsync(attachment, cancellationToken).ConfigureAwait(false);
        var directory = Path.Combine(RootPath, ValidateSegment(conversationId));
        Directory.CreateDirectory(directory);
        var fileName = $"{Guid.NewGuid():N}{ResolveExtension(attachment.MediaType)}";
        var path = Path.Combine(directory, fileName);
        var temporaryPath = path + TemporaryExtension;
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, path);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        return attachment with
        {
            DataUri = null,
            LocalPath = null,
            ByteCount = bytes.LongLength,
            StorageKey = conversationId + "/" + fileName,
            IsPurged = false
        };
    }

    public async Task<AgentImageAttachment> MaterializeAsync(
        AgentImageAttachment attachment,
        bool includeDataUri,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        var path = ResolveStoragePath(attachment.StorageKey);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The stored chat image was not found.", path);
        }

        var dataUri = includeDataUri
            ? LlmImageInputPolicy.GetCanonicalDataUriPrefix(attachment.MediaType)
                + Convert.ToBase64String(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false))
            : null;
        return attachment with { LocalPath = path, DataUri = dataUri };
    }

    public Task DeleteAttachmentAsync(AgentImageAttachment attachment, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        if (!string.IsNullOrWhiteSpace(attachment.StorageKey))
        {
            var path = ResolveStoragePath(attachment.StorageKey);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        return Task.CompletedTask;
    }

    public Task<bool> HasConversationImagesAsync(string conversationId, CancellationToken cancellationToken)
    {
        var directory = Path.Combine(RootPath, ValidateSegment(conversationId));
        return Task.FromResult(Directory.Exists(directory) && Directory.EnumerateFiles(directory).Any());
    }

    public Task<bool> HasStagedPurgeAsync(string operationId, CancellationToken cancellationToken)
        => Task.FromResult(Directory.Exists(Path.Combine(RootPath, TrashFolderName, ValidateSegment(operationId))));

    public Task<ChatImagePurgeStage> StageConversationPurgeAsync(
        string conversationId,
        string operationId,
        CancellationToken cancellationToken)
    {
        var source = Path.Combine(RootPath, ValidateSegment(conversationId));
        var trashKey = ValidateSegment(operationId);
        var target = Path.Combine(RootPath, TrashFolderName, trashKey);
        Directory.CreateDirectory(Path.Combine(RootPath, TrashFolderName));
        // A conversation without a folder stages an empty one, so the delete step is the same.
        if (Directory.Exists(source) && !Directory.Exists(target))
        {
            Directory.Move(source, target);
        }
        else
        {
            Directory.CreateDirectory(target);
        }

        return Task.FromResult(new ChatImagePurgeStage(trashKey));
    }

    public Task DeleteStagedPurgeAsync(string trashStorageKey, CancellationToken cancellationToken)
    {
        var directory = Path.Combine(RootPath, TrashFolderName, ValidateSegment(trashStorageKey));
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }

        return Task.CompletedTask;
    }

    public Task RecoverOrphanedTemporaryFilesAsync(CancellationToken cancellationToken)
    {
        if (Directory.Exists(RootPath))
        {
            foreach (var path in Directory.EnumerateFiles(RootPath, "*" + TemporaryExtension, SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                File.Delete(path);
            }
        }

        return Task.CompletedTask;
    }

    private static async Task<byte[]> ReadPayloadAsync(AgentImageAttachment attachment, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(attachment.DataUri))
        {
            var comma = attachment.DataUri.IndexOf(',', StringComparison.Ordinal);
            return Convert.FromBase64String(comma >= 0 ? attachment.DataUri[(comma + 1)..] : attachment.DataUri);
        }

        if (!string.IsNullOrWhiteSpace(attachment.LocalPath) && File.Exists(attachment.LocalPath))
        {
            return await File.ReadAllBytesAsync(attachment.LocalPath, cancellationToken).ConfigureAwait(false);
        }

        throw new InvalidOperationException("The image attachment has no payload to store.");
    }

    private string ResolveStoragePath(string? storageKey)
    {
        if (string.IsNullOrWhiteSpace(storageKey))
        {
            throw new InvalidOperationException("The image attachment has no storage key.");
        }

        var parts = storageKey.Split('/');
        if (parts.Length != 2)
        {
            throw new InvalidOperationException("The image storage key is malformed: " + storageKey);
        }

        return Path.Combine(RootPath, ValidateSegment(parts[0]), ValidateSegment(parts[1]));
    }

    /// <summary>
    /// Ids become folder and file names, so anything that could leave RootPath is refused.
    /// </summary>
    private static string ValidateSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value is "." or ".."
            || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || value.Contains('/')
            || value.Contains('\\'))
        {
            throw new ArgumentException("Invalid image storage segment: " + value, nameof(value));
        }

        return value;
    }

    private static string ResolveExtension(string mediaType)
        => string.Equals(mediaType, LlmImageInputPolicy.PngMediaType, StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg";
}
