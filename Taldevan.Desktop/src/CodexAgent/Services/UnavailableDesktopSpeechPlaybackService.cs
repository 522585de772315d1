using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Stands in when the audio backend could not start: every playback fails.
/// </summary>
internal sealed class UnavailableDesktopSpeechPlaybackService : IDesktopSpeechPlaybackService
{
    public Task PlayAsync(byte[] wavBytes, SpeechPlaybackTiming timing, CancellationToken cancellationToken)
        => Task.FromException(new InvalidOperationException("音声再生を利用できません。"));

    public void Dispose()
    {
    }
}
