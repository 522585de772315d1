namespace Taldevan.Desktop.Features.WorkChat.Services;

/// <summary>
/// One alert for the user: why the worker wants attention and the text the OS notification shows.
/// </summary>
public sealed record WorkerAttentionCue(
    WorkerAttentionKind Kind,
    string Title,
    string Body);
