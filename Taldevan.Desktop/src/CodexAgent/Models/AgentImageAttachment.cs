namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// An image attached to a chat message. DataUri and LocalPath are null until the image is
/// materialized; StorageKey is set once the image store holds the payload.
/// </summary>
public sealed record AgentImageAttachment(
    string Id,
    string FileName,
    string MediaType,
    string? DataUri,
    long ByteCount,
    string? LocalPath = null,
    string? StorageKey = null,
    bool IsPurged = false)
{
    /// <summary>
    /// Builds an attachment from a stored metadata row. It carries no payload; a purge time marks
    /// it as purged.
    /// </summary>
    public static AgentImageAttachment FromMetadata(ChatImageAttachmentMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        return new AgentImageAttachment(
            metadata.AttachmentId,
            metadata.FileName,
            metadata.MediaType,
            DataUri: null,
            metadata.ByteCount,
            StorageKey: metadata.StorageKey,
            IsPurged: metadata.PurgedAt is not null);
    }
}
