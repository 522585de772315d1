using System.Runtime.CompilerServices;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Enums;
using SoundFlow.Structs;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Gives a MiniAudioEngine the one active device per capability that the host works with: a
/// playback device, a capture device or, for Mixed, a full-duplex device. SoundFlow 1.4 keeps
/// devices apart from the engine, so switching replaces the device instance kept here.
/// </summary>
internal static class MiniAudioEngineDevices
{
    private static readonly ConditionalWeakTable<MiniAudioEngine, ActiveDevices> Devices = new();

    /// <summary>
    /// Creates the engine and starts the default device(s) for the capability.
    /// </summary>
    public static MiniAudioEngine Create(int sampleRate, Capability capability, SampleFormat sampleFormat, int channels)
    {
        var engine = new MiniAudioEngine();
        try
        {
            var format = new AudioFormat { SampleRate = sampleRate, Channels = channels, Format = sampleFormat };
            var devices = new ActiveDevices(format);
            switch (capability)
            {
                case Capability.Mixed:
                    devices.Duplex = engine.InitializeFullDuplexDevice(null, null, format);
                    devices.Duplex.Start();
                    break;
                case Capability.Record:
                    devices.Capture = engine.InitializeCaptureDevice(null, format);
                    devices.Capture.Start();
                    break;
                case Capability.Loopback:
                    devices.Capture = engine.InitializeLoopbackDevice(format);
                    devices.Capture.Start();
                    break;
                default:
                    devices.Playback = engine.InitializePlaybackDevice(null, format);
                    devices.Playback.Start();
                    break;
            }

            Devices.AddOrUpdate(engine, devices);
            return engine;
        }
        catch
        {
            engine.Dispose();
            throw;
        }
    }

    public static void SwitchDevice(this MiniAudioEngine engine, DeviceInfo device, DeviceType type)
    {
        if (type == DeviceType.Playback)
        {
            engine.SwitchDevices(device, null);
        }
        else
        {
            engine.SwitchDevices(null, device);
        }
    }

    /// <summary>
    /// Moves the active device(s) to the given endpoints; a null side stays where it is.
    /// </summary>
    public static void SwitchDevices(this MiniAudioEngine engine, DeviceInfo? playback, DeviceInfo? capture)
    {
        var devices = GetDevices(engine);
        if (devices.Duplex is not null)
        {
            if (playback is not null || capture is not null)
            {
                // SoundFlow reopens the side not given from its old DeviceInfo, whose id points into
                // a device list that UpdateDevicesInfo has since replaced; take it from the current list.
                devices.Duplex = engine.SwitchDevice(
                    devices.Duplex,
                    playback ?? FindCurrent(engine.PlaybackDevices, devices.Duplex.PlaybackDevice.Info),
                    capture ?? FindCurrent(engine.CaptureDevices, devices.Duplex.CaptureDevice.Info));
            }

            return;
        }

        if (playback is { } playbackInfo)
        {
            devices.Playback = devices.Playback is null
                ? throw new InvalidOperationException("The audio engine has no playback device.")
                : engine.SwitchDevice(devices.Playback, playbackInfo);
        }

        if (capture is { } captureInfo)
        {
            devices.Capture = devices.Capture is null
                ? throw new InvalidOperationException("The audio engine has no capture device.")
                : engine.SwitchDevice(devices.Capture, captureInfo);
        }
    }

    /// <summary>
    /// The active capture device: the full-duplex device's capture side, or the capture device.
    /// </summary>
    public static AudioCaptureDevice? GetCaptureDevice(this MiniAudioEngine engine)
    {
        var devices = GetDevices(engine);
        return devices.Duplex?.CaptureDevice ?? devices.Capture;
    }

    /// <summary>
    /// The active playback device: the full-duplex device's playback side, or the playback device.
    /// </summary>
    public static AudioPlaybackDevice? GetPlaybackDevice(this MiniAudioEngine engine)
    {
        var devices = GetDevices(engine);
        return devices.Duplex?.PlaybackDevice ?? devices.Playback;
    }

    private static DeviceInfo? FindCurrent(IEnumerable<DeviceInfo> devices, DeviceInfo? kept)
        => kept is { } info
            ? devices.Where(device => device.Name == info.Name).Cast<DeviceInfo?>().FirstOrDefault() ?? kept
            : null;

    private static ActiveDevices GetDevices(MiniAudioEngine engine)
        => Devices.TryGetValue(engine, out var devices)
            ? devices
            : throw new InvalidOperationException("The audio engine was not created with an active device.");

    private sealed class ActiveDevices(AudioFormat format)
    {
        public AudioFormat Format { get; } = format;
        public AudioPlaybackDevice? Playback { get; set; }
        public AudioCaptureDevice? Capture { get; set; }
        public FullDuplexDevice? Duplex { get; set; }
    }
}
