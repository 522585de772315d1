using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

/// <summary>
/// One validation of a clip: AudioHash is the lowercase hex SHA-256 of the WAV that was judged, so
/// a retake is recognised by its hash.
/// </summary>
internal sealed record VoiceRecordingValidationResult(
    VoiceRecordingValidationOutcome Outcome,
    string ReasonCode,
    string AudioHash,
    string ValidationVersion)
{
    /// <summary>
    /// The state saved with the sentence; an Unavailable clip was not judged, so it stays Pending.
    /// </summary>
    public VoiceRecordingValidationState PersistentState => Outcome switch
    {
        VoiceRecordingValidationOutcome.Passed => VoiceRecordingValidationState.Passed,
        VoiceRecordingValidationOutcome.Rejected => VoiceRecordingValidationState.Rejected,
        _ => VoiceRecordingValidationState.Pending
    };
}
