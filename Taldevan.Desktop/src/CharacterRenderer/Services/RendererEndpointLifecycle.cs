/*
 * Tracks which renderer endpoint is current, as a stamp of lifecycle generation plus navigation
 * version, and how ready its transport is. Disconnects, detaches, navigations and repeated ready
 * signals start an endpoint reset, which bumps the generation and opens a reset operation. Reports
 * that name an already replaced endpoint are ignored or merged into that operation. Readiness
 * rises through a single bridge probe or a real-ready signal, and reaching protocol readiness on
 * the replacement stamp closes the open reset. Callers pass back the stamp or probe token they
 * were given, so late callbacks from an older endpoint can be told apart.
 */
using System;
using System.Collections.Generic;
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed class RendererEndpointLifecycle
{
    /// <summary>
    /// Kept after the reset completes, so later reports about the same lost endpoint still merge
    /// into it instead of starting a fresh reset.
    /// </summary>
    private ResetOperationState? _lastReset;
    /// <summary>
    /// At most one probe is outstanding; SetNotReady clears it, which makes any late completion for
    /// that token stale.
    /// </summary>
    private RendererBridgeProbeToken? _activeProbe;
    /// <summary>
    /// Both counters start at zero and are incremented before use, so the first probe attempt and
    /// the first reset operation are numbered 1.
    /// </summary>
    private long _nextProbeAttempt;
    private long _nextResetOperationId;

    public RendererEndpointLifecycle(
        RendererNavigationVersion initialNavigationVersion)
    {
        Generation = new EndpointLifecycleGeneration(1);
        NavigationVersion = initialNavigationVersion;
    }

    public EndpointLifecycleGeneration Generation { get; private set; }

    public RendererNavigationVersion NavigationVersion { get; private set; }

    /// <summary>
    /// Compared by value against incoming stamps. While a reset is open it equals the reset's
    /// replacement endpoint, because StartReset and MoveRecoveryToNavigation update both together
    /// and PrepareInitialNavigation refuses to run during a reset.
    /// </summary>
    public RendererEndpointLifecycleStamp CurrentEndpoint =>
        new(Generation, NavigationVersion);

    public RendererTransportReadiness Readiness { get; private set; }

    public bool RealReadyAcknowledged { get; private set; }

    public bool IsResetInProgress => _lastReset is { IsInProgress: true };

    public EndpointResetOperationSnapshot? LastResetOperation =>
        _lastReset?.ToSnapshot();

    public bool PrepareInitialNavigation(
        RendererNavigationVersion navigationVersion)
    {
        // Only a strictly newer version is accepted, and the generation is kept; during a reset
        // the navigation version belongs to the recovery, so it is left alone.
        if (navigationVersion.Value <= NavigationVersion.Value || IsResetInProgress)
        {
            return false;
        }

        NavigationVersion = navigationVersion;
        SetNotReady();
        return true;
    }

    public EndpointResetOutcome ObserveDisconnect(
        RendererEndpointLifecycleStamp lostEndpoint) =>
        BeginEndpointReset(
            TransportResetReason.Disconnect,
            lostEndpoint);

    public EndpointResetOutcome ObserveDetach(
        RendererEndpointLifecycleStamp lostEndpoint,
        bool ownerActive) =>
        ownerActive
            ? BeginEndpointReset(
                TransportResetReason.DetachWhileOwnerActive,
                lostEndpoint)
            : EndpointResetOutcome.ExcludedOwnerDeactivated;

    /// <summary>
    /// For example, a lost stamp at version 3 with a next version of 3 or lower is stale, while
    /// version 5 starts or joins a reset whose recovery targets version 5.
    /// </summary>
    public EndpointResetOutcome ObserveRendererNavigation(
        RendererEndpointLifecycleStamp lostEndpoint,
        RendererNavigationVersion nextNavigationVersion) =>
        nextNavigationVersion.Value <= lostEndpoint.NavigationVersion.Value
            ? EndpointResetOutcome.IgnoredStale
            : BeginEndpointReset(
                TransportResetReason.RendererNavigation,
                lostEndpoint,
                nextNavigationVersion);

    /// <summary>
    /// This public overload keeps the current navigation version as the recovery target.
    /// </summary>
    public EndpointResetOutcome BeginEndpointReset(
        TransportResetReason reason,
        RendererEndpointLifecycleStamp lostEndpoint) =>
        BeginEndpointReset(reason, lostEndpoint, NavigationVersion);

    public bool TryBeginBridgeProbe(
        RendererEndpointLifecycleStamp endpoint,
        out RendererBridgeProbeToken token)
    {
        // Refused when the stamp is outdated, the transport is already protocol-ready, or another
        // probe is pending.
        if (endpoint != CurrentEndpoint
            || Readiness == RendererTransportReadiness.ProtocolReady
            || _activeProbe.HasValue)
        {
            token = default;
            return false;
        }

        // Throws instead of wrapping, so attempt numbers never repeat.
        if (_nextProbeAttempt >= long.MaxValue)
        {
            throw new InvalidOperationException(
                "Renderer bridge probe attempt is exhausted.");
        }

        _nextProbeAttempt++;
        token = new RendererBridgeProbeToken(endpoint, _nextProbeAttempt);
        _activeProbe = token;
        Readiness = RendererTransportReadiness.BridgeProbePending;
        return true;
    }

    public BridgeProbeCompletionOutcome CompleteBridgeProbe(
        RendererBridgeProbeToken token,
        bool bridgeExists)
    {
        // A completion counts only for the active token, on the still current endpoint, while the
        // probe is still pending; a reset or a real-ready signal in between clears the probe and
        // makes the completion stale.
        if (_activeProbe != token
            || token.Endpoint != CurrentEndpoint
            || Readiness != RendererTransportReadiness.BridgeProbePending)
        {
            return BridgeProbeCompletionOutcome.IgnoredStale;
        }

        _activeProbe = null;
        // A missing bridge drops back to NotReady with no probe active, so TryBeginBridgeProbe can
        // start the next attempt.
        if (!bridgeExists)
        {
            Readiness = RendererTransportReadiness.NotReady;
            return BridgeProbeCompletionOutcome.RetryRequired;
        }

        Readiness = RendererTransportReadiness.ProtocolReady;
        return CompleteResetIfCurrent(token.Endpoint)
            ? BridgeProbeCompletionOutcome.ProtocolReadyAndResetCompleted
            : BridgeProbeCompletionOutcome.ProtocolReady;
    }

    public RealReadyOutcome ObserveRealReady(
        RendererEndpointLifecycleStamp endpoint)
    {
        if (endpoint != CurrentEndpoint)
        {
            return RealReadyOutcome.IgnoredStale;
        }

        // A real-ready signal that arrives before protocol readiness overrides any pending probe
        // and counts as already acknowledged.
        if (Readiness != RendererTransportReadiness.ProtocolReady)
        {
            _activeProbe = null;
            Readiness = RendererTransportReadiness.ProtocolReady;
            RealReadyAcknowledged = true;
            return CompleteResetIfCurrent(endpoint)
                ? RealReadyOutcome.ProtocolReadyAndResetCompleted
                : RealReadyOutcome.ProtocolReady;
        }

        // The first ready after a successful bridge probe is the expected acknowledgement of that
        // probe.
        if (!RealReadyAcknowledged)
        {
            RealReadyAcknowledged = true;
            return RealReadyOutcome.ExpectedAcknowledgementAfterBridgeProbe;
        }

        // A further ready after acknowledgement is treated as unexpected and resets the current
        // endpoint; any result other than Started is reported as stale.
        return BeginEndpointReset(
            TransportResetReason.UnexpectedReadyAfterRealReadyAcknowledged,
            endpoint) == EndpointResetOutcome.Started
            ? RealReadyOutcome.UnexpectedReadyResetStarted
            : RealReadyOutcome.IgnoredStale;
    }

    private EndpointResetOutcome BeginEndpointReset(
        TransportResetReason reason,
        RendererEndpointLifecycleStamp lostEndpoint,
        RendererNavigationVersion recoveryNavigationVersion)
    {
        // Rejects values cast from integers that name no member.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        // When the lost endpoint matches the last reset, whether open or finished, the reason is
        // recorded. If that reset is still open and the version is newer, the recovery moves
        // forward in place under the same generation. For example, a disconnect of (1,3) moves to
        // (2,3); a later navigation from (1,3) to version 5 then makes it (2,5).
        if (_lastReset is { } lastReset && lostEndpoint == lastReset.LostEndpoint)
        {
            lastReset.Reasons.Add(reason);
            if (lastReset.IsInProgress
                && recoveryNavigationVersion.Value > NavigationVersion.Value)
            {
                MoveRecoveryToNavigation(recoveryNavigationVersion);
            }
            return EndpointResetOutcome.Coalesced;
        }

        // During an open reset only a loss of the current replacement endpoint matters, and its
        // reason is logged on the open operation.
        if (IsResetInProgress)
        {
            if (lostEndpoint != CurrentEndpoint)
            {
                return EndpointResetOutcome.IgnoredStale;
            }

            _lastReset!.Reasons.Add(reason);
            // Only a newer navigation replaces the open operation with a new one and a new
            // generation; other losses of the replacement stay merged.
            return reason == TransportResetReason.RendererNavigation
                   && recoveryNavigationVersion.Value > NavigationVersion.Value
                ? StartReset(reason, lostEndpoint, recoveryNavigationVersion, true)
                : EndpointResetOutcome.Coalesced;
        }

        return lostEndpoint == CurrentEndpoint
            ? StartReset(reason, lostEndpoint, recoveryNavigationVersion, false)
            : EndpointResetOutcome.IgnoredStale;
    }

    private EndpointResetOutcome StartReset(
        TransportResetReason reason,
        RendererEndpointLifecycleStamp lostEndpoint,
        RendererNavigationVersion recoveryNavigationVersion,
        bool supersedesRecovery)
    {
        // The new generation makes every earlier stamp and probe token unequal to CurrentEndpoint.
        Generation = Generation.Next();
        NavigationVersion = recoveryNavigationVersion;
        SetNotReady();

        if (_nextResetOperationId >= long.MaxValue)
        {
            throw new InvalidOperationException(
                "Endpoint reset operation is exhausted.");
        }

        _nextResetOperationId++;
        _lastReset = new ResetOperationState(
            _nextResetOperationId,
            lostEndpoint,
            Generation,
            recoveryNavigationVersion,
            reason);
        return supersedesRecovery
            ? EndpointResetOutcome.SupersededByNewerNavigation
            : EndpointResetOutcome.Started;
    }

    /// <summary>
    /// Retargets an open reset to a newer navigation without a new generation, so the replacement
    /// stamp follows it.
    /// </summary>
    private void MoveRecoveryToNavigation(
        RendererNavigationVersion navigationVersion)
    {
        NavigationVersion = navigationVersion;
        _lastReset!.RecoveryNavigationVersion = navigationVersion;
        SetNotReady();
    }

    /// <summary>
    /// Clears all readiness state together; if RealReadyAcknowledged stayed set, the ready that
    /// follows the next successful probe would start an unexpected reset.
    /// </summary>
    private void SetNotReady()
    {
        _activeProbe = null;
        Readiness = RendererTransportReadiness.NotReady;
        RealReadyAcknowledged = false;
    }

    /// <summary>
    /// Closes the open reset only when readiness was reached on its replacement stamp; readiness on
    /// any other stamp leaves it open.
    /// </summary>
    private bool CompleteResetIfCurrent(
        RendererEndpointLifecycleStamp endpoint)
    {
        if (_lastReset is not { IsInProgress: true } current
            || current.ReplacementEndpoint != endpoint)
        {
            return false;
        }

        current.IsInProgress = false;
        return true;
    }

    /// <summary>
    /// Mutable record of one reset: the recovery version and in-progress flag change, while the
    /// lost endpoint and replacement generation do not.
    /// </summary>
    private sealed class ResetOperationState
    {
        public ResetOperationState(
            long operationId,
            RendererEndpointLifecycleStamp lostEndpoint,
            EndpointLifecycleGeneration replacementGeneration,
            RendererNavigationVersion recoveryNavigationVersion,
            TransportResetReason reason)
        {
            OperationId = operationId;
            LostEndpoint = lostEndpoint;
            ReplacementGeneration = replacementGeneration;
            RecoveryNavigationVersion = recoveryNavigationVersion;
            Reasons.Add(reason);
        }

        public long OperationId { get; }
        public RendererEndpointLifecycleStamp LostEndpoint { get; }
        public EndpointLifecycleGeneration ReplacementGeneration { get; }
        public RendererNavigationVersion RecoveryNavigationVersion { get; set; }
        /// <summary>
        /// Recomputed on each read, so it follows MoveRecoveryToNavigation.
        /// </summary>
        public RendererEndpointLifecycleStamp ReplacementEndpoint =>
            new(ReplacementGeneration, RecoveryNavigationVersion);
        /// <summary>
        /// A set, so a repeated reason is stored once.
        /// </summary>
        public HashSet<TransportResetReason> Reasons { get; } = [];
        public bool IsInProgress { get; set; } = true;

        public EndpointResetOperationSnapshot ToSnapshot() => new(
            OperationId,
            LostEndpoint,
            ReplacementEndpoint,
            Reasons,
            IsInProgress);
    }
}
