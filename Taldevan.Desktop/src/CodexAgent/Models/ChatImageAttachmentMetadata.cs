namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// One stored attachment metadata row. StorageKey, Sha256 and the purge fields are null when not
/// recorded.
/// </summary>
public sealed record ChatImageAttachmentMetadata(
    string AttachmentId,
    string FileName,
    string MediaType,
    long ByteCount,
    string? StorageKey,
    string? Sha256,
    DateTimeOffset? PurgedAt,
    string? PurgeReason);
