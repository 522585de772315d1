/*
 * Request and response shapes for a character AI completion call; the non-nullable strings default
 * to empty rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Llm;

/// <summary>
/// Disallow makes System.Text.Json throw when request JSON carries a property not declared here;
/// the response record has no such restriction.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CharacterAiCompletionRequest
{
    public string Operation { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    public string? Model { get; init; }
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
}

public sealed record CharacterAiCompletionResponse
{
    public string Provider { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string? FinishReason { get; init; }
    public LlmChatUsage? Usage { get; init; }
}
