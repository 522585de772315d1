using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>Coordinates latest-wins renderer expressions per renderer target.</summary>
public sealed class ExpressionPlayer
{
    /// <summary>
    /// Per-target state, touched only under _gate; Version only ever grows, so a lease taken
    /// earlier never equals a later one.
    /// </summary>
    private sealed class TargetExpressionState
    {
        public long Version { get; set; }

        public ExpressionLease? CurrentLease { get; set; }

        /// <summary>
        /// Holds the single delayed neutral reset that may still act for this target; a newer apply
        /// or reset cancels it.
        /// </summary>
        public CancellationTokenSource? PendingNeutralResetCancellation { get; set; }
    }

    private const string NeutralExpressionName = "neutral";

    private readonly CharacterRendererSession _rendererSession;
    private readonly object _gate = new();
    private readonly Dictionary<CharacterRendererTarget, TargetExpressionState> _states = [];

    /// <summary>Creates a player bound to the supplied current renderer session.</summary>
    /// <param name="rendererSession">Session through which expression commands and resets are enqueued.</param>
    public ExpressionPlayer(CharacterRendererSession rendererSession)
    {
        _rendererSession = rendererSession ?? throw new ArgumentNullException(nameof(rendererSession));
    }

    /// <summary>
    /// Queues an expression, superseding any leased expression already on the same target.
    /// </summary>
    /// <param name="ownerLease">The renderer owner lease under which the expression must remain valid.</param>
    /// <param name="expressionName">Expression name sent to the renderer.</param>
    /// <param name="weight">Finite expression weight from zero through one.</param>
    /// <param name="fadeSeconds">Finite renderer transition duration in seconds; zero requests an immediate change.</param>
    /// <param name="resetOtherExpressions">Whether all other expressions should be reset by this command.</param>
    /// <returns>A target-scoped lease that can later reset only this logical application.</returns>
    public ExpressionLease Apply(
        RendererOwnerLease ownerLease,
        string expressionName,
        float weight = 1f,
        float fadeSeconds = 0.15f,
        bool resetOtherExpressions = true)
    {
        if (!TryApply(ownerLease, expressionName, out var lease, weight, fadeSeconds, resetOtherExpressions))
        {
            throw new InvalidOperationException(
                "Expression could not be queued for the renderer owner.");
        }

        return lease;
    }

    internal bool TryApplyToActiveTarget(
        string expressionName,
        out ExpressionLease lease,
        float weight = 1f,
        float fadeSeconds = 0.15f,
        bool resetOtherExpressions = true)
    {
        if (!_rendererSession.TryGetActiveOwnerLeaseForExpressionPlayer(out var ownerLease))
        {
            lease = default;
            return false;
        }

        return TryApply(ownerLease, expressionName, out lease, weight, fadeSeconds, resetOtherExpressions);
    }

    /// <summary>
    /// Attempts to queue an expression, superseding any leased expression already on the same target.
    /// </summary>
    /// <param name="ownerLease">The renderer owner lease under which the expression must remain valid.</param>
    /// <param name="expressionName">Expression name sent to the renderer.</param>
    /// <param name="lease">Receives the new lease only when queueing succeeds.</param>
    /// <param name="weight">Finite expression weight from zero through one.</param>
    /// <param name="fadeSeconds">Finite renderer transition duration in seconds; zero requests an immediate change.</param>
    /// <param name="resetOtherExpressions">Whether all other expressions should be reset by this command.</param>
    /// <returns>True when the new lease was installed and the command queued; otherwise false.</returns>
    public bool TryApply(
        RendererOwnerLease ownerLease,
        string expressionName,
        out ExpressionLease lease,
        float weight = 1f,
        float fadeSeconds = 0.15f,
        bool resetOtherExpressions = true)
    {
        if (string.IsNullOrWhiteSpace(expressionName))
        {
            throw new ArgumentException("Expression name must not be empty.", nameof(expressionName));
        }

        ValidateApplicationParameters(weight, fadeSeconds);

        var normalizedExpressionName = expressionName.Trim();
        CancellationTokenSource? staleNeutralResetCancellation = null;
        // The lease, the version and the queued command change together under the lock, so two
        // racing applies queue in the same order in which their leases were installed.
        lock (_gate)
        {
            var state = GetOrCreateStateUnsafe(ownerLease.Target);
            var previousLease = state.CurrentLease;
            staleNeutralResetCancellation = state.PendingNeutralResetCancellation;
            state.PendingNeutralResetCancellation = null;

            // Each attempt uses up a version even when queueing fails, so a failed attempt's lease
            // can never match a later one.
            lease = new ExpressionLease(ownerLease, GetNextVersion(state));
            state.CurrentLease = lease;
            if (!_rendererSession.TryQueueExpressionFromPlayer(
                    ownerLease,
                    normalizedExpressionName,
                    weight,
                    fadeSeconds,
                    resetOtherExpressions))
            {
                // On a failed queue the earlier lease and its pending reset are put back, leaving
                // the target as it was before the call.
                state.CurrentLease = previousLease;
                state.PendingNeutralResetCancellation = staleNeutralResetCancellation;
                lease = default;
                return false;
            }
        }

        // Cancelling outside the lock keeps continuations registered on that token from running
        // while _gate is held.
        CancelIgnoringObjectDisposed(staleNeutralResetCancellation);
        return true;
    }

    /// <summary>
    /// Waits for the supplied delay and resets the target only when its lease is still current.
    /// </summary>
    /// <param name="lease">Lease returned by <see cref="Apply"/>.</param>
    /// <param name="delay">Non-negative wait before the reset check; zero checks immediately.</param>
    /// <param name="cancellationToken">Caller-owned cancellation for observing the wait.</param>
    /// <returns>A task that completes after the lease check, reset attempt, or cancellation.</returns>
    /// <exception cref="ArgumentOutOfRangeException">The delay is negative.</exception>
    /// <exception cref="OperationCanceledException">
    /// The caller-owned cancellation is observed, including after the delay expires but before the reset call starts.
    /// </exception>
    public async Task ResetToNeutralAfterDelayAsync(
        ExpressionLease lease,
        TimeSpan delay,
        CancellationToken cancellationToken)
    {
        ValidateNeutralResetDelay(delay);
        CancellationTokenSource? staleNeutralResetCancellation;
        CancellationTokenSource pendingReset;
        lock (_gate)
        {
            var state = GetOrCreateStateUnsafe(lease.Target);
            // A lease that has already been superseded or consumed makes this a quiet no-op.
            if (state.CurrentLease != lease)
            {
                return;
            }

            // A newer delayed reset for the same lease replaces the older one, so only the latest
            // delay can fire.
            staleNeutralResetCancellation = state.PendingNeutralResetCancellation;
            pendingReset = new CancellationTokenSource();
            state.PendingNeutralResetCancellation = pendingReset;
        }

        // Native replacement must not wait for this delay. The immediate reset call checks
        // the latest ownership and lease versions, so no stale delay can undo a new frame.
        CancelIgnoringObjectDisposed(staleNeutralResetCancellation);
        try
        {
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                pendingReset.Token);

            await Task.Delay(delay, linkedCancellation.Token).ConfigureAwait(false);

            // An autonomous or user-initiated reset can be requested at the instant the wait
            // expires. Observe that cancellation before this delayed neutral command starts
            // instead of bypassing the caller's observation contract in ResetToNeutralImmediately.
            cancellationToken.ThrowIfCancellationRequested();
            // The check and the neutral command run under the lock, so a superseded lease or a
            // replaced pending reset queues nothing.
            if (!TryConsumeCurrentLeaseAndQueueNeutralForPendingReset(lease, pendingReset))
            {
                return;
            }
        }
        catch (OperationCanceledException) when (
            pendingReset.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            // Clears the slot only if it still holds this call's source, so a newer pending reset
            // is left in place.
            lock (_gate)
            {
                var state = GetOrCreateStateUnsafe(lease.Target);
                if (ReferenceEquals(state.PendingNeutralResetCancellation, pendingReset))
                {
                    state.PendingNeutralResetCancellation = null;
                }
            }

            pendingReset.Dispose();
        }
    }

    /// <summary>
    /// Resets the target to the neutral face immediately when its lease is still current.
    /// </summary>
    /// <param name="lease">Lease returned by <see cref="Apply"/>.</param>
    public void ResetToNeutralImmediately(ExpressionLease lease)
    {
        CancellationTokenSource? staleNeutralResetCancellation;
        lock (_gate)
        {
            var state = GetOrCreateStateUnsafe(lease.Target);
            if (state.CurrentLease != lease)
            {
                return;
            }

            staleNeutralResetCancellation = state.PendingNeutralResetCancellation;
            // Resetting consumes the lease, so any later reset with the same lease, delayed or
            // immediate, does nothing.
            ConsumeCurrentLeaseAndQueueNeutralUnsafe(state, lease);
        }

        CancelIgnoringObjectDisposed(staleNeutralResetCancellation);
    }

    internal bool TryGetCurrentLease(CharacterRendererTarget target, out ExpressionLease lease)
    {
        lock (_gate)
        {
            if (_states.TryGetValue(target, out var state) &&
                state.CurrentLease is { } currentLease)
            {
                lease = currentLease;
                return true;
            }

            lease = default;
            return false;
        }
    }

    /// <summary>
    /// Returns false when the pending reset was replaced or the lease is no longer current; in that
    /// case nothing is queued.
    /// </summary>
    private bool TryConsumeCurrentLeaseAndQueueNeutralForPendingReset(
        ExpressionLease lease,
        CancellationTokenSource pendingReset)
    {
        lock (_gate)
        {
            var state = GetOrCreateStateUnsafe(lease.Target);
            if (!ReferenceEquals(state.PendingNeutralResetCancellation, pendingReset) ||
                state.CurrentLease != lease)
            {
                return false;
            }

            ConsumeCurrentLeaseAndQueueNeutralUnsafe(state, lease);
            return true;
        }
    }

    private void ConsumeCurrentLeaseAndQueueNeutralUnsafe(
        TargetExpressionState state,
        ExpressionLease lease)
    {
        // The slot is cleared without cancelling it; callers cancel the stale source themselves,
        // outside the lock.
        state.PendingNeutralResetCancellation = null;
        state.CurrentLease = null;
        // Advancing the version means no lease issued before this point can match again.
        AdvanceVersion(state);
        // The result is ignored: the lease is consumed whether or not the neutral command could be
        // queued.
        _rendererSession.TryQueueExpressionFromPlayer(
            lease.OwnerLease,
            NeutralExpressionName,
            weight: 1f,
            fadeSeconds: 0.15f,
            resetOtherExpressions: true);
    }

    /// <summary>
    /// Must be called with _gate held; entries are created on first use and never removed.
    /// </summary>
    private TargetExpressionState GetOrCreateStateUnsafe(CharacterRendererTarget target)
    {
        if (_states.TryGetValue(target, out var state))
        {
            return state;
        }

        state = new TargetExpressionState();
        _states.Add(target, state);
        return state;
    }

    private static long GetNextVersion(TargetExpressionState state)
    {
        AdvanceVersion(state);
        return state.Version;
    }

    private static void AdvanceVersion(TargetExpressionState state)
    {
        // Throws rather than wrapping around, because a wrapped version could make an old lease
        // equal a new one.
        if (state.Version >= long.MaxValue)
        {
            throw new InvalidOperationException("Expression lease version is exhausted.");
        }

        state.Version++;
    }

    private static void ValidateNeutralResetDelay(TimeSpan delay)
    {
        if (delay < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(delay),
                "Neutral reset delay must be non-negative.");
        }
    }

    private static void ValidateApplicationParameters(float weight, float fadeSeconds)
    {
        if (!float.IsFinite(weight) || weight is < 0f or > 1f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(weight),
                "Expression weight must be finite and between zero and one.");
        }

        if (!float.IsFinite(fadeSeconds) || fadeSeconds < 0f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(fadeSeconds),
                "Expression fade duration must be finite and non-negative.");
        }
    }

    private static void CancelIgnoringObjectDisposed(CancellationTokenSource? cancellation)
    {
        if (cancellation is null)
        {
            return;
        }

        try
        {
            // Each source is disposed in the finally block of the delayed call that owns it, which
            // can race with this cancel.
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A newer application can win the race and dispose the replaced delay.
        }
    }
}
