using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Backends.MiniAudio.Devices;
using SoundFlow.Enums;
using SoundFlow.Interfaces;
using SoundFlow.Structs;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// ProcessOverride is a route source apart from both the system default and a device the user
/// picked.
/// </summary>
public enum AudioDeviceRouteSource
{
    SystemDefault,
    SpecificDevice,
    ProcessOverride,
}

/// <summary>
/// Observes the OS default-device notifications that actually occur on the supported
/// desktop targets. Windows also accepts WASAPI's per-(role, flow) notifications; macOS is
/// limited to the two system-level Core Audio properties and never pretends to observe a
/// per-device change by polling the MiniAudio inventory. The common implementation coalesces the
/// fence-holding notifications before they enter the desktop host.
/// </summary>
internal interface IDesktopAudioDeviceChangeMonitor : IDisposable
{
    event Action? DevicesChanged;
}

internal interface IDesktopAudioEngineRoutingHost : IDisposable
{
    /// <summary>
    /// The preferred device name is paired with an ordinal, which can tell apart devices that share
    /// a name.
    /// </summary>
    string? ExplicitPlaybackDeviceName { get; }
    string? PreferredPlaybackDeviceName { get; }
    int? PreferredPlaybackDeviceNameOrdinal { get; }
    AudioEngineDeviceInventory GetDeviceInventory();
    AudioEngineRoutingResult ReconcileRouting(AudioEngineRoutingRequest request);
    /// <summary>
    /// Runs the action on the audio engine thread.
    /// </summary>
    void InvokeOnEngineThread(Action action);
    /// <summary>
    /// A null device name with no ordinal passes no specific device.
    /// </summary>
    void SetPreferredPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null);
}

internal interface IDesktopAudioOperationHost : IDisposable
{
    /// <summary>
    /// Makes sure the engine can mix before a mixed operation runs.
    /// </summary>
    void EnsureMixedCapability();
    void EnsurePlaybackCapability();
    /// <summary>
    /// Passing null gives no specific capture device.
    /// </summary>
    void SetCaptureDevice(string? deviceId);
    /// <summary>
    /// The engine's active capture device, which a recorder listens to.
    /// </summary>
    SoundFlow.Abstracts.Devices.AudioCaptureDevice GetCaptureDevice();
    /// <summary>
    /// The engine's active playback device, whose mixer plays speech.
    /// </summary>
    SoundFlow.Abstracts.Devices.AudioPlaybackDevice GetPlaybackDevice();
}
