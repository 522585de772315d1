/*
 * Records carry the inputs and outputs of starting a session, resuming one and starting a turn; an
 * exception ties a restore failure to its session id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Only Configuration may be omitted, and it defaults to null.
/// </summary>
public sealed record AgentSessionStartRequest(
    string Workspace,
    WorkModelSettings Model,
    string ServiceName,
    string DeveloperInstructions,
    string SourceSessionId,
    AgentProviderConfiguration? Configuration = null);

public sealed record AgentSessionStartResult(
    string SessionId,
    AgentProviderConfiguration? EffectiveConfiguration = null);

/// <summary>
/// Unlike the start request, Workspace may be null here.
/// </summary>
public sealed record AgentSessionResumeRequest(
    string SessionId,
    string? Workspace,
    WorkModelSettings Model,
    string DeveloperInstructions,
    AgentProviderConfiguration? Configuration = null);

public sealed record AgentSessionResumeResult(string SessionId);

/// <summary>
/// Derives from InvalidOperationException, so handlers of that type also catch it.
/// </summary>
public sealed class AgentSessionRestoreException(
    string sessionId,
    string message,
    Exception innerException) : InvalidOperationException(message, innerException)
{
    public string SessionId { get; } = sessionId;
}

/// <summary>
/// SessionId may be null, and every member after Model is optional.
/// </summary>
public sealed record AgentTurnStartRequest(
    string? SessionId,
    string Workspace,
    string Prompt,
    WorkModelSettings Model,
    string? ServiceName = null,
    string? BaseInstructions = null,
    string? DeveloperInstructions = null,
    JsonObject? OutputSchema = null,
    bool IsEphemeral = false,
    IReadOnlyList<AgentImageAttachment>? ImageAttachments = null,
    AgentProviderConfiguration? Configuration = null);
