/*
 * Holds validated window geometry, wraps the host's capture and move delegates, and relays
 * convergence and standing-recovery requests to at most one attached owner. The runtime host keeps
 * a pose revision under a lock. A capture reads the revision before and after calling its delegate
 * to detect a concurrent change, and moves or notifications advance it. The relay stores the
 * latest convergence request and an ordered list of standing recoveries so that a later Attach can
 * replay them. A subscription revision lets delivery results and detaches from an earlier
 * attachment be ignored once a newer one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Immutable physical window geometry supplied by the live host adapter.
/// </summary>
internal sealed record DesktopGroundingWindowGeometry
{
    /// <summary>
    /// Initializes a valid geometry snapshot and normalizes the screen identity.
    /// </summary>
    internal DesktopGroundingWindowGeometry(
        PixelPoint position,
        PixelSize physicalSize,
        string screenIdentity,
        double scaling)
    {
        // Whitespace-only identities are rejected here; valid ones are trimmed below, so " A " is
        // stored as "A".
        ArgumentException.ThrowIfNullOrWhiteSpace(screenIdentity);
        // Either dimension being zero or negative is rejected, so a 0x600 size throws.
        if (physicalSize.Width <= 0 || physicalSize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(physicalSize));
        }

        // NaN and infinities fail the IsFinite check, so only finite positive scaling survives.
        if (!double.IsFinite(scaling) || scaling <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(scaling));
        }

        Position = position;
        PhysicalSize = physicalSize;
        ScreenIdentity = screenIdentity.Trim();
        Scaling = scaling;
    }

    /// <summary>
    /// Gets the observed outer window position.
    /// </summary>
    internal PixelPoint Position { get; }

    /// <summary>
    /// Gets the observed outer window size.
    /// </summary>
    internal PixelSize PhysicalSize { get; }

    /// <summary>
    /// Gets the screen identity containing a real usable area.
    /// </summary>
    internal string ScreenIdentity { get; }

    /// <summary>
    /// Gets the observed positive screen scaling.
    /// </summary>
    internal double Scaling { get; }
}

/// <summary>
/// Concrete runtime boundary whose window poses are serialized by one host-owned gate.
/// </summary>
internal sealed class DesktopGroundingRuntimeHost : IDesktopGroundingRuntimeHost, IDisposable
{
    /// <summary>
    /// Guards the revision counter and the disposed flag; the three delegates are invoked outside
    /// it, so they never run while it is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<DesktopGroundingWindowGeometry?> _captureWindow;
    private readonly Func<IReadOnlyList<WorkAreaScreenObservation>?> _captureWorkAreas;
    private readonly Action<PixelPoint, SettleOrigin> _moveWindow;
    /// <summary>
    /// Starts at 1 so a live revision is never 0, the value TryReadPoseRevision reports once
    /// disposed.
    /// </summary>
    private long _windowPoseRevision = 1;
    private bool _disposed;

    /// <summary>
    /// Initializes the runtime host around the live window-pose and work-area operations.
    /// </summary>
    internal DesktopGroundingRuntimeHost(
        Func<DesktopGroundingWindowGeometry?> captureWindow,
        Func<IReadOnlyList<WorkAreaScreenObservation>?> captureWorkAreas,
        Action<PixelPoint, SettleOrigin> moveWindow)
    {
        _captureWindow = captureWindow ?? throw new ArgumentNullException(nameof(captureWindow));
        _captureWorkAreas = captureWorkAreas ?? throw new ArgumentNullException(nameof(captureWorkAreas));
        _moveWindow = moveWindow ?? throw new ArgumentNullException(nameof(moveWindow));
    }

    /// <inheritdoc />
    public event Action<SettleOrigin>? WindowGeometryChanged;

    /// <inheritdoc />
    public bool TryCaptureWindow(out DesktopGroundingWindowObservation? observation)
    {
        observation = null;
        // If the revision moves during a capture, the capture is retried once. For example,
        // reading 5, then a move bumping it to 6, then 6 and 6 succeeds on the second pass. Two
        // mismatches in a row return false.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (!TryReadPoseRevision(out var firstRevision))
            {
                return false;
            }

            // The capture delegate runs without the gate, so a concurrent move can change the pose
            // mid-read; the second revision read exposes that.
            var geometry = _captureWindow();
            if (geometry is null || !TryReadPoseRevision(out var secondRevision))
            {
                return false;
            }

            // Equal revisions mean no change was recorded during the capture; the observation
            // carries that revision so consumers can compare it against later ones.
            if (firstRevision == secondRevision)
            {
                observation = new DesktopGroundingWindowObservation(
                    geometry.Position,
                    geometry.PhysicalSize,
                    geometry.ScreenIdentity,
                    geometry.Scaling,
                    secondRevision);
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc />
    public bool TryCaptureWorkAreas(out IReadOnlyList<WorkAreaScreenObservation> observations)
    {
        observations = Array.Empty<WorkAreaScreenObservation>();
        // Disposal is checked first; the work-area delegate itself then runs outside the gate.
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }
        }

        var rawObservations = _captureWorkAreas();
        if (rawObservations is null)
        {
            return false;
        }

        // Copying into an array means later changes to the delegate's list are not seen through
        // the returned read-only view.
        var snapshot = rawObservations.ToArray();
        observations = Array.AsReadOnly(snapshot);
        return true;
    }

    /// <inheritdoc />
    public void MoveWindow(PixelPoint position, SettleOrigin origin)
    {
        // Undefined enum values throw before the move delegate is reached.
        ValidateOrigin(origin);
        // After disposal, a move throws instead of returning false as the capture methods do.
        if (!TryReadPoseRevision(out var expectedRevision))
        {
            throw new ObjectDisposedException(nameof(DesktopGroundingRuntimeHost));
        }

        try
        {
            _moveWindow(position, origin);
        }
        finally
        {
            // In the finally block, the revision advances even if the move delegate throws, but
            // only when nothing else advanced it meanwhile. If the expected revision is 4 and a
            // notification during the move made it 5, no second bump happens; otherwise it goes
            // from 4 to 5. No event is raised here.
            if (TryReadPoseRevision(out var currentRevision)
                && currentRevision == expectedRevision)
            {
                RecordWindowGeometryChanged();
            }
        }
    }

    /// <summary>
    /// Records an externally observed physical window replacement.
    /// </summary>
    internal bool RecordWindowGeometryChanged()
    {
        // Advances the revision without raising WindowGeometryChanged; returns false once
        // disposed.
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            _windowPoseRevision = NextRevision(_windowPoseRevision);
            return true;
        }
    }

    /// <summary>
    /// Records a pose replacement and publishes their invalidation in one serialized step.
    /// </summary>
    internal bool NotifyWindowGeometryChanged(SettleOrigin origin)
    {
        ValidateOrigin(origin);
        Action<SettleOrigin>? changed;
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            // The revision bump and the handler snapshot happen in one locked step, so the
            // published change always follows its revision.
            _windowPoseRevision = NextRevision(_windowPoseRevision);
            changed = WindowGeometryChanged;
        }

        // The handler is invoked after the gate is released, so subscriber code never runs while
        // holding it.
        changed?.Invoke(origin);
        return true;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose is idempotent and drops all subscribers. Afterwards, captures and notifications
        // return false and MoveWindow throws.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            WindowGeometryChanged = null;
        }
    }

    private bool TryReadPoseRevision(out long revision)
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                revision = _windowPoseRevision;
                return true;
            }
        }

        revision = 0;
        return false;
    }

    private static long NextRevision(long revision)
    {
        // Throws rather than wrapping, so a revision can never return to an earlier value and
        // match a stale capture.
        if (revision == long.MaxValue)
        {
            throw new InvalidOperationException(
                "Desktop grounding window pose revision is exhausted.");
        }

        return revision + 1;
    }

    private static void ValidateOrigin(SettleOrigin origin)
    {
        // Enum.IsDefined rejects casts of out-of-range integers to SettleOrigin.
        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }
    }
}

/// <summary>
/// Exposes one live mascot backend convergence owner to the Desktop shell coordinator.
/// </summary>
public sealed class DesktopStableConvergenceRelay : IStableConvergenceSink
{
    /// <summary>
    /// Guards the handlers, pending state and subscription revision; handlers are always called
    /// after it is released.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Kept in insertion order, with equal requests stored only once; entries leave only through
    /// AcknowledgeStandingRecovery.
    /// </summary>
    private readonly List<StableStandingRecoveryRequest> _pendingStandingRecoveries = [];
    private Func<StableConvergenceRequest, bool>? _handler;
    private Action<StableStandingRecoveryRequest>? _standingRecoveryHandler;
    /// <summary>
    /// Only the latest convergence request is kept; a newer one overwrites an unresolved older one.
    /// </summary>
    private StableConvergenceRequest? _pendingRequest;
    /// <summary>
    /// Incremented by each Attach and captured with each delivery, so results belonging to an
    /// earlier attachment do not change state.
    /// </summary>
    private long _subscriptionRevision;

    /// <inheritdoc />
    public bool RequestConvergence(StableConvergenceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        // Requests for another target, another origin or without a key return false and are never
        // stored for replay.
        if (request.Target != CharacterRendererTarget.Desktop
            || request.Origin is not
                (SettleOrigin.ModelRecovered or SettleOrigin.MotionSourceActivated)
            || request.Key is null)
        {
            return false;
        }

        Func<StableConvergenceRequest, bool>? handler;
        long subscriptionRevision;
        lock (_gate)
        {
            // Stored before delivery so that an owner attaching later can replay it.
            _pendingRequest = request;
            handler = _handler;
            subscriptionRevision = _subscriptionRevision;
        }

        // With no owner attached this returns true and the request waits for Attach. With an
        // owner, a rejection or exception clears it and returns false.
        return handler is null || TryDeliver(
            request,
            handler,
            subscriptionRevision,
            clearWhenRejected: true);
    }

    /// <inheritdoc />
    public bool RequestStandingRecovery(StableStandingRecoveryRequest request)
    {
        // Returns true for every Desktop request even when delivery fails, because the request
        // stays pending until it is acknowledged.
        request.Validate();
        if (request.Target != CharacterRendererTarget.Desktop)
        {
            return false;
        }

        Action<StableStandingRecoveryRequest>? handler;
        long subscriptionRevision;
        lock (_gate)
        {
            // Equality decides duplicates; a repeated request is not added again but is still
            // delivered again.
            if (!_pendingStandingRecoveries.Contains(request))
            {
                _pendingStandingRecoveries.Add(request);
            }

            handler = _standingRecoveryHandler;
            subscriptionRevision = _subscriptionRevision;
        }

        if (handler is not null)
        {
            TryDeliverStandingRecovery(
                request,
                handler,
                subscriptionRevision);
        }

        return true;
    }

    /// <summary>Attaches one owner and replays its latest unresolved request.</summary>
    internal IDisposable Attach(
        Func<StableConvergenceRequest, bool> handler,
        Action<StableStandingRecoveryRequest>? standingRecoveryHandler = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        StableConvergenceRequest? pending;
        StableStandingRecoveryRequest[] pendingStandingRecoveries;
        long subscriptionRevision;
        lock (_gate)
        {
            // Only one owner may be attached; a second Attach throws until the first subscription
            // is disposed.
            if (_handler is not null)
            {
                throw new InvalidOperationException(
                    "A Desktop stable convergence owner is already attached.");
            }

            // Checked before the pre-increment below so the counter cannot overflow.
            if (_subscriptionRevision == long.MaxValue)
            {
                throw new InvalidOperationException(
                    "The Desktop stable convergence subscription revision is exhausted.");
            }

            _handler = handler;
            _standingRecoveryHandler = standingRecoveryHandler;
            subscriptionRevision = ++_subscriptionRevision;
            pending = _pendingRequest;
            pendingStandingRecoveries = _pendingStandingRecoveries.ToArray();
        }

        // Replay passes clearWhenRejected false, so a rejection at attach time keeps the request
        // for a later owner, while acceptance clears it.
        if (pending is not null)
        {
            TryDeliver(
                pending,
                handler,
                subscriptionRevision,
                clearWhenRejected: false);
        }

        // Standing recoveries are replayed in stored order, and only when this attachment supplies
        // a handler for them.
        if (standingRecoveryHandler is not null)
        {
            foreach (var request in pendingStandingRecoveries)
            {
                TryDeliverStandingRecovery(
                    request,
                    standingRecoveryHandler,
                    subscriptionRevision);
            }
        }

        return new Subscription(
            this,
            handler,
            standingRecoveryHandler,
            subscriptionRevision);
    }

    /// <summary>Gets the currently unacknowledged replayable owner request.</summary>
    internal StableConvergenceRequest? PendingRequest
    {
        get
        {
            lock (_gate)
            {
                return _pendingRequest;
            }
        }
    }

    /// <summary>Gets the latest unacknowledged output replay request.</summary>
    internal StableStandingRecoveryRequest? PendingStandingRecovery
    {
        get
        {
            lock (_gate)
            {
                // The last entry is the most recently added request.
                return _pendingStandingRecoveries.Count == 0
                    ? null
                    : _pendingStandingRecoveries[^1];
            }
        }
    }

    /// <summary>Gets unresolved output replay requests in monotonic request order.</summary>
    internal IReadOnlyList<StableStandingRecoveryRequest> PendingStandingRecoveries
    {
        get
        {
            lock (_gate)
            {
                return Array.AsReadOnly(_pendingStandingRecoveries.ToArray());
            }
        }
    }

    /// <summary>Acknowledges one same-epoch standing recovery after the host has changed.</summary>
    internal bool AcknowledgeStandingRecovery(StableStandingRecoveryRequest request)
    {
        request.Validate();
        lock (_gate)
        {
            // Removal uses equality and returns false if the request was not pending, for example
            // if it was already acknowledged.
            return _pendingStandingRecoveries.Remove(request);
        }
    }

    /// <summary>Replays every unacknowledged output safety request to the live owner.</summary>
    internal void RedeliverPendingStandingRecovery()
    {
        StableStandingRecoveryRequest[] requests;
        Action<StableStandingRecoveryRequest>? handler;
        long subscriptionRevision;
        lock (_gate)
        {
            // The list is copied under the gate, and each entry is rechecked for still being
            // pending just before its own delivery.
            requests = _pendingStandingRecoveries.ToArray();
            handler = _standingRecoveryHandler;
            subscriptionRevision = _subscriptionRevision;
        }

        if (handler is null)
        {
            return;
        }

        foreach (var request in requests)
        {
            TryDeliverStandingRecovery(
                request,
                handler,
                subscriptionRevision);
        }
    }

    private bool TryDeliver(
        StableConvergenceRequest request,
        Func<StableConvergenceRequest, bool> handler,
        long subscriptionRevision,
        bool clearWhenRejected)
    {
        bool accepted;
        try
        {
            accepted = handler(request);
        }
        catch (Exception)
        {
            // Mascot backend failure may not abort the already-completed
            // physical shell transaction or release the coordinator thread.
            accepted = false;
        }

        lock (_gate)
        {
            // The request is cleared only if the same attachment and handler instance are still
            // current, the stored request was not replaced meanwhile, and the handler accepted it
            // or clearing on rejection was asked for. If A is delivered while B arrives, B stays
            // pending.
            if (_subscriptionRevision == subscriptionRevision
                && ReferenceEquals(_handler, handler)
                && Equals(_pendingRequest, request)
                && (accepted || clearWhenRejected))
            {
                _pendingRequest = null;
            }
        }

        return accepted;
    }

    private void TryDeliverStandingRecovery(
        StableStandingRecoveryRequest request,
        Action<StableStandingRecoveryRequest> handler,
        long subscriptionRevision)
    {
        lock (_gate)
        {
            // Skips delivery if the owner detached or reattached, or if the request was
            // acknowledged after being queued.
            if (_subscriptionRevision != subscriptionRevision
                || !ReferenceEquals(_standingRecoveryHandler, handler)
                || !_pendingStandingRecoveries.Contains(request))
            {
                return;
            }
        }

        try
        {
            // A throwing handler leaves the request in the list, so
            // RedeliverPendingStandingRecovery or a later Attach can deliver it again.
            handler(request);
        }
        catch (Exception)
        {
            // The unresolved request remains replayable during side-channel
            // recreation. A backend failure must not tear down window lifecycle.
        }
    }

    private void Detach(
        Func<StableConvergenceRequest, bool> handler,
        Action<StableStandingRecoveryRequest>? standingRecoveryHandler,
        long subscriptionRevision)
    {
        lock (_gate)
        {
            // A stale subscription disposed after a newer Attach fails the revision check and
            // leaves the current owner attached.
            if (_subscriptionRevision == subscriptionRevision && ReferenceEquals(_handler, handler))
            {
                _handler = null;
                // The recovery handler is cleared only if it is still the one registered with this
                // subscription.
                if (ReferenceEquals(
                    _standingRecoveryHandler,
                    standingRecoveryHandler))
                {
                    _standingRecoveryHandler = null;
                }
            }
        }
    }

    private sealed class Subscription(
        DesktopStableConvergenceRelay owner,
        Func<StableConvergenceRequest, bool> handler,
        Action<StableStandingRecoveryRequest>? standingRecoveryHandler,
        long subscriptionRevision) : IDisposable
    {
        private DesktopStableConvergenceRelay? _owner = owner;

        public void Dispose()
        {
            // Interlocked.Exchange makes Dispose detach at most once, even when called from
            // several threads.
            var current = Interlocked.Exchange(ref _owner, null);
            current?.Detach(
                handler,
                standingRecoveryHandler,
                subscriptionRevision);
        }
    }
}
