namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Identifies the desktop surface a snap decision hits: either a screen's
/// work area or the top edge of a window.
/// </summary>
public abstract record SurfaceIdentity
{
    /// <summary>
    /// The private constructor means only the nested WorkArea and WindowTopEdge can derive, so the
    /// set of surface kinds stays closed.
    /// </summary>
    private SurfaceIdentity()
    {
    }

    private static string NormalizeIdentity(string value, string parameterName)
    {
        // Null, empty or whitespace-only values are rejected. Otherwise surrounding whitespace is
        // trimmed, so " a " and "a" compare equal under record equality.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value.Trim();
    }

    private static long RequireNonNegative(long value, string parameterName)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return value;
    }

    public sealed record WorkArea : SurfaceIdentity
    {
        /// <summary>
        /// Record equality covers the screen identity and the topology generation, so the same
        /// screen under a newer generation counts as a different surface.
        /// </summary>
        public WorkArea(string screenIdentity, long screenTopologyGeneration)
        {
            ScreenIdentity = NormalizeIdentity(screenIdentity, nameof(screenIdentity));
            ScreenTopologyGeneration = RequireNonNegative(
                screenTopologyGeneration,
                nameof(screenTopologyGeneration));
        }

        public string ScreenIdentity { get; }
        public long ScreenTopologyGeneration { get; }
    }

    /// <summary>
    /// The top edge of a native window, identified by its provider kind,
    /// native window id, provider instance generation and incarnation.
    /// </summary>
    public sealed record WindowTopEdge : SurfaceIdentity
    {
        /// <summary>
        /// All four parts take part in equality, so a reopened native window with a new incarnation
        /// does not match its earlier surface.
        /// </summary>
        public WindowTopEdge(
            string providerKind,
            string nativeWindowId,
            long providerInstanceGeneration,
            long incarnation)
        {
            ProviderKind = NormalizeIdentity(providerKind, nameof(providerKind));
            NativeWindowId = NormalizeIdentity(nativeWindowId, nameof(nativeWindowId));
            ProviderInstanceGeneration = RequireNonNegative(
                providerInstanceGeneration,
                nameof(providerInstanceGeneration));
            Incarnation = RequireNonNegative(incarnation, nameof(incarnation));
        }

        public string ProviderKind { get; }
        public string NativeWindowId { get; }
        public long ProviderInstanceGeneration { get; }
        public long Incarnation { get; }
    }
}

/// <summary>
/// One candidate attachment plane in physical pixels: a y-plane on a screen
/// spanning from XStartPhysical to XEndPhysical, with the geometry revision
/// it was observed under.
/// </summary>
public sealed record SitSurfaceSnapshot
{
    public SitSurfaceSnapshot(
        SurfaceIdentity identity,
        long geometryRevision,
        string screenIdentity,
        int yPhysical,
        int xStartPhysical,
        int xEndPhysical)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // The screen identity is trimmed like the SurfaceIdentity strings, so equality ignores
        // surrounding whitespace.
        ArgumentException.ThrowIfNullOrWhiteSpace(screenIdentity);
        if (geometryRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(geometryRevision));
        }

        // Equal start and end are accepted, so a zero-width span, for example 100 to 100, is
        // valid; only a reversed span throws.
        if (xStartPhysical > xEndPhysical)
        {
            throw new ArgumentOutOfRangeException(nameof(xStartPhysical));
        }

        Identity = identity;
        GeometryRevision = geometryRevision;
        ScreenIdentity = screenIdentity.Trim();
        // The y and x values have no range check, so negative coordinates are accepted.
        YPhysical = yPhysical;
        XStartPhysical = xStartPhysical;
        XEndPhysical = xEndPhysical;
    }

    public SurfaceIdentity Identity { get; }
    public long GeometryRevision { get; }
    public string ScreenIdentity { get; }
    public int YPhysical { get; }
    public int XStartPhysical { get; }
    public int XEndPhysical { get; }
}

/// <summary>
/// A SitSurfaceSnapshot plus the stacking revision it was observed under and
/// its front-to-back position.
/// </summary>
public sealed record DockingSitSurfaceCandidate
{
    public DockingSitSurfaceCandidate(
        SitSurfaceSnapshot surface,
        long orderingRevision,
        int frontToBackIndex)
    {
        ArgumentNullException.ThrowIfNull(surface);
        if (orderingRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(orderingRevision));
        }

        // An index of 0 is accepted and presumably marks the frontmost candidate. The index is not
        // checked against the other candidates, so duplicates are possible.
        if (frontToBackIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frontToBackIndex));
        }

        Surface = surface;
        OrderingRevision = orderingRevision;
        FrontToBackIndex = frontToBackIndex;
    }

    public SitSurfaceSnapshot Surface { get; }
    public long OrderingRevision { get; }
    public int FrontToBackIndex { get; }
}
