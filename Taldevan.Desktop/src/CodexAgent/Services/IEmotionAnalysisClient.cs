/*
 * Takes nullable text and returns a nullable string, and the call can be cancelled by token.
 */
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public interface IEmotionAnalysisClient
    {
        Task<string?> AnalyzeTopEmotionAsync(string? text, CancellationToken cancellationToken);
    }
