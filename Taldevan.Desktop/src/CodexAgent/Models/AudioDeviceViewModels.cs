namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// A resolved microphone device entry for the voice-preferences combo.
/// </summary>
/// <param name="DeviceId">Stable device identifier.</param>
/// <param name="Label">Display label rendered by the combo.</param>
/// <param name="IsDefault">True when this device is the OS default.</param>
public sealed record MicrophoneDeviceView(
    string DeviceId,
    string Label,
    bool IsDefault = false);

/// <summary>
/// A resolved speaker device entry for the voice-preferences combo (speaker playback path).
/// </summary>
/// <param name="DeviceName">Device name.</param>
/// <param name="Label">Display label rendered by the combo.</param>
/// <param name="IsDefault">True when this device is the OS default.</param>
/// <param name="NameOrdinal">Zero-based ordinal of this device among devices that
/// share the same <see cref="DeviceName"/>.</param>
public sealed record SpeakerDeviceView(
    string DeviceName,
    string Label,
    bool IsDefault,
    int NameOrdinal = 0);
