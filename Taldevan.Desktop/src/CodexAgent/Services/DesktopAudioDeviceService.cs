/*
 * Exposes the audio engine host's capture and playback devices as view records and keeps a
 * revisioned routing state built from the host's reconcile results. A caller reads
 * CurrentRoutingState and then either reconciles directly or passes the revision it read to
 * TryReconcileRouting or TryStageRoutingPreference. Those two refuse when another change has
 * landed since that revision. Every state change happens under one lock, and RoutingStateChanged
 * is raised after the lock is released, carrying the state that call produced. Interface defaults
 * let a simpler implementation only list devices and set the playback device, and device-change
 * notices from an optional monitor are relayed until StopMonitoring detaches it.
 */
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
    /// The service's starting value: revision 0, no devices and both routes pending, so the first
    /// reconcile or stage publishes revision 1.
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
    /// These defaults let an implementation omit routing: the backend is reported available, there
    /// is no explicit or ordinal playback preference, and the routing state stays Empty.
    /// </summary>
    bool IsAudioBackendAvailable => true;
    string? ExplicitPlaybackDeviceName => null;
    int? PreferredPlaybackDeviceNameOrdinal => null;

    AudioDeviceRoutingState CurrentRoutingState => AudioDeviceRoutingState.Empty;

    /// <summary>
    /// The accessors discard handlers, so subscribing to an implementation that does not override
    /// this event never leads to a call.
    /// </summary>
    event Action? DevicesChanged
    {
        add { }
        remove { }
    }

    event Action<AudioDeviceRoutingState>? RoutingStateChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Because this default throws, ReconcileCurrentRouting and the default TryReconcileRouting
    /// also throw for implementations that do not override it.
    /// </summary>
    AudioDeviceRoutingState ReconcileRouting(AudioDeviceRoutingPreference preference, bool requireCaptureDevice = false)
    {
        throw new NotSupportedException(
            "この音声デバイスサービスはrouting調停に対応していません。");
    }

    AudioDeviceRoutingState ReconcileCurrentRouting(bool requireCaptureDevice = false)
    {
        // Reapplies whatever preference the current state holds, including one recorded by
        // TryStageRoutingPreference.
        return ReconcileRouting(CurrentRoutingState.Preference, requireCaptureDevice);
    }

    bool TryReconcileRouting(
        AudioDeviceRoutingPreference preference,
        long expectedRevision,
        bool requireCaptureDevice,
        out AudioDeviceRoutingState state)
    {
        // In this default the revision check and the reconcile are separate, unlocked steps, so
        // another change can land between them. On a mismatch the caller gets the current state,
        // with its newer revision, to retry with.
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
        throw new NotSupportedException("この音声デバイスサービスはrouting設定の遅延適用に対応していません。");
    }

    void StopMonitoring()
    {
    }
}

/// <summary>
/// Device lists and routing over the shared engine host, which it does not own. Every routing
/// state it publishes carries the next revision; a staged preference leaves both routes pending
/// until the next reconcile applies it.
/// </summary>
internal sealed class DesktopAudioDeviceService : IDesktopAudioDeviceService
{
    /// <summary>
    /// Dispose only stops monitoring, so the host's lifetime stays with whoever created it.
    /// </summary>
    private readonly DesktopAudioEngineHost _host;
    /// <summary>
    /// Guards every read and write of _routingState, and through ReconcileLocked it also serialises
    /// reconcile calls to the host.
    /// </summary>
    private readonly object _routingGate = new();
    /// <summary>
    /// StopMonitoring swaps this to null atomically, so only one caller detaches and disposes the
    /// monitor.
    /// </summary>
    private IDesktopAudioDeviceChangeMonitor? _deviceChangeMonitor;
    private AudioDeviceRoutingState _routingState = AudioDeviceRoutingState.Empty;

    /// <summary>
    /// Without a monitor, DevicesChanged is never raised.
    /// </summary>
    public DesktopAudioDeviceService(
        DesktopAudioEngineHost host,
        IDesktopAudioDeviceChangeMonitor? deviceChangeMonitor = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _deviceChangeMonitor = deviceChangeMonitor;
        if (_deviceChangeMonitor is not null)
            _deviceChangeMonitor.DevicesChanged += OnDevicesChanged;
    }

    public event Action? DevicesChanged;

    public event Action<AudioDeviceRoutingState>? RoutingStateChanged;

    public string? ExplicitPlaybackDeviceName => _host.ExplicitPlaybackDeviceName;

    public string? PreferredPlaybackDeviceName => _host.PreferredPlaybackDeviceName;

    public int? PreferredPlaybackDeviceNameOrdinal => _host.PreferredPlaybackDeviceNameOrdinal;

    public AudioDeviceRoutingState CurrentRoutingState
    {
        get
        {
            // Records are immutable, so the reference returned here can be read after the lock is
            // released without seeing a half-made state.
            lock (_routingGate)
            {
                return _routingState;
            }
        }
    }

    /// <summary>
    /// Queries the host's inventory on every call, outside the lock and independent of
    /// _routingState, so the result may differ from the lists in the last published state.
    /// </summary>
    public IReadOnlyList<MicrophoneDeviceView> GetCaptureDevices()
        => ((IDesktopAudioEngineRoutingHost)_host).GetDeviceInventory().CaptureDevices
            .Select(device => new MicrophoneDeviceView(device.DeviceId, CreateLabel(device), device.IsDefault))
            .ToArray();

    /// <summary>
    /// Speakers are keyed by name plus ordinal, not by id. For example, a second device named
    /// "Speakers" with ordinal 1 is labelled "Speakers (2)".
    /// </summary>
    public IReadOnlyList<SpeakerDeviceView> GetPlaybackDevices()
        => ((IDesktopAudioEngineRoutingHost)_host).GetDeviceInventory().PlaybackDevices
            .Select(device => new SpeakerDeviceView(
                device.DeviceName,
                CreateLabel(device),
                device.IsDefault,
                device.DeviceNameOrdinal))
            .ToArray();

    /// <summary>
    /// Goes straight to the host, so the revision does not change and RoutingStateChanged is not
    /// raised.
    /// </summary>
    public void SetPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null)
        => _host.SetPreferredPlaybackDevice(deviceName, deviceNameOrdinal);

    public AudioDeviceRoutingState ReconcileRouting(
        AudioDeviceRoutingPreference preference,
        bool requireCaptureDevice = false)
    {
        ArgumentNullException.ThrowIfNull(preference);
        AudioDeviceRoutingState state;
        lock (_routingGate)
        {
            state = ReconcileLocked(preference, requireCaptureDevice);
        }

        // Raised outside the lock so handlers do not hold up other threads. With concurrent calls,
        // handlers can therefore receive states out of revision order.
        RoutingStateChanged?.Invoke(state);
        return state;
    }

    /// <summary>
    /// The revision check and the reconcile run under one lock, so no other reconcile or stage
    /// can come between them.
    /// </summary>
    public bool TryReconcileRouting(
        AudioDeviceRoutingPreference preference,
        long expectedRevision,
        bool requireCaptureDevice,
        out AudioDeviceRoutingState state)
    {
        ArgumentNullException.ThrowIfNull(preference);
        lock (_routingGate)
        {
            // A stale revision returns the current state without reconciling or raising the event.
            if (_routingState.Revision != expectedRevision)
            {
                state = _routingState;
                return false;
            }

            state = ReconcileLocked(preference, requireCaptureDevice);
        }

        RoutingStateChanged?.Invoke(state);
        return true;
    }

    /// <summary>
    /// Records the preference without touching the devices; the next ReconcileCurrentRouting
    /// applies it.
    /// </summary>
    public bool TryStageRoutingPreference(
        AudioDeviceRoutingPreference preference,
        long expectedRevision,
        out AudioDeviceRoutingState state)
    {
        ArgumentNullException.ThrowIfNull(preference);
        lock (_routingGate)
        {
            if (_routingState.Revision != expectedRevision)
            {
                state = _routingState;
                return false;
            }

            // The `with` copy keeps the previous device lists and effective routes and only marks
            // both routes pending. No device is touched until the next reconcile.
            _routingState = _routingState with
            {
                Revision = _routingState.Revision + 1,
                Preference = preference,
                IsMicrophoneRoutePending = true,
                IsSpeakerRoutePending = true
            };
            state = _routingState;
        }

        RoutingStateChanged?.Invoke(state);
        return true;
    }

    public void StopMonitoring()
    {
        // The exchange makes repeat calls, such as Dispose after StopMonitoring, return early.
        var monitor = Interlocked.Exchange(ref _deviceChangeMonitor, null);
        if (monitor is null)
            return;

        monitor.DevicesChanged -= OnDevicesChanged;
        monitor.Dispose();
    }

    public void Dispose() => StopMonitoring();

    private AudioDeviceRoutingState ReconcileLocked(AudioDeviceRoutingPreference preference, bool requireCaptureDevice)
    {
        // The caller holds _routingGate, and device routes are not forced.
        var result = ((IDesktopAudioEngineRoutingHost)_host).ReconcileRouting(
            new AudioEngineRoutingRequest(preference, requireCaptureDevice, ForceDeviceRoutes: false));
        // The revision always advances by one, whatever the result. Both device lists are rebuilt
        // from the inventory the host returned with this reconcile, not from a separate query.
        _routingState = new AudioDeviceRoutingState(
            _routingState.Revision + 1,
            result.Preference,
            result.Inventory.CaptureDevices
                .Select(device => new MicrophoneDeviceView(device.DeviceId, CreateLabel(device), device.IsDefault))
                .ToArray(),
            result.Inventory.PlaybackDevices
                .Select(device => new SpeakerDeviceView(device.DeviceName, CreateLabel(device), device.IsDefault, device.DeviceNameOrdinal))
                .ToArray(),
            CreateEffectiveRoute(result.CaptureRoute),
            CreateEffectiveRoute(result.PlaybackRoute),
            IsMicrophoneRoutePending: result.IsCaptureDeviceRequired && !result.CaptureDeviceApplied,
            IsSpeakerRoutePending: !result.PlaybackDeviceApplied,
            result.IsExplicitPlaybackDeviceOverrideActive);
        return _routingState;
    }

    private static EffectiveAudioDeviceRoute? CreateEffectiveRoute(AudioEngineResolvedRoute? route)
        => route?.Device is not { } device
            ? null
            : new EffectiveAudioDeviceRoute(
                device.DeviceId,
                device.DeviceName,
                CreateLabel(device),
                device.DeviceNameOrdinal,
                device.IsDefault,
                route.Source);

    /// <summary>
    /// Devices sharing a name are told apart by their place among them, counted from 1.
    /// </summary>
    private static string CreateLabel(AudioEngineDeviceSnapshot device)
        => device.DeviceNameOrdinal == 0 ? device.DeviceName : $"{device.DeviceName} ({device.DeviceNameOrdinal + 1})";

    /// <summary>
    /// Only relays the notice; routing state is left unchanged until someone reconciles.
    /// </summary>
    private void OnDevicesChanged() => DevicesChanged?.Invoke();
}
