using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Creator-facing voice session state. Engine-only lifecycle states map into this set at
/// one boundary below the creator ViewModel.
/// </summary>
public enum DesktopVoiceCaptureStatus
{
    Idle,
    Listening,
    Speaking,
    Processing,
    Paused,
    Error
}

public interface IDesktopVoiceCaptureService : IDisposable
{
    event Action<DesktopVoiceCaptureState>? StateChanged;
    event Action<DesktopVoiceSegment>? SegmentCaptured;
    /// <summary>
    /// Starts a capture session and returns its id, which later calls use.
    /// </summary>
    Task<VoiceCaptureSessionId> StartAsync(VoiceCaptureStartRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Starts exactly one attempt by which an operator accepted utterance can produce
    /// exactly one UtteranceAccepted candidate. This is not a long-running continuous
    /// conversation mode; the caller must submit or discard that candidate before
    /// starting another attempt.
    /// </summary>
    Task<VoiceCaptureSessionId> StartPushToTalkAsync(
        VoiceCaptureStartRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Requests the graceful close of this one small attempt so its already captured frames
    /// can be detected. Success means that already entered speech was closed and returned.
    /// Cancellation before speech is entered returns no utterance; unsaved in-flight frames are
    /// discarded. Both cases retain this accepted session for its terminal StopAsync or
    /// ReleaseAcceptedPushToTalkAsync. No later speech can be detected or extend the attempt.
    /// Submit the returned utterance or discard it before starting another one.
    /// </summary>
    Task<DesktopVoiceSegment> CompletePushToTalkAsync(
        VoiceCaptureSessionId sessionId,
        CancellationToken cancellationToken);
    /// <summary>
    /// Returns whether the stop was applied; the mode chooses how the session stops.
    /// </summary>
    Task<bool> StopAsync(
        VoiceCaptureSessionId sessionId,
        VoiceCaptureStopMode mode,
        CancellationToken cancellationToken);
    /// <summary>
    /// Returns whether the pause state of the given session was changed.
    /// </summary>
    bool SetPaused(VoiceCaptureSessionId sessionId, bool paused);
}
