using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Describes the current microphone-capture state for one active desktop session.
/// </summary>
public sealed record DesktopVoiceCaptureState(
    VoiceCaptureSessionId SessionId,
    VoiceCapturePurpose Purpose,
    DesktopVoiceCaptureStatus Status,
    string Message,
    double InputLevel,
    double SpeechProbability = 0,
    IReadOnlyList<DesktopVoiceWaveformSample>? WaveformSamples = null);

/// <summary>
/// Carries one short waveform envelope sample, kept lightweight for a compact capture widget.
/// </summary>
public readonly record struct DesktopVoiceWaveformSample(
    float PositivePeak,
    float NegativePeak);

/// <summary>
/// Represents one finalized microphone segment ready for backend STT.
/// </summary>
public sealed record DesktopVoiceSegment(
    VoiceCaptureSessionId SessionId,
    VoiceCapturePurpose Purpose,
    string SegmentId,
    string DeviceId,
    byte[] WavBytes,
    int DurationMs,
    double PeakLevel,
    int SampleRate);

/// <summary>
/// Named routing preference for microphone/speaker selection.
/// </summary>
public sealed record AudioDeviceRoutingPreference(
    AudioDeviceSelectionMode MicrophoneSelectionMode,
    string SelectedMicrophoneDeviceId,
    AudioDeviceSelectionMode SpeakerSelectionMode,
    string SelectedSpeakerDeviceName,
    int? SelectedSpeakerDeviceNameOrdinal = null,
    bool UseExplicitPlaybackDeviceOverride = true)
{
    /// <summary>
    /// Leaves SelectedSpeakerDeviceNameOrdinal null and UseExplicitPlaybackDeviceOverride true, the
    /// parameter defaults. The device id and name are empty strings because both modes are
    /// SystemDefault. Being a static get-only property, it returns the same shared instance on
    /// every access. Derive a changed preference with a "with" expression, since records compare by
    /// value.
    /// </summary>
    public static AudioDeviceRoutingPreference SystemDefault { get; } = new(
        MicrophoneSelectionMode: AudioDeviceSelectionMode.SystemDefault,
        SelectedMicrophoneDeviceId: string.Empty,
        SpeakerSelectionMode: AudioDeviceSelectionMode.SystemDefault,
        SelectedSpeakerDeviceName: string.Empty);
}
