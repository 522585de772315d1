/*
 * Describes one chat completion call: the provider, the model and the ordered messages, plus
 * optional output settings that stay null when unset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Llm;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmChatCompletionRequest
{
    public string Provider { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    public IReadOnlyList<LlmChatMessage> Messages { get; init; } = [];

    public JsonElement? ResponseSchema { get; init; }

    public string? ReasoningEffort { get; init; }

    public int? MaxCompletionTokens { get; init; }

    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
}
