/*
 * Defines the immutable value types for a physical drag: the session, the Body-side and
 * presentation views of its state, a composite ownership snapshot that checks all views agree on
 * the active session, a release authorization tied to one session and capture lease, the result of
 * preparing a release, and a key naming one drag completion. Most constructors validate their
 * inputs and throw on non-positive ids, negative generations, undefined enum values or
 * inconsistent pairings. An instance that passed its constructor therefore already keeps these
 * rules.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Body-side view of physical drag state: the phase, the tagged active session,
/// and whether a logical drag is active. Only the active physical-drag phase may
/// expose a tagged session.
/// </summary>
internal readonly record struct BodyPhysicalDragStateSnapshot : IEquatable<BodyPhysicalDragStateSnapshot>
{
    internal BodyPhysicalDragStateSnapshot(
        PhysicalDragPhase phase,
        PhysicalDragSession? taggedActiveSession,
        bool isLogicalDragActive)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no named member.
        if (!Enum.IsDefined(phase))
        {
            throw new ArgumentOutOfRangeException(nameof(phase));
        }

        // Comparing the two booleans makes the pairing strict. An active phase with no session
        // throws, and any other phase that carries a session also throws.
        if ((phase == PhysicalDragPhase.PhysicalDragActive) != taggedActiveSession.HasValue)
        {
            throw new ArgumentException(
                "Only an active Body physical-drag phase may expose a tagged active session.",
                nameof(taggedActiveSession));
        }

        Phase = phase;
        TaggedActiveSession = taggedActiveSession;
        IsLogicalDragActive = isLogicalDragActive;
    }

    internal PhysicalDragPhase Phase { get; }
    internal PhysicalDragSession? TaggedActiveSession { get; }
    internal bool IsLogicalDragActive { get; }
}

/// <summary>
/// The presentation view of the active drag session.
/// </summary>
internal readonly record struct PhysicalDragPresentationStateSnapshot(PhysicalDragSession? ActiveSession);

/// <summary>
/// Composite snapshot of physical, Body, and presentation state. Validation
/// requires a valid physical snapshot and the same active session in all three.
/// </summary>
internal readonly record struct PhysicalDragOwnershipSnapshot(
    PhysicalDragStateSnapshot Physical,
    BodyPhysicalDragStateSnapshot Body,
    PhysicalDragPresentationStateSnapshot Presentation)
{
    internal void Validate()
    {
        // The physical snapshot's own rules are checked first. The cross-check below only runs on
        // a physical snapshot that is valid by itself.
        Physical.Validate();

        // Nullable.Equals treats two nulls as equal, so having no active session in all three
        // views passes. When sessions are present, they are compared by the record's
        // field-by-field equality.
        if (!Nullable.Equals(Physical.ActiveSession, Body.TaggedActiveSession) ||
            !Nullable.Equals(Physical.ActiveSession, Presentation.ActiveSession))
        {
            throw new InvalidOperationException(
                "Physical, Body, and presentation must expose the same active drag session.");
        }
    }
}

public readonly record struct PhysicalDragSession
{
    public PhysicalDragSession(
        long dragSessionId,
        DragSource source,
        object captureOwner,
        long startedEndpointLifecycleGeneration)
    {
        Validate(dragSessionId, source, captureOwner, startedEndpointLifecycleGeneration);
        DragSessionId = dragSessionId;
        Source = source;
        CaptureOwner = captureOwner;
        StartedEndpointLifecycleGeneration = startedEndpointLifecycleGeneration;
    }

    public long DragSessionId { get; }
    public DragSource Source { get; }

    /// <summary>
    /// Opaque identity for the coordinator-owned pointer-capture lease.
    /// </summary>
    public object CaptureOwner { get; }
    public long StartedEndpointLifecycleGeneration { get; }

    /// <summary>
    /// A default instance of this struct skips the constructor, with id 0 and a null capture owner.
    /// This re-check lets holders catch such values.
    /// </summary>
    public void Validate()
    {
        Validate(DragSessionId, Source, CaptureOwner, StartedEndpointLifecycleGeneration);
    }

    private static void Validate(
        long dragSessionId,
        DragSource source,
        object captureOwner,
        long startedEndpointLifecycleGeneration)
    {
        // The id must be at least 1. Zero is rejected, so a default session never validates.
        if (dragSessionId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dragSessionId));
        }

        if (!Enum.IsDefined(source))
        {
            throw new ArgumentOutOfRangeException(nameof(source));
        }

        ArgumentNullException.ThrowIfNull(captureOwner);
        // Unlike the session id, a generation of 0 is accepted. Only negative values throw.
        if (startedEndpointLifecycleGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startedEndpointLifecycleGeneration));
        }
    }
}

/// <summary>
/// Opaque to callers and bound to one coordinator, state stamp, session,
/// endpoint generation, and explicit event kind. No public constructor exists.
/// </summary>
public readonly record struct PhysicalDragReleaseAuthorization
{
    /// <summary>
    /// The constructor is internal, so code outside the assembly cannot build an authorization. It
    /// can only receive one from this assembly.
    /// </summary>
    internal PhysicalDragReleaseAuthorization(
        object coordinatorOwner,
        PhysicalDragStateStamp expectedStateStamp,
        PhysicalDragSession session,
        IPhysicalDragCaptureLease captureLease,
        long endpointLifecycleGeneration,
        PhysicalDragReleaseSignal signal)
    {
        ArgumentNullException.ThrowIfNull(coordinatorOwner);
        expectedStateStamp.Validate();
        session.Validate();
        ArgumentNullException.ThrowIfNull(captureLease);
        // This is a reference-identity check. The lease must be the very object stored as the
        // session's CaptureOwner, and a distinct but equal object fails.
        if (!ReferenceEquals(session.CaptureOwner, captureLease))
        {
            throw new ArgumentException(
                "A physical drag release authorization must retain the session capture owner.",
                nameof(captureLease));
        }

        if (endpointLifecycleGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(endpointLifecycleGeneration));
        }

        if (!Enum.IsDefined(signal))
        {
            throw new ArgumentOutOfRangeException(nameof(signal));
        }

        // A NativeCaptureLost signal is accepted only for a DockNative session. Every other
        // defined signal is allowed for any source.
        if (signal == PhysicalDragReleaseSignal.NativeCaptureLost &&
            session.Source != DragSource.DockNative)
        {
            throw new ArgumentException(
                "Only a native drag may authorize release from a native capture-loss signal.",
                nameof(signal));
        }

        CoordinatorOwner = coordinatorOwner;
        ExpectedStateStamp = expectedStateStamp;
        Session = session;
        CaptureLease = captureLease;
        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        Signal = signal;
    }

    /// <summary>
    /// Kept internal so callers cannot read which coordinator issued the authorization. This
    /// identity stays opaque outside the assembly.
    /// </summary>
    internal object CoordinatorOwner { get; }
    public PhysicalDragStateStamp ExpectedStateStamp { get; }
    public PhysicalDragSession Session { get; }
    public IPhysicalDragCaptureLease CaptureLease { get; }
    public long EndpointLifecycleGeneration { get; }
    public PhysicalDragReleaseSignal Signal { get; }
}

/// <summary>
/// Outcome of preparing a physical drag release. A rejected result carries no
/// authorization.
/// </summary>
public sealed record PhysicalDragReleasePreparationResult
{
    private PhysicalDragReleasePreparationResult(
        PhysicalDragReleaseOutcome outcome,
        PhysicalDragReleaseAuthorization? authorization)
    {
        Outcome = outcome;
        Authorization = authorization;
    }

    public PhysicalDragReleaseOutcome Outcome { get; }
    public PhysicalDragReleaseAuthorization? Authorization { get; }

    /// <summary>
    /// The parameter is a non-nullable struct, so an Accepted result always carries an
    /// authorization.
    /// </summary>
    public static PhysicalDragReleasePreparationResult Accepted(PhysicalDragReleaseAuthorization authorization)
        => new(PhysicalDragReleaseOutcome.Accepted, authorization);

    public static PhysicalDragReleasePreparationResult Rejected(PhysicalDragReleaseOutcome outcome)
    {
        // Refusing Accepted here keeps the pairing one way: only Accepted has an authorization,
        // and every other outcome has none.
        if (outcome == PhysicalDragReleaseOutcome.Accepted)
        {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }

        return new PhysicalDragReleasePreparationResult(outcome, authorization: null);
    }
}

/// <summary>
/// Identifies one drag completion by session, target generation, and release epoch.
/// </summary>
public readonly record struct DragCompletionKey
{
    /// <summary>
    /// For example, (5, 0, 1) is valid, while (5, 0, 0) throws because the release epoch must be at
    /// least 1.
    /// </summary>
    public DragCompletionKey(long dragSessionId, long targetGeneration, long releaseEpoch)
    {
        if (dragSessionId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dragSessionId));
        }

        // A target generation of 0 is allowed, matching the non-negative endpoint generations
        // elsewhere in this file.
        if (targetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetGeneration));
        }

        if (releaseEpoch <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(releaseEpoch));
        }

        DragSessionId = dragSessionId;
        TargetGeneration = targetGeneration;
        ReleaseEpoch = releaseEpoch;
    }

    public long DragSessionId { get; }
    public long TargetGeneration { get; }
    public long ReleaseEpoch { get; }
}
