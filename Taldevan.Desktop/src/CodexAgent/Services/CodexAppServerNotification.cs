/*
 * Holds a parsed notification: kind, method, optional thread and turn ids, text, status, error
 * message and raw parameters.
 */
using System.Text.Json;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed record CodexAppServerNotification(
    CodexAppServerNotificationKind Kind,
    string Method,
    string? ThreadId,
    string? TurnId,
    string? Text,
    string? Status,
    string? ErrorMessage,
    JsonElement Parameters);
