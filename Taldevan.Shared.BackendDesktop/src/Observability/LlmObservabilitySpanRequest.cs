/*
 * An immutable record that describes one LLM call span: its trace and parent links, timing,
 * status, input and output messages, usage, and free-form metadata and tags. Values are set only
 * through init accessors, and the non-nullable strings and message lists default to empty values
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace Taldevan.Shared.BackendDesktop.Observability;

public sealed record LlmObservabilitySpanRequest
{
    public string TraceId { get; init; } = string.Empty;
    public string SpanId { get; init; } = string.Empty;
    public string? ParentSpanId { get; init; }
    public string Kind { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Resource, Provider and Model are nullable but default to empty strings, so they are null
    /// only when an initializer sets null explicitly.
    /// </summary>
    public string? Resource { get; init; } = string.Empty;
    public string? Provider { get; init; } = string.Empty;
    public string? Model { get; init; } = string.Empty;
    public string? Operation { get; init; }
    public DateTimeOffset StartTime { get; init; }
    /// <summary>
    /// The duration is a whole number of milliseconds measured from StartTime.
    /// </summary>
    public long DurationMs { get; init; }
    public string Status { get; init; } = string.Empty;
    public IReadOnlyList<LlmObservabilityMessage> InputMessages { get; init; } = [];
    public IReadOnlyList<LlmObservabilityMessage> OutputMessages { get; init; } = [];
    public LlmObservabilityUsage? Usage { get; init; }
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
    public IReadOnlyDictionary<string, string>? Tags { get; init; }
    public string? SessionId { get; init; }
    public string? ErrorType { get; init; }
    public string? ErrorMessage { get; init; }
}
