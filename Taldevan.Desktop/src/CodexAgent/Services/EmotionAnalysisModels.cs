namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed record EmotionAnalysisRequest(string Text);

internal sealed record EmotionAnalysisResponse(string? TopEmotion);
