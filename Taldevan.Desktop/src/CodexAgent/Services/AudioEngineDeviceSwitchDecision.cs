/*
 * Immutable pair of flags telling separately whether to switch playback and capture devices.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed record AudioEngineDeviceSwitchDecision(
    bool SwitchPlaybackDevice,
    bool SwitchCaptureDevice);
