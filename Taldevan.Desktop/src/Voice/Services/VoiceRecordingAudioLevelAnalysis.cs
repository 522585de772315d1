/*
 * Immutable result carrying noise and speech RMS, speech threshold and voiced milliseconds.
 */
namespace Taldevan.Desktop.Features.Voice.Services;

internal sealed record VoiceRecordingAudioLevelAnalysis(
    double NoiseRms,
    double SpeechRms,
    double SpeechThreshold,
    int VoicedDurationMs);
