namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Immutable traversal result for current audio endpoints.
/// </summary>
internal sealed record AudioEngineDeviceInventory(
    IReadOnlyList<AudioEngineDeviceSnapshot> CaptureDevices,
    IReadOnlyList<AudioEngineDeviceSnapshot> PlaybackDevices);

/// <summary>
/// Immutable user-independent intent for resolving the current hardware pair.
/// </summary>
internal sealed record AudioEngineRoutingRequest(
    AudioDeviceRoutingPreference Preference,
    bool RequireCaptureDevice,
    bool ForceDeviceRoutes);

/// <summary>
/// Device identity made of a normalized name and its ordinal among equal names.
/// </summary>
internal readonly record struct AudioEngineRouteIdentity(
    string? NormalizedDeviceName,
    int DeviceNameOrdinal);

/// <summary>
/// Inventory signature value owned by the media engine domain.
/// </summary>
internal readonly record struct AudioEngineDeviceInventorySignature(string? Value);

/// <summary>
/// One resolved endpoint plus its authority within the routing cascade.
/// </summary>
internal sealed record AudioEngineResolvedRoute(
    AudioEngineDeviceSnapshot? Device,
    AudioDeviceRouteSource Source);

/// <summary>
/// Immutable SoundFlow-independent routing decision.
/// </summary>
internal sealed record AudioEngineRoutingPlan(
    AudioDeviceRoutingPreference Preference,
    AudioEngineResolvedRoute CaptureRoute,
    AudioEngineResolvedRoute PlaybackRoute,
    bool IsExplicitPlaybackDeviceOverrideActive);

/// <summary>
/// Completed routing state exposed to runtime callers.
/// </summary>
internal sealed record AudioEngineRoutingResult(
    AudioEngineDeviceInventory Inventory,
    AudioDeviceRoutingPreference Preference,
    AudioEngineResolvedRoute CaptureRoute,
    AudioEngineResolvedRoute PlaybackRoute,
    bool CaptureDeviceApplied,
    bool PlaybackDeviceApplied,
    bool IsCaptureDeviceRequired,
    bool IsExplicitPlaybackDeviceOverrideActive);

/// <summary>
/// Failure carrying the routing result for diagnostics.
/// </summary>
internal sealed class AudioEngineRoutingApplyException : InvalidOperationException
{
    internal AudioEngineRoutingApplyException(AudioEngineRoutingResult routingResult, Exception innerException)
        : base("Audio device routing could not be applied.", innerException)
    {
        RoutingResult = routingResult;
    }

    /// <summary>
    /// Holds the full outcome of the routing attempt, both chosen routes, their sources and which
    /// sides were applied, so a caller catching this failure can log or inspect why routing could
    /// not be applied. It is get-only, so whatever value the exception gets when it is built stays
    /// fixed for as long as the exception exists. Read it instead of parsing the message when
    /// deciding how to report or recover.
    /// </summary>
    internal AudioEngineRoutingResult RoutingResult { get; }
}
