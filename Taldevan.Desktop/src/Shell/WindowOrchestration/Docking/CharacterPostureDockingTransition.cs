namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>Exactly one authorized posture/docking transition outcome.</summary>
public enum CharacterPostureDockingTransitionOutcome
{
    ReleaseSettle,
    CommitPending,
    ProvisionalSnapAuthorized,
    PreDragRestore,
    Standing,
    RestoreReDrag,
    ReleaseAnywhereReDrag,
    /// <summary>
    /// Issued while the safe stage has not yet confirmed the ground candidate is still current.
    /// </summary>
    SafeStageAwaitingCandidateConfirmation,
    OccupiedRelocationAuthorized,
    Refusal,
    IgnoredInternalOrigin,
    IgnoredStaleOperation,
    IgnoredStaleProjection,
    StateMaintained,
    NormalizedFree,
    CandidateProjectionRequested,
    CandidateProjectionIssueFailed,
    LandingPrepared,
    ProvisionalLandingAccepted,
    Seated,
    LandingFailed,
    ReDragEntered,
    StandingConvergencePending,
    SafeStagePending,
    SafeStageIssueFailed,
    SafeStageProjectionReady
}

/// <summary>Context for an authorized or rejected posture/docking transition.</summary>
public sealed record CharacterPostureDockingTransition
{
    /// <summary>
    /// Only a provisional snap has its optional arguments cross-checked; for other outcomes any
    /// combination of the remaining keys and plan is accepted as given.
    /// </summary>
    public CharacterPostureDockingTransition(
        CharacterPostureDockingTransitionOutcome outcome,
        long? projectionRevision = null,
        NonDragLandingPlan? landingPlan = null,
        GroundingCandidateProjectionKey? candidateProjectionKey = null,
        GroundingSafeStageProjectionKey? safeStageProjectionKey = null,
        GroundingStandingConvergenceKey? standingConvergenceKey = null,
        ProvisionalSnapAuthorization? provisionalSnapAuthorization = null)
    {
        // Casts can produce enum values outside the declared set; rejecting them keeps Outcome one
        // of the listed cases.
        if (!Enum.IsDefined(outcome))
        {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }

        // Both keys validate themselves before the outcome rules run, so a malformed key fails
        // even on outcomes that would otherwise ignore it.
        standingConvergenceKey?.Validate();
        provisionalSnapAuthorization?.Validate();
        if (outcome == CharacterPostureDockingTransitionOutcome.ProvisionalSnapAuthorized)
        {
            // A provisional snap must match the exact candidate it was authorized for and land the
            // same window at the same point; a mismatch in any of the three throws instead of
            // producing a partial transition.
            if (provisionalSnapAuthorization is null
                || landingPlan is null
                || candidateProjectionKey != provisionalSnapAuthorization.OperationKey.CandidateProjectionKey
                || provisionalSnapAuthorization.SourceWindow != landingPlan.Window
                || provisionalSnapAuthorization.TargetPosition != landingPlan.SnapWindowPosition)
            {
                throw new ArgumentException(
                    "A provisional snap authorization transition requires its exact candidate and landing plan.",
                    nameof(provisionalSnapAuthorization));
            }
        }
        else if (provisionalSnapAuthorization is not null)
        {
            // Every other outcome must leave the authorization null, so a consumer can treat a
            // non-null authorization as proof of a provisional snap.
            throw new ArgumentException(
                "Only a provisional snap authorization transition may carry an authorization.",
                nameof(provisionalSnapAuthorization));
        }

        Outcome = outcome;
        ProjectionRevision = projectionRevision;
        LandingPlan = landingPlan;
        CandidateProjectionKey = candidateProjectionKey;
        SafeStageProjectionKey = safeStageProjectionKey;
        StandingConvergenceKey = standingConvergenceKey;
        ProvisionalSnapAuthorization = provisionalSnapAuthorization;
    }

    public CharacterPostureDockingTransitionOutcome Outcome { get; }

    /// <summary>
    /// Acknowledged stage projection revision observed during ground grounding. Terminal pre-drag
    /// restore requires an expected revision; standing and live—but unconfirmed—re-drag may omit it
    /// while completing the stronger geometry proof.
    /// </summary>
    public long? ProjectionRevision { get; }

    /// <summary>Exact surface and snap point for a concrete non-drag landing outcome.</summary>
    public NonDragLandingPlan? LandingPlan { get; }

    /// <summary>Exact immutable candidate projection a mutation consumer must rebind and check.</summary>
    public GroundingCandidateProjectionKey? CandidateProjectionKey { get; }

    /// <summary>Exact safe projection authorizing window/collider/render/state/return mutation.</summary>
    public GroundingSafeStageProjectionKey? SafeStageProjectionKey { get; }

    /// <summary>Exact prior geometry/surface/neighbor convergence triple for terminal standing.</summary>
    public GroundingStandingConvergenceKey? StandingConvergenceKey { get; }

    /// <summary>Exact same-candidate and same-target-epoch provisional-snap authorization.</summary>
    public ProvisionalSnapAuthorization? ProvisionalSnapAuthorization { get; }
}
