using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Work-specific turn initiation request.
/// </summary>
/// <param name="ThreadId">Canonical Work thread identifier.</param>
/// <param name="Workspace">Canonical Work workspace path.</param>
/// <param name="Prompt">User-authored prompt text for the new turn.</param>
/// <param name="Model">Canonical Work model settings chosen by the user.</param>
/// <param name="ImageAttachments">Optional user-selected images included as multimodal input.</param>
/// <param name="PermissionMode">Canonical Work permission posture for this turn.</param>
public sealed record WorkerTurnStartRequest(
    string ThreadId,
    string Workspace,
    string Prompt,
    WorkModelSettings Model,
    IReadOnlyList<AgentImageAttachment>? ImageAttachments = null,
    CodexPermissionMode PermissionMode = CodexPermissionMode.Standard);

/// <summary>
/// Minimal result returned when a Work `StartTurn` interaction is accepted by the transport.
/// </summary>
/// <param name="TurnId">Canonical turn identifier assigned to the newly queued or running turn.</param>
public sealed record WorkerTurnStartResult(string TurnId);

/// <summary>
/// Work-specific steering request for appending live user input to an in-flight turn.
/// </summary>
/// <param name="ThreadId">Canonical Work thread identifier.</param>
/// <param name="TurnId">Canonical Work turn identifier.</param>
/// <param name="Prompt">User-authored correction or follow-up text.</param>
/// <param name="ImageAttachments">Optional user-selected images to include.</param>
public sealed record WorkerTurnSteerRequest(
    string ThreadId,
    string TurnId,
    string Prompt,
    IReadOnlyList<AgentImageAttachment>? ImageAttachments = null);

/// <summary>
/// Work-specific interrupt request for cancelling a live turn.
/// </summary>
/// <param name="ThreadId">Canonical Work thread identifier.</param>
/// <param name="TurnId">Canonical Work turn identifier.</param>
public sealed record WorkerTurnInterruptRequest(
    string ThreadId,
    string TurnId);

/// <summary>
/// Work-specific request for loading a Codex session.
/// </summary>
/// <param name="ThreadId">Codex thread identifier to load.</param>
/// <param name="IncludeTurns">Whether the returned payload should include full turn history instead of only thread metadata.</param>
public sealed record WorkerSessionReadRequest(
    string ThreadId,
    bool IncludeTurns);

/// <summary>
/// Adapter-level session read result carrying a raw JSON payload.
/// </summary>
/// <param name="ThreadId">Codex thread identifier associated with the returned payload.</param>
/// <param name="RawThread">Unprocessed thread/session payload returned by the runtime transport.</param>
public sealed record WorkerSessionReadResult(
    string ThreadId,
    JsonElement RawThread);

/// <summary>
/// Minimal Work-side harness event envelope.
/// </summary>
/// <param name="ThreadId">Canonical Work thread identifier, when known.</param>
/// <param name="TurnId">Canonical Work turn identifier, when the event belongs to a specific turn.</param>
/// <param name="Kind">Event kind or sub-status emitted by the runtime.</param>
/// <param name="Message">Human-readable event message or diagnostic text.</param>
/// <param name="CreatedAt">Timestamp when the event was observed.</param>
public sealed record WorkerHarnessEvent(
    string? ThreadId,
    string? TurnId,
    string? Kind,
    string? Message,
    DateTimeOffset CreatedAt);
