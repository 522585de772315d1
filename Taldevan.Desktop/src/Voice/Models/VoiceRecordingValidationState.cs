/*
 * Whether a voice recording's validation is pending, passed or rejected.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

public enum VoiceRecordingValidationState
{
    Pending,
    Passed,
    Rejected
}
