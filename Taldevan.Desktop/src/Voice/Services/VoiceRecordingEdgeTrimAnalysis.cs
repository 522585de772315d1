/*
 * Immutable result carrying noise RMS plus strong and weak trim thresholds.
 */
namespace Taldevan.Desktop.Features.Voice.Services;

internal sealed record VoiceRecordingEdgeTrimAnalysis(
    double NoiseRms,
    double StrongThreshold,
    double WeakThreshold);
