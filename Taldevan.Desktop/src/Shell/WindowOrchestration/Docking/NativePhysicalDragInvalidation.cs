using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Atomically owned monotonic physical-drag state revision.
/// </summary>
public readonly record struct PhysicalDragStateStamp
{
    /// <summary>
    /// Initializes an explicit positive state revision.
    /// </summary>
    public PhysicalDragStateStamp(long revision)
    {
        if (revision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }

        Revision = revision;
    }

    /// <summary>Monotonic positive revision.</summary>
    public long Revision { get; }

    /// <summary>Validates the revision invariant.</summary>
    public void Validate()
    {
        // Needed because a default instance skips the constructor and carries revision 0.
        if (Revision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Revision));
        }
    }
}

/// <summary>
/// One-call atomic physical-drag state capture; at most a monotonic read away from the returned values.
/// </summary>
public readonly record struct PhysicalDragStateSnapshot
{
    /// <summary>
    /// Initializes a coherent immutable snapshot.
    /// </summary>
    public PhysicalDragStateSnapshot(
        PhysicalDragStateStamp stateStamp,
        PhysicalDragPhase phase,
        PhysicalDragSession? activeSession)
    {
        Validate(stateStamp, phase, activeSession);
        StateStamp = stateStamp;
        Phase = phase;
        ActiveSession = activeSession;
    }

    /// <summary>Monotonic captured state revision.</summary>
    public PhysicalDragStateStamp StateStamp { get; }

    /// <summary>Captured initiation or active phase.</summary>
    public PhysicalDragPhase Phase { get; }

    /// <summary>Captured session exactly when physically active.</summary>
    public PhysicalDragSession? ActiveSession { get; }

    /// <summary>Validates revision, phase, and active-session invariants.</summary>
    public void Validate()
    {
        Validate(StateStamp, Phase, ActiveSession);
    }

    private static void Validate(
        PhysicalDragStateStamp stateStamp,
        PhysicalDragPhase phase,
        PhysicalDragSession? activeSession)
    {
        stateStamp.Validate();
        if (!Enum.IsDefined(phase))
        {
            throw new ArgumentOutOfRangeException(nameof(phase));
        }

        var physicallyActive = phase == PhysicalDragPhase.PhysicalDragActive;
        // Phase and session must agree both ways: active requires a session, and every other phase
        // must have none.
        if (physicallyActive != (activeSession is not null))
        {
            throw new ArgumentException(
                "Only a physically active drag phase may expose an active session.",
                nameof(activeSession));
        }

        activeSession?.Validate();
    }
}

internal readonly record struct NativePhysicalDragBeginResult(
    NativePhysicalDragBeginOutcome Outcome,
    long? DragSessionId)
{
    /// <summary>
    /// Only Accepted counts; SupersededAfterCommit still carries a session id because the
    /// physical drag had already begun.
    /// </summary>
    internal bool Accepted => Outcome == NativePhysicalDragBeginOutcome.Accepted;

    internal static NativePhysicalDragBeginResult RejectedBeforePhysicalCommit()
    {
        return new NativePhysicalDragBeginResult(
            NativePhysicalDragBeginOutcome.RejectedBeforePhysicalCommit,
            null);
    }

    internal static NativePhysicalDragBeginResult Committed(
        PhysicalDragSession session,
        bool accepted)
    {
        // Any committed result keeps the session id whether or not it was accepted, unlike the
        // rejected-before-commit case, which has none.
        return new NativePhysicalDragBeginResult(
            accepted
                ? NativePhysicalDragBeginOutcome.Accepted
                : NativePhysicalDragBeginOutcome.SupersededAfterCommit,
            session.DragSessionId);
    }
}
