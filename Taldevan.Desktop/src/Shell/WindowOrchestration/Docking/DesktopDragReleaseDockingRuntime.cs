/*
 * Tracks the attached host window's geometry and the screens' work areas, so drag-release snapping
 * can take a consistent snapshot, move the window provisionally and later move it back. Host calls
 * run outside the single lock `_gate`. Their results are then rechecked under that lock against
 * the current host, the disposal flag and the stored observation before anything is published.
 * When a window observation differs from the stored one, it is stamped with a fresh local pose
 * revision, so two equal snapshots mean nothing changed in between. A move is recorded as a
 * pending mutation that holds the predicted pose. It succeeds only if the host's next observation
 * matches that prediction and no other observation displaced it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Provides only attached-window observation for provisional drag-release
/// snapping.  It deliberately does not create settle plans, schedule
/// follow-up work, or translate Avalonia topology into settle-owned
/// identity spaces.
/// </summary>
internal sealed class DesktopDragReleaseDockingRuntime
    : IDragReleaseDockingRuntime,
      IDesktopGroundingRuntimeComposition,
      IDesktopGroundingWorkAreaClampSource
{
    /// <summary>
    /// Guards every mutable field below. Host and projection calls run outside it, while work-area
    /// provider calls run inside it, so the provider state and `_workAreas` change together.
    /// </summary>
    private readonly object _gate = new();
    private readonly IGroundingOperationCorrelationSource _correlationSource;
    private readonly IWorkAreaSitSurfaceRuntimeProvider _workAreaProvider;
    private readonly IWorkAreaRawInsetPolicy _workAreaRawInsetPolicy;
    private readonly IDockOverlayCapabilitySource? _dockOverlayCapabilitySource;
    /// <summary>
    /// Optional. While it is null, snapshots are still published, just without a projection.
    /// </summary>
    private IGroundingStageProjectionSnapshotSource? _projectionSource;
    private IDesktopGroundingRuntimeHost? _host;
    /// <summary>
    /// Last stamped snapshot handed out. While a mutation is pending it holds the predicted pose,
    /// not one the host has reported yet.
    /// </summary>
    private DockingWindowGeometrySnapshot? _window;
    /// <summary>
    /// Raw host observation that `_window` was stamped from. Equality with a fresh observation
    /// decides whether the existing stamp is reused or a new revision is issued.
    /// </summary>
    private DesktopGroundingWindowObservation? _windowObservation;
    /// <summary>
    /// At most one move can be in flight. Apply and rollback both refuse to start while this is
    /// set.
    /// </summary>
    private PendingWindowMutation? _pendingWindowMutation;
    private WorkAreaRuntimeState _workAreas = WorkAreaRuntimeState.Empty;
    /// <summary>
    /// Capability attached to the last committed work-area refresh. It is the baseline that stale
    /// capabilities are rejected against.
    /// </summary>
    private DockOverlayCapabilitySnapshot? _committedDockOverlayCapability;
    /// <summary>
    /// Set at construction and on every host change. It is cleared only after `Reinitialize`
    /// returns, so a throwing reinitialize is retried on the next refresh.
    /// </summary>
    private bool _reinitializeWorkAreas = true;
    /// <summary>
    /// Shared by all hosts and never reset on attach, so a revision is never reused within one
    /// instance.
    /// </summary>
    private long _windowPoseRevisionHighWater;
    private bool _disposed;

    internal DesktopDragReleaseDockingRuntime(
        IGroundingOperationCorrelationSource correlationSource,
        IWorkAreaSitSurfaceRuntimeProvider? workAreaProvider = null,
        IWorkAreaRawInsetPolicy? workAreaRawInsetPolicy = null,
        IDockOverlayCapabilitySource? dockOverlayCapabilitySource = null)
    {
        _correlationSource = correlationSource
            ?? throw new ArgumentNullException(nameof(correlationSource));
        // Platform-specific providers and policies are composition inputs.
        // The shared runtime never branches, falls back, or discovers another
        // provider once construction has completed.
        _workAreaProvider = workAreaProvider ?? new WorkAreaSitSurfaceRuntimeProvider();
        _workAreaRawInsetPolicy = workAreaRawInsetPolicy
            ?? new MacOsWorkAreaRawInsetPolicy(null);
        _dockOverlayCapabilitySource = dockOverlayCapabilitySource;
    }

    /// <summary>
    /// Raised outside the lock, and only after a capture for the current host has succeeded.
    /// </summary>
    public event Action<SettleOrigin>? WindowPositionChanged;

    public void AttachProjectionSource(
        IGroundingStageProjectionSnapshotSource projectionSource)
    {
        ArgumentNullException.ThrowIfNull(projectionSource);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _projectionSource = projectionSource;
        }
    }

    /// <summary>
    /// Attaching the host that is already attached changes nothing. A different host clears the
    /// window state and forces a work-area reinitialize, but the previous `_workAreas` stay until
    /// the next refresh replaces them.
    /// </summary>
    public void AttachHost(IDesktopGroundingRuntimeHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        IDesktopGroundingRuntimeHost? previous;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (ReferenceEquals(_host, host))
            {
                return;
            }

            previous = _host;
            _host = host;
            // Cleared so the first capture from the new host is stamped fresh instead of being
            // compared with the old host's observation.
            _window = null;
            _windowObservation = null;
            _pendingWindowMutation = null;
            _reinitializeWorkAreas = true;
        }

        // Event subscriptions are changed after the lock is released, so a handler running on
        // another thread never waits on `_gate` behind this call.
        if (previous is not null)
        {
            previous.WindowGeometryChanged -= OnHostWindowGeometryChanged;
        }

        host.WindowGeometryChanged += OnHostWindowGeometryChanged;
    }

    /// <summary>
    /// Acts only when the given host is the current one and the runtime is not disposed. Otherwise
    /// it returns false and leaves the subscription alone. Unlike a host swap, it also empties
    /// `_workAreas`.
    /// </summary>
    public bool DetachHost(IDesktopGroundingRuntimeHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var detached = false;
        lock (_gate)
        {
            if (!_disposed && ReferenceEquals(_host, host))
            {
                _host = null;
                _window = null;
                _windowObservation = null;
                _pendingWindowMutation = null;
                _workAreas = WorkAreaRuntimeState.Empty;
                _reinitializeWorkAreas = true;
                detached = true;
            }
        }

        if (detached)
        {
            host.WindowGeometryChanged -= OnHostWindowGeometryChanged;
        }

        return detached;
    }

    public bool TryCaptureSnapshot(
        PhysicalDragStateSnapshot physicalDragState,
        out CharacterPostureDockingSnapshot? snapshot)
    {
        // Invalid drag state throws before any host work starts.
        physicalDragState.Validate();
        snapshot = null;

        // The chain stops at the first failure. A stale dock overlay capability also ends the
        // capture here, because the refresh returns false.
        if (!TryGetAttachedHost(out var host)
            || !_correlationSource.TryCaptureGroundingOperationCorrelation(
                CharacterRendererTarget.Desktop,
                out var correlation)
            || !TryCaptureWindow(host, out var window)
            || !TryRefreshWorkAreas(
                host,
                out var workAreaState))
        {
            return false;
        }

        // Projection sampling, known-state discovery, and report dispatch are
        // independent platform boundaries.  The shared runtime owns only their
        // identity join; projection capture builds its mutation-time context
        // from the same owned identities supplied here and never supplies a
        // second target or window authority object.
        var projectionContext = new StageGroundingProjectionContext(
            window.ScreenIdentity,
            window.Scaling);
        // Stays null when there is no source or the source declines; the snapshot is still
        // published with null projection fields.
        StageGroundingProjection? projection = null;
        GroundingOperationCorrelation? projectionCorrelation = null;
        IGroundingStageProjectionSnapshotSource? projectionSource;
        // Detach or dispose may have happened while the host calls above were running.
        lock (_gate)
        {
            if (_disposed || !ReferenceEquals(_host, host))
            {
                return false;
            }

            projectionSource = _projectionSource;
        }

        // The projection source is called outside the lock because it is external code that may
        // block or call back.
        if (projectionSource is not null
            && projectionSource.TryCaptureCurrentProjection(
                correlation,
                projectionContext,
                out var currentProjection))
        {
            projection = currentProjection;
            projectionCorrelation = correlation;
        }

        // Legacy projection discovery is not transactional.  After discovery
        // finishes, the same complete owned identity tuple must still describe
        // the current attachment, correlation instance, revision, target, and
        // window geometry before publication may be reported.
        if (!_correlationSource.TryCaptureGroundingOperationCorrelation(
                CharacterRendererTarget.Desktop,
                out var publishedCorrelation)
            || publishedCorrelation != correlation
            || !TryCaptureWindow(host, out var publishedWindow)
            || publishedWindow != window)
        {
            return false;
        }

        snapshot = new CharacterPostureDockingSnapshot(
            correlation,
            window,
            workAreaState.ProjectableSurfaces,
            physicalDragState,
            projection,
            projectionCorrelation);
        return true;
    }

    /// <summary>
    /// Throws only for invalid arguments. An unavailable window or a stale pose comes back as
    /// NotApplied.
    /// </summary>
    public ProvisionalSnapApplyResult TryApplyProvisionalSnap(
        ProvisionalSnapAuthorization authorization,
        SettleOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        authorization.Validate();
        ValidateOrigin(origin);

        if (!TryGetAttachedHost(out var host)
            || !TryCaptureWindow(host, out var currentWindow))
        {
            return ProvisionalSnapApplyResult.NotApplied(
                new InvalidOperationException("The character window is unavailable."));
        }

        PendingWindowMutation mutation;
        lock (_gate)
        {
            // The authorization's source window must be exactly the current stamped snapshot,
            // revision included, and no other move may be in flight.
            if (_disposed
                || !ReferenceEquals(_host, host)
                || currentWindow != authorization.SourceWindow
                || _window != currentWindow
                || _windowObservation is null
                || _pendingWindowMutation is not null)
            {
                return ProvisionalSnapApplyResult.NotApplied(
                    new InvalidOperationException(
                        "The authorized source window pose is no longer current."));
            }

            // The prediction keeps the current size, screen and scaling, takes the target position
            // and gets a fresh revision. It is published before the move so that captures during
            // the move can match against it.
            var expectedWindow = CreateStampedWindowLocked(
                currentWindow,
                authorization.TargetPosition);
            _window = expectedWindow;
            mutation = new PendingWindowMutation(
                host,
                _windowObservation,
                expectedWindow);
            _pendingWindowMutation = mutation;
        }

        // An adapter exception is kept, not thrown. Only the observation taken afterwards decides
        // whether the snap took effect.
        Exception? applyFailure = null;
        try
        {
            host.MoveWindow(authorization.TargetPosition, origin);
        }
        catch (Exception exception)
        {
            applyFailure = exception;
        }

        // Capture after assignment even when the adapter reported failure.
        var retained = TryCaptureWindow(host, out var observedWindow);
        // On failure the adapter's exception is reported if there was one, and otherwise a
        // supersede message. On success an adapter exception is still carried in the Applied
        // result.
        if (!CompleteWindowMutation(mutation, retained, observedWindow))
        {
            return ProvisionalSnapApplyResult.NotApplied(
                applyFailure
                ?? new InvalidOperationException(
                    "A competing window move superseded the provisional snap."));
        }

        // The receipt stores the predicted window. Rollback later requires that this exact
        // snapshot is still current.
        return ProvisionalSnapApplyResult.Applied(
            new ProvisionalSnapApplyReceipt(
                authorization.OperationKey,
                authorization.SourceWindow.WindowPoseRevision,
                mutation.ExpectedWindow),
            applyFailure);
    }

    /// <summary>
    /// Mirrors apply but moves back to the source position, and reports only true or false. Any
    /// move after the apply restamps `_window`, so it stops the current window from equalling the
    /// receipt's applied window, and rollback is refused.
    /// </summary>
    public bool TryRollbackProvisionalSnap(
        ProvisionalSnapAuthorization authorization,
        ProvisionalSnapApplyReceipt receipt,
        SettleOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(receipt);
        authorization.Validate();
        receipt.Validate();
        ValidateOrigin(origin);

        // The receipt must belong to this authorization: same operation key and same source pose
        // revision.
        if (receipt.OperationKey != authorization.OperationKey
            || receipt.SourceWindowPoseRevision
                != authorization.SourceWindow.WindowPoseRevision
            || !TryGetAttachedHost(out var host)
            || !TryCaptureWindow(host, out var currentWindow))
        {
            return false;
        }

        PendingWindowMutation mutation;
        lock (_gate)
        {
            if (_disposed
                || !ReferenceEquals(_host, host)
                || currentWindow != receipt.AppliedWindow
                || _window != currentWindow
                || _windowObservation is null
                || _pendingWindowMutation is not null)
            {
                return false;
            }

            // The restored pose gets a new revision. Even at the original position it never equals
            // the authorization's source snapshot.
            var expectedWindow = CreateStampedWindowLocked(
                currentWindow,
                authorization.SourceWindow.Position);
            _window = expectedWindow;
            mutation = new PendingWindowMutation(
                host,
                _windowObservation,
                expectedWindow);
            _pendingWindowMutation = mutation;
        }

        try
        {
            host.MoveWindow(authorization.SourceWindow.Position, origin);
        }
        catch (Exception)
        {
            // Completion below is the only truthful restore verdict.
        }

        var retained = TryCaptureWindow(host, out var observedWindow);
        return CompleteWindowMutation(mutation, retained, observedWindow);
    }

    /// <summary>
    /// Every call refreshes the work areas first, then looks up the trimmed identity with ordinal
    /// comparison. A null or whitespace identity throws. A refused refresh returns false even
    /// though a previous state exists.
    /// </summary>
    internal bool TryCaptureWorkAreaClampSnapshot(
        string screenIdentity,
        out GroundingWorkAreaClampSnapshot? snapshot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(screenIdentity);
        snapshot = null;

        if (!TryGetAttachedHost(out var host)
            || !TryRefreshWorkAreas(
                host,
                out var state)
            || !state.ClampBoundaries.TryGetValue(screenIdentity.Trim(), out var captured))
        {
            return false;
        }

        snapshot = captured;
        return true;
    }

    /// <summary>
    /// The explicit interface member only forwards to the internal method.
    /// </summary>
    bool IDesktopGroundingWorkAreaClampSource.TryCaptureWorkAreaClampSnapshot(
        string screenIdentity,
        out GroundingWorkAreaClampSnapshot? snapshot)
        => TryCaptureWorkAreaClampSnapshot(screenIdentity, out snapshot);

    /// <summary>
    /// Calling it again does nothing. Event subscribers are dropped under the lock, and the host
    /// subscription is removed after the lock is released.
    /// </summary>
    public void Dispose()
    {
        IDesktopGroundingRuntimeHost? host;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            host = _host;
            _host = null;
            _projectionSource = null;
            _window = null;
            _windowObservation = null;
            _pendingWindowMutation = null;
            _workAreas = WorkAreaRuntimeState.Empty;
            WindowPositionChanged = null;
        }

        if (host is not null)
        {
            host.WindowGeometryChanged -= OnHostWindowGeometryChanged;
        }
    }

    /// <summary>
    /// Capturing first refreshes the stored stamp and may mark a pending mutation as superseded.
    /// Listeners are notified only if that capture succeeded.
    /// </summary>
    private void OnHostWindowGeometryChanged(SettleOrigin origin)
    {
        ValidateOrigin(origin);

        if (!TryGetAttachedHost(out var host)
            || !TryCaptureWindow(host, out _))
        {
            return;
        }

        WindowPositionChanged?.Invoke(origin);
    }

    /// <summary>
    /// Hands out the host read under the lock. Callers use it unlocked and recheck it with
    /// ReferenceEquals before they commit anything.
    /// </summary>
    private bool TryGetAttachedHost(
        out IDesktopGroundingRuntimeHost host)
    {
        lock (_gate)
        {
            if (!_disposed && _host is { } attached)
            {
                host = attached;
                return true;
            }
        }

        host = null!;
        return false;
    }

    /// <summary>
    /// Host exceptions turn into false. Under the lock, a pending mutation for this host is handled
    /// first: a matching observation is accepted as the predicted pose, an unchanged observation
    /// reuses the stored stamp, and anything else supersedes the mutation. With no mutation
    /// pending, the stamp is reused or renewed.
    /// </summary>
    private bool TryCaptureWindow(
        IDesktopGroundingRuntimeHost host,
        out DockingWindowGeometrySnapshot window)
    {
        window = default;
        DesktopGroundingWindowObservation? observation;
        try
        {
            if (!host.TryCaptureWindow(out observation)
                || observation is null)
            {
                return false;
            }
        }
        catch (Exception)
        {
            // Native accessors may disappear while Avalonia reports a geometry
            // transition asynchronously.  Callers must fail closed.
            return false;
        }

        lock (_gate)
        {
            if (_disposed || !ReferenceEquals(_host, host))
            {
                return false;
            }

            var pendingMutation = _pendingWindowMutation;
            if (pendingMutation is not null
                && ReferenceEquals(pendingMutation.Host, host))
            {
                // Matching is checked again on every capture. Once the mutation is superseded, it
                // can no longer be accepted.
                if (!pendingMutation.Superseded
                    && IsExpectedMutationObservation(pendingMutation, observation))
                {
                    pendingMutation.ExpectedObservationAccepted = true;
                    _windowObservation = observation;
                    _window = pendingMutation.ExpectedWindow;
                    window = pendingMutation.ExpectedWindow;
                    return true;
                }

                // While the host still reports the source observation, the stored snapshot (the
                // predicted pose) is returned without accepting the mutation. Completion then
                // fails unless a matching observation arrives in time.
                if (_windowObservation == observation && _window is { } retainedWindow)
                {
                    window = retainedWindow;
                    return true;
                }

                // Any other observation marks the mutation as superseded for good, even if a later
                // observation matches the prediction.
                pendingMutation.Superseded = true;
                window = CreateStampedWindowLocked(observation);
                _windowObservation = observation;
                _window = window;
                return true;
            }

            if (_windowObservation == observation && _window is { } stampedWindow)
            {
                window = stampedWindow;
                return true;
            }

            window = CreateStampedWindowLocked(observation);
            _windowObservation = observation;
            _window = window;
            return true;
        }
    }

    /// <summary>
    /// Works in three phases: host capture, then inset resolution and indexing outside the lock,
    /// then a commit under the lock. Every failure returns false. When the capability is stale or
    /// the provider throws, `state` carries the last committed value, but the result is still
    /// false.
    /// </summary>
    private bool TryRefreshWorkAreas(
        IDesktopGroundingRuntimeHost host,
        out WorkAreaRuntimeState state)
    {
        state = WorkAreaRuntimeState.Empty;
        IReadOnlyList<WorkAreaScreenObservation> screens;
        DockOverlayCapabilitySnapshot dockOverlayCapability;
        ResolvedWorkAreaScreenObservation[] screenObservations;
        Dictionary<string, ResolvedWorkAreaScreenObservation> observationsByScreen;

        try
        {
            // Avalonia's physical values are the authoritative workspace for
            // floating work-area refreshes.  Raw/device AppKit coordinates must not
            // replace this API boundary merely because a platform can expose them.
            if (!host.TryCaptureWorkAreas(out screens)
                || screens is null)
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }

        try
        {
            var orderedScreens = screens.ToArray();
            // The capability is read once, so every screen in this refresh is resolved against the
            // same snapshot. Without a source, Unavailable is used.
            dockOverlayCapability = _dockOverlayCapabilitySource?.CaptureSnapshot()
                ?? DockOverlayCapabilitySnapshot.Unavailable;
            screenObservations = orderedScreens.Select(observation => new ResolvedWorkAreaScreenObservation(
                    observation,
                    _workAreaRawInsetPolicy.Resolve(observation, dockOverlayCapability)))
                .ToArray();
            // Duplicate screen identities make ToDictionary throw, which fails the refresh.
            observationsByScreen = screenObservations.ToDictionary(
                observation => observation.ScreenIdentity,
                StringComparer.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }

        lock (_gate)
        {
            if (_disposed || !ReferenceEquals(_host, host))
            {
                return false;
            }

            // Checked before the provider is touched, so a late, older capability changes nothing.
            if (IsStaleDockOverlayCapabilityLocked(dockOverlayCapability))
            {
                state = _workAreas;
                return false;
            }

            try
            {
                if (_reinitializeWorkAreas)
                {
                    _workAreaProvider.Reinitialize(screenObservations);
                    _reinitializeWorkAreas = false;
                }
                else
                {
                    _workAreaProvider.Update(screenObservations);
                }

                var providerSnapshot = _workAreaProvider.CaptureSnapshot();
                // If a provider surface has no matching screen this throws. The provider then
                // keeps the update, while `_workAreas` and the committed capability keep their
                // previous values.
                _workAreas = BuildWorkAreaRuntimeState(providerSnapshot, observationsByScreen);
                _committedDockOverlayCapability = dockOverlayCapability;
                state = _workAreas;
                return true;
            }
            catch (Exception)
            {
                state = _workAreas;
                return false;
            }
        }
    }

    // Overlay enablement is a last-complete-observation fact.  Multi-stage work
    // area publication combines screen geometry and the latest capability under
    // `_gate`; an older capability finishing late must therefore not overwrite
    // a newer revision, nor a same-revision flag change.
    private bool IsStaleDockOverlayCapabilityLocked(DockOverlayCapabilitySnapshot candidate)
    {
        // With no committed capability, as before the first successful refresh, nothing counts as
        // stale.
        var committed = _committedDockOverlayCapability;
        if (committed is null)
        {
            return false;
        }

        // Example: committed revision 5 is eligible. Candidate revision 4 is stale, and revision 5
        // marked ineligible is stale. Revision 5 eligible again, or revision 6 with either flag,
        // is accepted.
        return candidate.Revision < committed.Revision
            || (candidate.Revision == committed.Revision
                && candidate.IsEligible != committed.IsEligible);
    }

    /// <summary>
    /// Builds one projectable surface per provider surface, in provider order, each tagged with the
    /// surface set revision. Clamp boundaries are keyed by screen identity, and Add throws if two
    /// surfaces share a screen.
    /// </summary>
    private static WorkAreaRuntimeState BuildWorkAreaRuntimeState(
        SitSurfaceProviderSnapshot providerSnapshot,
        IReadOnlyDictionary<string, ResolvedWorkAreaScreenObservation> observations)
    {
        var projectableSurfaces = new ProjectableSitSurfaceSnapshot[
            providerSnapshot.Surfaces.Count];
        var clampBoundaries = new Dictionary<string, GroundingWorkAreaClampSnapshot>(
            StringComparer.Ordinal);
        for (var index = 0; index < providerSnapshot.Surfaces.Count; index++)
        {
            var surface = providerSnapshot.Surfaces[index];
            if (!observations.TryGetValue(surface.ScreenIdentity, out var observation))
            {
                throw new InvalidOperationException(
                    "A published WorkArea surface has no matching screen observation.");
            }

            projectableSurfaces[index] = new ProjectableSitSurfaceSnapshot(
                new DockingSitSurfaceCandidate(
                    surface,
                    providerSnapshot.SurfaceSetRevision.Value,
                    0),
                observation.RawInset.RawInsetPhysical);
            clampBoundaries.Add(
                surface.ScreenIdentity,
                new GroundingWorkAreaClampSnapshot(
                    surface,
                    observation.Observation.WorkingArea,
                    observation.Observation.Scaling));
        }

        return new WorkAreaRuntimeState(
            Array.AsReadOnly(projectableSurfaces),
            clampBoundaries);
    }

    /// <summary>
    /// Both overloads advance the shared counter, so both must run under `_gate`.
    /// </summary>
    private DockingWindowGeometrySnapshot CreateStampedWindowLocked(
        DockingWindowGeometrySnapshot source,
        PixelPoint position)
        => new(
            position,
            source.PhysicalSize,
            source.ScreenIdentity,
            source.Scaling,
            NextWindowPoseRevisionLocked());

    private DockingWindowGeometrySnapshot CreateStampedWindowLocked(
        DesktopGroundingWindowObservation observation)
        => new(
            observation.Position,
            observation.PhysicalSize,
            observation.ScreenIdentity,
            observation.Scaling,
            NextWindowPoseRevisionLocked());

    /// <summary>
    /// Returns false without touching state if the mutation is no longer the pending one, for
    /// example after a detach or dispose cleared it.
    /// </summary>
    private bool CompleteWindowMutation(
        PendingWindowMutation mutation,
        bool retained,
        DockingWindowGeometrySnapshot retainedWindow)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_pendingWindowMutation, mutation))
            {
                return false;
            }

            _pendingWindowMutation = null;
            var succeeded = !_disposed
                && ReferenceEquals(_host, mutation.Host)
                && retained
                && mutation.ExpectedObservationAccepted
                && !mutation.Superseded
                && retainedWindow == mutation.ExpectedWindow
                && _window == mutation.ExpectedWindow;
            // Without this, the next capture could keep handing out a pose the host never reached.
            if (!succeeded && _window == mutation.ExpectedWindow)
            {
                // Invalidate only the predicted pose.  Later authoritative
                // observations remain the only path that reconstructs an
                // unexpected but real OS pose.
                _window = null;
                _windowObservation = null;
            }

            return succeeded;
        }
    }

    /// <summary>
    /// Example: a source observation at host revision 40 accepts only 41. A source at long.MaxValue
    /// can have no successor, so nothing matches and the addition cannot overflow.
    /// </summary>
    private static bool IsExpectedMutationObservation(
        PendingWindowMutation mutation,
        DesktopGroundingWindowObservation observation)
    {
        if (mutation.SourceObservation.WindowPoseRevision == long.MaxValue
            || observation.WindowPoseRevision
                != mutation.SourceObservation.WindowPoseRevision + 1)
        {
            return false;
        }

        var expected = mutation.ExpectedWindow;
        return expected.Position == observation.Position
            && expected.PhysicalSize == observation.PhysicalSize
            && string.Equals(
                expected.ScreenIdentity,
                observation.ScreenIdentity,
                StringComparison.Ordinal)
            && expected.Scaling.Equals(observation.Scaling);
    }

    /// <summary>
    /// Throws once the counter reaches long.MaxValue, instead of wrapping around.
    /// </summary>
    private long NextWindowPoseRevisionLocked()
    {
        _windowPoseRevisionHighWater = NextRevision(
            _windowPoseRevisionHighWater,
            "Window pose revision");
        return _windowPoseRevisionHighWater;
    }

    private static long NextRevision(long value, string name)
    {
        if (value == long.MaxValue)
        {
            throw new InvalidOperationException($"{name} is exhausted.");
        }

        return value + 1;
    }

    /// <summary>
    /// Rejects values not named in SettleOrigin, such as integers cast to the enum.
    /// </summary>
    private static void ValidateOrigin(SettleOrigin origin)
    {
        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }
    }

    /// <summary>
    /// The shared Empty instance's dictionary is never written after it is created.
    /// </summary>
    private sealed record WorkAreaRuntimeState(
        IReadOnlyList<ProjectableSitSurfaceSnapshot> ProjectableSurfaces,
        IReadOnlyDictionary<string, GroundingWorkAreaClampSnapshot> ClampBoundaries)
    {
        internal static WorkAreaRuntimeState Empty { get; } = new(
            Array.Empty<ProjectableSitSurfaceSnapshot>(),
            new Dictionary<string, GroundingWorkAreaClampSnapshot>(StringComparer.Ordinal));
    }

    /// <summary>
    /// The two mutable flags are written only under `_gate`. Whether the instance is still pending
    /// is decided by reference identity against `_pendingWindowMutation`.
    /// </summary>
    private sealed class PendingWindowMutation
    {
        public PendingWindowMutation(
            IDesktopGroundingRuntimeHost host,
            DesktopGroundingWindowObservation sourceObservation,
            DockingWindowGeometrySnapshot expectedWindow)
        {
            Host = host;
            SourceObservation = sourceObservation;
            ExpectedWindow = expectedWindow;
        }

        internal IDesktopGroundingRuntimeHost Host { get; }

        internal DesktopGroundingWindowObservation SourceObservation { get; }

        internal DockingWindowGeometrySnapshot ExpectedWindow { get; }

        /// <summary>
        /// Set by the first matching capture, and never reset.
        /// </summary>
        internal bool ExpectedObservationAccepted { get; set; }

        // Once a real source transition has made the Avalonia observation
        // stale, the predicted pose can no longer be matched to any later
        // sequence.
        internal bool Superseded { get; set; }
    }
}
