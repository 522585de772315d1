/*
 * Turns motion requests for the desktop, preview and wizard renderers into playback snapshots and
 * hands them to the playback service. Each playback or resolution step is guarded by an owner
 * lease and, except on the wizard target, by a normal-motion issuance token. Entry points come in
 * layers. A target overload captures the current lease, a lease overload captures a token, and a
 * token overload checks that the token belongs to the lease; all of them converge on a private
 * core method. Each core method holds the single-slot request gate and rechecks the lease and
 * token before and after resolving. Queued base playback records the requested state in
 * CurrentBaseState.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// Keeps one assignment resolver per renderer target, so each target can hold its own character
/// motion source. All three resolvers share one catalog and one policy resolver.
/// </summary>
public sealed class MotionPlaybackController
{
    /// <summary>
    /// Shared failure text for every case where no owner lease can be captured, or where a lease or
    /// token stopped being current between checks. Callers cannot tell those cases apart from the
    /// message alone.
    /// </summary>
    private const string RendererOwnerUnavailableMessage = "モーション再生先のrenderer ownerを利用できません。";
    private readonly MotionPlaybackService _playback;
    private readonly MotionAssetCatalog _catalog;
    private readonly MotionPolicyResolver _policyResolver;
    /// <summary>
    /// Separate resolver instances mean that setting a character motion source on one target does
    /// not change what another target resolves.
    /// </summary>
    private readonly MotionAssignmentResolver _desktopAssignmentResolver;
    private readonly MotionAssignmentResolver _previewAssignmentResolver;
    private readonly MotionAssignmentResolver _wizardAssignmentResolver;
    /// <summary>
    /// Stays null until SetMarketplacePlaybackBridge is called. Until then, marketplace-sourced
    /// snapshots fail with an asset-unavailable result in PlaySnapshotForIssuanceAsync.
    /// </summary>
    private IMarketplaceMotionPlaybackBridge? _marketplacePlaybackBridge;
    /// <summary>
    /// Computes grounding for base candidates and resolved assignments. It is used only on paths
    /// that hold the request gate, or in the lease-checked TryResolveBaseSnapshot.
    /// </summary>
    private readonly MotionGroundingProfileResolver _groundingProfileResolver = new();
    /// <summary>
    /// Allows one request at a time across all targets. SemaphoreSlim is not reentrant, so code
    /// holding it may call only helpers that do not wait on it, such as PlayAsync and
    /// PlaySnapshotForIssuanceAsync. Calling one core method from another would wait forever on the
    /// slot it already holds.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);

    /// <summary>
    /// Last base state whose playback came back Queued through this controller. Failures and stale
    /// requests leave it unchanged. It is not kept per target, so a queued preview base play
    /// overwrites it too.
    /// </summary>
    public MotionStateKey CurrentBaseState { get; private set; } = MotionStateKey.StandingBaseWaiting;

    /// <summary>
    /// All three resolvers receive the same catalog and the same policy resolver instance. Only the
    /// character motion source set later differs between them.
    /// </summary>
    public MotionPlaybackController(MotionPlaybackService playback, MotionAssetCatalog catalog)
    {
        _playback = playback;
        _catalog = catalog;
        _policyResolver = new MotionPolicyResolver();
        _desktopAssignmentResolver = new MotionAssignmentResolver(catalog, _policyResolver);
        _previewAssignmentResolver = new MotionAssignmentResolver(catalog, _policyResolver);
        _wizardAssignmentResolver = new MotionAssignmentResolver(catalog, _policyResolver);
    }

    /// <summary>
    /// Gives code elsewhere in the assembly direct access to the service, bypassing the request
    /// gate and the lease checks done here.
    /// </summary>
    internal MotionPlaybackService PlaybackTransport => _playback;

    /// <summary>
    /// Stores the bridge here and passes it on to the playback service, so both dispatch points use
    /// the same bridge. A null bridge throws before either one is changed.
    /// </summary>
    internal void SetMarketplacePlaybackBridge(IMarketplaceMotionPlaybackBridge bridge)
    {
        _marketplacePlaybackBridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _playback.SetMarketplacePlaybackBridge(bridge);
    }

    /// <summary>
    /// Updates only the desktop and preview resolvers; the wizard resolver keeps whatever source it
    /// had before.
    /// </summary>
    public void SetCharacterMotionSource(CharacterMotionSourceView source)
    {
        SetCharacterMotionSource(CharacterRendererTarget.Desktop, source);
        SetCharacterMotionSource(CharacterRendererTarget.Preview, source);
    }

    /// <summary>
    /// Any target other than Preview or Wizard goes to the desktop resolver.
    /// </summary>
    public void SetCharacterMotionSource(
        CharacterRendererTarget target,
        CharacterMotionSourceView source)
    {
        ResolveAssignmentResolver(target).SetCharacterMotionSource(source);
    }

    /// <summary>
    /// Delegates the exchange to the chosen target's resolver and returns whatever it returns; a
    /// null source is passed through unchanged.
    /// </summary>
    public CharacterMotionSourceView? ExchangeCharacterMotionSource(
        CharacterRendererTarget target,
        CharacterMotionSourceView? source)
    {
        return ResolveAssignmentResolver(target).ExchangeCharacterMotionSource(source);
    }

    /// <summary>
    /// Asks only the target's resolver. No lease, token or gate is checked, so this can return true
    /// while nothing can be played right now.
    /// </summary>
    public bool HasAssignment(
        CharacterRendererTarget target,
        MotionPlaybackRequestKind kind,
        MotionStateKey state)
    {
        return ResolveAssignmentResolver(target).HasAssignment(kind, state);
    }

    /// <summary>
    /// Builds a snapshot for non-base requests. Desktop is grounded with the offset handed in by
    /// the caller; for example, 0.02 gives a runtime profile at 0.02 metres. Preview and wizard
    /// ignore the offset and use the uncalibrated profile.
    /// </summary>
    private MotionPlaybackSnapshot ResolveNonBaseSnapshot(
        CharacterRendererTarget target,
        MotionPlaybackRequest request,
        double inheritedGroundingOffsetMeters)
    {
        // Base requests need the base candidate's own grounding, which ResolveBaseSnapshot
        // computes, so they are rejected here rather than given an inherited offset.
        if (request.Kind == MotionPlaybackRequestKind.Base)
        {
            throw new ArgumentException(
                "Base playback requires an exact base grounding snapshot.",
                nameof(request));
        }

        // Resolution errors such as a missing file propagate from here; the gated callers turn
        // FileNotFoundException into a failure or Unavailable result.
        var assignment = ResolveAssignmentResolver(target).Resolve(request);
        var profile = target == CharacterRendererTarget.Desktop
            ? MotionGroundingProfile.FromResolvedRuntime(inheritedGroundingOffsetMeters)
            : MotionGroundingProfile.Uncalibrated;
        return new MotionPlaybackSnapshot(assignment, profile);
    }

    /// <summary>
    /// Uses the resolver's untiered base candidate and computes its grounding snapshot. No lease,
    /// token or gate is involved, so every caller has to do its own currency checks.
    /// </summary>
    internal BaseGroundingSnapshot ResolveBaseSnapshot(
        CharacterRendererTarget target,
        MotionStateKey state)
    {
        var candidate = ResolveAssignmentResolver(target)
            .ResolveBaseCandidate(MotionPlaybackRequest.BaseState(state));
        return _groundingProfileResolver.ResolveBase(candidate);
    }

    /// <summary>
    /// Captures whichever lease currently owns the target. With no owner, it returns false and a
    /// null snapshot without resolving anything.
    /// </summary>
    internal bool TryResolveBaseSnapshot(
        CharacterRendererTarget target,
        MotionStateKey state,
        out BaseGroundingSnapshot? snapshot)
    {
        // The captured lease is rechecked by the overload below, so ownership that moves right
        // after capture still yields false.
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            snapshot = null;
            return false;
        }

        return TryResolveBaseSnapshot(ownerLease, state, out snapshot);
    }

    /// <summary>
    /// Runs outside the request gate, so it checks lease ownership before and again after
    /// resolution. If ownership moved in between, the computed snapshot is dropped and false is
    /// returned.
    /// </summary>
    internal bool TryResolveBaseSnapshot(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        out BaseGroundingSnapshot? snapshot)
    {
        // Each listed exception type maps to false with a null snapshot. ArgumentException also
        // covers subclasses such as ArgumentNullException, and IOException covers
        // FileNotFoundException. Any other exception type still propagates.
        try
        {
            if (!IsCurrentOwnerLease(ownerLease))
            {
                snapshot = null;
                return false;
            }

            snapshot = ResolveBaseSnapshot(ownerLease.Target, state);
            // The resolution may have been slow. A lease that lost ownership meanwhile must not
            // hand out a snapshot, so the snapshot is cleared below.
            if (IsCurrentOwnerLease(ownerLease))
            {
                return true;
            }

            snapshot = null;
            return false;
        }
        catch (IOException)
        {
            snapshot = null;
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            snapshot = null;
            return false;
        }
        catch (ArgumentException)
        {
            snapshot = null;
            return false;
        }
        catch (NotSupportedException)
        {
            snapshot = null;
            return false;
        }
        catch (System.Security.SecurityException)
        {
            snapshot = null;
            return false;
        }
        catch (InvalidOperationException)
        {
            snapshot = null;
            return false;
        }
    }

    /// <summary>
    /// Captures a fresh issuance token for the lease. A lease that is not current, or a non-wizard
    /// lease that cannot get a token, yields Stale without waiting on the gate. For the wizard the
    /// captured token is null.
    /// </summary>
    internal Task<MotionPlaybackResolution> ResolveBaseCandidateAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        BaseMotionCandidateTier tier,
        CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return Task.FromResult(MotionPlaybackResolution.Stale());
        }

        return ResolveBaseCandidateCoreAsync(
            ownerLease,
            state,
            tier,
            normalMotionIssuanceToken,
            cancellationToken);
    }

    /// <summary>
    /// Reuses a token issued earlier. A token bound to another lease yields Stale at once. The core
    /// checks currency again, and on a wizard lease any non-null token fails that check, so this
    /// overload yields Stale there.
    /// </summary>
    internal Task<MotionPlaybackResolution> ResolveBaseCandidateAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        BaseMotionCandidateTier tier,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        // Comparing the token's lease with the supplied lease is cheap and catches a token mixed
        // up with another lease before the gate is taken.
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            return Task.FromResult(MotionPlaybackResolution.Stale());
        }

        return ResolveBaseCandidateCoreAsync(
            ownerLease,
            state,
            tier,
            normalMotionIssuanceToken,
            cancellationToken);
    }

    /// <summary>
    /// Resolves a tiered base candidate without playing it. Steps: take the gate, honour
    /// cancellation, recheck issuance, resolve, build the target's snapshot, recheck issuance. No
    /// candidate gives Unavailable naming tier and state, a missing file gives Unavailable with its
    /// message, and staleness at either check gives Stale.
    /// </summary>
    private async Task<MotionPlaybackResolution> ResolveBaseCandidateCoreAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        BaseMotionCandidateTier tier,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        // The wait stays outside try, so a wait cancelled before the slot is acquired never
        // reaches the Release in finally.
        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Cancellation observed after the slot is held throws inside try, so the gate is still
            // released.
            cancellationToken.ThrowIfCancellationRequested();
            // Another request may have captured ownership or a newer issuance while this one
            // waited for the gate.
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackResolution.Stale();
            }

            var candidate = ResolveAssignmentResolver(ownerLease.Target)
                .TryResolveBaseCandidate(MotionPlaybackRequest.BaseState(state), tier);
            // A null candidate means the resolver has nothing for this tier and state, which is
            // reported as Unavailable rather than thrown.
            if (candidate is null)
            {
                return MotionPlaybackResolution.Unavailable(
                    $"再生可能なbase候補がありません: {tier} / {state.Value}");
            }

            var baseSnapshot = _groundingProfileResolver.ResolveBase(candidate);
            var playbackSnapshot = CreateBasePlaybackSnapshot(ownerLease.Target, baseSnapshot);
            // Candidate and grounding resolution can take time, so currency is checked again
            // before a result is handed out.
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackResolution.Stale();
            }

            // The result carries the lease and token, so a later play step can verify that they
            // are still current.
            return MotionPlaybackResolution.Success(
                new ResolvedMotionPlaybackRequest(
                    ownerLease,
                    playbackSnapshot,
                    baseSnapshot,
                    normalMotionIssuanceToken));
        }
        catch (FileNotFoundException exception)
        {
            // Only FileNotFoundException becomes a result; other exceptions propagate after
            // finally releases the gate.
            return MotionPlaybackResolution.Unavailable(exception.Message);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Lease overload: captures its own token, and returns Stale if the lease is not current or no
    /// token can be issued.
    /// </summary>
    internal Task<MotionPlaybackResolution> ResolveSnapshotAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackRequest request,
        double inheritedGroundingOffsetMeters,
        CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return Task.FromResult(MotionPlaybackResolution.Stale());
        }

        return ResolveSnapshotCoreAsync(
            ownerLease,
            request,
            inheritedGroundingOffsetMeters,
            normalMotionIssuanceToken,
            cancellationToken);
    }

    /// <summary>
    /// Token overload: a token belonging to another lease yields Stale at once; for a wizard lease
    /// the core check yields Stale as well.
    /// </summary>
    internal Task<MotionPlaybackResolution> ResolveSnapshotAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackRequest request,
        double inheritedGroundingOffsetMeters,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            return Task.FromResult(MotionPlaybackResolution.Stale());
        }

        return ResolveSnapshotCoreAsync(
            ownerLease,
            request,
            inheritedGroundingOffsetMeters,
            normalMotionIssuanceToken,
            cancellationToken);
    }

    /// <summary>
    /// Same order as ResolveBaseCandidateCoreAsync, but accepts any request kind. Base requests use
    /// the untiered base candidate and its grounding. Other kinds go through ResolveNonBaseSnapshot
    /// with the inherited offset, and the result's base snapshot stays null.
    /// </summary>
    private async Task<MotionPlaybackResolution> ResolveSnapshotCoreAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackRequest request,
        double inheritedGroundingOffsetMeters,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackResolution.Stale();
            }

            BaseGroundingSnapshot? baseSnapshot = null;
            MotionPlaybackSnapshot playbackSnapshot;
            // The kind decides the grounding source: the base candidate's own grounding for Base,
            // the inherited offset for other kinds on desktop.
            if (request.Kind == MotionPlaybackRequestKind.Base)
            {
                baseSnapshot = ResolveBaseSnapshot(ownerLease.Target, request.State);
                playbackSnapshot = CreateBasePlaybackSnapshot(ownerLease.Target, baseSnapshot);
            }
            else
            {
                playbackSnapshot = ResolveNonBaseSnapshot(
                    ownerLease.Target,
                    request,
                    inheritedGroundingOffsetMeters);
            }

            // Rechecked after resolution for the same reason as in the base-candidate core.
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackResolution.Stale();
            }

            return MotionPlaybackResolution.Success(
                new ResolvedMotionPlaybackRequest(
                    ownerLease,
                    playbackSnapshot,
                    baseSnapshot,
                    normalMotionIssuanceToken));
        }
        catch (FileNotFoundException exception)
        {
            return MotionPlaybackResolution.Unavailable(exception.Message);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Besides the result and snapshots, it returns WaitingForStateReady. The flag is true whenever
    /// no owner lease or issuance could be obtained or it went stale, and false when the failure
    /// came from a missing candidate or file.
    /// </summary>
    internal Task<(
        MotionPlaybackQueueResult PlaybackResult,
        MotionPlaybackSnapshot? PlaybackSnapshot,
        BaseGroundingSnapshot? BaseSnapshot,
        bool WaitingForStateReady)>
        ResolveAndPlayBaseCandidateAsync(
            CharacterRendererTarget target,
            MotionStateKey state,
            BaseMotionCandidateTier tier,
            CancellationToken cancellationToken)
    {
        // With no current owner for the target, it returns a failure with null snapshots and the
        // flag set to true.
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return Task.FromResult<(
                MotionPlaybackQueueResult PlaybackResult,
                MotionPlaybackSnapshot? PlaybackSnapshot,
                BaseGroundingSnapshot? BaseSnapshot,
                bool WaitingForStateReady)>((
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage),
                null,
                null,
                true));
        }

        return ResolveAndPlayBaseCandidateAsync(
            ownerLease,
            state,
            tier,
            cancellationToken);
    }

    /// <summary>
    /// Lease overload: captures a token first. A stale lease or refused issuance fails with the
    /// flag true, without waiting on the gate.
    /// </summary>
    internal async Task<(
        MotionPlaybackQueueResult PlaybackResult,
        MotionPlaybackSnapshot? PlaybackSnapshot,
        BaseGroundingSnapshot? BaseSnapshot,
        bool WaitingForStateReady)>
        ResolveAndPlayBaseCandidateAsync(
            RendererOwnerLease ownerLease,
            MotionStateKey state,
            BaseMotionCandidateTier tier,
            CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return (
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage),
                null,
                null,
                true);
        }

        return await ResolveAndPlayBaseCandidateCoreAsync(
                ownerLease,
                state,
                tier,
                normalMotionIssuanceToken,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Token overload: a token belonging to another lease fails with the flag true instead of
    /// returning Stale as the resolve-only overloads do.
    /// </summary>
    internal Task<(
        MotionPlaybackQueueResult PlaybackResult,
        MotionPlaybackSnapshot? PlaybackSnapshot,
        BaseGroundingSnapshot? BaseSnapshot,
        bool WaitingForStateReady)>
        ResolveAndPlayBaseCandidateAsync(
            RendererOwnerLease ownerLease,
            MotionStateKey state,
            BaseMotionCandidateTier tier,
            RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
            CancellationToken cancellationToken)
    {
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            return Task.FromResult<(
                MotionPlaybackQueueResult PlaybackResult,
                MotionPlaybackSnapshot? PlaybackSnapshot,
                BaseGroundingSnapshot? BaseSnapshot,
                bool WaitingForStateReady)>((
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage),
                null,
                null,
                true));
        }

        return ResolveAndPlayBaseCandidateCoreAsync(
            ownerLease,
            state,
            tier,
            normalMotionIssuanceToken,
            cancellationToken);
    }

    /// <summary>
    /// Resolves the tier's base candidate and plays it while the gate is held once, so no other
    /// request can run between resolution and queuing. Ownership failures set the flag true, and
    /// candidate or file failures set it false.
    /// </summary>
    private async Task<(
        MotionPlaybackQueueResult PlaybackResult,
        MotionPlaybackSnapshot? PlaybackSnapshot,
        BaseGroundingSnapshot? BaseSnapshot,
        bool WaitingForStateReady)>
        ResolveAndPlayBaseCandidateCoreAsync(
            RendererOwnerLease ownerLease,
            MotionStateKey state,
            BaseMotionCandidateTier tier,
            RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
            CancellationToken cancellationToken)
    {
        // Same gate discipline as the other cores: wait outside try, then release in finally.
        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return (
                    MotionPlaybackQueueResult.Failure(
                        RendererOwnerUnavailableMessage),
                    null,
                    null,
                    true);
            }

            var target = ownerLease.Target;
            var candidate = ResolveAssignmentResolver(target)
                .TryResolveBaseCandidate(MotionPlaybackRequest.BaseState(state), tier);
            // A missing candidate is not an ownership problem, so the flag is false and the caller
            // knows retrying after a state change will not help.
            if (candidate is null)
            {
                return (
                    MotionPlaybackQueueResult.Failure(
                        $"再生可能なbase候補がありません: {tier} / {state.Value}"),
                    null,
                    null,
                    false);
            }

            var baseSnapshot = _groundingProfileResolver.ResolveBase(candidate);
            // Desktop plays the base snapshot with its computed grounding; preview and wizard play
            // the same assignment uncalibrated. This matches CreateBasePlaybackSnapshot.
            var playbackSnapshot = target == CharacterRendererTarget.Desktop
                ? baseSnapshot.PlaybackSnapshot
                : new MotionPlaybackSnapshot(
                    baseSnapshot.Assignment,
                    MotionGroundingProfile.Uncalibrated);
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return (
                    MotionPlaybackQueueResult.Failure(
                        RendererOwnerUnavailableMessage),
                    null,
                    null,
                    true);
            }

            // Dispatch may go to the marketplace bridge or the playback service, depending on the
            // asset source.
            var result = await PlaySnapshotForIssuanceAsync(
                    ownerLease,
                    playbackSnapshot,
                    normalMotionIssuanceToken,
                    cancellationToken)
                .ConfigureAwait(false);
            // Ownership is checked once more after play. If it moved while playing, the flag is
            // true even when the result says Queued, and CurrentBaseState keeps its old value.
            // Example: Queued with issuance still current sets the state; Queued after a newer
            // issuance was captured returns the flag true and leaves the state.
            var waitingForStateReady = !IsCurrentMotionIssuance(
                ownerLease,
                normalMotionIssuanceToken);
            if (result.Queued && !waitingForStateReady)
            {
                CurrentBaseState = baseSnapshot.RequestedBaseState;
            }

            return (result, playbackSnapshot, baseSnapshot, waitingForStateReady);
        }
        catch (FileNotFoundException exception)
        {
            // File errors set the flag false, since they do not come from lost ownership.
            return (
                MotionPlaybackQueueResult.Failure(exception.Message),
                null,
                null,
                false);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Returns null when the target has no current owner, the same value as for stale issuance or a
    /// missing candidate.
    /// </summary>
    internal async Task<BaseGroundingSnapshot?> ResolveBaseCandidateSnapshotAsync(
        CharacterRendererTarget target,
        MotionStateKey state,
        BaseMotionCandidateTier tier,
        CancellationToken cancellationToken)
    {
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return null;
        }

        return await ResolveBaseCandidateSnapshotAsync(
                ownerLease,
                state,
                tier,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lease overload: returns null when the lease is not current or no token can be issued.
    /// </summary>
    internal async Task<BaseGroundingSnapshot?> ResolveBaseCandidateSnapshotAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        BaseMotionCandidateTier tier,
        CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return null;
        }

        return await ResolveBaseCandidateSnapshotCoreAsync(
                ownerLease,
                state,
                tier,
                normalMotionIssuanceToken,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Token overload: a token belonging to another lease yields null without waiting on the gate.
    /// </summary>
    internal Task<BaseGroundingSnapshot?> ResolveBaseCandidateSnapshotAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        BaseMotionCandidateTier tier,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            return Task.FromResult<BaseGroundingSnapshot?>(null);
        }

        return ResolveBaseCandidateSnapshotCoreAsync(
            ownerLease,
            state,
            tier,
            normalMotionIssuanceToken,
            cancellationToken);
    }

    /// <summary>
    /// Returns null in three cases: issuance stale before resolution, issuance stale after it, or
    /// no candidate for the tier. Callers cannot tell these apart. It has no catch, so an exception
    /// from resolution reaches the caller after the gate is released.
    /// </summary>
    private async Task<BaseGroundingSnapshot?> ResolveBaseCandidateSnapshotCoreAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        BaseMotionCandidateTier tier,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return null;
            }

            var candidate = ResolveAssignmentResolver(ownerLease.Target)
                .TryResolveBaseCandidate(MotionPlaybackRequest.BaseState(state), tier);
            // Grounding is resolved only when a candidate exists.
            var snapshot = candidate is null
                ? null
                : _groundingProfileResolver.ResolveBase(candidate);
            // A snapshot resolved under ownership that has since moved is dropped.
            return IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken)
                ? snapshot
                : null;
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Even on failure it returns the snapshot that would have been played, built for the requested
    /// target, so callers always get a non-null snapshot back.
    /// </summary>
    internal Task<(
        MotionPlaybackQueueResult Result,
        MotionPlaybackSnapshot Snapshot)>
        PlayBaseSnapshotAsync(
            CharacterRendererTarget target,
            BaseGroundingSnapshot baseSnapshot,
            CancellationToken cancellationToken)
    {
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return Task.FromResult<(
                MotionPlaybackQueueResult Result,
                MotionPlaybackSnapshot Snapshot)>((
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage),
                CreateBasePlaybackSnapshot(target, baseSnapshot)));
        }

        return PlayBaseSnapshotAsync(ownerLease, baseSnapshot, cancellationToken);
    }

    /// <summary>
    /// Lease overload: captures its own token. On failure it still builds the target's playback
    /// snapshot for the return value.
    /// </summary>
    internal async Task<(
        MotionPlaybackQueueResult Result,
        MotionPlaybackSnapshot Snapshot)>
        PlayBaseSnapshotAsync(
            RendererOwnerLease ownerLease,
            BaseGroundingSnapshot baseSnapshot,
            CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return (
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage),
                CreateBasePlaybackSnapshot(ownerLease.Target, baseSnapshot));
        }

        return await PlayBaseSnapshotCoreAsync(
                ownerLease,
                baseSnapshot,
                normalMotionIssuanceToken,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Token overload: a token belonging to another lease fails with the owner-unavailable message
    /// and still returns the built snapshot.
    /// </summary>
    internal Task<(
        MotionPlaybackQueueResult Result,
        MotionPlaybackSnapshot Snapshot)>
        PlayBaseSnapshotAsync(
            RendererOwnerLease ownerLease,
            BaseGroundingSnapshot baseSnapshot,
            RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
            CancellationToken cancellationToken)
    {
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            return Task.FromResult<(
                MotionPlaybackQueueResult Result,
                MotionPlaybackSnapshot Snapshot)>((
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage),
                CreateBasePlaybackSnapshot(ownerLease.Target, baseSnapshot)));
        }

        return PlayBaseSnapshotCoreAsync(
            ownerLease,
            baseSnapshot,
            normalMotionIssuanceToken,
            cancellationToken);
    }

    /// <summary>
    /// Plays a base snapshot resolved earlier. The playback snapshot is built before the issuance
    /// check, so a failure result still carries it.
    /// </summary>
    private async Task<(
        MotionPlaybackQueueResult Result,
        MotionPlaybackSnapshot Snapshot)>
        PlayBaseSnapshotCoreAsync(
            RendererOwnerLease ownerLease,
            BaseGroundingSnapshot baseSnapshot,
            RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
            CancellationToken cancellationToken)
    {
        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Building the snapshot needs no resolution, only a choice between the stored
            // grounding and the uncalibrated one.
            var playbackSnapshot = CreateBasePlaybackSnapshot(
                ownerLease.Target,
                baseSnapshot);
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return (
                    MotionPlaybackQueueResult.Failure(
                        RendererOwnerUnavailableMessage),
                    playbackSnapshot);
            }

            var result = await PlaySnapshotForIssuanceAsync(
                    ownerLease,
                    playbackSnapshot,
                    normalMotionIssuanceToken,
                    cancellationToken)
                .ConfigureAwait(false);
            // Ownership is not rechecked after play here, unlike
            // ResolveAndPlayBaseCandidateCoreAsync, so a Queued result always records the
            // snapshot's requested base state.
            if (result.Queued)
            {
                CurrentBaseState = baseSnapshot.RequestedBaseState;
            }

            return (result, playbackSnapshot);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Defaults to the desktop target.
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlayBaseStateAsync(
        MotionStateKey state,
        CancellationToken cancellationToken)
    {
        return PlayBaseStateAsync(CharacterRendererTarget.Desktop, state, cancellationToken);
    }

    /// <summary>
    /// Captures the target's current lease; with no owner it fails with the owner-unavailable
    /// message.
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlayBaseStateAsync(
        CharacterRendererTarget target,
        MotionStateKey state,
        CancellationToken cancellationToken)
    {
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return Task.FromResult(
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage));
        }

        return PlayBaseStateAsync(ownerLease, state, cancellationToken);
    }

    /// <summary>
    /// Captures the token before waiting on the gate and checks it again afterwards, so a request
    /// that waited behind another is rejected if ownership moved meanwhile. Resolution and play run
    /// in PlayAsync while the gate is held. CurrentBaseState takes the requested state itself
    /// rather than a state reported by a base snapshot.
    /// </summary>
    public async Task<MotionPlaybackQueueResult> PlayBaseStateAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage);
        }

        // From here to the end, the slot is held through resolution and the dispatch call.
        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage);
            }

            var result = await PlayAsync(
                    ownerLease,
                    MotionPlaybackRequest.BaseState(state),
                    normalMotionIssuanceToken,
                    cancellationToken)
                .ConfigureAwait(false);
            // Only a queued result moves the recorded base state; a failed play leaves the
            // previous base in place.
            if (result.Queued)
            {
                CurrentBaseState = state;
            }

            return result;
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Spot counterpart of PlayBaseStateAsync; captures the target's lease, or fails when there is
    /// no owner.
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlaySpotAsync(
        CharacterRendererTarget target,
        MotionStateKey state,
        CancellationToken cancellationToken)
    {
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return Task.FromResult(
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage));
        }

        return PlaySpotAsync(ownerLease, state, cancellationToken);
    }

    /// <summary>
    /// Same lease and issuance checks as PlayBaseStateAsync, but it sends a spot request and never
    /// changes CurrentBaseState.
    /// </summary>
    public async Task<MotionPlaybackQueueResult> PlaySpotAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage);
        }

        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage);
            }

            return await PlayAsync(
                    ownerLease,
                    MotionPlaybackRequest.Spot(state),
                    normalMotionIssuanceToken,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Temporary-motion counterpart; captures the target's lease, or fails when there is no owner.
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlayTemporaryAsync(
        CharacterRendererTarget target,
        MotionStateKey state,
        CancellationToken cancellationToken)
    {
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return Task.FromResult(
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage));
        }

        return PlayTemporaryAsync(ownerLease, state, cancellationToken);
    }

    /// <summary>
    /// Same checks as the spot path, but sends a temporary request; CurrentBaseState is left alone.
    /// </summary>
    public async Task<MotionPlaybackQueueResult> PlayTemporaryAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage);
        }

        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage);
            }

            return await PlayAsync(
                    ownerLease,
                    MotionPlaybackRequest.Temporary(state),
                    normalMotionIssuanceToken,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Transition counterpart; captures the target's lease, or fails when there is no owner.
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlayTransitionAsync(
        CharacterRendererTarget target,
        MotionStateKey state,
        CancellationToken cancellationToken)
    {
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return Task.FromResult(
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage));
        }

        return PlayTransitionAsync(ownerLease, state, cancellationToken);
    }

    /// <summary>
    /// Same checks as the spot path, but sends a transition request; CurrentBaseState is left
    /// alone.
    /// </summary>
    public async Task<MotionPlaybackQueueResult> PlayTransitionAsync(
        RendererOwnerLease ownerLease,
        MotionStateKey state,
        CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage);
        }

        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage);
            }

            return await PlayAsync(
                    ownerLease,
                    MotionPlaybackRequest.Transition(state),
                    normalMotionIssuanceToken,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Shortcut that plays an explicit assignment on the preview target.
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlayPreviewAssignmentAsync(
        MotionAssignmentSpec assignment,
        CancellationToken cancellationToken)
    {
        return PlayAssignmentAsync(
            CharacterRendererTarget.Preview,
            assignment,
            cancellationToken);
    }

    /// <summary>
    /// Captures the target's lease, or fails when there is no owner.
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlayAssignmentAsync(
        CharacterRendererTarget target,
        MotionAssignmentSpec assignment,
        CancellationToken cancellationToken)
    {
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return Task.FromResult(
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage));
        }

        return PlayAssignmentAsync(
            ownerLease,
            assignment,
            cancellationToken);
    }

    /// <summary>
    /// Passes no token, so the core captures one itself before waiting on the gate.
    /// </summary>
    public async Task<MotionPlaybackQueueResult> PlayAssignmentAsync(
        RendererOwnerLease ownerLease,
        MotionAssignmentSpec assignment,
        CancellationToken cancellationToken)
    {
        return await PlayAssignmentCoreAsync(
                ownerLease,
                assignment,
                null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The token must belong to this lease; the core then checks that it is still current, both
    /// before and after taking the gate.
    /// </summary>
    internal async Task<MotionPlaybackQueueResult> PlayAssignmentAsync(
        RendererOwnerLease ownerLease,
        MotionAssignmentSpec assignment,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage);
        }

        return await PlayAssignmentCoreAsync(
                ownerLease,
                assignment,
                normalMotionIssuanceToken,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Plays a base assignment on the preview calibration path. It is checked by a calibration
    /// issuance token instead of a lease and normal-motion token. The policy is copied with Loop
    /// forced on, and grounding uses the caller's working offset; for example, 0.015 gives a
    /// runtime profile at 0.015 metres. CurrentBaseState is unchanged and no marketplace routing
    /// happens.
    /// </summary>
    internal async Task<MotionPlaybackQueueResult> PlayPreviewCalibrationAssignmentAsync(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        MotionAssignmentSpec assignment,
        double workingOffsetMeters,
        string playbackId,
        CancellationToken cancellationToken)
    {
        // A null, empty or whitespace playback id throws before any check or gate wait.
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);
        // Non-base assignments fail with the same owner-unavailable message as a stale calibration
        // token.
        if (assignment.Kind != MotionPlaybackRequestKind.Base ||
            !_playback.IsCurrentPreviewCalibrationIssuance(calibrationIssuanceToken))
        {
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage);
        }

        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rechecked after the gate wait, since a newer calibration issuance may have started
            // while this one waited.
            if (!_playback.IsCurrentPreviewCalibrationIssuance(
                    calibrationIssuanceToken))
            {
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage);
            }

            // Built straight from the spec: the state key from its target, the asset from the
            // catalog, and the policy from its kind and override. The resolvers' character motion
            // sources play no part.
            var state = new MotionStateKey(assignment.Target);
            var asset = _catalog.Resolve(assignment.Asset);
            // The with expression makes a modified copy of the resolved policy record, so only
            // this snapshot gets Loop set.
            var policy = _policyResolver
                .Resolve(assignment.Kind, assignment.PolicyOverride) with
            {
                Loop = true
            };
            var resolvedAssignment = new ResolvedMotionAssignment(
                state,
                assignment.Kind,
                asset,
                asset.Path,
                policy,
                assignment);
            var playbackSnapshot = new MotionPlaybackSnapshot(
                resolvedAssignment,
                MotionGroundingProfile.FromResolvedRuntime(workingOffsetMeters));
            return await _playback.PlayPreviewCalibrationSnapshotAsync(
                    calibrationIssuanceToken,
                    playbackSnapshot,
                    playbackId,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (FileNotFoundException exception)
        {
            // A missing asset file becomes a failure result carrying the exception's message.
            return MotionPlaybackQueueResult.Failure(exception.Message);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// With no token passed, it captures one here; on a wizard lease that capture succeeds with a
    /// null token. A passed token must already be current. Both paths recheck after the gate.
    /// Resolution mirrors the calibration path without the loop override, and grounding follows
    /// CreatePlaybackSnapshot.
    /// </summary>
    private async Task<MotionPlaybackQueueResult> PlayAssignmentCoreAsync(
        RendererOwnerLease ownerLease,
        MotionAssignmentSpec assignment,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        if (normalMotionIssuanceToken is null)
        {
            if (!TryCaptureMotionIssuance(
                    ownerLease,
                    out normalMotionIssuanceToken))
            {
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage);
            }
        }
        else if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
        {
            // A token passed in but no longer current fails before waiting on the gate.
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage);
        }

        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage);
            }

            var target = ownerLease.Target;
            // The state key comes from the spec's own target, not from a resolver lookup.
            var state = new MotionStateKey(assignment.Target);
            var asset = _catalog.Resolve(assignment.Asset);
            var policy = _policyResolver.Resolve(assignment.Kind, assignment.PolicyOverride);
            var resolvedAssignment = new ResolvedMotionAssignment(
                state,
                assignment.Kind,
                asset,
                asset.Path,
                policy,
                assignment);
            // Desktop resolves grounding for this assignment; other targets stay uncalibrated.
            var playbackSnapshot = CreatePlaybackSnapshot(target, resolvedAssignment);
            // Catalog and policy resolution may have taken time, so issuance is checked again
            // before dispatch.
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage);
            }

            return await PlaySnapshotForIssuanceAsync(
                    ownerLease,
                    playbackSnapshot,
                    normalMotionIssuanceToken,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (FileNotFoundException exception)
        {
            return MotionPlaybackQueueResult.Failure(exception.Message);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Plays a snapshot the caller built, unchanged; no assignment or grounding resolution happens.
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlaySnapshotAsync(
        CharacterRendererTarget target,
        MotionPlaybackSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return Task.FromResult(
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage));
        }

        return PlaySnapshotAsync(ownerLease, snapshot, cancellationToken);
    }

    /// <summary>
    /// Captures a token and rechecks it under the gate before dispatching the given snapshot as is.
    /// </summary>
    public async Task<MotionPlaybackQueueResult> PlaySnapshotAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage);
        }

        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage);
            }

            return await PlaySnapshotForIssuanceAsync(
                    ownerLease,
                    snapshot,
                    normalMotionIssuanceToken,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// General resolve-and-play for any request kind. Base requests use the untiered base
    /// candidate; with no owner it fails with null snapshots.
    /// </summary>
    internal Task<(
        MotionPlaybackQueueResult PlaybackResult,
        MotionPlaybackSnapshot? PlaybackSnapshot,
        BaseGroundingSnapshot? BaseSnapshot)>
        ResolveAndPlaySnapshotAsync(
            CharacterRendererTarget target,
            MotionPlaybackRequest request,
            double inheritedGroundingOffsetMeters,
            CancellationToken cancellationToken)
    {
        if (!_playback.TryCaptureCurrentOwnerLease(target, out var ownerLease))
        {
            return Task.FromResult<(
                MotionPlaybackQueueResult PlaybackResult,
                MotionPlaybackSnapshot? PlaybackSnapshot,
                BaseGroundingSnapshot? BaseSnapshot)>((
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage),
                null,
                null));
        }

        return ResolveAndPlaySnapshotAsync(
            ownerLease,
            request,
            inheritedGroundingOffsetMeters,
            cancellationToken);
    }

    /// <summary>
    /// Lease overload: captures its own token, and fails with null snapshots when it cannot.
    /// </summary>
    internal async Task<(
        MotionPlaybackQueueResult PlaybackResult,
        MotionPlaybackSnapshot? PlaybackSnapshot,
        BaseGroundingSnapshot? BaseSnapshot)>
        ResolveAndPlaySnapshotAsync(
            RendererOwnerLease ownerLease,
            MotionPlaybackRequest request,
            double inheritedGroundingOffsetMeters,
            CancellationToken cancellationToken)
    {
        if (!TryCaptureMotionIssuance(ownerLease, out var normalMotionIssuanceToken))
        {
            return (
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage),
                null,
                null);
        }

        return await ResolveAndPlaySnapshotCoreAsync(
                ownerLease,
                request,
                inheritedGroundingOffsetMeters,
                normalMotionIssuanceToken,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Token overload: a token belonging to another lease fails with null snapshots without waiting
    /// on the gate.
    /// </summary>
    internal Task<(
        MotionPlaybackQueueResult PlaybackResult,
        MotionPlaybackSnapshot? PlaybackSnapshot,
        BaseGroundingSnapshot? BaseSnapshot)>
        ResolveAndPlaySnapshotAsync(
            RendererOwnerLease ownerLease,
            MotionPlaybackRequest request,
            double inheritedGroundingOffsetMeters,
            RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
            CancellationToken cancellationToken)
    {
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            return Task.FromResult<(
                MotionPlaybackQueueResult PlaybackResult,
                MotionPlaybackSnapshot? PlaybackSnapshot,
                BaseGroundingSnapshot? BaseSnapshot)>((
                MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage),
                null,
                null));
        }

        return ResolveAndPlaySnapshotCoreAsync(
            ownerLease,
            request,
            inheritedGroundingOffsetMeters,
            normalMotionIssuanceToken,
            cancellationToken);
    }

    /// <summary>
    /// Resolution and play run while the gate is held once. CurrentBaseState changes only for a
    /// base request whose result is Queued. Ownership is not rechecked after play, and there is no
    /// waiting flag in the result.
    /// </summary>
    private async Task<(
        MotionPlaybackQueueResult PlaybackResult,
        MotionPlaybackSnapshot? PlaybackSnapshot,
        BaseGroundingSnapshot? BaseSnapshot)>
        ResolveAndPlaySnapshotCoreAsync(
            RendererOwnerLease ownerLease,
            MotionPlaybackRequest request,
            double inheritedGroundingOffsetMeters,
            RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
            CancellationToken cancellationToken)
    {
        await _requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return (
                    MotionPlaybackQueueResult.Failure(
                        RendererOwnerUnavailableMessage),
                    null,
                    null);
            }

            var target = ownerLease.Target;
            BaseGroundingSnapshot? baseSnapshot = null;
            MotionPlaybackSnapshot playbackSnapshot;
            if (request.Kind == MotionPlaybackRequestKind.Base)
            {
                // Base requests get the base candidate's own grounding on desktop and the
                // uncalibrated profile elsewhere, the same choice as CreateBasePlaybackSnapshot.
                baseSnapshot = ResolveBaseSnapshot(target, request.State);
                playbackSnapshot = target == CharacterRendererTarget.Desktop
                    ? baseSnapshot.PlaybackSnapshot
                    : new MotionPlaybackSnapshot(
                        baseSnapshot.Assignment,
                        MotionGroundingProfile.Uncalibrated);
            }
            else
            {
                // Non-base kinds take the caller's inherited offset on desktop.
                playbackSnapshot = ResolveNonBaseSnapshot(
                    target,
                    request,
                    inheritedGroundingOffsetMeters);
            }

            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return (
                    MotionPlaybackQueueResult.Failure(
                        RendererOwnerUnavailableMessage),
                    null,
                    null);
            }

            // Dispatch goes either to the marketplace bridge or to the service, decided by the
            // snapshot's asset source.
            var result = await PlaySnapshotForIssuanceAsync(
                    ownerLease,
                    playbackSnapshot,
                    normalMotionIssuanceToken,
                    cancellationToken)
                .ConfigureAwait(false);
            // A non-base request leaves baseSnapshot null, so spot, temporary and transition plays
            // never move the recorded base state.
            if (result.Queued && baseSnapshot is not null)
            {
                CurrentBaseState = baseSnapshot.RequestedBaseState;
            }

            return (result, playbackSnapshot, baseSnapshot);
        }
        catch (FileNotFoundException exception)
        {
            return (
                MotionPlaybackQueueResult.Failure(exception.Message),
                null,
                null);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Resolves through the target's resolver and plays without touching the gate, so it must only
    /// be called while the gate is held. The try covers only the synchronous steps. A
    /// FileNotFoundException raised inside the returned play task is not caught here; it surfaces
    /// when the caller awaits the task.
    /// </summary>
    private Task<MotionPlaybackQueueResult> PlayAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackRequest request,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        try
        {
            var target = ownerLease.Target;
            var assignment = ResolveAssignmentResolver(target)
                .Resolve(request);
            // The resolver's work may have run while ownership moved, so currency is checked again
            // before any play.
            if (!IsCurrentMotionIssuance(ownerLease, normalMotionIssuanceToken))
            {
                return Task.FromResult(
                    MotionPlaybackQueueResult.Failure(
                        RendererOwnerUnavailableMessage));
            }

            var snapshot = CreatePlaybackSnapshot(target, assignment);
            return PlaySnapshotForIssuanceAsync(
                ownerLease,
                snapshot,
                normalMotionIssuanceToken,
                cancellationToken);
        }
        catch (FileNotFoundException exception)
        {
            return Task.FromResult(MotionPlaybackQueueResult.Failure(exception.Message));
        }
    }

    /// <summary>
    /// Any value other than Preview or Wizard, including Desktop, falls back to the desktop
    /// resolver.
    /// </summary>
    private MotionAssignmentResolver ResolveAssignmentResolver(CharacterRendererTarget target)
    {
        return target switch
        {
            CharacterRendererTarget.Preview => _previewAssignmentResolver,
            CharacterRendererTarget.Wizard => _wizardAssignmentResolver,
            _ => _desktopAssignmentResolver
        };
    }

    /// <summary>
    /// A lease is current only if the service still reports an owner for its target and that owner
    /// equals this lease. Having no owner at all also counts as not current.
    /// </summary>
    private bool IsCurrentOwnerLease(RendererOwnerLease ownerLease)
    {
        return _playback.TryCaptureCurrentOwnerLease(
                ownerLease.Target,
                out var currentOwnerLease)
            && currentOwnerLease == ownerLease;
    }

    /// <summary>
    /// Wizard leases never receive a normal-motion token, so on the wizard success comes with a
    /// null token. Other targets fail when the service refuses to issue a token.
    /// </summary>
    private bool TryCaptureMotionIssuance(
        RendererOwnerLease ownerLease,
        out RendererNormalMotionIssuanceToken? normalMotionIssuanceToken)
    {
        // Set before any return, so the out value is null on every failure path and on the wizard
        // path.
        normalMotionIssuanceToken = null;
        if (!IsCurrentOwnerLease(ownerLease))
        {
            return false;
        }

        if (ownerLease.Target == CharacterRendererTarget.Wizard)
        {
            return true;
        }

        // Non-wizard targets need a service-issued token bound to this lease; later checks compare
        // against it.
        if (!_playback.TryCaptureNormalMotionIssuance(
                ownerLease,
                out var token))
        {
            return false;
        }

        normalMotionIssuanceToken = token;
        return true;
    }

    /// <summary>
    /// Counterpart of TryCaptureMotionIssuance. On the wizard, a current lease with a null token is
    /// valid and any non-null token is rejected. Elsewhere, the token must exist, belong to this
    /// lease, and still be current in the service.
    /// </summary>
    private bool IsCurrentMotionIssuance(
        RendererOwnerLease ownerLease,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken)
    {
        if (!IsCurrentOwnerLease(ownerLease))
        {
            return false;
        }

        if (ownerLease.Target == CharacterRendererTarget.Wizard)
        {
            return normalMotionIssuanceToken is null;
        }

        // All three conditions are needed: a missing token, a token from another lease, or one the
        // service no longer treats as current each make the issuance stale.
        return normalMotionIssuanceToken is RendererNormalMotionIssuanceToken token &&
               token.OwnerLease == ownerLease &&
               _playback.IsCurrentNormalMotionIssuance(token);
    }

    /// <summary>
    /// Routes by asset source. When the source assignment's asset source equals marketplace,
    /// ignoring case, the bridge plays it. A null SourceAssignment makes the comparison false and
    /// takes the normal path. For example, a source of Marketplace goes to the bridge, and any
    /// other source goes to the service.
    /// </summary>
    private Task<MotionPlaybackQueueResult> PlaySnapshotForIssuanceAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        if (string.Equals(
                snapshot.Assignment.SourceAssignment?.Asset.Source,
                "marketplace",
                StringComparison.OrdinalIgnoreCase))
        {
            // With no bridge set, the null-conditional call yields null, and the fallback returns
            // a failure tagged AssetUnavailable.
            return _marketplacePlaybackBridge?.PlayAsync(
                    ownerLease,
                    snapshot,
                    normalMotionIssuanceToken,
                    cancellationToken)
                ?? Task.FromResult(
                    MotionPlaybackQueueResult.Failure(
                        "Marketplaceモーションを利用する準備ができていません。",
                        MotionPlaybackQueueFailureReason.AssetUnavailable));
        }

        // A null token reaches here only for wizard leases, because the issuance checks before
        // every call reject a null token on other targets. The lease-only service overload is then
        // used.
        return normalMotionIssuanceToken is { } token
            ? _playback.PlaySnapshotAsync(
                ownerLease,
                snapshot,
                token,
                cancellationToken)
            : _playback.PlaySnapshotAsync(
                ownerLease,
                snapshot,
                cancellationToken);
    }

    /// <summary>
    /// Desktop resolves grounding from the assignment; preview and wizard play with the
    /// uncalibrated profile.
    /// </summary>
    private MotionPlaybackSnapshot CreatePlaybackSnapshot(
        CharacterRendererTarget target,
        ResolvedMotionAssignment assignment)
    {
        var profile = target == CharacterRendererTarget.Desktop
            ? _groundingProfileResolver.Resolve(assignment)
            : MotionGroundingProfile.Uncalibrated;
        return new MotionPlaybackSnapshot(assignment, profile);
    }

    /// <summary>
    /// Desktop reuses the base snapshot's own playback snapshot and keeps its grounding. Other
    /// targets rebuild it with the same assignment and uncalibrated grounding.
    /// </summary>
    private static MotionPlaybackSnapshot CreateBasePlaybackSnapshot(
        CharacterRendererTarget target,
        BaseGroundingSnapshot baseSnapshot)
    {
        return target == CharacterRendererTarget.Desktop
            ? baseSnapshot.PlaybackSnapshot
            : new MotionPlaybackSnapshot(
                baseSnapshot.Assignment,
                MotionGroundingProfile.Uncalibrated);
    }
}
