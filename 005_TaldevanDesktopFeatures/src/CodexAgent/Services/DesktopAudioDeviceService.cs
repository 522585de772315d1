using Taldevan.Desktop.Features.CodexAgent.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record EffectiveAudioDeviceRoute(
    string? DeviceId,
    string DeviceName,
    string Label,
    int DeviceNameOrdinal,
    bool IsDefault,
    AudioDeviceRouteSource Source);

/// <summary>
/// Snapshot of device routing; Revision lets callers detect that another reconcile or stage
/// happened since they read it.
/// </summary>
public sealed record AudioDeviceRoutingState(
    long Revision,
    AudioDeviceRoutingPreference Preference,
    IReadOnlyList<MicrophoneDeviceView> Microphones,
    IReadOnlyList<SpeakerDeviceView> Speakers,
    EffectiveAudioDeviceRoute? EffectiveMicrophone,
    EffectiveAudioDeviceRoute? EffectiveSpeaker,
    bool IsMicrophoneRoutePending,
    bool IsSpeakerRoutePending,
    bool IsExplicitPlaybackDeviceOverrideActive)
{
    /// <summary>
    /// Revision 0 with both routes pending means no reconcile has run yet; the effective routes
    /// stay null until one does.
    /// </summary>
    public static AudioDeviceRoutingState Empty { get; } = new(
        Revision: 0,
        Preference: AudioDeviceRoutingPreference.SystemDefault,
        Microphones: Array.Empty<MicrophoneDeviceView>(),
        Speakers: Array.Empty<SpeakerDeviceView>(),
        EffectiveMicrophone: null,
        EffectiveSpeaker: null,
        IsMicrophoneRoutePending: true,
        IsSpeakerRoutePending: true,
        IsExplicitPlaybackDeviceOverrideActive: false);
}

internal static class PushToTalkCaptureLimits
{
    internal static readonly TimeSpan MaximumHoldDuration = TimeSpan.FromMinutes(2);
}

public interface IDesktopAudioDeviceService : IDisposable
{
    string PreferredPlaybackDeviceName { get; }

    IReadOnlyList<MicrophoneDeviceView> GetCaptureDevices();
    IReadOnlyList<SpeakerDeviceView> GetPlaybackDevices();
    void SetPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null);

    /// <summary>
    /// Default members let minimal implementations skip routing; such services report no routing
    /// state and never raise events.
    /// </summary>
    bool IsAudioBackendAvailable => true;
    string? ExplicitPlaybackDeviceName => null;
    int? PreferredPlaybackDeviceNameOrdinal => null;

    AudioDeviceRoutingState CurrentRoutingState => AudioDeviceRoutingState.Empty;

    event Action? DevicesChanged
    {
        // Subscriptions are dropped, so listeners on a service without routing are never called.
        add { }
        remove { }
    }

    event Action<AudioDeviceRoutingState>? RoutingStateChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Services that don't override this throw, and so does every reconcile helper that reaches it.
    /// </summary>
    AudioDeviceRoutingState ReconcileRouting(AudioDeviceRoutingPreference preference, bool requireCaptureDevice = false)
    {
        throw new NotSupportedException(
            "この音声デバイスサービスはrouting調停に対応していません。");
    }

    AudioDeviceRoutingState ReconcileCurrentRouting(bool requireCaptureDevice = false)
    {
        return ReconcileRouting(CurrentRoutingState.Preference, requireCaptureDevice);
    }

    /// <summary>
    /// Returns false with the current state when the revision moved on; a match still calls
    /// ReconcileRouting, which may throw.
    /// </summary>
    bool TryReconcileRouting(
        AudioDeviceRoutingPreference preference,
        long expectedRevision,
        bool requireCaptureDevice,
        out AudioDeviceRoutingState state)
    {
        // The revision check and the reconcile are separate steps, so this default does not guard
        // against a change between them.
        state = CurrentRoutingState;
        if (state.Revision != expectedRevision)
            return false;

        state = ReconcileRouting(preference, requireCaptureDevice);
        return true;
    }

    bool TryStageRoutingPreference(
        AudioDeviceRoutingPreference preference,
        long expectedRevision,
        out AudioDeviceRoutingState state)
    {
        // Staging has no fallback; callers must be ready for NotSupportedException.
        throw new NotSupportedException("この音声デバイスサービスはrouting設定の遅延適用に対応していません。");
    }

    void StopMonitoring()
    {
    }
}

/// <summary>
/// The audio device service over the audio engine host: device lists come from the engine's
/// inventory, and every routing change is reconciled on the engine and published as a new state
/// revision. The OS device-change monitor is chosen at run time by platform.
/// </summary>
public sealed class DesktopAudioDeviceService : IDesktopAudioDeviceService
{
    private readonly IDesktopAudioEngineRoutingHost _host;
    private readonly IDesktopAudioDeviceChangeMonitor _monitor;
    private readonly object _stateLock = new();
    private AudioDeviceRoutingState _state = AudioDeviceRoutingState.Empty;
    private bool _monitoring = true;
    private int _disposed;

    public DesktopAudioDeviceService(DesktopAudioEngineHost host)
        : this(host, CreateMonitor(host))
    {
    }

    internal DesktopAudioDeviceService(IDesktopAudioEngineRoutingHost host, IDesktopAudioDeviceChangeMonitor monitor)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
        _monitor.DevicesChanged += OnDevicesChanged;
    }

    public event Action? DevicesChanged;
    public event Action<AudioDeviceRoutingState>? RoutingStateChanged;

    public string PreferredPlaybackDeviceName => _host.PreferredPlaybackDeviceName ?? string.Empty;

    public string? ExplicitPlaybackDeviceName => _host.ExplicitPlaybackDeviceName;

    public int? PreferredPlaybackDeviceNameOrdinal => _host.PreferredPlaybackDeviceNameOrdinal;

    public AudioDeviceRoutingState CurrentRoutingState
    {
        get
        {
            lock (_stateLock)
            {
                return _state;
            }
        }
    }

    public IReadOnlyList<MicrophoneDeviceView> GetCaptureDevices()
        => _host.GetDeviceInventory().CaptureDevices.Select(ToMicrophone).ToArray();

    public IReadOnlyList<SpeakerDeviceView> GetPlaybackDevices()
        => _host.GetDeviceInventory().PlaybackDevices.Select(ToSpeaker).ToArray();

    public void SetPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null)
        => _host.SetPreferredPlaybackDevice(deviceName, deviceNameOrdinal);

    /// <summary>
    /// Applies the preference on the engine and publishes the result. When the engine could not
    /// apply it, the routes it did resolve are still published before the failure is rethrown.
    /// </summary>
    public AudioDeviceRoutingState ReconcileRouting(AudioDeviceRoutingPreference preference, bool requireCaptureDevice = false)
    {
        lock (_stateLock)
        {
            return ReconcileLocked(preference, requireCaptureDevice);
        }
    }

    public bool TryReconcileRouting(
        AudioDeviceRoutingPreference preference,
        long expectedRevision,
        bool requireCaptureDevice,
        out AudioDeviceRoutingState state)
    {
        lock (_stateLock)
        {
            if (_state.Revision != expectedRevision)
            {
                state = _state;
                return false;
            }

            state = ReconcileLocked(preference, requireCaptureDevice);
            return true;
        }
    }

    /// <summary>
    /// Records the preference without touching the engine, with both routes pending, for when the
    /// microphone is held and the route can only change once it is released.
    /// </summary>
    public bool TryStageRoutingPreference(
        AudioDeviceRoutingPreference preference,
        long expectedRevision,
        out AudioDeviceRoutingState state)
    {
        lock (_stateLock)
        {
            if (_state.Revision != expectedRevision)
            {
                state = _state;
                return false;
            }

            state = Publish(_state with
            {
                Preference = preference,
                IsMicrophoneRoutePending = true,
                IsSpeakerRoutePending = true
            });
        }

        RoutingStateChanged?.Invoke(state);
        return true;
    }

    public void StopMonitoring()
    {
        lock (_stateLock)
        {
            if (!_monitoring)
            {
                return;
            }

            _monitoring = false;
        }

        _monitor.DevicesChanged -= OnDevicesChanged;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        StopMonitoring();
        _monitor.Dispose();
    }

    private AudioDeviceRoutingState ReconcileLocked(AudioDeviceRoutingPreference preference, bool requireCaptureDevice)
    {
        AudioDeviceRoutingState published;
        try
        {
            var result = _host.ReconcileRouting(new AudioEngineRoutingRequest(preference, requireCaptureDevice, ForceDeviceRoutes: false));
            published = Publish(ToState(result));
        }
        catch (AudioEngineRoutingApplyException exception)
        {
            var failed = Publish(ToState(exception.RoutingResult));
            RaiseRoutingStateChanged(failed);
            throw;
        }

        RaiseRoutingStateChanged(published);
        return published;
    }

    private AudioDeviceRoutingState Publish(AudioDeviceRoutingState state)
    {
        _state = state with { Revision = _state.Revision + 1 };
        return _state;
    }

    private void RaiseRoutingStateChanged(AudioDeviceRoutingState state)
    {
        // Raised on a thread-pool thread, so listeners never run inside the state lock.
        var handler = RoutingStateChanged;
        if (handler is not null)
        {
            _ = Task.Run(() => handler(state));
        }
    }

    private void OnDevicesChanged()
    {
        if (Volatile.Read(ref _disposed) == 0)
        {
            DevicesChanged?.Invoke();
        }
    }

    private static AudioDeviceRoutingState ToState(AudioEngineRoutingResult result)
    {
        return new AudioDeviceRoutingState(
            Revision: 0,
            result.Preference,
            result.Inventory.CaptureDevices.Select(ToMicrophone).ToArray(),
            result.Inventory.PlaybackDevices.Select(ToSpeaker).ToArray(),
            ToRoute(result.CaptureRoute),
            ToRoute(result.PlaybackRoute),
            IsMicrophoneRoutePending: result.IsCaptureDeviceRequired && !result.CaptureDeviceApplied,
            IsSpeakerRoutePending: !result.PlaybackDeviceApplied,
            result.IsExplicitPlaybackDeviceOverrideActive);
    }

    private static EffectiveAudioDeviceRoute? ToRoute(AudioEngineResolvedRoute route)
    {
        return route.Device is not { } device
            ? null
            : new EffectiveAudioDeviceRoute(
                device.DeviceId,
                device.DeviceName,
                device.DeviceName,
                device.DeviceNameOrdinal,
                device.IsDefault,
                route.Source);
    }

    private static MicrophoneDeviceView ToMicrophone(AudioEngineDeviceSnapshot device)
        => new(device.DeviceId, device.DeviceName, device.IsDefault);

    private static SpeakerDeviceView ToSpeaker(AudioEngineDeviceSnapshot device)
        => new(device.DeviceName, device.DeviceName, device.IsDefault, device.DeviceNameOrdinal);

    private static IDesktopAudioDeviceChangeMonitor CreateMonitor(DesktopAudioEngineHost host)
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsDesktopAudioDeviceChangeMonitor(host.InvokeOnEngineThread, host.TryEnqueueOnEngineThread);
        }

        if (OperatingSystem.IsMacOS())
        {
            return new MacDesktopAudioDeviceChangeMonitor();
        }

        return NoopDesktopAudioDeviceChangeMonitor.Instance;
    }
}
