/*
 * Contracts for three backend clients: character AI completions and card images, LLM observability
 * tracking, and per-character memory. Every method takes the access token as its first argument,
 * so callers must supply it on each call, and every method accepts a CancellationToken.
 */
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.BackendDesktop.Memory;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public interface IDesktopCharacterAiClient
{
    /// <summary>
    /// GeneratePromptAsync and PreviewAsync use the same request and response types.
    /// </summary>
    Task<CharacterAiCompletionResponse> GeneratePromptAsync(
        string accessToken,
        CharacterAiCompletionRequest request,
        CancellationToken cancellationToken);

    Task<CharacterAiCompletionResponse> PreviewAsync(
        string accessToken,
        CharacterAiCompletionRequest request,
        CancellationToken cancellationToken);

    Task<CharacterCardImageResponse> GenerateCardImageAsync(
        string accessToken,
        CharacterCardImageRequest request,
        CancellationToken cancellationToken);
}

public interface IDesktopLlmObservabilityClient
{
    Task TrackAsync(
        string accessToken,
        LlmObservabilitySpanRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Every memory call is scoped by a Guid characterId. GetSettingsAsync and PutSettingsAsync both
/// return MemorySettingsResponse, while EnqueueTurnsAsync returns no value.
/// </summary>
public interface IDesktopMemoryClient
{
    Task<MemoryContextResponse> ComposeContextAsync(
        string accessToken,
        Guid characterId,
        MemoryContextRequest request,
        CancellationToken cancellationToken);

    Task EnqueueTurnsAsync(
        string accessToken,
        Guid characterId,
        MemoryTurnsRequest request,
        CancellationToken cancellationToken);

    Task<MemorySettingsResponse> GetSettingsAsync(
        string accessToken,
        Guid characterId,
        CancellationToken cancellationToken);

    Task<MemorySettingsResponse> PutSettingsAsync(
        string accessToken,
        Guid characterId,
        MemorySettingsUpsertRequest request,
        CancellationToken cancellationToken);
}
