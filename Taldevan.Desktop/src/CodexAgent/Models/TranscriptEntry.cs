/*
 * Holds one transcript message with its role, text, creation time, optional metrics and pending
 * flag; computed properties classify it by role.
 */
using System;

namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record TranscriptEntry(
    string Id,
    TranscriptRole Role,
    string Text,
    DateTimeOffset CreatedAt,
    TranscriptMetrics? Metrics = null,
    bool ErrorAfterUser = false,
    bool IsPending = false)
{
    public bool IsUser => Role == TranscriptRole.User;
    public bool IsAssistant => Role == TranscriptRole.Assistant;
    public bool IsError => Role == TranscriptRole.Error;
    /// <summary>
    /// The ErrorAfterUser flag only matters when Role is Error, so these two split errors and are
    /// both false otherwise.
    /// </summary>
    public bool IsErrorAfterUser => IsError && ErrorAfterUser;
    public bool IsErrorOther => IsError && !ErrorAfterUser;
}
