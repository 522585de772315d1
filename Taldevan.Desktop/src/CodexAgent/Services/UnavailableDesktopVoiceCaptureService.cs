using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Stands in when the audio backend could not start: every capture start fails, and there is no
/// session to stop or pause.
/// </summary>
internal sealed class UnavailableDesktopVoiceCaptureService : IDesktopVoiceCaptureService
{
    /// <summary>
    /// Handlers are dropped, since this service never raises either event.
    /// </summary>
    public event Action<DesktopVoiceCaptureState>? StateChanged
    {
        add { }
        remove { }
    }

    public event Action<DesktopVoiceSegment>? SegmentCaptured
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Every start fails as a faulted task that surfaces on await.
    /// </summary>
    public Task<VoiceCaptureSessionId> StartAsync(VoiceCaptureStartRequest request, CancellationToken cancellationToken)
        => Task.FromException<VoiceCaptureSessionId>(new InvalidOperationException("音声入力を利用できません。"));

    public Task<VoiceCaptureSessionId> StartPushToTalkAsync(
        VoiceCaptureStartRequest request,
        CancellationToken cancellationToken)
        => Task.FromException<VoiceCaptureSessionId>(new InvalidOperationException("音声入力を利用できません。"));

    public Task<DesktopVoiceSegment> CompletePushToTalkAsync(
        VoiceCaptureSessionId sessionId,
        CancellationToken cancellationToken)
        => Task.FromException<DesktopVoiceSegment>(new InvalidOperationException("音声入力を利用できません。"));

    /// <summary>
    /// Stop and pause return false rather than failing, because no session can exist.
    /// </summary>
    public Task<bool> StopAsync(
        VoiceCaptureSessionId sessionId,
        VoiceCaptureStopMode mode,
        CancellationToken cancellationToken)
        => Task.FromResult(false);

    public bool SetPaused(VoiceCaptureSessionId sessionId, bool paused) => false;

    public void Dispose()
    {
    }
}
