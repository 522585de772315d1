using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Stands in when the audio backend could not start: no backend, no devices, selection ignored.
/// </summary>
internal sealed class UnavailableDesktopAudioDeviceService : IDesktopAudioDeviceService
{
    public bool IsAudioBackendAvailable => false;

    public string? PreferredPlaybackDeviceName => null;

    public IReadOnlyList<MicrophoneDeviceView> GetCaptureDevices() => [];

    public IReadOnlyList<SpeakerDeviceView> GetPlaybackDevices() => [];

    public void SetPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null)
    {
    }

    public void Dispose()
    {
    }
}
