/*
 * Validates a recorded WAV against its expected text and reading, returning a result from a
 * validator that exposes its Version. Outcomes separate a pass, a rejection and an unavailable
 * validator. The snake_case reason codes name each check that can fail, from audio problems such
 * as too short, too quiet or clipped to transcript, confidence and text mismatches.
 */
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

internal interface IVoiceRecordingValidationService
{
    string Version { get; }

    Task<VoiceRecordingValidationResult> ValidateAsync(
        byte[] wav,
        string text,
        string reading,
        CancellationToken cancellationToken);
}

internal enum VoiceRecordingValidationOutcome
{
    Passed,
    Rejected,
    Unavailable
}

internal static class VoiceRecordingValidationReasonCodes
{
    public const string InvalidWav = "invalid_wav";
    public const string TooShort = "too_short";
    public const string TooQuiet = "too_quiet";
    public const string Clipped = "clipped";
    public const string EmptyTranscript = "empty_transcript";
    public const string LowConfidence = "low_confidence";
    public const string LengthMismatch = "length_mismatch";
    public const string TextMismatch = "text_mismatch";
    public const string SttUnavailable = "stt_unavailable";
}
