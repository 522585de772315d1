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
