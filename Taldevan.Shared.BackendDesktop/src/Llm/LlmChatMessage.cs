/*
 * Pairs a chat role with text, optionally attaching images given as data URIs.
 */
namespace Taldevan.Shared.BackendDesktop.Llm;

public sealed record LlmChatMessage(string Role, string Content)
{
    public IReadOnlyList<LlmChatImage> Images { get; init; } = [];
}

public sealed record LlmChatImage(string DataUri, string? Detail = null);
