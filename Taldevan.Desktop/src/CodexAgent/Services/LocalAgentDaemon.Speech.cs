using System.Diagnostics;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    /// <summary>
    /// Speaks the character's reply. Voice input is suppressed while the character speaks, so its
    /// own voice is not captured; segment failures of this turn are collected for the turn.
    /// </summary>
    private async Task SpeakAsync(
        string text,
        ChatTurnContext context,
        Action onPlaybackStarted,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        _speechTurnFailureCollector.Value = new SpeechTurnFailureCollector(context);
        BeginVoiceInputSuppression();
        try
        {
            await _ttsSpeechPlaybackPipeline.PlayAsync(
                    text,
                    new TtsSpeechStreamPlaybackOptions { OnFirstSegmentPlaybackStarting = onPlaybackStarted },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _ = EndVoiceInputSuppressionAsync();
        }
    }

    private void OnSpeechSegmentFailed(TtsSpeechSegmentFailure failure)
    {
        var message = $"音声の{(failure.Stage == TtsSpeechSegmentStage.Synthesis ? "合成" : "再生")}に失敗しました"
            + $" ({failure.Index + 1}/{failure.Count}): {failure.Exception.Message}";
        Trace.TraceWarning("[tts] " + message);
        _speechTurnFailureCollector.Value?.Add($"segment-{failure.Index}", message);
    }
}
