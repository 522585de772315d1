/*
 * Immutable records for the agent runtime boundary: starting, steering and interrupting a turn
 * identified by session and turn ids, and reading a session back as display text plus raw JSON.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record AgentTurnStartResult(
    string SessionId,
    string TurnId,
    AgentProviderConfiguration? EffectiveConfiguration = null);

/// <summary>
/// ImageAttachments defaults to null, so a steer can carry only text.
/// </summary>
public sealed record AgentTurnSteerRequest(
    string SessionId,
    string TurnId,
    string Prompt,
    IReadOnlyList<AgentImageAttachment>? ImageAttachments = null);

public sealed record AgentTurnInterruptRequest(
    string SessionId,
    string TurnId);

public sealed record AgentSessionReadRequest(
    string SessionId,
    bool IncludeTurns);

/// <summary>
/// RawSession keeps the unparsed JSON next to DisplayText.
/// </summary>
public sealed record AgentSessionReadResult(
    string SessionId,
    string DisplayText,
    JsonElement RawSession);

// Runtime notifications stay protocol-aligned: thread/turn status remains open-ended.
public sealed record AgentRuntimeEvent(
    string SessionId,
    string? TurnId,
    AgentRuntimeEventKind Kind,
    string Message,
    string? Text = null,
    string? Status = null,
    string? ErrorMessage = null,
    DateTimeOffset? CreatedAt = null);
