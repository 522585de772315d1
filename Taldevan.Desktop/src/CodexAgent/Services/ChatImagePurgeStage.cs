namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// A conversation's images moved aside for deletion; TrashStorageKey names them for the later
/// delete.
/// </summary>
public sealed record ChatImagePurgeStage(string TrashStorageKey);
