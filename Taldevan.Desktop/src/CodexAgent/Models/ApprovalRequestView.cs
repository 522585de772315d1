namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>A rendering-neutral request waiting for a Taldevan decision.</summary>
/// <param name="Id">Stable request identifier supplied by the runtime adapter.</param>
/// <param name="Kind">The request domain, such as a command or file change.</param>
/// <param name="Title">Primary request summary.</param>
/// <param name="Body">Longer request details displayed by the UI.</param>
/// <param name="AvailableDecisions">Decisions the user may select.</param>
/// <param name="CreatedAt">Time when Taldevan received the request.</param>
/// <param name="Command">Optional shell command associated with a command request.</param>
/// <param name="Cwd">Optional working directory associated with a command request.</param>
/// <param name="Reason">Optional agent-provided explanation for the request.</param>
public sealed record ApprovalRequestView(
    string Id,
    ApprovalKind Kind,
    string Title,
    string Body,
    IReadOnlyList<ApprovalDecision> AvailableDecisions,
    DateTimeOffset CreatedAt,
    string? Command = null,
    string? Cwd = null,
    string? Reason = null)
{
}
