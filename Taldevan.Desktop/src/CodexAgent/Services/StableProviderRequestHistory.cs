using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Splits chat history at the context boundary, so a provider request only carries the messages
/// up to the boundary message and stays the same when later messages arrive.
/// </summary>
internal static class StableProviderRequestHistory
{
    /// <summary>
    /// Window holds the messages up to and including the boundary message; After holds the rest.
    /// With no boundary, or a boundary not in the list, the window is empty.
    /// </summary>
    public static (IReadOnlyList<CharacterChatMessage> After, IReadOnlyList<CharacterChatMessage> Window)
        PartitionByContextWindow(
            IReadOnlyList<CharacterChatMessage> messages,
            string? boundaryMessageId)
    {
        var boundaryIndex = -1;
        if (!string.IsNullOrWhiteSpace(boundaryMessageId))
        {
            for (var index = 0; index < messages.Count; index++)
            {
                if (string.Equals(messages[index].Id, boundaryMessageId, StringComparison.Ordinal))
                {
                    boundaryIndex = index;
                }
            }
        }

        return (messages.Skip(boundaryIndex + 1).ToArray(), messages.Take(boundaryIndex + 1).ToArray());
    }

    /// <summary>
    /// Observability messages carry no ids. They come from the current context segment, which
    /// ends at the boundary message, so the whole list is the window.
    /// </summary>
    public static (IReadOnlyList<LlmObservabilityMessage> After, IReadOnlyList<LlmObservabilityMessage> Window)
        PartitionByContextWindow(
            IReadOnlyList<LlmObservabilityMessage> messages,
            string? boundaryMessageId)
    {
        return (Array.Empty<LlmObservabilityMessage>(), messages);
    }
}
