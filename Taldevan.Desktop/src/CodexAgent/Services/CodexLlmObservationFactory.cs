/*
 * Builds observability span requests for Codex LLM runs. StartTrace creates a trace with fresh
 * random trace and root span ids. Callers describe each step as a CodexLlmObservationSpan tied to
 * that trace. CreateSpan then flattens it into an LlmObservabilitySpanRequest, clamping the
 * duration, reducing status to "ok" or "error", and falling back from message lists to single
 * input or output strings.
 */
using System.Diagnostics;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class CodexLlmObservationTrace(
    string traceId,
    string rootSpanId,
    DateTimeOffset startedAt,
    string userInput,
    string conversationId = null,
    long conversationTurnIndex = 0)
{
    public string TraceId { get; } = traceId;

    public string RootSpanId { get; } = rootSpanId;

    public DateTimeOffset StartedAt { get; } = startedAt;

    public string UserInput { get; } = userInput;

    /// <summary>
    /// A blank conversation id makes the trace its own conversation, reusing the trace id.
    /// </summary>
    public string ConversationId { get; } = string.IsNullOrWhiteSpace(conversationId)
        ? traceId
        : conversationId;

    public long ConversationTurnIndex { get; } = conversationTurnIndex;

    /// <summary>
    /// The only mutable member, so code sharing a trace instance sees the same completion flag.
    /// </summary>
    public bool IsCompleted { get; set; }
}

/// <summary>
/// Per-span description; defaults assume a user-to-assistant exchange with provider "openai", ok
/// status and empty text.
/// </summary>
public sealed record CodexLlmObservationSpan
{
    public required CodexLlmObservationTrace Trace { get; init; }

    public required string SpanId { get; init; }

    public string ParentSpanId { get; init; }

    public required string Kind { get; init; }

    public required string Name { get; init; }

    public required string Resource { get; init; }

    public string Provider { get; init; } = "openai";

    public string Model { get; init; } = string.Empty;

    public string Operation { get; init; }

    public DateTimeOffset StartTime { get; init; }

    public TimeSpan Duration { get; init; }

    public string Status { get; init; } = "ok";

    public string InputRole { get; init; } = "user";

    public string Input { get; init; } = string.Empty;

    public IReadOnlyList<LlmObservabilityMessage> InputMessages { get; init; } =
        Array.Empty<LlmObservabilityMessage>();

    public string OutputRole { get; init; } = "assistant";

    public string Output { get; init; } = string.Empty;

    public IReadOnlyList<LlmObservabilityMessage> OutputMessages { get; init; } =
        Array.Empty<LlmObservabilityMessage>();

    public LlmObservabilityUsage Usage { get; init; }

    public string SessionId { get; init; }

    public string ErrorType { get; init; }

    public string ErrorMessage { get; init; }

    public IReadOnlyDictionary<string, string> Metadata { get; init; }

    public IReadOnlyDictionary<string, string> Tags { get; init; }
}

public static class CodexLlmObservationFactory
{
    public static CodexLlmObservationTrace StartTrace(
        string userInput,
        DateTimeOffset startedAt,
        string conversationId = null,
        long conversationTurnIndex = 0)
    {
        return new CodexLlmObservationTrace(
            CreateTraceId(),
            CreateSpanId(),
            startedAt,
            userInput,
            conversationId,
            conversationTurnIndex);
    }

    public static string CreateTraceId()
    {
        // Yields 32 lowercase hex characters; CreateSpanId yields 16. Both come from random
        // W3C-style ids.
        return ActivityTraceId.CreateRandom().ToHexString();
    }

    public static string CreateSpanId()
    {
        return ActivitySpanId.CreateRandom().ToHexString();
    }

    /// <summary>
    /// Takes TraceId from the linked trace, so every span built from one trace shares it.
    /// </summary>
    public static LlmObservabilitySpanRequest CreateSpan(CodexLlmObservationSpan span)
    {
        // Duration is rounded to whole milliseconds with Math.Round's default to-even rule and
        // floored at zero, e.g. 1234.6 ms gives 1235, 2.5 ms gives 2, and a negative span gives 0.
        // Any status other than "error", in any case, including "failed", is reported as "ok".
        return new LlmObservabilitySpanRequest
        {
            TraceId = span.Trace.TraceId,
            SpanId = span.SpanId,
            ParentSpanId = span.ParentSpanId,
            Kind = span.Kind,
            Name = span.Name,
            Resource = span.Resource,
            Provider = span.Provider,
            Model = span.Model,
            Operation = span.Operation,
            StartTime = span.StartTime,
            DurationMs = Math.Max(0, (long)Math.Round(span.Duration.TotalMilliseconds)),
            Status = string.Equals(span.Status, "error", StringComparison.OrdinalIgnoreCase)
                ? "error"
                : "ok",
            InputMessages = NormalizeMessages(
                span.InputMessages,
                span.InputRole,
                span.Input),
            OutputMessages = NormalizeMessages(
                span.OutputMessages,
                span.OutputRole,
                span.Output),
            Usage = span.Usage,
            Metadata = span.Metadata,
            Tags = span.Tags,
            SessionId = span.SessionId,
            ErrorType = span.ErrorType,
            ErrorMessage = span.ErrorMessage
        };
    }

    /// <summary>
    /// Drops messages with blank content and fills blank roles from the fallback role. If nothing
    /// survives, it builds one message from the fallback string, e.g. no messages with Input "hi"
    /// gives [("user","hi")].
    /// </summary>
    private static IReadOnlyList<LlmObservabilityMessage> NormalizeMessages(
        IReadOnlyList<LlmObservabilityMessage> messages,
        string fallbackRole,
        string fallbackContent)
    {
        var normalized = messages
            .Where(message => !string.IsNullOrWhiteSpace(message.Content))
            .Select(message => new LlmObservabilityMessage(
                string.IsNullOrWhiteSpace(message.Role) ? fallbackRole : message.Role,
                message.Content))
            .ToArray();
        return normalized.Length > 0
            ? normalized
            : CreateMessages(fallbackRole, fallbackContent);
    }

    private static IReadOnlyList<LlmObservabilityMessage> CreateMessages(string role, string content)
    {
        // Blank content yields an empty list; a blank role defaults to "user".
        return string.IsNullOrWhiteSpace(content)
            ? Array.Empty<LlmObservabilityMessage>()
            : [new LlmObservabilityMessage(string.IsNullOrWhiteSpace(role) ? "user" : role, content)];
    }
}
