using System.Collections.Concurrent;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using System.Threading;
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.BackendDesktop.Observability;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Shared.BackendDesktop.Memory;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    private sealed partial record CodexTurnObservation;

    /// <summary>
    /// Because CompleteAsync is not async, the throw expression fires synchronously when the method
    /// is called. Callers therefore get the DesktopLlmChatException at the call site rather than as
    /// a faulted Task. The exception is raised whatever the token, request or cancellation state.
    /// </summary>
    private sealed class NoopDesktopLlmChatClient : IDesktopLlmChatClient
    {
        /// <summary>
        /// One shared instance is enough because the class has no fields.
        /// </summary>
        public static NoopDesktopLlmChatClient Instance { get; } = new();

        public Task<LlmChatCompletionResponse> CompleteAsync(
            string accessToken,
            LlmChatCompletionRequest request,
            CancellationToken cancellationToken)
            => throw new DesktopLlmChatException(
                "Backend LLM client is not configured.");
    }

    /// <summary>
    /// Each of the three operations throws DesktopCharacterAiException at call time with the same
    /// message. No argument is inspected first.
    /// </summary>
    private sealed class NoopDesktopCharacterAiClient : IDesktopCharacterAiClient
    {
        public static NoopDesktopCharacterAiClient Instance { get; } = new();

        public Task<CharacterAiCompletionResponse> GeneratePromptAsync(
            string accessToken,
            CharacterAiCompletionRequest request,
            CancellationToken cancellationToken)
            => throw new DesktopCharacterAiException(
                "Character AI client is not configured.");

        public Task<CharacterAiCompletionResponse> PreviewAsync(
            string accessToken,
            CharacterAiCompletionRequest request,
            CancellationToken cancellationToken)
            => throw new DesktopCharacterAiException(
                "Character AI client is not configured.");

        public Task<CharacterCardImageResponse> GenerateCardImageAsync(
            string accessToken,
            CharacterCardImageRequest request,
            CancellationToken cancellationToken)
            => throw new DesktopCharacterAiException(
                "Character AI client is not configured.");
    }

    /// <summary>
    /// TrackAsync returns an already completed task, so spans are silently dropped. Callers that
    /// await tracking go on without error.
    /// </summary>
    private sealed class NoopDesktopLlmObservabilityClient : IDesktopLlmObservabilityClient
    {
        public static NoopDesktopLlmObservabilityClient Instance { get; } = new();

        public Task TrackAsync(
            string accessToken,
            LlmObservabilitySpanRequest request,
            CancellationToken cancellationToken)
            => Task.CompletedTask;
    }
}
