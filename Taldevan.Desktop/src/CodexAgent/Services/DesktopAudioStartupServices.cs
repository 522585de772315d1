using SoundFlow.Enums;
using Taldevan.Desktop.Features.Diagnostics.Services;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// The audio services the shell builds once at start: one engine host shared by the device,
/// capture and playback services. When the audio backend cannot start, the failure is reported
/// and the services that stand in report no backend, so the rest of the program still starts;
/// AudioHost is then null.
/// </summary>
internal sealed class DesktopAudioStartupServices
{
    private DesktopAudioStartupServices(
        DesktopAudioEngineHost? audioHost,
        IDesktopAudioDeviceService audioDeviceService,
        IDesktopVoiceCaptureService voiceCaptureService,
        IDesktopSpeechPlaybackService speechPlaybackService)
    {
        AudioHost = audioHost;
        AudioDeviceService = audioDeviceService;
        VoiceCaptureService = voiceCaptureService;
        SpeechPlaybackService = speechPlaybackService;
    }

    public DesktopAudioEngineHost? AudioHost { get; }

    public IDesktopAudioDeviceService AudioDeviceService { get; }

    public IDesktopVoiceCaptureService VoiceCaptureService { get; }

    public IDesktopSpeechPlaybackService SpeechPlaybackService { get; }

    /// <summary>
    /// A null device change monitor is chosen by platform: the Windows and macOS monitors report
    /// their own failures through reportException; other platforms get no device notifications.
    /// </summary>
    public static DesktopAudioStartupServices Create(
        string? preferredPlaybackDeviceName,
        DesktopAudioHealthCollector? health,
        Action<Exception>? reportInitializationFailure,
        Action<string, Exception>? reportException,
        IDesktopAudioDeviceChangeMonitor? deviceChangeMonitor,
        MicrophoneCaptureCoordinator microphoneCaptureCoordinator)
    {
        ArgumentNullException.ThrowIfNull(microphoneCaptureCoordinator);
        DesktopAudioEngineHost audioHost;
        try
        {
            audioHost = new DesktopAudioEngineHost(Capability.Playback, preferredPlaybackDeviceName);
        }
        catch (Exception exception)
        {
            reportInitializationFailure?.Invoke(exception);
            deviceChangeMonitor?.Dispose();
            return new DesktopAudioStartupServices(
                null,
                new UnavailableDesktopAudioDeviceService(),
                new UnavailableDesktopVoiceCaptureService(),
                new UnavailableDesktopSpeechPlaybackService());
        }

        deviceChangeMonitor ??= CreateDeviceChangeMonitor(audioHost, reportException);
        var audioDeviceService = new DesktopAudioDeviceService(audioHost, deviceChangeMonitor);
        // The capture service does not own the host: the device and playback services share it,
        // and the shell disposes it.
        var voiceCaptureService = new DesktopVoiceCaptureService(
            audioHost,
            health,
            ownsHost: false,
            audioDeviceService);
        var speechPlaybackService = new DesktopSpeechPlaybackService(
            audioHost,
            audioDeviceService: audioDeviceService,
            microphoneCaptureCoordinator: microphoneCaptureCoordinator);
        return new DesktopAudioStartupServices(
            audioHost,
            audioDeviceService,
            voiceCaptureService,
            speechPlaybackService);
    }

    private static IDesktopAudioDeviceChangeMonitor CreateDeviceChangeMonitor(
        DesktopAudioEngineHost audioHost,
        Action<string, Exception>? reportException)
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsDesktopAudioDeviceChangeMonitor(
                audioHost.InvokeOnEngineThread,
                audioHost.TryEnqueueOnEngineThread,
                reportException);
        }

        if (OperatingSystem.IsMacOS())
            return new MacDesktopAudioDeviceChangeMonitor(reportException);

        return NoopDesktopAudioDeviceChangeMonitor.Instance;
    }
}
