/*
 * Keeps, for each renderer target, the current desired model context and three revision counters,
 * all under one lock. Publish compares the incoming identity, load spec and motion source with the
 * current desired context. It raises only the revisions whose part changed, commits the result to
 * the target's state and then hands it to the runtime through UpdateDesired. A target with no
 * desired context (never published, or cleared) takes a path that raises all three revisions and
 * skips the correlation refresh. Passive identity hydration may first fill in a missing AssetId on
 * the current identity in place.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

using Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Owns each renderer target's current desired-model identity and its monotonic
/// model-intent, VRM-load and motion-source revisions.
/// </summary>
public sealed class RendererModelIntentPublisher
{
    /// <summary>
    /// Guards _targetStates and every state object, so each decide-commit-dispatch sequence in
    /// Publish runs without interleaving.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Entries are created on first publish and never removed; ClearTarget keeps the entry so its
    /// revision counters carry over to the next publish.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, TargetPublicationState> _targetStates = new();
    private readonly IRendererModelContextRuntime _runtime;

    public RendererModelIntentPublisher(IRendererModelContextRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        _runtime = runtime;
    }

    /// <summary>
    /// Applies the desired-model mutation through the carriage-refreshing
    /// runtime. Returns false when neither newer state nor a completed AssetId
    /// alias was published for this target.
    /// </summary>
    public bool Publish(
        RendererModelContextTransportCorrelation correlation,
        string characterId,
        VrmIdentity vrmIdentity,
        VrmLoadSpec loadSpec,
        RendererMotionSourceSnapshot? motionSource = null,
        RendererModelContextPublishCause publishCause = RendererModelContextPublishCause.ContinueCurrent)
    {
        ArgumentNullException.ThrowIfNull(vrmIdentity);
        ArgumentNullException.ThrowIfNull(loadSpec);
        // Enum.IsDefined rejects integer values cast to the enum that match no named member.
        if (!Enum.IsDefined(publishCause))
        {
            throw new ArgumentOutOfRangeException(nameof(publishCause));
        }

        // All per-target state is keyed by the lease's target, so correlations for the same target
        // share one state.
        var target = correlation.OwnerLease.Target;

        lock (_gate)
        {
            var state = GetOrCreateState(target);
            // This branch does not call RefreshTransportCorrelation, unlike the populated-state
            // path below.
            if (state.CurrentDesired is null)
            {
                return PublishAfterEmptyState(correlation, state, characterId, vrmIdentity, loadSpec, motionSource);
            }

            // The refresh runs before any state change, so a failed refresh throws with the
            // target's state untouched.
            if (!_runtime.RefreshTransportCorrelation(correlation))
            {
                throw new InvalidOperationException("The model-context transport correlation could not be refreshed.");
            }

            var current = state.CurrentDesired;
            // Alias completion is tried only for PassiveIdentityHydration; for other causes the &&
            // short-circuits and no alias is attempted.
            var aliasCompleted = publishCause == RendererModelContextPublishCause.PassiveIdentityHydration &&
                TryCompleteAssetAlias(correlation, state, current, characterId, vrmIdentity);
            // Re-read because a completed alias commits a new CurrentDesired carrying the AssetId,
            // which the identity comparison below must see.
            current = state.CurrentDesired;

            // ExplicitModelReplacement always counts as a new identity, so it raises the
            // model-intent revision even for an identical character and VRM.
            var sameIdentity = publishCause != RendererModelContextPublishCause.ExplicitModelReplacement &&
                IsSameIdentity(current.Identity, characterId, vrmIdentity);
            var loadSpecChanged = !current.LoadSpec.ContentEquals(loadSpec);
            var motionSourceChanged = !MotionSourcesEqual(current.MotionSource, motionSource);

            // With nothing changed, the result reports only whether an alias was completed; that
            // alias commit was not sent through UpdateDesired.
            if (sameIdentity && !loadSpecChanged && !motionSourceChanged)
            {
                return aliasCompleted;
            }

            // Example: state revisions 4/7/2, same identity, only the load spec changed, gives
            // identity revision 4, load-spec revision 8 and motion revision 2. checked throws
            // OverflowException past long.MaxValue.
            var nextModelIntentRevision = sameIdentity
                ? current.Identity.ModelIntentRevision
                : checked(state.ModelIntentRevision + 1L);
            var nextLoadSpecRevision = loadSpecChanged
                ? checked(state.VrmLoadSpecRevision + 1L)
                : current.VrmLoadSpecRevision;
            var nextMotionSourceRevision = motionSourceChanged
                ? checked(state.MotionSourceRevision + 1L)
                : current.MotionSourceRevision;
            var desired = new CurrentDesiredModelContext(
                sameIdentity
                    ? current.Identity
                    : new ModelIntentIdentity(characterId, vrmIdentity, nextModelIntentRevision),
                nextLoadSpecRevision,
                loadSpecChanged ? loadSpec : current.LoadSpec,
                nextMotionSourceRevision,
                motionSourceChanged ? motionSource : current.MotionSource);
            // State is committed before dispatch, so an exception from UpdateDesired leaves the
            // new desired context already recorded.
            CommitAndDispatch(correlation, state, desired);
            return true;
        }
    }

    /// <summary>
    /// Builds a fixed correlation for the target, so the refresh and dispatch in the main overload
    /// run with that correlation.
    /// </summary>
    internal bool Publish(
        CharacterRendererTarget target,
        string characterId,
        VrmIdentity vrmIdentity,
        VrmLoadSpec loadSpec,
        RendererMotionSourceSnapshot? motionSource = null,
        RendererModelContextPublishCause publishCause = RendererModelContextPublishCause.ContinueCurrent) =>
        Publish(CreateTestingCorrelation(target),
            characterId,
            vrmIdentity,
            loadSpec,
            motionSource,
            publishCause);

    /// <summary>
    /// Drops the current desired-half of a target. The committed numeric
    /// revisions survive and are never decremented. Returns false when no
    /// current desired-half exists for the target.
    /// </summary>
    public bool ClearTarget(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            if (!_targetStates.TryGetValue(target, out var state) || state.CurrentDesired is null)
            {
                return false;
            }

            // Only the desired context is dropped; the next Publish goes through
            // PublishAfterEmptyState and continues from the kept revisions.
            state.ClearDesired();
            return true;
        }
    }

    public bool TryGetCurrentDesired(
        CharacterRendererTarget target,
        out CurrentDesiredModelContext desired)
    {
        lock (_gate)
        {
            if (_targetStates.TryGetValue(target, out var state) &&
                state.CurrentDesired is { } current)
            {
                desired = current;
                return true;
            }

            // On false the out value is null despite its non-nullable type, so callers must check
            // the return value first.
            desired = null!;
            return false;
        }
    }

    private bool PublishAfterEmptyState(RendererModelContextTransportCorrelation correlation,
        TargetPublicationState state,
        string characterId,
        VrmIdentity vrmIdentity,
        VrmLoadSpec loadSpec,
        RendererMotionSourceSnapshot? motionSource)
    {
        // Every revision is raised by one from the kept counters, even when the content matches
        // what was cleared. Example: counters 3/5/2 become 4/6/3.
        var desired = new CurrentDesiredModelContext(
            new ModelIntentIdentity(characterId, vrmIdentity, checked(state.ModelIntentRevision + 1L)),
            checked(state.VrmLoadSpecRevision + 1L),
            loadSpec,
            checked(state.MotionSourceRevision + 1L),
            motionSource);
        CommitAndDispatch(correlation, state, desired);
        return true;
    }

    private void CommitAndDispatch(
        RendererModelContextTransportCorrelation correlation,
        TargetPublicationState state,
        CurrentDesiredModelContext desired)
    {
        state.Commit(desired);
        _runtime.UpdateDesired(correlation, desired);
    }

    private bool TryCompleteAssetAlias(
        RendererModelContextTransportCorrelation correlation,
        TargetPublicationState state,
        CurrentDesiredModelContext current,
        string characterId,
        VrmIdentity incomingIdentity)
    {
        var currentIdentity = current.Identity.VrmIdentity;
        // An alias applies only when the current identity has no AssetId, the incoming one has
        // one, the character ids match ordinally and both point to the same persistent path.
        if (currentIdentity.AssetId is not null ||
            incomingIdentity.AssetId is not { } incomingAssetId ||
            !string.Equals(current.Identity.CharacterId, characterId, StringComparison.Ordinal) ||
            !currentIdentity.HasSamePersistentPath(incomingIdentity))
        {
            return false;
        }

        // The runtime must accept the alias before anything local changes; on refusal the state
        // stays as it was.
        if (!_runtime.TryCompleteVrmIdentityAlias(
                correlation,
                current.Identity,
                incomingAssetId))
        {
            return false;
        }

        var aliasedIdentity = currentIdentity.CompleteAssetAlias(incomingAssetId);
        // Replaces only the VRM identity inside the current context and commits it without calling
        // UpdateDesired.
        state.Commit(current.WithIdentity(current.Identity.WithVrmIdentity(aliasedIdentity)));
        return true;
    }

    /// <summary>
    /// Same character, and either both AssetIds are equal, or the paths match and the incoming
    /// identity has no AssetId. An incoming AssetId against a current one without an AssetId is
    /// therefore a new identity, unless an alias was completed first.
    /// </summary>
    private static bool IsSameIdentity(ModelIntentIdentity current,
        string characterId,
        VrmIdentity incoming)
    {
        if (!string.Equals(current.CharacterId, characterId, StringComparison.Ordinal))
        {
            return false;
        }

        if (current.VrmIdentity.AssetId is { } currentAssetId &&
            incoming.AssetId is { } incomingAssetId)
        {
            return currentAssetId == incomingAssetId;
        }

        return current.VrmIdentity.HasSamePersistentPath(incoming) &&
            incoming.AssetId is null;
    }

    private static bool MotionSourcesEqual(RendererMotionSourceSnapshot? left, RendererMotionSourceSnapshot? right)
    {
        // Covers two nulls and the same instance; one null and one non-null is unequal.
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        return left is not null && right is not null && left.ContentEquals(right);
    }

    private TargetPublicationState GetOrCreateState(CharacterRendererTarget target)
    {
        if (_targetStates.TryGetValue(target, out var existing))
        {
            return existing;
        }

        var created = new TargetPublicationState();
        _targetStates.Add(target, created);
        return created;
    }

    /// <summary>
    /// Uses endpoint and navigation values of zero and lease generation 1 for the given target.
    /// </summary>
    private static RendererModelContextTransportCorrelation CreateTestingCorrelation(CharacterRendererTarget target)
    {
        var navigation = new RendererNavigationVersion(0L);
        var endpoint = new EndpointLifecycleGeneration(0L);
        return new RendererModelContextTransportCorrelation(
            new RendererOwnerLease(target, new RendererOwnerLeaseGeneration(1L)),
            new RendererEndpointLifecycleStamp(endpoint, navigation));
    }

    /// <summary>
    /// Holds the latest committed revisions separately from CurrentDesired so that clearing the
    /// context does not reset them.
    /// </summary>
    private sealed class TargetPublicationState
    {
        public long ModelIntentRevision { get; private set; }

        public long VrmLoadSpecRevision { get; private set; }

        public long MotionSourceRevision { get; private set; }

        public CurrentDesiredModelContext? CurrentDesired { get; private set; }

        /// <summary>
        /// Counters are copied from the committed context, so the counters and CurrentDesired agree
        /// after every commit.
        /// </summary>
        public void Commit(CurrentDesiredModelContext desired)
        {
            CurrentDesired = desired;
            ModelIntentRevision = desired.Identity.ModelIntentRevision;
            VrmLoadSpecRevision = desired.VrmLoadSpecRevision;
            MotionSourceRevision = desired.MotionSourceRevision;
        }

        public void ClearDesired()
        {
            CurrentDesired = null;
        }
    }
}
