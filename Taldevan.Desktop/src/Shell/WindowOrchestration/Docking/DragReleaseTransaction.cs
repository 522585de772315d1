/*
 * Defines the values used when a drag is released: a plan that either leaves the window standing
 * or lands it on a sit surface at a snapped window position, a two-part landing attempt key, a
 * start result that ties the outcome to a committed physical release and a completion key, and a
 * context that checks whether post-release work still applies. Each constructor checks its inputs
 * and throws on a broken rule, so a constructed instance already satisfies them.
 */
using Avalonia;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public abstract record DragReleasePlan
{
    protected DragReleasePlan(long dragSessionId)
    {
        // Session ids must be positive, so both zero and negative values throw here.
        if (dragSessionId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dragSessionId));
        }

        DragSessionId = dragSessionId;
    }

    public long DragSessionId { get; }
}

public sealed record StandingPlan : DragReleasePlan
{
    public StandingPlan(long dragSessionId)
        : base(dragSessionId)
    {
    }
}

public sealed record LandingPlan : DragReleasePlan
{
    public LandingPlan(
        long dragSessionId,
        SitSurfaceSnapshot surface,
        StageProjectionIdentity projection,
        PixelPoint snapWindowPosition)
        : base(dragSessionId)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // The projection is checked through its own Validate before it is stored.
        projection.Validate();
        Surface = surface;
        Projection = projection;
        SnapWindowPosition = snapWindowPosition;
    }

    public SitSurfaceSnapshot Surface { get; }

    public StageProjectionIdentity Projection { get; }

    public PixelPoint SnapWindowPosition { get; }
}

/// <summary>
/// Stable hierarchical attempt identity. A pointer generation may carry any number
/// of release revisions. The combined pair is the attempt key; the revision is not
/// a flat sibling of the generation.
/// </summary>
public readonly record struct LandingAttemptKey
{
    public LandingAttemptKey(
        long targetGeneration,
        long landingRevision)
    {
        // The checks live in ValidateCore so that Validate can rerun them. A default
        // LandingAttemptKey never passes through this constructor, and calling Validate on it
        // throws because its revision is 0.
        ValidateCore(targetGeneration, landingRevision);
        TargetGeneration = targetGeneration;
        LandingRevision = landingRevision;
    }

    public long TargetGeneration { get; }

    public long LandingRevision { get; }

    public void Validate()
    {
        ValidateCore(TargetGeneration, LandingRevision);
    }

    private static void ValidateCore(long targetGeneration, long landingRevision)
    {
        // The generation may be 0 but the revision must be at least 1: (0, 1) is accepted, while
        // (0, 0) and (-1, 1) throw.
        if (targetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetGeneration));
        }

        if (landingRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(landingRevision));
        }
    }
}

/// <summary>
/// Distinguishes whether the physical mouse-up has been committed to the native drag.
/// Only an accepted start may lead to a preRelease/completion sequence.
/// </summary>
public sealed record DragReleaseTransactionStartResult
{
    public DragReleaseTransactionStartResult(
        BeginDragCompletionOutcome outcome,
        bool physicalReleaseCommitted,
        DragCompletionKey? key = null)
    {
        if (!Enum.IsDefined(outcome))
        {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }

        // A key must be present exactly when the outcome is Accepted. An Accepted outcome without
        // a key throws, and so does any other outcome that carries a key.
        if ((outcome is BeginDragCompletionOutcome.Accepted) != key.HasValue)
        {
            throw new ArgumentException(
                "Only an accepted drag release transaction may expose a completion key.",
                nameof(key));
        }

        // Only the pair Accepted with an uncommitted release is refused. Other outcomes may report
        // either value of the flag.
        if (outcome is BeginDragCompletionOutcome.Accepted && !physicalReleaseCommitted)
        {
            throw new ArgumentException(
                "An accepted drag release transaction requires a committed physical release.",
                nameof(physicalReleaseCommitted));
        }

        Outcome = outcome;
        PhysicalReleaseCommitted = physicalReleaseCommitted;
        Key = key;
    }

    public BeginDragCompletionOutcome Outcome { get; }

    public bool PhysicalReleaseCommitted { get; }

    public DragCompletionKey? Key { get; }
}

internal sealed class DragReleasePostPhysicalReleaseContext
{
    /// <summary>
    /// Stored as a callback, so each IsCurrent call reads the state at call time rather than at
    /// construction.
    /// </summary>
    private readonly Func<bool> _isCurrent;

    internal DragReleasePostPhysicalReleaseContext(
        DragCompletionKey? expectedKey,
        Func<bool> isCurrent)
    {
        ExpectedKey = expectedKey;
        _isCurrent = isCurrent ?? throw new ArgumentNullException(nameof(isCurrent));
    }

    internal DragCompletionKey? ExpectedKey { get; }

    internal bool IsCurrent()
    {
        return _isCurrent();
    }
}
