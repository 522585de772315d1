/*
 * Models a character's docking posture as a closed set of immutable records: an abstract base that
 * holds a kind tag, and four sealed variants for free, landing pending, seated and failure
 * position hold. The three non-free variants carry the same landing attempt key, non-drag landing
 * plan and grounding clamp context, and differ only in what their window snapshot is named.
 * Callers can branch on Kind or on the concrete type. Hand-written Deconstruct methods support
 * positional patterns, because none of these records uses a primary constructor.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking
{
#pragma warning disable MA0013, MA0048
/// <summary>
/// As a record, equality also compares the runtime type, so a seated state and a landing-pending
/// state with identical fields are never equal.
/// </summary>
public abstract record CharacterPostureDockingState
{
#pragma warning restore MA0013, MA0048
    protected CharacterPostureDockingState(CharacterPostureDockingStateKind Kind)
    {
        this.Kind = Kind;
    }

    /// <summary>
    /// Each subclass passes its own fixed value to the base constructor, so a switch on Kind can
    /// select the variant without type tests.
    /// </summary>
    public CharacterPostureDockingStateKind Kind { get; init; }

    /// <summary>
    /// Enables a one-element positional pattern on Kind. Subclasses inherit it next to their
    /// four-element overload, and the compiler picks between them by the number of elements in the
    /// pattern.
    /// </summary>
    public void Deconstruct(out CharacterPostureDockingStateKind Kind)
    {
        Kind = this.Kind;
    }
}

#pragma warning disable MA0013, MA0048
/// <summary>
/// Carries no landing data; its only state is the Free kind.
/// </summary>
public sealed record FreePostureDockingState : CharacterPostureDockingState
{
#pragma warning restore MA0013, MA0048
    public FreePostureDockingState()
        : base(CharacterPostureDockingStateKind.Free)
    {
    }
}

#pragma warning disable MA0013, MA0048
/// <summary>
/// Holds the inputs of a landing attempt together with the window snapshot it snapped to.
/// </summary>
public sealed record LandingPendingPostureDockingState : CharacterPostureDockingState
{
#pragma warning restore MA0013, MA0048
    public LandingPendingPostureDockingState(
        LandingAttemptKey LandingAttemptKey,
        NonDragLandingPlan LandingPlan,
        GroundingClampContext ClampContext,
        DockingWindowGeometrySnapshot SnappedWindow)
        : base(CharacterPostureDockingStateKind.LandingPending)
    {
        this.LandingAttemptKey = LandingAttemptKey;
        this.LandingPlan = LandingPlan;
        this.ClampContext = ClampContext;
        this.SnappedWindow = SnappedWindow;
    }

    public LandingAttemptKey LandingAttemptKey { get; init; }

    public NonDragLandingPlan LandingPlan { get; init; }

    public GroundingClampContext ClampContext { get; init; }

    public DockingWindowGeometrySnapshot SnappedWindow { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so a positional pattern reads the fields
    /// in the order the state was built.
    /// </summary>
    public void Deconstruct(
        out LandingAttemptKey LandingAttemptKey,
        out NonDragLandingPlan LandingPlan,
        out GroundingClampContext ClampContext,
        out DockingWindowGeometrySnapshot SnappedWindow)
    {
        LandingAttemptKey = this.LandingAttemptKey;
        LandingPlan = this.LandingPlan;
        ClampContext = this.ClampContext;
        SnappedWindow = this.SnappedWindow;
    }
}

#pragma warning disable MA0013, MA0048
/// <summary>
/// Has the same four pieces as the landing-pending state, with the window stored as SeatedWindow.
/// </summary>
public sealed record SeatedPostureDockingState : CharacterPostureDockingState
{
#pragma warning restore MA0013, MA0048
    public SeatedPostureDockingState(
        LandingAttemptKey LandingAttemptKey,
        NonDragLandingPlan LandingPlan,
        GroundingClampContext ClampContext,
        DockingWindowGeometrySnapshot SeatedWindow)
        : base(CharacterPostureDockingStateKind.Seated)
    {
        this.LandingAttemptKey = LandingAttemptKey;
        this.LandingPlan = LandingPlan;
        this.ClampContext = ClampContext;
        this.SeatedWindow = SeatedWindow;
    }

    public LandingAttemptKey LandingAttemptKey { get; init; }

    public NonDragLandingPlan LandingPlan { get; init; }

    public GroundingClampContext ClampContext { get; init; }

    public DockingWindowGeometrySnapshot SeatedWindow { get; init; }

    public void Deconstruct(
        out LandingAttemptKey LandingAttemptKey,
        out NonDragLandingPlan LandingPlan,
        out GroundingClampContext ClampContext,
        out DockingWindowGeometrySnapshot SeatedWindow)
    {
        LandingAttemptKey = this.LandingAttemptKey;
        LandingPlan = this.LandingPlan;
        ClampContext = this.ClampContext;
        SeatedWindow = this.SeatedWindow;
    }
}

#pragma warning disable MA0013, MA0048
/// <summary>
/// Has the same shape again, with the window named BoundWindow under the FailurePositionHold kind.
/// </summary>
public sealed record FailurePositionHoldPostureDockingState : CharacterPostureDockingState
{
#pragma warning restore MA0013, MA0048
    public FailurePositionHoldPostureDockingState(
        LandingAttemptKey LandingAttemptKey,
        NonDragLandingPlan LandingPlan,
        GroundingClampContext ClampContext,
        DockingWindowGeometrySnapshot BoundWindow)
        : base(CharacterPostureDockingStateKind.FailurePositionHold)
    {
        this.LandingAttemptKey = LandingAttemptKey;
        this.LandingPlan = LandingPlan;
        this.ClampContext = ClampContext;
        this.BoundWindow = BoundWindow;
    }

    public LandingAttemptKey LandingAttemptKey { get; init; }

    public NonDragLandingPlan LandingPlan { get; init; }

    public GroundingClampContext ClampContext { get; init; }

    public DockingWindowGeometrySnapshot BoundWindow { get; init; }

    public void Deconstruct(
        out LandingAttemptKey LandingAttemptKey,
        out NonDragLandingPlan LandingPlan,
        out GroundingClampContext ClampContext,
        out DockingWindowGeometrySnapshot BoundWindow)
    {
        LandingAttemptKey = this.LandingAttemptKey;
        LandingPlan = this.LandingPlan;
        ClampContext = this.ClampContext;
        BoundWindow = this.BoundWindow;
    }
}
}
