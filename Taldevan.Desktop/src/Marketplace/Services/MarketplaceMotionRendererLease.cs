/*
 * Wraps a marketplace motion asset that is registered with a CharacterRendererSession, together
 * with its usage-registry lease. The three queue methods forward to the session. Each passes the
 * item ID formatted with "N" as the asset key, the display name, the chosen motion key and the
 * registration's URI. After Dispose each queue method throws ObjectDisposedException. Dispose
 * releases the renderer registration first and the usage lease second, each at most once.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Marketplace.Services;

internal sealed class MarketplaceMotionRendererLease : IDisposable
{
    private readonly CharacterRendererSession _renderer;
    private IDisposable? _usageLease;
    private CharacterRendererAssetRegistration? _registration;

    public MarketplaceMotionRendererLease(
        CharacterRendererSession renderer,
        CharacterRendererAssetRegistration registration,
        IDisposable usageLease,
        MarketplaceAssetIdentity identity,
        string displayName,
        string groupName,
        string motionKey,
        long? groundingOffsetMicrometers)
    {
        _renderer = renderer;
        _registration = registration;
        _usageLease = usageLease;
        Identity = identity;
        DisplayName = displayName;
        GroupName = groupName;
        MotionKey = motionKey;
        // Converts micrometers to meters, with null treated as 0. For example, 25_000 becomes
        // 0.025. The queue methods take their own offset argument and do not read this property.
        GroundingOffsetMeters = (groundingOffsetMicrometers ?? 0) / 1_000_000.0;
    }

    public MarketplaceAssetIdentity Identity { get; }
    public string DisplayName { get; }
    public string GroupName { get; }
    public string MotionKey { get; }
    public double GroundingOffsetMeters { get; }

    public bool QueuePlayback(
        RendererOwnerLease ownerLease,
        string playbackId,
        string targetMotionKey,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters)
    {
        // The registration is read once into a local. Once Dispose has cleared it, this line
        // throws ObjectDisposedException.
        CharacterRendererAssetRegistration registration = _registration
            ?? throw new ObjectDisposedException(nameof(MarketplaceMotionRendererLease));
        return _renderer.QueueMotionPlayback(
            ownerLease,
            playbackId,
            Identity.ItemId.ToString("N"),
            DisplayName,
            string.IsNullOrWhiteSpace(targetMotionKey)
                ? (MotionKey ?? string.Empty)
                : targetMotionKey,
            registration.Uri,
            loop,
            speed,
            fadeSeconds,
            groundingOffsetMeters);
    }

    /// <summary>
    /// Same as the overload above, but also forwards the normal-motion issuance token to the
    /// matching session overload.
    /// </summary>
    public bool QueuePlayback(
        RendererOwnerLease ownerLease,
        string playbackId,
        string targetMotionKey,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken)
    {
        CharacterRendererAssetRegistration registration = _registration
            ?? throw new ObjectDisposedException(nameof(MarketplaceMotionRendererLease));
        return _renderer.QueueMotionPlayback(
            ownerLease,
            playbackId,
            Identity.ItemId.ToString("N"),
            DisplayName,
            string.IsNullOrWhiteSpace(targetMotionKey)
                ? (MotionKey ?? string.Empty)
                : targetMotionKey,
            registration.Uri,
            loop,
            speed,
            fadeSeconds,
            groundingOffsetMeters,
            normalMotionIssuanceToken);
    }

    /// <summary>
    /// The preview path takes a calibration issuance token instead of an owner lease and has no
    /// loop flag.
    /// </summary>
    public bool QueuePreviewCalibrationPlayback(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        string playbackId,
        string targetMotionKey,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters)
    {
        CharacterRendererAssetRegistration registration = _registration
            ?? throw new ObjectDisposedException(nameof(MarketplaceMotionRendererLease));
        return _renderer.QueuePreviewCalibrationMotionPlayback(
            calibrationIssuanceToken,
            playbackId,
            Identity.ItemId.ToString("N"),
            DisplayName,
            string.IsNullOrWhiteSpace(targetMotionKey)
                ? (MotionKey ?? string.Empty)
                : targetMotionKey,
            registration.Uri,
            speed,
            fadeSeconds,
            groundingOffsetMeters);
    }

    public void Dispose()
    {
        // The registration is released before the usage lease, so the asset stays reported as in
        // use until its renderer registration is gone. Exchange makes a repeated Dispose a no-op
        // for both.
        Interlocked.Exchange(ref _registration, null)?.Dispose();
        Interlocked.Exchange(ref _usageLease, null)?.Dispose();
    }
}
