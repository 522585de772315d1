/*
 * Models a stage grounding projection and the raw native work-area inset used with it. An identity
 * and a projection check their inputs before storing them. The projection turns its CSS-pixel
 * floor inset into physical pixels using the identity's scaling. Separately, the macOS policy
 * takes a screen observation and a capability snapshot and produces an inset resolution, which
 * ResolvedWorkAreaScreenObservation pairs with that observation. Unavailable, meaning zero and
 * ineligible, is kept distinct from an eligible zero inset.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>Identifies one complete grounding projection revision.</summary>
public readonly record struct StageProjectionIdentity
{
    /// <summary>
    /// Validation runs before any field is set, and the screen identity is stored trimmed. A
    /// default struct instance skips this constructor, leaving a null identity and zero scaling.
    /// </summary>
    public StageProjectionIdentity(
        long projectionRevision,
        long viewportRevision,
        string screenIdentity,
        double scaling)
    {
        Validate(projectionRevision, viewportRevision, screenIdentity, scaling);
        ProjectionRevision = projectionRevision;
        ViewportRevision = viewportRevision;
        ScreenIdentity = screenIdentity.Trim();
        Scaling = scaling;
    }

    public long ProjectionRevision { get; }
    public long ViewportRevision { get; }
    public string ScreenIdentity { get; }
    public double Scaling { get; }

    /// <summary>
    /// Re-checks the stored values. This rejects a default instance, which never went through the
    /// constructor.
    /// </summary>
    public void Validate() =>
        Validate(ProjectionRevision, ViewportRevision, ScreenIdentity, Scaling);

    private static void Validate(
        long projectionRevision,
        long viewportRevision,
        string screenIdentity,
        double scaling)
    {
        if (projectionRevision < 0)
            throw new ArgumentOutOfRangeException(nameof(projectionRevision));
        if (viewportRevision < 0)
            throw new ArgumentOutOfRangeException(nameof(viewportRevision));

        // This check comes before the constructor's Trim call, so Trim never sees null.
        ArgumentException.ThrowIfNullOrWhiteSpace(screenIdentity);
        if (!double.IsFinite(scaling) || scaling <= 0)
            throw new ArgumentOutOfRangeException(nameof(scaling));
    }
}

/// <summary>
/// Complete grounding projection. An unavailable canvas height is zero; it is
/// not authoritative reservation capacity.
/// </summary>
public sealed record StageGroundingProjection
{
    public StageGroundingProjection(
        StageProjectionIdentity identity,
        double canvasHeightCssPx,
        double effectiveFloorInsetCssPx)
    {
        // Catches a default identity, because the struct's own constructor cannot guarantee it
        // ran.
        identity.Validate();
        ValidateMetrics(canvasHeightCssPx, effectiveFloorInsetCssPx);
        Identity = identity;
        CanvasHeightCssPx = canvasHeightCssPx;
        EffectiveFloorInsetCssPx = effectiveFloorInsetCssPx;
    }

    public StageProjectionIdentity Identity { get; }
    public double CanvasHeightCssPx { get; }
    public double EffectiveFloorInsetCssPx { get; }

    public void Validate()
    {
        Identity.Validate();
        ValidateMetrics(CanvasHeightCssPx, EffectiveFloorInsetCssPx);
    }

    /// <summary>
    /// Rounds half away from zero, not to even. For example, 12.5 at scaling 1.5 gives 18.75, which
    /// becomes 19, and 10.5 at scaling 1.0 becomes 11. The checked cast throws OverflowException
    /// when the product does not fit in an int.
    /// </summary>
    public int EffectiveFloorInsetPhysical => checked((int)Math.Round(
        EffectiveFloorInsetCssPx * Identity.Scaling,
        MidpointRounding.AwayFromZero));

    private static void ValidateMetrics(double canvasHeightCssPx, double effectiveFloorInsetCssPx)
    {
        // Zero is accepted because it stands for an unavailable canvas height. Negative, NaN and
        // infinite values throw.
        if (!double.IsFinite(canvasHeightCssPx) || canvasHeightCssPx < 0)
            throw new ArgumentOutOfRangeException(nameof(canvasHeightCssPx));
        if (!double.IsFinite(effectiveFloorInsetCssPx) || effectiveFloorInsetCssPx < 0)
            throw new ArgumentOutOfRangeException(nameof(effectiveFloorInsetCssPx));
    }
}

/// <summary>
/// Internal result of resolving a raw native work-area inset. Unknown, ineligible
/// or native inability is not the same as a known zero inset.
/// </summary>
internal sealed record WorkAreaRawInsetResolution
{
    internal WorkAreaRawInsetResolution(int rawInsetPhysical, bool isProjectionEligible)
    {
        if (rawInsetPhysical < 0)
            throw new ArgumentOutOfRangeException(nameof(rawInsetPhysical));
        // An ineligible result must carry zero. That makes (0, false) the only unavailable form,
        // while (0, true) is a known zero inset.
        if (!isProjectionEligible && rawInsetPhysical != 0)
            throw new ArgumentException(
                "An ineligible WorkArea cannot publish a non-zero raw inset.",
                nameof(rawInsetPhysical));

        RawInsetPhysical = rawInsetPhysical;
        IsProjectionEligible = isProjectionEligible;
    }

    /// <summary>
    /// Shared instance reused for every unavailable result, including
    /// ResolvedWorkAreaScreenObservation.Unavailable.
    /// </summary>
    internal static WorkAreaRawInsetResolution Unavailable { get; } = new(0, false);

    internal int RawInsetPhysical { get; }
    internal bool IsProjectionEligible { get; }
}

/// <summary>Pairs one native topology observation with its deliberate inset result.</summary>
internal sealed record ResolvedWorkAreaScreenObservation
{
    internal ResolvedWorkAreaScreenObservation(
        WorkAreaScreenObservation observation,
        WorkAreaRawInsetResolution rawInset)
    {
        // Both parts are required. An unavailable inset is passed as the Unavailable instance,
        // never as null.
        Observation = observation ?? throw new ArgumentNullException(nameof(observation));
        RawInset = rawInset ?? throw new ArgumentNullException(nameof(rawInset));
    }

    internal WorkAreaScreenObservation Observation { get; }
    internal WorkAreaRawInsetResolution RawInset { get; }
    internal string ScreenIdentity => Observation.ScreenIdentity;

    internal static ResolvedWorkAreaScreenObservation Unavailable(
        WorkAreaScreenObservation observation) =>
        new(observation, WorkAreaRawInsetResolution.Unavailable);
}

/// <summary>
/// macOS policy owner. Any non-eligible or cross-platform capability snapshot is
/// distinct from an actual eligible zero raw inset.
/// </summary>
internal sealed class MacOsWorkAreaRawInsetPolicy : IWorkAreaRawInsetPolicy
{
    private readonly bool _isMacOs;

    internal MacOsWorkAreaRawInsetPolicy(Func<bool>? isMacOs = null)
    {
        // The platform check runs once, here, and its result is cached. By default it asks
        // OperatingSystem.IsMacOS, and a delegate can be supplied to override it.
        _isMacOs = (isMacOs ?? (() => OperatingSystem.IsMacOS()))();
    }

    public WorkAreaRawInsetResolution Resolve(
        WorkAreaScreenObservation observation,
        DockOverlayCapabilitySnapshot capability)
    {
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentNullException.ThrowIfNull(capability);

        // If either condition fails, the result is Unavailable rather than an eligible zero.
        if (!_isMacOs || !capability.IsEligible)
            return WorkAreaRawInsetResolution.Unavailable;

        // The inset is the gap between the screen bottom and the working-area bottom. For example,
        // 1080 - 1000 gives 80. The checked subtraction throws on int overflow.
        var raw = checked(
            observation.Bounds.Bottom - observation.WorkingArea.Bottom);

        // Any negative difference is clamped to an eligible zero.
        return new WorkAreaRawInsetResolution(Math.Max(0, raw), isProjectionEligible: true);
    }
}
