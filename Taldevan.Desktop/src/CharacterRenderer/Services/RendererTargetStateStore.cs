/*
 * Tracks which owner holds each of the Desktop, Preview and Wizard renderer targets through a
 * generation-stamped lease, together with the durable desired state that owner has built up.
 * Mutators that take a lease compare it with the target's stored generation and active flag, so a
 * caller holding a lease from before a deactivation gets a stale outcome and changes nothing.
 * Permission for normal motion and for Preview calibration is handed out as tokens stamped with
 * revision counters; transitions that change what may run bump those counters, so earlier tokens
 * stop validating. Preview also carries a mode, an issuance state with a suspension reason, and an
 * expected resident context that proofs must match before Preview becomes ready.
 * TryCreateBootstrapPlan turns an active target's desired state into an ordered list of steps.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>
/// Serialized desired state and owner-lease authority for Desktop, Preview, and
/// Wizard renderer targets.
/// </summary>
public sealed class RendererTargetStateStore
{
    /// <summary>
    /// One mutable entry per target, changed in place. Desktop starts active at generation 1 with
    /// an empty seed; Preview and Wizard start inactive at generation 0 with no desired state.
    /// GetTarget throws for any target value missing here.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, TargetOwnerState> _targets =
        new()
        {
            [CharacterRendererTarget.Desktop] = TargetOwnerState.CreateDesktop(),
            [CharacterRendererTarget.Preview] = TargetOwnerState.CreateInactive(
                CharacterRendererTarget.Preview),
            [CharacterRendererTarget.Wizard] = TargetOwnerState.CreateInactive(
                CharacterRendererTarget.Wizard)
        };

    /// <summary>
    /// Preview's mode: Inactive until ActivatePreviewOwner runs, then PreviewNormal or
    /// PreviewCalibration. Normal motion needs PreviewNormal and calibration needs
    /// PreviewCalibration, so the two never issue at the same time.
    /// </summary>
    private PreviewOwnerState _previewOwnerState = PreviewOwnerState.Inactive;
    /// <summary>
    /// The lease, endpoint lifecycle generation and model identity that a resident-context proof
    /// must match. While it is null no proof matches, so MarkPreviewReady, RestorePreviewNormal and
    /// BeginPreviewCalibration all return MismatchedResidentContext until an expectation is
    /// registered again.
    /// </summary>
    private PreviewResidentContextExpectation? _previewResidentContextExpectation;
    /// <summary>
    /// Ready or Suspended with a reason. The TransportReset reason is sticky: registration,
    /// model-context-pending and no-matching-resident transitions leave it in place, and only
    /// activation, page leave or a proof-matched MarkPreviewReady, RestorePreviewNormal or
    /// BeginPreviewCalibration replace it.
    /// </summary>
    private PreviewIssuanceState _previewIssuanceState = PreviewIssuanceState.Suspended(PreviewIssuanceSuspensionReason.OwnerInactive);
    /// <summary>
    /// Only Desktop and Preview have revisions; Wizard has no key. A token stamped at revision 3
    /// fails once any invalidation moves the value to 4, even if every other motion condition later
    /// becomes true again, so callers must capture a new token.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, long> _normalMotionIssuanceRevisions =
        // The Desktop baseline lease is active from the start of process orchestration.
        new()
        {
            [CharacterRendererTarget.Desktop] = 1,
            [CharacterRendererTarget.Preview] = 1
        };
    /// <summary>
    /// A single counter is enough because only the Preview target issues calibration tokens.
    /// </summary>
    private long _previewCalibrationIssuanceRevision = 1;
    /// <summary>
    /// A nesting count per target. Two SuspendNormalMotionIssuance calls followed by one
    /// ResumeNormalMotionIssuance leave the count at 1, so motion stays blocked until the second
    /// resume.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, int> _genericNormalMotionSuspensionCounts =
        new()
        {
            [CharacterRendererTarget.Desktop] = 0,
            [CharacterRendererTarget.Preview] = 0
        };
    /// <summary>
    /// Set membership rather than a count, so any number of model-recovery suspensions are undone
    /// by a single resume.
    /// </summary>
    private readonly HashSet<CharacterRendererTarget> _modelRecoveryNormalMotionSuspensions = new();

    /// <summary>
    /// Combines Preview's current generation with its mode and issuance state into one value for
    /// readers.
    /// </summary>
    public PreviewOwnerSnapshot PreviewOwner
    {
        get
        {
            TargetOwnerState target = _targets[CharacterRendererTarget.Preview];
            return new PreviewOwnerSnapshot(target.Generation, _previewOwnerState, _previewIssuanceState);
        }
    }

    /// <summary>
    /// No method in this class deactivates Desktop, and ActivateOwner refuses it, so this lease
    /// always carries generation 1 and GetActiveLease does not throw here.
    /// </summary>
    public RendererOwnerLease DesktopOwnerLease => _targets[CharacterRendererTarget.Desktop].GetActiveLease();

    public RendererOwnerSnapshot GetOwnerSnapshot(CharacterRendererTarget target)
    {
        TargetOwnerState state = GetTarget(target);
        return new RendererOwnerSnapshot(target, state.Generation, state.IsActive);
    }

    public bool IsOwnerActive(CharacterRendererTarget target)
    {
        return GetTarget(target).IsActive;
    }

    /// <summary>
    /// The lease returned is valid only until the target is next deactivated or reactivated, after
    /// which lease-checked calls report it as stale.
    /// </summary>
    public bool TryGetActiveLease(CharacterRendererTarget target, out RendererOwnerLease ownerLease)
    {
        TargetOwnerState state = GetTarget(target);
        if (!state.IsActive)
        {
            ownerLease = default;
            return false;
        }

        ownerLease = state.GetActiveLease();
        return true;
    }

    /// <summary>
    /// ActivateOwner throws if Preview is already active, so this must alternate with
    /// DeactivatePreviewOwnerForPageLeave. Both revisions are bumped and both suspension kinds
    /// cleared, so nothing from a previous owner carries over. Preview then starts suspended as
    /// ModelContextPending and issues no motion until an expectation is registered and a matching
    /// proof marks it ready.
    /// </summary>
    public RendererOwnerLease ActivatePreviewOwner(DurableRendererDesiredStateSeed? seed = null)
    {
        RendererOwnerLease ownerLease = ActivateOwner(CharacterRendererTarget.Preview, seed);
        InvalidateNormalMotionIssuance(CharacterRendererTarget.Preview);
        InvalidatePreviewCalibrationIssuance();
        _genericNormalMotionSuspensionCounts[CharacterRendererTarget.Preview] = 0;
        _modelRecoveryNormalMotionSuspensions.Remove(CharacterRendererTarget.Preview);
        _previewResidentContextExpectation = null;
        _previewOwnerState = PreviewOwnerState.PreviewNormal;
        _previewIssuanceState = PreviewIssuanceState.Suspended(PreviewIssuanceSuspensionReason.ModelContextPending);
        return ownerLease;
    }

    /// <summary>
    /// Argument checks throw before the lease is examined; a stale lease returns without touching
    /// any state.
    /// </summary>
    public RendererOwnerMutationOutcome RegisterPreviewResidentContextExpectation(RendererOwnerLease ownerLease, long endpointLifecycleGeneration, ModelIntentIdentity identity)
    {
        if (endpointLifecycleGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(endpointLifecycleGeneration));
        }

        ArgumentNullException.ThrowIfNull(identity);

        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        var expectation = new PreviewResidentContextExpectation(ownerLease, endpointLifecycleGeneration, identity);
        // Re-registering the same context, with the same lease, endpoint generation and
        // correlating identity, keeps outstanding tokens valid; any difference bumps both
        // revisions.
        bool sameExpectedResident = _previewResidentContextExpectation is { } current
            && current.OwnerLease == ownerLease
            && current.EndpointLifecycleGeneration == endpointLifecycleGeneration
            && ModelIntentAliasesCorrelate(current.Identity, identity);
        if (!sameExpectedResident)
        {
            InvalidateNormalMotionIssuance(CharacterRendererTarget.Preview);
            InvalidatePreviewCalibrationIssuance();
        }

        _previewResidentContextExpectation = expectation;
        // Example: Ready with the same context stays Ready; Ready with a new endpoint generation
        // drops to ModelContextPending; Suspended with NoMatchingResident and the same context
        // also becomes ModelContextPending; TransportReset is never overwritten here.
        if (_previewIssuanceState is not PreviewIssuanceState.SuspendedState { Reason: PreviewIssuanceSuspensionReason.TransportReset }
            && (!sameExpectedResident || _previewIssuanceState is not PreviewIssuanceState.ReadyState))
        {
            _previewIssuanceState = PreviewIssuanceState.Suspended(PreviewIssuanceSuspensionReason.ModelContextPending);
        }

        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Clearing the expectation makes every proof mismatch until a new registration. The owner mode
    /// is left unchanged, so a calibration session stays in calibration mode while suspended.
    /// </summary>
    public RendererOwnerMutationOutcome SuspendPreviewForModelContextPending(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        InvalidateNormalMotionIssuance(CharacterRendererTarget.Preview);
        InvalidatePreviewCalibrationIssuance();
        _previewResidentContextExpectation = null;
        if (_previewIssuanceState is not PreviewIssuanceState.SuspendedState { Reason: PreviewIssuanceSuspensionReason.TransportReset })
        {
            _previewIssuanceState = PreviewIssuanceState.Suspended(PreviewIssuanceSuspensionReason.ModelContextPending);
        }

        return RendererOwnerMutationOutcome.Applied;
    }

    public RendererOwnerMutationOutcome DeactivatePreviewOwnerForPageLeave(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        InvalidateNormalMotionIssuance(CharacterRendererTarget.Preview);
        InvalidatePreviewCalibrationIssuance();
        // Inactive Preview uses the existing no-owner precedence and does not
        // retain any superseded owner's generic or model-recovery suspension.
        _genericNormalMotionSuspensionCounts[CharacterRendererTarget.Preview] = 0;
        _modelRecoveryNormalMotionSuspensions.Remove(CharacterRendererTarget.Preview);
        // DeactivateOwner advances the generation and drops the desired state, so the caller's
        // lease and any token built from it fail from here on.
        DeactivateOwner(CharacterRendererTarget.Preview);
        _previewResidentContextExpectation = null;
        _previewOwnerState = PreviewOwnerState.Inactive;
        _previewIssuanceState = PreviewIssuanceState.Suspended(PreviewIssuanceSuspensionReason.OwnerInactive);
        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Throws if a Wizard owner is already open. Wizard has no motion or calibration counters, so
    /// nothing else needs resetting.
    /// </summary>
    public RendererOwnerLease OpenWizardOwner(DurableRendererDesiredStateSeed? seed = null)
    {
        return ActivateOwner(CharacterRendererTarget.Wizard, seed);
    }

    /// <summary>
    /// Closing only advances the generation and clears the desired state; a second close with the
    /// same lease returns StaleOwnerLease.
    /// </summary>
    public RendererOwnerMutationOutcome CloseWizardOwner(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Wizard))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        DeactivateOwner(CharacterRendererTarget.Wizard);
        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Entry requires a still-valid normal-motion token for the same lease, which implies Preview
    /// is in PreviewNormal, Ready and bound to this lease, plus a proof matching the registered
    /// expectation. Afterwards both revisions are bumped, so earlier normal-motion tokens fail, and
    /// calibration tokens must be captured after this call.
    /// </summary>
    public RendererOwnerMutationOutcome BeginPreviewCalibration(
        RendererOwnerLease ownerLease,
        RendererResidentContextProof proof,
        RendererNormalMotionIssuanceToken expectedNormalMotionIssuance)
    {
        ArgumentNullException.ThrowIfNull(proof);
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }
        // An outdated token is reported as MismatchedResidentContext, not as a stale lease.
        if (expectedNormalMotionIssuance.OwnerLease != ownerLease
            || !CanIssueNormalMotion(expectedNormalMotionIssuance)
            || !MatchesPreviewResidentContextExpectation(ownerLease, proof))
        {
            return RendererOwnerMutationOutcome.MismatchedResidentContext;
        }

        InvalidateNormalMotionIssuance(CharacterRendererTarget.Preview);
        InvalidatePreviewCalibrationIssuance();
        _previewOwnerState = PreviewOwnerState.PreviewCalibration;
        _previewIssuanceState = PreviewIssuanceState.Ready;
        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Does not check that calibration is in progress. Only the calibration revision is bumped:
    /// normal-motion tokens from before calibration were already invalidated by
    /// BeginPreviewCalibration, and none could be captured during it, so normal motion needs a
    /// fresh capture here.
    /// </summary>
    public RendererOwnerMutationOutcome RestorePreviewNormal(
        RendererOwnerLease ownerLease,
        RendererResidentContextProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }
        if (!MatchesPreviewResidentContextExpectation(ownerLease, proof))
        {
            return RendererOwnerMutationOutcome.MismatchedResidentContext;
        }

        InvalidatePreviewCalibrationIssuance();
        _previewOwnerState = PreviewOwnerState.PreviewNormal;
        _previewIssuanceState = PreviewIssuanceState.Ready;
        return RendererOwnerMutationOutcome.Applied;
    }

    public RendererOwnerMutationOutcome RestorePreviewNormalWithoutResidentContext(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        // An exact-context miss preserves an existing transport-reset reason so
        // a later absence diagnostic cannot weaken its motion gate. Any other
        // suspension upgrades to the positive no-matching-resident reason.
        bool transportResetSuspended = _previewIssuanceState is PreviewIssuanceState.SuspendedState suspended
            && suspended.Reason == PreviewIssuanceSuspensionReason.TransportReset;
        // Both revisions are bumped even when the transport-reset reason is kept, so no earlier
        // token survives an exact-context miss.
        InvalidateNormalMotionIssuance(CharacterRendererTarget.Preview);
        InvalidatePreviewCalibrationIssuance();
        _previewOwnerState = PreviewOwnerState.PreviewNormal;
        if (!transportResetSuspended)
        {
            _previewIssuanceState = PreviewIssuanceState.Suspended(PreviewIssuanceSuspensionReason.NoMatchingResident);
        }

        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Unlike SuspendPreviewForModelContextPending, this keeps the registered expectation.
    /// </summary>
    public RendererOwnerMutationOutcome RestorePreviewNormalPendingModelContext(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        // Under a transport reset only calibration issuance is invalidated and the reason kept;
        // normal motion is already refused because the issuance state is not Ready.
        if (_previewIssuanceState is PreviewIssuanceState.SuspendedState { Reason: PreviewIssuanceSuspensionReason.TransportReset })
        {
            InvalidatePreviewCalibrationIssuance();
            _previewOwnerState = PreviewOwnerState.PreviewNormal;
            return RendererOwnerMutationOutcome.Applied;
        }

        InvalidateNormalMotionIssuance(CharacterRendererTarget.Preview);
        InvalidatePreviewCalibrationIssuance();
        _previewOwnerState = PreviewOwnerState.PreviewNormal;
        _previewIssuanceState = PreviewIssuanceState.Suspended(PreviewIssuanceSuspensionReason.ModelContextPending);
        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Forces PreviewNormal and clears the expectation, so leaving this state needs a new
    /// registration followed by a proof-matched MarkPreviewReady, RestorePreviewNormal or
    /// BeginPreviewCalibration.
    /// </summary>
    public RendererOwnerMutationOutcome SuspendPreviewForTransportReset(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        InvalidateNormalMotionIssuance(CharacterRendererTarget.Preview);
        InvalidatePreviewCalibrationIssuance();
        _previewResidentContextExpectation = null;
        _previewOwnerState = PreviewOwnerState.PreviewNormal;
        _previewIssuanceState = PreviewIssuanceState.Suspended(PreviewIssuanceSuspensionReason.TransportReset);
        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Changes only the issuance state, not the mode, and bumps no revision. In calibration mode
    /// this re-enables calibration issuance; in normal mode it re-enables normal motion. A matched
    /// proof replaces any suspension reason, TransportReset included.
    /// </summary>
    public RendererOwnerMutationOutcome MarkPreviewReady(
        RendererOwnerLease ownerLease,
        RendererResidentContextProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }
        if (!MatchesPreviewResidentContextExpectation(ownerLease, proof))
        {
            return RendererOwnerMutationOutcome.MismatchedResidentContext;
        }

        _previewIssuanceState = PreviewIssuanceState.Ready;
        return RendererOwnerMutationOutcome.Applied;
    }

    public RendererOwnerMutationOutcome SuspendPreviewForNoMatchingResident(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        // A subset-compatible model confirmation may accompany zero converted
        // live residents. Explicit transport loss is the stronger continuing
        // suspension reason and is not rewritten by that absence diagnostic.
        bool transportResetSuspended = _previewIssuanceState is PreviewIssuanceState.SuspendedState { Reason: PreviewIssuanceSuspensionReason.TransportReset };
        // Both revisions are bumped even when the transport-reset reason is kept.
        InvalidateNormalMotionIssuance(CharacterRendererTarget.Preview);
        InvalidatePreviewCalibrationIssuance();
        _previewOwnerState = PreviewOwnerState.PreviewNormal;
        if (!transportResetSuspended)
        {
            _previewIssuanceState = PreviewIssuanceState.Suspended(PreviewIssuanceSuspensionReason.NoMatchingResident);
        }

        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// The token stamps the current revision and is checked later by the token overload, which also
    /// re-evaluates the live conditions.
    /// </summary>
    public bool TryCapturePreviewCalibrationIssuance(
        RendererOwnerLease ownerLease,
        out RendererPreviewCalibrationIssuanceToken token)
    {
        if (!CanIssuePreviewCalibration(ownerLease))
        {
            token = default;
            return false;
        }

        token = new RendererPreviewCalibrationIssuanceToken(ownerLease, _previewCalibrationIssuanceRevision);
        return true;
    }

    /// <summary>
    /// Example: a token stamped at revision 5 fails after RestorePreviewNormal moves the counter to
    /// 6, and keeps failing after a new BeginPreviewCalibration moves it to 7.
    /// </summary>
    public bool CanIssuePreviewCalibration(RendererPreviewCalibrationIssuanceToken token)
    {
        return token.Revision == _previewCalibrationIssuanceRevision
            && CanIssuePreviewCalibration(token.OwnerLease);
    }

    /// <summary>
    /// Checks run in order: live lease, the Wizard shortcut, suspensions, Preview readiness, then
    /// the Desktop default. The Wizard return comes before the dictionary lookups, which have no
    /// Wizard key and would otherwise throw.
    /// </summary>
    public bool CanIssueNormalMotion(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentActiveLease(ownerLease))
        {
            return false;
        }

        // Wizard is explicit setup/calibration UI rather than residual normal
        // Preview motion.
        if (ownerLease.Target == CharacterRendererTarget.Wizard)
        {
            return true;
        }

        // A close, stale reveal, load failure, or an unpaired inner close on a
        // reused WebView response suppresses ordinary motion until its caller
        // restores the specific owner precondition. Model recovery is tracked
        // semantically rather than by overloading this generic nesting count.
        if (_genericNormalMotionSuspensionCounts[ownerLease.Target] > 0
            || _modelRecoveryNormalMotionSuspensions.Contains(ownerLease.Target))
        {
            return false;
        }

        // Preview's normal-motion owner is explicitly ready, non-calibration,
        // and bound to the latest exact resident/model context.
        if (ownerLease.Target == CharacterRendererTarget.Preview
            && _previewOwnerState == PreviewOwnerState.PreviewNormal
            && _previewIssuanceState is PreviewIssuanceState.ReadyState
            && _previewResidentContextExpectation is { OwnerLease: var contextOwner }
            && contextOwner == ownerLease)
        {
            return true;
        }

        // Preview must hold an explicit ready context above.
        return ownerLease.Target == CharacterRendererTarget.Desktop;
    }

    /// <summary>
    /// Wizard is rejected here even though CanIssueNormalMotion allows it, because there is no
    /// Wizard revision to stamp.
    /// </summary>
    public bool TryCaptureNormalMotionIssuance(
        RendererOwnerLease ownerLease,
        out RendererNormalMotionIssuanceToken token)
    {
        if (ownerLease.Target is not (CharacterRendererTarget.Desktop or CharacterRendererTarget.Preview)
            || !CanIssueNormalMotion(ownerLease))
        {
            token = default;
            return false;
        }

        token = new RendererNormalMotionIssuanceToken(ownerLease, _normalMotionIssuanceRevisions[ownerLease.Target]);
        return true;
    }

    /// <summary>
    /// TryGetValue turns a Wizard token into false instead of a KeyNotFoundException.
    /// </summary>
    public bool CanIssueNormalMotion(RendererNormalMotionIssuanceToken token)
    {
        return _normalMotionIssuanceRevisions.TryGetValue(token.OwnerLease.Target, out long current)
            && token.Revision == current
            && CanIssueNormalMotion(token.OwnerLease);
    }

    /// <summary>
    /// Throws for Wizard, which has no revision.
    /// </summary>
    public long GetNormalMotionIssuanceRevision(CharacterRendererTarget target)
    {
        if (target is not (CharacterRendererTarget.Desktop or CharacterRendererTarget.Preview))
        {
            throw new ArgumentOutOfRangeException(nameof(target));
        }

        return _normalMotionIssuanceRevisions[target];
    }

    /// <summary>
    /// The target check throws before the lease check, so a Wizard lease throws even when stale.
    /// Bumping the revision invalidates outstanding tokens permanently; the checked add throws
    /// OverflowException instead of wrapping.
    /// </summary>
    public RendererOwnerMutationOutcome SuspendNormalMotionIssuance(RendererOwnerLease ownerLease)
    {
        ValidateNormalMotionOwner(ownerLease);
        if (!IsCurrentActiveLease(ownerLease))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        InvalidateNormalMotionIssuance(ownerLease.Target);
        _genericNormalMotionSuspensionCounts[ownerLease.Target] = checked(_genericNormalMotionSuspensionCounts[ownerLease.Target] + 1);
        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Does not bump the revision, so tokens captured before the matching suspend remain invalid
    /// and callers capture new ones. Extra resumes at zero are ignored instead of going negative.
    /// </summary>
    public RendererOwnerMutationOutcome ResumeNormalMotionIssuance(RendererOwnerLease ownerLease)
    {
        ValidateNormalMotionOwner(ownerLease);
        if (!IsCurrentActiveLease(ownerLease))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        if (_genericNormalMotionSuspensionCounts[ownerLease.Target] > 0)
        {
            _genericNormalMotionSuspensionCounts[ownerLease.Target]--;
        }

        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Adding an already present target is a no-op, so repeated model-recovery suspensions nest no
    /// deeper than one.
    /// </summary>
    public RendererOwnerMutationOutcome SuspendNormalMotionForModelRecovery(RendererOwnerLease ownerLease)
    {
        ValidateNormalMotionOwner(ownerLease);
        if (!IsCurrentActiveLease(ownerLease))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        InvalidateNormalMotionIssuance(ownerLease.Target);
        _modelRecoveryNormalMotionSuspensions.Add(ownerLease.Target);
        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Removing a target that is not suspended for model recovery is harmless and still returns
    /// Applied.
    /// </summary>
    public RendererOwnerMutationOutcome ResumeNormalMotionAfterModelRecovery(RendererOwnerLease ownerLease)
    {
        ValidateNormalMotionOwner(ownerLease);
        if (!IsCurrentActiveLease(ownerLease))
        {
            return RendererOwnerMutationOutcome.StaleOwnerLease;
        }

        _modelRecoveryNormalMotionSuspensions.Remove(ownerLease.Target);
        return RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Each durable setter validates its argument and then delegates to Update, which applies the
    /// transformation only for a current active lease.
    /// </summary>
    public DurableRendererStateUpdateOutcome SetDisplaySettings(
        RendererOwnerLease ownerLease,
        RendererDisplaySettingsSnapshot settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return Update(ownerLease, state => state.WithDisplaySettings(settings));
    }

    /// <summary>
    /// MoveArmed only validates the lease and records nothing; ClickThrough stores a stable
    /// interaction baseline with the topmost flag; every other mode throws.
    /// </summary>
    public DurableRendererStateUpdateOutcome ObserveInteraction(
        RendererOwnerLease ownerLease,
        WindowInteractionMode mode,
        bool forceTopmost)
    {
        if (mode == WindowInteractionMode.MoveArmed)
        {
            // Checked even though the mutation is ephemeral so that a stale
            // owner still cannot make a durable-state gesture attempt.
            bool isCurrentActiveOwner = IsCurrentActiveLease(ownerLease);
            return isCurrentActiveOwner
                ? DurableRendererStateUpdateOutcome.EphemeralNotRetained
                : DurableRendererStateUpdateOutcome.StaleOrInactiveOwner;
        }

        if (mode != WindowInteractionMode.ClickThrough)
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        var baseline = new StableRendererInteractionBaseline(forceTopmost);
        return Update(ownerLease, state => state.WithStableInteraction(baseline));
    }

    public DurableRendererStateUpdateOutcome SetAutoBlink(
        RendererOwnerLease ownerLease,
        RendererAutoBlinkDesiredState autoBlink)
    {
        ArgumentNullException.ThrowIfNull(autoBlink);
        return Update(ownerLease, state => state.WithAutoBlink(autoBlink));
    }

    public DurableRendererStateUpdateOutcome SetGazeDebug(RendererOwnerLease ownerLease, bool enabled)
    {
        return Update(ownerLease, state => state.WithGazeDebug(enabled));
    }

    public DurableRendererStateUpdateOutcome SetPettingSettings(
        RendererOwnerLease ownerLease,
        RendererPettingSettingsDesiredState settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return Update(ownerLease, state => state.WithPettingSettings(settings));
    }

    /// <summary>
    /// The target check throws before Update checks the lease, so a wrong-target lease throws even
    /// if stale, while a stale Preview lease returns StaleOrInactiveOwner.
    /// </summary>
    public DurableRendererStateUpdateOutcome SetPettingCalibrationPreview(
        RendererOwnerLease ownerLease,
        RendererPettingCalibrationPreviewDesiredState calibration)
    {
        ArgumentNullException.ThrowIfNull(calibration);
        if (ownerLease.Target != CharacterRendererTarget.Preview)
        {
            throw new ArgumentException(
                "Petting calibration preview requires the Preview owner lease.",
                nameof(ownerLease));
        }

        return Update(ownerLease, state => state.WithPettingCalibrationPreview(calibration));
    }

    public DurableRendererStateUpdateOutcome SetWizardOverlay(
        RendererOwnerLease ownerLease,
        RendererWizardOverlayDesiredState overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        if (ownerLease.Target != CharacterRendererTarget.Wizard)
        {
            throw new ArgumentException(
                "Wizard overlay requires the Wizard owner lease.",
                nameof(ownerLease));
        }

        return Update(ownerLease, state => state.WithWizardOverlay(overlay));
    }

    public DurableRendererStateUpdateOutcome SetPreviewPresentation(
        RendererOwnerLease ownerLease,
        RendererPreviewPresentationDesiredState presentation)
    {
        // PresentationId must be non-blank before the target or lease is checked.
        ArgumentNullException.ThrowIfNull(presentation);
        ArgumentException.ThrowIfNullOrWhiteSpace(presentation.PresentationId);
        if (ownerLease.Target != CharacterRendererTarget.Preview)
        {
            throw new ArgumentException(
                "Preview presentation requires the Preview owner lease.",
                nameof(ownerLease));
        }

        return Update(ownerLease, state => state.WithPreviewPresentation(presentation));
    }

    /// <summary>
    /// No lease is needed. Inactive targets hold null because both CreateInactive and
    /// DeactivateOwner clear the desired state.
    /// </summary>
    public bool TryGetDesiredState(
        CharacterRendererTarget target,
        out DurableRendererDesiredState? desiredState)
    {
        desiredState = GetTarget(target).DesiredState;
        return desiredState is not null;
    }

    /// <summary>
    /// Steps follow a fixed order. Example: Desktop with display settings and auto-blink set,
    /// includeFreshModelLoad true, gives Initialize, DisplaySettings, StableInteraction, AutoBlink,
    /// SafeStage with the Bottom anchor, then FreshLatestModelContext. Preview-only and Wizard-only
    /// fields are skipped for other targets even when present.
    /// </summary>
    public bool TryCreateBootstrapPlan(
        CharacterRendererTarget target,
        bool includeFreshModelLoad,
        out RendererBootstrapPlan? plan)
    {
        TargetOwnerState state = GetTarget(target);
        if (!state.IsActive || state.DesiredState is null)
        {
            plan = null;
            return false;
        }

        DurableRendererDesiredState desiredState = state.DesiredState;
        var steps = new List<RendererBootstrapStep>
        {
            new InitializeRendererBootstrapStep(target)
        };
        if (target == CharacterRendererTarget.Preview
            && desiredState.PreviewPresentation is not null)
        {
            steps.Add(new ApplyPreviewPresentationBootstrapStep(
                desiredState.PreviewPresentation));
        }
        if (desiredState.DisplaySettings is not null)
        {
            steps.Add(new ApplyDisplaySettingsBootstrapStep(
                desiredState.DisplaySettings));
        }
        // Added unconditionally, unlike the optional settings around it.
        steps.Add(new ApplyStableInteractionBootstrapStep(
            desiredState.StableInteractionBaseline));
        if (desiredState.AutoBlink is not null)
        {
            steps.Add(new ApplyAutoBlinkBootstrapStep(desiredState.AutoBlink));
        }
        // GazeDebugEnabled is nullable; a step is added for an explicit false as well as true, but
        // not when unset.
        if (desiredState.GazeDebugEnabled is { } enabled)
        {
            steps.Add(new ApplyGazeDebugBootstrapStep(enabled));
        }
        if (desiredState.PettingSettings is not null)
        {
            steps.Add(new ApplyPettingSettingsBootstrapStep(
                desiredState.PettingSettings));
        }
        if (target == CharacterRendererTarget.Preview
            && desiredState.PettingCalibrationPreview is { } petting)
        {
            steps.Add(new ApplyPettingCalibrationPreviewBootstrapStep(petting));
        }
        if (target == CharacterRendererTarget.Wizard
            && desiredState.WizardOverlay is not null)
        {
            steps.Add(new ApplyWizardOverlayBootstrapStep(desiredState.WizardOverlay));
        }
        // Desktop is given the Bottom anchor and the other targets the Center anchor. The safe
        // stage starts with no floor inset and no guide.
        steps.Add(new ApplySafeStageBootstrapStep(
            target == CharacterRendererTarget.Desktop
                ? StageGroundingAnchor.Bottom
                : StageGroundingAnchor.Center,
            FloorInsetPx: 0,
            ShowGuide: false));
        if (includeFreshModelLoad)
        {
            steps.Add(new FreshLatestModelContextBootstrapStep());
        }

        // The plan carries the lease for the current generation, so it goes stale with the next
        // deactivation.
        plan = new RendererBootstrapPlan(target, state.GetActiveLease(), steps);
        return true;
    }

    /// <summary>
    /// All validation happens before any field is written, so a throw leaves the target unchanged.
    /// A null seed becomes an empty one, and the stored desired state is bound to the new lease.
    /// </summary>
    private RendererOwnerLease ActivateOwner(
        CharacterRendererTarget target,
        DurableRendererDesiredStateSeed? seed)
    {
        TargetOwnerState state = GetTarget(target);
        if (target == CharacterRendererTarget.Desktop)
        {
            throw new InvalidOperationException("The Desktop owner is active for the app lifetime.");
        }
        if (state.IsActive)
        {
            throw new InvalidOperationException($"The {target} owner is already active.");
        }
        if (target != CharacterRendererTarget.Wizard
            && seed?.WizardOverlay is not null)
        {
            throw new ArgumentException(
                "Wizard overlay can only seed the Wizard owner.",
                nameof(seed));
        }
        if (target != CharacterRendererTarget.Preview
            && seed?.PreviewPresentation is not null)
        {
            throw new ArgumentException(
                "Preview presentation can only seed the Preview owner.",
                nameof(seed));
        }
        if (target != CharacterRendererTarget.Preview
            && seed?.PettingCalibrationPreview is not null)
        {
            throw new ArgumentException(
                "Petting calibration preview can only seed the Preview owner.",
                nameof(seed));
        }

        // Activation and deactivation both advance the generation with Next, which is what lets
        // IsCurrentActiveLease tell a lease from an earlier activation apart from the current one.
        RendererOwnerLeaseGeneration generation = state.Generation.Next();
        var ownerLease = new RendererOwnerLease(target, generation);
        var desiredState = new DurableRendererDesiredState(ownerLease, seed ?? new DurableRendererDesiredStateSeed());
        state.Generation = generation;
        state.IsActive = true;
        state.DesiredState = desiredState;
        return ownerLease;
    }

    private void DeactivateOwner(CharacterRendererTarget target)
    {
        TargetOwnerState state = GetTarget(target);
        state.Generation = state.Generation.Next();
        state.IsActive = false;
        state.DesiredState = null;
    }

    /// <summary>
    /// The null-forgiving access is backed by the lease check: every active target has a desired
    /// state, since CreateDesktop and ActivateOwner set it together with IsActive and
    /// DeactivateOwner clears both.
    /// </summary>
    private DurableRendererStateUpdateOutcome Update(
        RendererOwnerLease ownerLease,
        Func<DurableRendererDesiredState, DurableRendererDesiredState> update)
    {
        if (!IsCurrentActiveLease(ownerLease))
        {
            return DurableRendererStateUpdateOutcome.StaleOrInactiveOwner;
        }

        TargetOwnerState state = GetTarget(ownerLease.Target);
        state.DesiredState = update(state.DesiredState!);
        return DurableRendererStateUpdateOutcome.Applied;
    }

    private bool IsCurrentActiveLease(RendererOwnerLease ownerLease)
    {
        return IsCurrentActiveLease(ownerLease, ownerLease.Target);
    }

    /// <summary>
    /// The target is compared first, so a lease for another target never passes even if its
    /// generation number matches.
    /// </summary>
    private bool IsCurrentActiveLease(
        RendererOwnerLease ownerLease,
        CharacterRendererTarget expectedTarget)
    {
        if (ownerLease.Target != expectedTarget)
        {
            return false;
        }

        TargetOwnerState state = GetTarget(expectedTarget);
        return state.IsActive && state.Generation == ownerLease.Generation;
    }

    /// <summary>
    /// The proof carries a raw generation value, compared with the lease's Value, while the
    /// expectation stores the whole lease.
    /// </summary>
    private bool MatchesPreviewResidentContextExpectation(
        RendererOwnerLease ownerLease,
        RendererResidentContextProof proof)
    {
        return _previewResidentContextExpectation is { } expectation
            && expectation.OwnerLease == ownerLease
            && proof.OwnerLeaseGeneration == ownerLease.Generation.Value
            && proof.EndpointLifecycleGeneration == expectation.EndpointLifecycleGeneration
            && ModelIntentAliasesCorrelate(proof.Identity, expectation.Identity);
    }

    /// <summary>
    /// Checked arithmetic throws OverflowException instead of wrapping to a value an old token
    /// could match.
    /// </summary>
    private void InvalidateNormalMotionIssuance(CharacterRendererTarget target)
    {
        _normalMotionIssuanceRevisions[target] = checked(_normalMotionIssuanceRevisions[target] + 1);
    }

    /// <summary>
    /// Mirrors the Preview branch of CanIssueNormalMotion but requires calibration mode instead of
    /// normal mode; suspension counts are not consulted.
    /// </summary>
    private bool CanIssuePreviewCalibration(RendererOwnerLease ownerLease)
    {
        return IsCurrentActiveLease(ownerLease, CharacterRendererTarget.Preview)
            && _previewOwnerState == PreviewOwnerState.PreviewCalibration
            && _previewIssuanceState is PreviewIssuanceState.ReadyState
            && _previewResidentContextExpectation is { OwnerLease: var contextOwner }
            && contextOwner == ownerLease;
    }

    private void InvalidatePreviewCalibrationIssuance()
    {
        _previewCalibrationIssuanceRevision = checked(_previewCalibrationIssuanceRevision + 1);
    }

    /// <summary>
    /// Misuse with a Wizard lease throws instead of returning a stale outcome.
    /// </summary>
    private static void ValidateNormalMotionOwner(RendererOwnerLease ownerLease)
    {
        if (ownerLease.Target is not (CharacterRendererTarget.Desktop or CharacterRendererTarget.Preview))
        {
            throw new ArgumentException(
                "Normal motion issuance belongs to the Desktop or Preview target.",
                nameof(ownerLease));
        }
    }

    /// <summary>
    /// Example: if the proof carries an asset ID and the expectation has none, identities with the
    /// same character ID, revision and persistent path still correlate; two differing asset IDs do
    /// not.
    /// </summary>
    private static bool ModelIntentAliasesCorrelate(
        ModelIntentIdentity proofIdentity,
        ModelIntentIdentity expectedIdentity)
    {
        if (!string.Equals(proofIdentity.CharacterId, expectedIdentity.CharacterId, StringComparison.Ordinal)
            || proofIdentity.ModelIntentRevision != expectedIdentity.ModelIntentRevision
            || !proofIdentity.VrmIdentity.HasSamePersistentPath(expectedIdentity.VrmIdentity))
        {
            return false;
        }

        // Asset IDs are compared only when both sides carry one.
        if (proofIdentity.VrmIdentity.AssetId is { } proofAsset
            && expectedIdentity.VrmIdentity.AssetId is { } expectedAsset)
        {
            return proofAsset == expectedAsset;
        }

        return true;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for any enum value without an entry, including undefined
    /// numeric values.
    /// </summary>
    private TargetOwnerState GetTarget(CharacterRendererTarget target)
    {
        if (!_targets.TryGetValue(target, out TargetOwnerState? state))
        {
            throw new ArgumentOutOfRangeException(nameof(target));
        }

        return state;
    }

    /// <summary>
    /// Record equality is not used for matching; fields are compared one by one, and identities by
    /// alias correlation.
    /// </summary>
    private sealed record PreviewResidentContextExpectation(
        RendererOwnerLease OwnerLease,
        long EndpointLifecycleGeneration,
        ModelIntentIdentity Identity);

    /// <summary>
    /// Instances are stored in the dictionary and mutated in place, so the setters below are the
    /// only place lease generations and desired state change.
    /// </summary>
    private sealed class TargetOwnerState
    {
        private TargetOwnerState(
            CharacterRendererTarget target,
            RendererOwnerLeaseGeneration generation,
            bool isActive,
            DurableRendererDesiredState? desiredState)
        {
            Target = target;
            Generation = generation;
            IsActive = isActive;
            DesiredState = desiredState;
        }

        public CharacterRendererTarget Target { get; }

        public RendererOwnerLeaseGeneration Generation { get; set; }

        public bool IsActive { get; set; }

        public DurableRendererDesiredState? DesiredState { get; set; }

        /// <summary>
        /// Builds the lease from the current generation, so it equals any lease handed out since
        /// the last activation.
        /// </summary>
        public RendererOwnerLease GetActiveLease()
        {
            if (!IsActive)
            {
                throw new InvalidOperationException($"The {Target} owner is inactive.");
            }

            return new RendererOwnerLease(Target, Generation);
        }

        /// <summary>
        /// Desktop starts active at generation 1, and its desired state is bound to the same lease
        /// DesktopOwnerLease returns.
        /// </summary>
        public static TargetOwnerState CreateDesktop()
        {
            var generation = new RendererOwnerLeaseGeneration(1);
            var ownerLease = new RendererOwnerLease(CharacterRendererTarget.Desktop, generation);
            return new TargetOwnerState(
                CharacterRendererTarget.Desktop,
                generation,
                isActive: true,
                desiredState: new DurableRendererDesiredState(
                    ownerLease,
                    new DurableRendererDesiredStateSeed()));
        }

        /// <summary>
        /// Inactive targets start at generation 0 with no desired state; the first activation
        /// advances from there.
        /// </summary>
        public static TargetOwnerState CreateInactive(CharacterRendererTarget target)
        {
            return new TargetOwnerState(
                target,
                new RendererOwnerLeaseGeneration(0),
                isActive: false,
                desiredState: null);
        }
    }
}
