/*
 * Bridges the renderer session's stage grounding projection events to a UI-thread consumer.
 * QueueProjection asks the session to queue a bottom-anchored projection and stores a registration
 * for the revision it returns. Session events, which may arrive on any thread, are checked against
 * that registration, turned into observations, queued and drained through the deferred UI
 * dispatcher, and each is delivered only while its registration is still current. Events that
 * arrive during a queue call are buffered and replayed once the revision is known. A snapshot path
 * reads the current projection synchronously, and Dispose cuts off every path under the same lock.
 */
using Avalonia;

using System;
using System.Collections.Generic;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Carries only a revision-correlated fact from renderer ownership into the UI-thread docking actor.
/// The observation contains no renderer-session, native-window, view-model, or lifetime reference.
/// </summary>
public sealed record GroundingStageProjectionObservation
{
    /// <summary>
    /// Every argument and the revision and context consistency are validated here, so any
    /// observation that exists is internally coherent.
    /// </summary>
    public GroundingStageProjectionObservation(
        GroundingStageProjectionRequest request,
        long requestedProjectionRevision,
        StageGroundingProjection projection)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(projection);
        request.Correlation.Validate();
        request.ProjectionContext.Validate();
        projection.Validate();

        // Revisions are positive, matching the port, which registers only revisions greater than
        // zero.
        if (requestedProjectionRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedProjectionRevision));
        }

        if (projection.Identity.ProjectionRevision != requestedProjectionRevision)
        {
            throw new ArgumentException(
                "The observed projection must match the requested projection revision.",
                nameof(projection));
        }

        // Screen identity is compared ordinally and scaling by exact equality, so a projection
        // taken on another screen or at another scale is refused.
        if (!string.Equals(
                projection.Identity.ScreenIdentity,
                request.ProjectionContext.ScreenIdentity,
                StringComparison.Ordinal)
            || !projection.Identity.Scaling.Equals(request.ProjectionContext.Scaling))
        {
            throw new ArgumentException(
                "The observed projection must match the request-time projection context.",
                nameof(projection));
        }

        Request = request;
        RequestedProjectionRevision = requestedProjectionRevision;
        Projection = projection;
    }

    public GroundingStageProjectionRequest Request { get; }

    public GroundingOperationCorrelation Correlation => Request.Correlation;

    public long SettleRevision => Request.SettleRevision;

    public GroundingStageProjectionPurpose Purpose => Request.Purpose;

    public long RequestedProjectionRevision { get; }

    public StageGroundingProjection Projection { get; }
}

/// <summary>
/// Queues stage grounding projections on the renderer session and reports, on the UI thread,
/// the projections that match the current registration's revision and context.
/// </summary>
public sealed class CharacterRendererGroundingStageProjectionPort
    : IGroundingStageProjectionPort,
        IGroundingStageProjectionObservationSource,
        IGroundingStageProjectionSnapshotSource,
        IDisposable
{
    /// <summary>
    /// _gate guards all mutable state below; _deliveryGate serializes delivery so that Dispose can
    /// wait for one that is in flight.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _deliveryGate = new();
    /// <summary>
    /// FIFO of observations, each tagged with the registration id it was built for, so that stale
    /// entries can be dropped at delivery.
    /// </summary>
    private readonly Queue<PendingObservation> _observations = new();
    private readonly Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererSession _rendererSession;
    private readonly Taldevan.Desktop.Features.Shell.Ports.IDeferredUiDispatcher _deferredUiDispatcher;
    /// <summary>
    /// Non-null only between the two lock sections of QueueProjection; events arriving in that
    /// window are buffered into it.
    /// </summary>
    private PendingQueueCall? _pendingQueueCall;
    /// <summary>
    /// Only the latest registration receives observations; a newer one makes observations still
    /// queued for the older id fail the id check in DeliverObservation.
    /// </summary>
    private ProjectionRegistration? _currentRegistration;
    private long _nextRegistrationId;
    /// <summary>
    /// Set while a drain is posted and unfinished, so a burst of events causes only one dispatcher
    /// post.
    /// </summary>
    private bool _observationDrainScheduled;
    private bool _disposed;

    public CharacterRendererGroundingStageProjectionPort(
        Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererSession rendererSession,
        Taldevan.Desktop.Features.Shell.Ports.IDeferredUiDispatcher deferredUiDispatcher)
    {
        ArgumentNullException.ThrowIfNull(rendererSession);
        ArgumentNullException.ThrowIfNull(deferredUiDispatcher);
        _rendererSession = rendererSession;
        _deferredUiDispatcher = deferredUiDispatcher;
        // The subscription is removed in Dispose.
        _rendererSession.StageGroundingProjectionChanged += OnStageGroundingProjectionChanged;
    }

    public event Action<GroundingStageProjectionObservation>? ProjectionObserved;

    /// <summary>
    /// Returns the session's revision, or null for non-desktop targets. Calls must not overlap: a
    /// second call while one is in progress throws.
    /// </summary>
    public long? QueueProjection(GroundingStageProjectionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Correlation.Validate();
        request.ProjectionContext.Validate();
        PendingQueueCall pendingQueueCall;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Targets other than the desktop character are not handled by this port and return null without touching
            // state.
            if (request.Correlation.Target != Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget.Desktop)
            {
                return null;
            }
            if (_pendingQueueCall is not null)
            {
                throw new InvalidOperationException(
                    "A renderer stage projection request is already being queued.");
            }

            pendingQueueCall = new PendingQueueCall();
            _pendingQueueCall = pendingQueueCall;
        }

        long? projectionRevision;
        try
        {
            // Called outside _gate so session events on other threads are not blocked; any that
            // arrive meanwhile are buffered in pendingQueueCall.
            projectionRevision = _rendererSession.QueueSetStageGroundingProjection(
                request.Correlation,
                Taldevan.Desktop.Features.CharacterRenderer.Models.StageGroundingAnchor.Bottom,
                request.FloorInsetCssPx,
                request.ProjectionContext,
                false);
        }
        catch
        {
            // The marker is cleared only if it is still this call's, since Dispose may already
            // have replaced it.
            lock (_gate)
            {
                if (ReferenceEquals(_pendingQueueCall, pendingQueueCall))
                {
                    _pendingQueueCall = null;
                }
            }
            throw;
        }

        var scheduleObservationDrain = false;
        lock (_gate)
        {
            // If Dispose ran during the call, the revision is still returned but nothing is
            // registered.
            if (_disposed || !ReferenceEquals(_pendingQueueCall, pendingQueueCall))
            {
                return projectionRevision;
            }
            _pendingQueueCall = null;

            // A null or non-positive revision discards the buffered projections and leaves the
            // previous registration in place.
            if (projectionRevision is > 0)
            {
                var registration = new ProjectionRegistration(
                    NextRegistrationId(),
                    request,
                    projectionRevision.Value);
                _currentRegistration = registration;

                // Buffered projections are replayed in arrival order; the viewport-revision rule
                // in TryCreateObservation drops stale or repeated ones.
                foreach (var projection in pendingQueueCall.BufferedProjections)
                {
                    if (!IsRegistrationCurrent(registration)
                        || !TryCreateObservation(registration, projection, out var observation))
                    {
                        continue;
                    }
                    scheduleObservationDrain |= EnqueueObservation(registration.Id, observation);
                }
            }
        }

        // The dispatcher post happens outside the lock.
        if (scheduleObservationDrain)
        {
            ScheduleObservationDrain();
        }
        return projectionRevision;
    }

    /// <summary>
    /// Succeeds only when the correlation and context equal the registered request's and the
    /// session still reports that registration as current; the projection is then read from the
    /// session for the registered revision.
    /// </summary>
    bool IGroundingStageProjectionSnapshotSource.TryCaptureCurrentProjection(
        GroundingOperationCorrelation correlation,
        StageGroundingProjectionContext projectionContext,
        out StageGroundingProjection? projection)
    {
        correlation.Validate();
        projectionContext.Validate();
        lock (_gate)
        {
            if (_disposed
                || _currentRegistration is not { } registration
                || registration.Request.Correlation != correlation
                || registration.Request.ProjectionContext != projectionContext
                || !IsRegistrationCurrent(registration))
            {
                projection = null;
                return false;
            }

            return _rendererSession.TryGetCurrentStageGroundingProjection(
                correlation,
                registration.ProjectionRevision,
                projectionContext,
                out projection);
        }
    }

    /// <summary>
    /// Idempotent. Clearing the state and the event handlers under _gate makes any later drain or
    /// delivery return without calling anyone.
    /// </summary>
    public void Dispose()
    {
        var shouldUnsubscribe = false;
        lock (_gate)
        {
            if (!_disposed)
            {
                _disposed = true;
                _pendingQueueCall = null;
                _currentRegistration = null;
                _observations.Clear();
                _observationDrainScheduled = false;
                ProjectionObserved = null;
                shouldUnsubscribe = true;
            }
        }

        if (shouldUnsubscribe)
        {
            // Unsubscription happens outside _gate.
            _rendererSession.StageGroundingProjectionChanged -= OnStageGroundingProjectionChanged;
        }

        // Wait out a single in-flight delivery after removing owner references.
        lock (_deliveryGate)
        {
        }
    }

    /// <summary>
    /// Its reference identity serves as the token that tells QueueProjection whether its own call
    /// is still the pending one.
    /// </summary>
    private sealed class PendingQueueCall
    {
        public List<StageGroundingProjection> BufferedProjections { get; } = new();
    }

    private sealed class ProjectionRegistration
    {
        public ProjectionRegistration(
            long id,
            GroundingStageProjectionRequest request,
            long projectionRevision)
        {
            Id = id;
            Request = request;
            ProjectionRevision = projectionRevision;
            // -1 lets the first projection with viewport revision 0 or higher be accepted.
            LastViewportRevision = -1;
        }

        public long Id { get; }

        public GroundingStageProjectionRequest Request { get; }

        public long ProjectionRevision { get; }

        /// <summary>
        /// Updated only by TryCreateObservation, under _gate.
        /// </summary>
        public long LastViewportRevision { get; set; }
    }

    private sealed record PendingObservation(
        long RegistrationId,
        GroundingStageProjectionObservation Observation);

    /// <summary>
    /// Can run on any thread that raises the session event.
    /// </summary>
    private void OnStageGroundingProjectionChanged(
        Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget target,
        StageGroundingProjection projection)
    {
        if (target != Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget.Desktop)
        {
            return;
        }

        var scheduleObservationDrain = false;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // While a queue call is running, the revision to match is not yet known, so the
            // projection is kept for replay.
            if (_pendingQueueCall is { } pendingQueueCall)
            {
                pendingQueueCall.BufferedProjections.Add(projection);
                return;
            }
            if (_currentRegistration is not { } registration
                || !IsRegistrationCurrent(registration)
                || !TryCreateObservation(registration, projection, out var observation))
            {
                return;
            }

            scheduleObservationDrain |= EnqueueObservation(registration.Id, observation);
        }

        if (scheduleObservationDrain)
        {
            ScheduleObservationDrain();
        }
    }

    /// <summary>
    /// Caller must hold _gate. Returns true only for the enqueue that sets the scheduled flag, and
    /// the caller must then post a drain.
    /// </summary>
    private bool EnqueueObservation(
        long registrationId,
        GroundingStageProjectionObservation observation)
    {
        _observations.Enqueue(new PendingObservation(registrationId, observation));
        if (_observationDrainScheduled)
        {
            return false;
        }
        _observationDrainScheduled = true;
        return true;
    }

    private void ScheduleObservationDrain()
    {
        _deferredUiDispatcher.Post(DrainObservations);
    }

    /// <summary>
    /// Dequeues one item at a time under _gate and delivers it outside _gate. The flag is cleared
    /// under the same lock that sees an empty queue, so any later enqueue posts a fresh drain.
    /// </summary>
    private void DrainObservations()
    {
        try
        {
            while (true)
            {
                PendingObservation observation;
                lock (_gate)
                {
                    if (_disposed)
                    {
                        _observations.Clear();
                        _observationDrainScheduled = false;
                        return;
                    }
                    if (_observations.Count == 0)
                    {
                        _observationDrainScheduled = false;
                        return;
                    }
                    observation = _observations.Dequeue();
                }
                DeliverObservation(observation);
            }
        }
        catch
        {
            // If a handler throws, the flag is reset so that the next enqueue posts a new drain;
            // items still queued wait until then.
            lock (_gate)
            {
                _observationDrainScheduled = false;
            }
            throw;
        }
    }

    /// <summary>
    /// The registration is checked before the handler list is captured and again before each
    /// subscriber, so a subscriber that queues a new projection or disposes the port stops the
    /// stale observation from reaching the remaining subscribers.
    /// </summary>
    private void DeliverObservation(PendingObservation pending)
    {
        lock (_deliveryGate)
        {
            Delegate[] handlers;
            lock (_gate)
            {
                if (_disposed
                    || _currentRegistration is not { } current
                    || current.Id != pending.RegistrationId
                    || !IsRegistrationCurrent(current)
                    || ProjectionObserved is not { } handler)
                {
                    return;
                }
                handlers = handler.GetInvocationList();
            }

            foreach (var subscriber in handlers)
            {
                lock (_gate)
                {
                    if (_disposed
                        || _currentRegistration is not { } current
                        || current.Id != pending.RegistrationId
                        || !IsRegistrationCurrent(current))
                    {
                        return;
                    }
                }
                ((Action<GroundingStageProjectionObservation>)subscriber)(pending.Observation);
            }
        }
    }

    /// <summary>
    /// Asks the session whether this registration's revision and context are still current; callers
    /// hold _gate.
    /// </summary>
    private bool IsRegistrationCurrent(ProjectionRegistration registration)
    {
        return _rendererSession.TryGetCurrentStageGroundingProjection(
            registration.Request.Correlation,
            registration.ProjectionRevision,
            registration.Request.ProjectionContext,
            out _);
    }

    /// <summary>
    /// Accepts a projection only if its revision, screen identity and scaling match the
    /// registration and its viewport revision is strictly greater than the last one accepted. With
    /// a last value of 3, a viewport revision of 3 is rejected, while 4 is accepted and becomes the
    /// new last.
    /// </summary>
    private static bool TryCreateObservation(
        ProjectionRegistration registration,
        StageGroundingProjection projection,
        out GroundingStageProjectionObservation observation)
    {
        var identity = projection.Identity;
        var context = registration.Request.ProjectionContext;
        if (identity.ProjectionRevision != registration.ProjectionRevision
            || !string.Equals(identity.ScreenIdentity, context.ScreenIdentity, StringComparison.Ordinal)
            || !identity.Scaling.Equals(context.Scaling)
            || identity.ViewportRevision <= registration.LastViewportRevision)
        {
            observation = null!;
            return false;
        }

        registration.LastViewportRevision = identity.ViewportRevision;
        observation = new GroundingStageProjectionObservation(
            registration.Request,
            registration.ProjectionRevision,
            projection);
        return true;
    }

    /// <summary>
    /// Ids start at 1 and increase; at long.MaxValue this throws instead of wrapping.
    /// </summary>
    private long NextRegistrationId()
    {
        if (_nextRegistrationId == long.MaxValue)
        {
            throw new InvalidOperationException(
                "Renderer stage projection registration revision overflowed.");
        }

        return ++_nextRegistrationId;
    }
}
