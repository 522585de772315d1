namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

/// <summary>
/// IsRetryable defaults to false, so a failure is permanent unless it is marked retryable.
/// </summary>
internal sealed record WorkerMarkdownImageFailure(
    WorkerMarkdownImageFailureKind Kind,
    string Detail,
    bool IsRetryable = false);
