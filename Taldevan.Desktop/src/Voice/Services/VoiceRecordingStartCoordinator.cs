namespace Taldevan.Desktop.Features.Voice.Services;

/// <summary>
/// Decides how a press of the record button ends, from what happened while it started.
/// </summary>
internal static class VoiceRecordingStartCoordinator
{
    /// <summary>
    /// Cancellation wins over everything else. A start without a ready sentence, or whose capture
    /// did not start, fails; so does one that should carry on a preserved take which was not
    /// saved, unless a retry token lets the user start over.
    /// </summary>
    public static VoiceRecordingStartOutcome DecideOutcome(
        bool sentenceReady,
        bool cancellationRequested,
        bool captureStarted,
        bool preservedCaptureSaved,
        object? retryToken)
    {
        if (cancellationRequested)
            return VoiceRecordingStartOutcome.Cancelled;
        if (!sentenceReady || !captureStarted)
            return VoiceRecordingStartOutcome.Failed;
        if (!preservedCaptureSaved && retryToken is null)
            return VoiceRecordingStartOutcome.Failed;
        return VoiceRecordingStartOutcome.Started;
    }
}

internal enum VoiceRecordingStartOutcome
{
    Started,
    Cancelled,
    Failed
}
