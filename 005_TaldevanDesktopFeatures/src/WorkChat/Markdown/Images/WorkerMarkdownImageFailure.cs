namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

/// <summary>
/// CanRetry defaults to false, so a failure is permanent unless it is marked retryable.
/// </summary>
internal sealed record WorkerMarkdownImageFailure(
    WorkerMarkdownImageFailureKind Kind,
    string Detail,
    bool CanRetry = false);
