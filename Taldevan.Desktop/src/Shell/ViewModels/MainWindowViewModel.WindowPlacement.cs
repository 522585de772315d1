/*
 * Keeps the desktop character window's placement in step with the renderer's drag, grounding and
 * model-loading events. Renderer DOM drag events start a physical drag or begin its release
 * transaction. Stable-convergence and standing-recovery requests are moved onto the UI dispatcher,
 * and they wait until the grounding window is ready. Window moves raise placement events, push the
 * rounded position to the renderer and report a settle origin to the release transactions. The
 * file also captures clamp inputs for grounding and publishes VRM model contexts. Attaching a host
 * clears readiness, NotifyDesktopGroundingWindowReady runs the parked work, and detaching marks
 * the window unavailable before the host is removed.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Desktop.Features.Shell.Debug;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Models;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Layout;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject
    , IShellNavigator
    , IUserNotificationService
    , IVoicepacketAuthService
    , ICharacterPreviewHost
    , ICharacterStageService
    , ICharacterAuthoringCoordinator
    , IAuthoringInterruptionGuard
    , IAsyncDisposable
{
    /// <summary>
    /// Turns one renderer DOM drag event into either the start of a physical drag (when
    /// state.Active) or the start of its release transaction; events that no longer match the
    /// current drag input, owner lease or endpoint are dropped without effect.
    /// </summary>
    private void ApplyRendererDomDragState(RendererDomDragStateEvent state, RendererDomDragInputReservation reservation)
    {
        // Any stale dimension ends processing: disposed view model, inactive desktop display
        // intent, a superseded drag input, an old owner lease, or an endpoint lifecycle that
        // differs from the one the event was raised for.
        if (Volatile.Read(ref _disposed) != 0
            || Volatile.Read(ref _desktopDisplayIntentActive) == 0
            || !_renderer.IsCurrentRendererDomDragInput(state)
            || !_renderer.IsCurrentOwnerLease(state.OwnerLease)
            || _renderer.GetCurrentEndpointLifecycle(CharacterRendererTarget.Desktop) != state.Endpoint)
        {
            return;
        }

        // Active means a drag is starting; it needs a begin reservation, and the drag input must
        // still be current after that reservation is read.
        if (state.Active)
        {
            if (reservation.BeginReservation is not { } beginReservation
                || !_renderer.IsCurrentRendererDomDragInput(state))
            {
                return;
            }

            // The claim check and the duplicate check share _physicalDragBeginGate so that the
            // reservation and the current presentation are read together.
            lock (_physicalDragBeginGate)
            {
                if (!IsPhysicalDragBeginReservationClaimableLocked(beginReservation))
                {
                    return;
                }

                // A presentation already bound to the same renderer drag session and endpoint
                // means this begin was already applied, so a repeated active event does not start
                // a second drag.
                RendererDomDragBinding? existing = _physicalDragPresentation?.RendererDom;
                if (existing?.RendererDragSessionId == state.DragSessionId
                    && existing.Endpoint == state.Endpoint)
                {
                    return;
                }
            }

            // The capture lease is created once and shared by the begin call and the binding, so
            // the later release can present the same lease to the release transaction.
            var captureLease = new RendererDomCaptureLease();
            BeginPhysicalCharacterWindowDrag(
                DragSource.RendererDom,
                captureLease,
                state.Endpoint.Generation.Value,
                new RendererDomDragBinding(state.DragSessionId, state.Endpoint, captureLease),
                beginReservation);
            return;
        }

        // Release path: the presentation is read only if the reservation's revision still equals
        // _rendererDomDragInputRevision; an event from an older input revision cannot release a
        // newer drag.
        PhysicalDragPresentation? presentation;
        lock (_physicalDragBeginGate)
        {
            if (reservation.Revision != _rendererDomDragInputRevision)
            {
                return;
            }

            presentation = _physicalDragPresentation;
        }

        // The release only applies to a presentation started by this renderer drag session on this
        // endpoint; drags from another source or session are left alone.
        RendererDomDragBinding? rendererDom = presentation?.RendererDom;
        if (presentation is null
            || rendererDom is null
            || rendererDom.RendererDragSessionId != state.DragSessionId
            || rendererDom.Endpoint != state.Endpoint)
        {
            return;
        }

        // The completion callback runs later with a release context; it receives the reservation
        // revision so the commit is refused if the renderer DOM input has moved on since this
        // event.
        _dragReleaseTransactions.BeginRelease(
            presentation.Session.DragSessionId,
            DragSource.RendererDom,
            rendererDom.CaptureLease,
            state.Endpoint.Generation.Value,
            PhysicalDragReleaseSignal.Release,
            context => CompletePhysicalDragReleasePresentation(
                presentation.Session.DragSessionId,
                reservation.Revision,
                context));
    }

    /// <summary>
    /// Commits and publishes the presentation change for dragSessionId and, if the drag was active,
    /// runs the post-release clamp; it returns true only if every step finished and both the change
    /// and the context are still current at the end.
    /// </summary>
    private bool CompletePhysicalDragReleasePresentation(
        long dragSessionId,
        long? expectedRendererDomInputRevision = null,
        DragReleasePostPhysicalReleaseContext? context = null)
    {
        // Because && binds tighter than ||, the last condition fails only when a context was
        // supplied and is no longer current; with no context the currency check is skipped.
        if (TryCommitPhysicalDragPresentation(
            dragSessionId,
            expectedRendererDomInputRevision: expectedRendererDomInputRevision)
                is not { } change
            || !PublishPhysicalDragPresentation(
                change,
                out bool publicationCompleted,
                context)
            || !IsCurrentPhysicalDragPresentation(change)
            || context is not null && !context.IsCurrent())
        {
            return false;
        }

        // Exposing the context through _postPhysicalReleaseContext is what lets
        // RaiseOverlayPlacementChanged, for InternalClamp only, stop calling subscribers once this
        // release stops being current.
        DragReleasePostPhysicalReleaseContext? previousContext = _postPhysicalReleaseContext;
        _postPhysicalReleaseContext = context;
        try
        {
            // A change that was not active needs no clamp and counts as completed.
            bool clampCompleted = !change.WasActive
                || RunPhysicalDragBeginEffect("post_release_clamp", () =>
                    RaiseOverlayPlacementChanged(
                        SettleOrigin.InternalClamp,
                        observeSettleOrigin: true));
            // Currency is checked again after the clamp because subscribers called during the
            // clamp may have superseded the release.
            return publicationCompleted
                && clampCompleted
                && (context is null || context.IsCurrent())
                && IsCurrentPhysicalDragPresentation(change);
        }
        finally
        {
            // The earlier context is restored only if the field still holds this call's context,
            // so a value replaced during the clamp is not overwritten.
            if (ReferenceEquals(_postPhysicalReleaseContext, context))
            {
                _postPhysicalReleaseContext = previousContext;
            }
        }
    }

    /// <summary>Applies production-equal local-display policy to an externally supplied desktop position.</summary>
    public void MoveCharacterWindowToScreenPosition(int x, int y)
    {
        MoveCharacterWindowToScreenPosition(x, y, SettleOrigin.ExternalProgrammaticMove);
    }

    /// <summary>
    /// Same move as the public overload but tagged InternalClamp, which lets
    /// RaiseOverlayPlacementChanged use an active post-release context.
    /// </summary>
    internal void ClampCharacterWindowToScreenPosition(int x, int y)
    {
        MoveCharacterWindowToScreenPosition(x, y, SettleOrigin.InternalClamp);
    }

    /// <summary>
    /// Moves handling onto the UI dispatcher; the result reports only whether dispatching
    /// succeeded, and false tells the caller the request was not queued.
    /// </summary>
    private bool OnDesktopStableConvergenceRequested(StableConvergenceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            _uiDispatcher.Dispatch(() => HandleDesktopStableConvergenceRequested(request));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs on the UI thread. It accepts a desktop convergence request, ignores it, supersedes it,
    /// or parks it until the grounding window is ready.
    /// </summary>
    private void HandleDesktopStableConvergenceRequested(StableConvergenceRequest request)
    {
        // After disposal the request is still invalidated so its producer is not left waiting.
        if (Volatile.Read(ref _disposed) != 0)
        {
            TryInvalidateStableConvergence(request, StableConvergenceAbortReason.Deactivated);
            return;
        }

        // Only desktop requests from ModelRecovered or MotionSourceActivated that carry a key are
        // handled; all others are ignored without invalidation.
        request.Validate();
        if (request.Target != CharacterRendererTarget.Desktop
            || request.Origin is not (SettleOrigin.ModelRecovered or SettleOrigin.MotionSourceActivated)
            || request.Key is not { } key)
        {
            return;
        }

        // The lifecycle version is captured under the gate so a parked request can later be
        // rejected if the display was deactivated and reactivated in between.
        long desktopLifecycleVersion;
        lock (_desktopActivationLifecycleGate)
        {
            if (_desktopDisplayIntentActive == 0)
            {
                TryInvalidateStableConvergence(
                    request,
                    StableConvergenceAbortReason.Deactivated);
                return;
            }

            desktopLifecycleVersion = _desktopDisplayLifecycleVersion;
        }

        // The pending parked key takes precedence over the coordinator's active key when both
        // exist.
        StableConvergenceKey? currentKey =
            _pendingDesktopStableConvergence?.Request.Key ?? _dragReleaseTransactions.ActiveStableKey;
        if (currentKey is { } activeKey
            && currentKey == key)
        {
            return;
        }

        // Keys are ordered by generation and then revision; a candidate older than the current key
        // is invalidated as Superseded.
        if (currentKey is { } currentActiveKey && IsNewerStableConvergenceKey(currentActiveKey, key))
        {
            TryInvalidateStableConvergence(
                request,
                StableConvergenceAbortReason.Superseded);
            return;
        }

        // Reaching this point means the candidate is not older, so a parked request with a
        // different key is replaced and its producer is told it was superseded.
        if (_pendingDesktopStableConvergence is { } pending
            && pending.Request.Key != request.Key)
        {
            _pendingDesktopStableConvergence = null;
            TryInvalidateStableConvergence(
                pending.Request,
                StableConvergenceAbortReason.Superseded);
        }

        // Until the grounding window is ready only one request is parked;
        // NotifyDesktopGroundingWindowReady adopts it later or invalidates it.
        if (!_isDesktopGroundingWindowReady)
        {
            _pendingDesktopStableConvergence = new PendingDesktopStableConvergence(
                request,
                desktopLifecycleVersion);
            return;
        }

        AdoptDesktopStableConvergence(request);
    }

    private void OnDesktopStandingRecoveryRequested(
        StableStandingRecoveryRequest request)
    {
        try
        {
            _uiDispatcher.Dispatch(() => HandleDesktopStandingRecoveryRequested(request));
        }
        catch (Exception)
        {
            // Retain the relay's pending facts for a later ordered UI preflight.
        }
    }

    /// <summary>
    /// Runs on the UI thread. Acknowledging a recovery lets the relay drop it; returning without
    /// acknowledging leaves it pending for redelivery.
    /// </summary>
    private void HandleDesktopStandingRecoveryRequested(
        StableStandingRecoveryRequest request)
    {
        request.Validate();
        if (request.Target != CharacterRendererTarget.Desktop)
        {
            return;
        }

        // When disposed or deactivated the recovery can never apply, so it is acknowledged rather
        // than kept.
        if (Volatile.Read(ref _disposed) != 0)
        {
            _stableConvergenceRelay?.AcknowledgeStandingRecovery(request);
            return;
        }

        lock (_desktopActivationLifecycleGate)
        {
            if (_desktopDisplayIntentActive == 0)
            {
                _stableConvergenceRelay?.AcknowledgeStandingRecovery(request);
                return;
            }
        }

        // Not acknowledged here: NotifyDesktopGroundingWindowReady asks the relay to redeliver
        // pending recoveries once the window is ready.
        if (!_isDesktopGroundingWindowReady)
        {
            return;
        }

        try
        {
            // Acknowledgement follows only a successful adoption; a false result or an exception
            // leaves the request pending in the relay.
            if (_dragReleaseTransactions.AdoptStableStandingRecovery(request))
            {
                _stableConvergenceRelay?.AcknowledgeStandingRecovery(request);
            }
        }
        catch (Exception)
        {
            // The relay keeps this independently superseding authority pending.
        }
    }

    /// <summary>
    /// True when current is strictly newer than candidate: current (3, rev 1) against candidate (2,
    /// rev 9) gives true; (3, rev 5) against (3, rev 7) gives false; equal keys give false.
    /// </summary>
    private static bool IsNewerStableConvergenceKey(
        StableConvergenceKey current,
        StableConvergenceKey candidate)
    {
        return current.TargetGeneration > candidate.TargetGeneration
            || (current.TargetGeneration == candidate.TargetGeneration
                && current.Revision > candidate.Revision);
    }

    /// <summary>
    /// Marks the grounding window ready and then processes the parked convergence request before
    /// redelivering standing recoveries.
    /// </summary>
    internal void NotifyDesktopGroundingWindowReady()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // The flag is set before adoption so requests that arrive during adoption are not parked
        // again.
        _isDesktopGroundingWindowReady = true;
        if (_pendingDesktopStableConvergence is { } pending)
        {
            _pendingDesktopStableConvergence = null;
            // A request parked under an older lifecycle version, or one left while the display
            // intent is now off, is invalidated as Deactivated instead of being adopted.
            if (!IsCurrentDesktopStableConvergenceLifecycle(pending))
            {
                TryInvalidateStableConvergence(
                    pending.Request,
                    StableConvergenceAbortReason.Deactivated);
            }
            else
            {
                AdoptDesktopStableConvergence(pending.Request);
            }
        }

        // Redelivery comes after the convergence request has been handled, so recoveries see the
        // adopted state.
        _stableConvergenceRelay?.RedeliverPendingStandingRecovery();
    }

    /// <summary>
    /// A refused adoption and a thrown adoption are both reported to the producer as Failed.
    /// </summary>
    private void AdoptDesktopStableConvergence(
        StableConvergenceRequest request)
    {
        try
        {
            if (!_dragReleaseTransactions.AdoptStableConvergence(request))
            {
                TryInvalidateStableConvergence(
                    request,
                    StableConvergenceAbortReason.Failed);
            }
        }
        catch (Exception)
        {
            // Production coordinator exceptions own transaction teardown.
            TryInvalidateStableConvergence(
                request,
                StableConvergenceAbortReason.Failed);
        }
    }

    /// <summary>
    /// True only while the display intent is active and the lifecycle version still equals the one
    /// recorded when the request was parked.
    /// </summary>
    private bool IsCurrentDesktopStableConvergenceLifecycle(
        PendingDesktopStableConvergence pending)
    {
        lock (_desktopActivationLifecycleGate)
        {
            return _desktopDisplayIntentActive != 0
                && _desktopDisplayLifecycleVersion == pending.DesktopLifecycleVersion;
        }
    }

    /// <summary>
    /// Clears readiness so new requests are parked, then ends both the parked request and any
    /// stable transaction the coordinator is running, each with the given reason.
    /// </summary>
    private void MarkDesktopGroundingWindowUnavailable(
        StableConvergenceAbortReason reason)
    {
        _isDesktopGroundingWindowReady = false;
        InvalidatePendingDesktopStableConvergence(reason);

        // Exceptions from the coordinator are swallowed so that detach continues.
        if (_dragReleaseTransactions.ActiveStableKey is { } activeKey)
        {
            try
            {
                _dragReleaseTransactions.Invalidate(activeKey, reason);
            }
            catch (Exception)
            {
                // The producer's coordinator owns infrastructure diagnostics.
            }
        }
    }

    /// <summary>
    /// The field is cleared before invalidating, so the same request is not invalidated twice if
    /// this is called again.
    /// </summary>
    private void InvalidatePendingDesktopStableConvergence(
        StableConvergenceAbortReason reason)
    {
        if (_pendingDesktopStableConvergence is not { } pending)
        {
            return;
        }

        _pendingDesktopStableConvergence = null;
        TryInvalidateStableConvergence(pending.Request, reason);
    }

    private void TryInvalidateStableConvergence(
        StableConvergenceRequest request,
        StableConvergenceAbortReason reason)
    {
        // Without a key there is nothing the coordinator can match, so keyless requests are never
        // invalidated.
        if (request.Key is not { } key)
        {
            return;
        }

        try
        {
            _dragReleaseTransactions.Invalidate(key, reason);
        }
        catch (Exception)
        {
            // The producer's coordinator owns infrastructure diagnostics.
        }
    }

    /// <summary>
    /// Returns false when the docking runtime does not support host composition. Otherwise
    /// readiness is cleared before the host attaches, so NotifyDesktopGroundingWindowReady must be
    /// called again for the new host.
    /// </summary>
    internal bool AttachDesktopGroundingRuntimeHost(
        IDesktopGroundingRuntimeHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (_dragReleaseDockingRuntime is not IDesktopGroundingRuntimeComposition composition)
        {
            return false;
        }

        _isDesktopGroundingWindowReady = false;
        composition.AttachHost(host);
        return true;
    }

    /// <summary>
    /// Stable work is ended before the host is detached; drag-completion transactions are ended as
    /// Deactivated only when DetachHost reports that it removed this host.
    /// </summary>
    internal void DetachDesktopGroundingRuntimeHost(
        IDesktopGroundingRuntimeHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (_dragReleaseDockingRuntime is IDesktopGroundingRuntimeComposition composition)
        {
            MarkDesktopGroundingWindowUnavailable(
                StableConvergenceAbortReason.Deactivated);
            if (composition.DetachHost(host))
            {
                _dragReleaseTransactions.Invalidate(
                    DragCompletionAbortReason.Deactivated);
            }
        }
    }

    internal bool IsAutoGroundingEnabledForPlacement => AutoGroundingEnabled;

    /// <summary>
    /// Collects what a window clamp needs for grounding. It returns false only when no work-area
    /// boundary exists for the screen; otherwise it returns true, and grounding carries the full
    /// current state only if every consistency check passes.
    /// </summary>
    internal bool TryCaptureGroundingWindowClamp(
        PixelPoint windowPosition,
        string screenIdentity,
        double scaling,
        out GroundingWorkAreaClampSnapshot? boundary,
        out GroundingWindowClampInput grounding)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(screenIdentity);
        // scaling must be finite and positive; NaN, infinities, zero and negative values throw.
        if (!double.IsFinite(scaling) || scaling <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(scaling));
        }

        // The out values start as a bare result (no boundary, no context, no state) so every early
        // return leaves them defined.
        boundary = null;
        grounding = new(
            IsAutoGroundingEnabledForPlacement,
            context: null,
            currentState: null);
        // Both the runtime's work-area capability and a snapshot for this screen are needed;
        // without them the caller has no boundary to clamp to.
        if (_dragReleaseDockingRuntime is not IDesktopGroundingWorkAreaClampSource source
            || !source.TryCaptureWorkAreaClampSnapshot(screenIdentity, out boundary))
        {
            return false;
        }

        // Without a clamp context the boundary alone is returned, and grounding stays bare.
        GroundingClampContext? context = _postureDocking.CurrentClampContext;
        if (context is null)
        {
            return true;
        }

        // The docking snapshot must come from this exact physical drag state, from the same screen
        // (ordinal comparison) and from exactly equal scaling; any mismatch falls back to the bare
        // grounding input.
        PhysicalDragStateSnapshot physical = _physicalDragSessions.CaptureState();
        if (!_dragReleaseDockingRuntime.TryCaptureSnapshot(
                physical,
                out CharacterPostureDockingSnapshot? snapshot)
            || snapshot.PhysicalDragState != physical
            || !string.Equals(
                snapshot.Window.ScreenIdentity,
                screenIdentity,
                StringComparison.Ordinal)
            || !snapshot.Window.Scaling.Equals(scaling))
        {
            return true;
        }

        // The surface is used only when exactly one projectable surface matches the context's
        // identity; no match or a second match leaves it null.
        SitSurfaceSnapshot? surface = null;
        foreach (ProjectableSitSurfaceSnapshot projectable in snapshot.Surfaces)
        {
            if (projectable.Surface.Identity != context.Surface.Identity)
            {
                continue;
            }

            if (surface is not null)
            {
                surface = null;
                break;
            }

            surface = projectable.Surface;
        }

        // The displayed projection is included only when the snapshot reports it as current.
        StageProjectionIdentity? displayedProjection =
            snapshot.HasCurrentDisplayedProjection
                ? snapshot.DisplayedProjection.Identity
                : null;
        grounding = new(
            IsAutoGroundingEnabledForPlacement,
            context,
            new GroundingClampCurrentState(
                snapshot.Correlation,
                _postureDocking.ClampContextRevision,
                new StageGroundingProjectionContext(
                    screenIdentity,
                    scaling),
                surface,
                displayedProjection,
                windowPosition));
        return true;
    }

    /// <summary>
    /// Moves the window to (x, y), raises one placement change with the given origin, and schedules
    /// the display settings to be saved.
    /// </summary>
    internal void MoveCharacterWindowToScreenPosition(
        int x,
        int y,
        SettleOrigin origin)
    {
        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }

        // Sub-pixel differences are ignored: with WindowX 100.3 and x 100 the gap is 0.3 on that
        // axis, and if Y is also within 0.5 nothing changes, nothing is raised and nothing is
        // saved.
        if (Math.Abs(WindowX - x) < 0.5
            && Math.Abs(WindowY - y) < 0.5)
        {
            return;
        }

        // Both suppression flags are set while the two coordinates are assigned and then restored
        // to their earlier values, so an outer suppression stays in force.
        var previousDisplayUpdateState = _suppressDisplayUpdates;
        var previousOverlayPlacementState = _suppressOverlayPlacementUpdates;
        _suppressDisplayUpdates = true;
        _suppressOverlayPlacementUpdates = true;
        try
        {
            WindowX = x;
            WindowY = y;
        }
        finally
        {
            _suppressOverlayPlacementUpdates = previousOverlayPlacementState;
            _suppressDisplayUpdates = previousDisplayUpdateState;
        }

        // If a caller higher up was already suppressing placement updates, that caller raises the
        // placement change itself, so nothing is raised here.
        if (!previousOverlayPlacementState)
        {
            RaiseOverlayPlacementChanged(origin);
        }
        // The save is scheduled even when placement notifications are suppressed.
        SchedulePersistDisplaySettingsOnly();
    }

    /// <summary>
    /// Raises a placement change without moving the window; ignored while placement updates are
    /// suppressed.
    /// </summary>
    internal void ReevaluateCharacterWindowPlacement(SettleOrigin origin)
    {
        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }

        if (_suppressOverlayPlacementUpdates)
        {
            return;
        }

        RaiseOverlayPlacementChanged(origin);
    }

    /// <summary>
    /// The SurfaceChanged origin is reported before subscribers and the renderer run, and
    /// observeSettleOrigin is false so the same origin is not reported twice.
    /// </summary>
    internal void ReevaluateCharacterWindowPlacementAfterGroundingBarrier()
    {
        if (_suppressOverlayPlacementUpdates || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _dragReleaseTransactions.ObserveSettleOrigin(
            SettleOrigin.SurfaceChanged);
        RaiseOverlayPlacementChanged(
            SettleOrigin.SurfaceChanged,
            observeSettleOrigin: false);
    }

    /// <summary>
    /// Notifies origin-aware subscribers, then origin-less ones, then sends the window position to
    /// the renderer, and optionally reports the settle origin to the release transactions.
    /// </summary>
    private void RaiseOverlayPlacementChanged(
        SettleOrigin origin,
        bool observeSettleOrigin = true)
    {
        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }

        // Only an InternalClamp raised while CompletePhysicalDragReleasePresentation holds a
        // context is bound to that release; every other origin notifies normally.
        DragReleasePostPhysicalReleaseContext? authorizedPostRelease =
            origin == SettleOrigin.InternalClamp
                ? _postPhysicalReleaseContext
                : null;
        if (authorizedPostRelease is null)
        {
            OverlayPlacementChangedWithOrigin?.Invoke(origin);
            OverlayPlacementChanged?.Invoke();
        }
        else
        {
            if (!authorizedPostRelease.IsCurrent())
            {
                return;
            }

            // Each subscriber is called on its own, and the context is checked after each call, so
            // subscribers later in the list are not called once the release is no longer current.
            Action<SettleOrigin>? originConsumers =
                OverlayPlacementChangedWithOrigin;
            if (originConsumers is not null)
            {
                foreach (Delegate raw in originConsumers.GetInvocationList())
                {
                    ((Action<SettleOrigin>)raw)(origin);
                    if (!authorizedPostRelease.IsCurrent())
                    {
                        return;
                    }
                }
            }

            Action? consumers = OverlayPlacementChanged;
            if (consumers is not null)
            {
                foreach (Delegate raw in consumers.GetInvocationList())
                {
                    ((Action)raw)();
                    if (!authorizedPostRelease.IsCurrent())
                    {
                        return;
                    }
                }
            }
        }

        // A release that became stale during notification must not push a position to the renderer
        // or report a settle origin.
        if (authorizedPostRelease is not null
            && !authorizedPostRelease.IsCurrent())
        {
            return;
        }

        // Math.Round defaults to rounding half to even, so 100.5 becomes 100 and 101.5 becomes
        // 102.
        _renderer.UpdateDesktopWindowPosition(new ScreenPoint
        {
            X = (int)Math.Round(WindowX),
            Y = (int)Math.Round(WindowY)
        });

        if (authorizedPostRelease is not null
            && !authorizedPostRelease.IsCurrent())
        {
            return;
        }

        // A disposed view model reports no settle origin.
        if (observeSettleOrigin && Volatile.Read(ref _disposed) == 0)
        {
            _dragReleaseTransactions.ObserveSettleOrigin(origin);
        }
    }

    /// <summary>
    /// Publishes the model context for the desktop renderer and returns the status text. A rejected
    /// publish, or a display launch that is no longer current, throws, so callers report the
    /// submission as rejected.
    /// </summary>
    private string PublishModelContext(
        RendererOwnerLease ownerLease,
        string? profileId,
        Guid? vrmAssetId,
        string path,
        CharacterExpressionMap? expressionOverrides,
        RendererMotionSourceSnapshot? motionSource,
        bool markDesktopLoadPending,
        DesktopDisplayLaunchLease? desktopDisplayLaunch,
        RendererModelContextPublishCause publishCause)
    {
        // The full path is used for both the VRM identity and the load spec; the file name is only
        // used for display and the status text.
        var fullPath = Path.GetFullPath(path);
        var fileName = Path.GetFileName(fullPath);
        // A plain path load has no profile, so the request names the character shown now.
        var request = new RendererModelContextPublishRequest(
            ownerLease,
            profileId ?? ActiveCharacterId ?? string.Empty,
            new VrmIdentity(vrmAssetId, fullPath),
            VrmLoadSpec.FromExpressionMap(fullPath, fileName, expressionOverrides),
            motionSource!,
            publishCause);
        // The launch check, the publish and the pending mark are done under one gate so a
        // superseded launch cannot publish; the lifecycle gate is taken inside it.
        lock (_desktopModelContextGate)
        {
            if (desktopDisplayLaunch is { } launch && !IsCurrentDesktopDisplayLaunch(launch))
            {
                throw new InvalidOperationException("The character display launch was superseded.");
            }

            if (!_modelContextHost.Publish(request))
            {
                throw new InvalidOperationException("The desktop renderer rejected the model context.");
            }

            // Recording the lifecycle version ties the pending desktop load to the current
            // activation.
            if (markDesktopLoadPending)
            {
                lock (_desktopActivationLifecycleGate)
                {
                    _pendingDesktopModelContextLifecycleVersion = _desktopDisplayLifecycleVersion;
                }
            }

            // The terminal handler shows the success notice once for this load.
            Interlocked.Exchange(ref _playIdleWhenVrmLoaded, 1);
        }

        // The status names the loaded file.
        return $"{fileName} を読み込んでいます。";
    }

    /// <summary>
    /// A saved model replacement is consumed by the first load of that character after the save;
    /// every other load continues the current context.
    /// </summary>
    private RendererModelContextPublishCause ResolveDesktopModelContextPublishCause(
        CharacterProfile profile,
        string path)
    {
        // Remove returns true only the first time for a character, so the replacement marker is
        // consumed by one load and later loads continue the current context.
        lock (_desktopModelContextGate)
        {
            return _pendingExplicitModelReplacementCharacterIds.Remove(profile.Id)
                ? RendererModelContextPublishCause.ExplicitModelReplacement
                : RendererModelContextPublishCause.ContinueCurrent;
        }
    }

    /// <summary>
    /// Loads a file with no profile. It keeps the motion source currently desired for the desktop
    /// and always publishes as an explicit replacement. Failures are only reported through status
    /// and debug, and the returned task is always already complete.
    /// </summary>
    private Task LoadVrmAsync(string path, CharacterExpressionMap expressionOverrides)
    {
        Debug.BeginVrmTransfer(path);
        try
        {
            _shutdown.Token.ThrowIfCancellationRequested();
            if (!_renderer.TryGetCurrentOwnerLease(
                CharacterRendererTarget.Desktop,
                out RendererOwnerLease ownerLease))
            {
                throw new InvalidOperationException(
                    "Desktop renderer owner is unavailable.");
            }

            // The motion source comes from the desired desktop context, so a path load does not
            // drop the character's motions; if there is no desired context it is null.
            var current = _modelContextHost.GetSnapshot(CharacterRendererTarget.Desktop);
            RendererMotionSourceSnapshot? motionSource = current.DesiredModelContext?.MotionSource;
            string status = PublishModelContext(
                ownerLease,
                profileId: null,
                vrmAssetId: null,
                path: path,
                expressionOverrides: expressionOverrides,
                motionSource: motionSource,
                markDesktopLoadPending: false,
                desktopDisplayLaunch: null,
                RendererModelContextPublishCause.ExplicitModelReplacement);

            SetStatus(status);
            Debug.CompleteVrmTransfer(status);
        }
        catch (OperationCanceledException)
        {
            Debug.CancelVrmTransfer();
        }
        catch (Exception ex)
        {
            SetStatus("VRM transfer failed: " + ex.Message, NotificationType.Error);
            Debug.FailVrmTransfer(ex.Message);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads a profile's model and reports Accepted only after the publish succeeded; cancellation
    /// and every publish failure give Rejected.
    /// </summary>
    private Task<DesktopModelContextSubmissionOutcome> LoadVrmAsync(
        CharacterProfile profile,
        string path,
        bool markDesktopLoadPending = false,
        DesktopDisplayLaunchLease? desktopDisplayLaunch = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        Debug.BeginVrmTransfer(path);
        string status;
        try
        {
            _shutdown.Token.ThrowIfCancellationRequested();
            if (!_renderer.TryGetCurrentOwnerLease(
                CharacterRendererTarget.Desktop,
                out RendererOwnerLease ownerLease))
            {
                throw new InvalidOperationException(
                    "Desktop renderer owner is unavailable.");
            }

            // A profile without a directory path gets no motion source.
            RendererMotionSourceSnapshot? motionSource = string.IsNullOrWhiteSpace(profile.DirectoryPath)
                ? null
                : new RendererMotionSourceSnapshot(
                    profile.Id,
                    profile.DirectoryPath,
                    profile.MotionMap.Assignments);

            RendererModelContextPublishCause publishCause =
                ResolveDesktopModelContextPublishCause(profile, path);
            status = PublishModelContext(
                ownerLease,
                profile.Id,
                profile.VrmAssetId,
                path,
                profile.ExpressionMap,
                motionSource,
                markDesktopLoadPending,
                desktopDisplayLaunch,
                publishCause);
        }
        catch (OperationCanceledException)
        {
            Debug.CancelVrmTransfer();
            return Task.FromResult(DesktopModelContextSubmissionOutcome.Rejected);
        }
        catch (Exception ex)
        {
            SetStatus("VRM transfer failed: " + ex.Message, NotificationType.Error);
            Debug.FailVrmTransfer(ex.Message);
            return Task.FromResult(DesktopModelContextSubmissionOutcome.Rejected);
        }

        try
        {
            // The command above is durable after this point. Notification failure
            // may only lose UI feedback and must not rewind the launch result.
            SetStatus(status);
            Debug.CompleteVrmTransfer(status);
        }
        catch (Exception notificationException)
        {
            TraceCharacterDisplayLaunch(
                "post-submit-notification-error "
                    + notificationException.GetType().Name
                    + ": "
                    + notificationException.Message);
        }

        // Reached after a successful publish even if the notification threw, because that failure
        // is only traced.
        return Task.FromResult(DesktopModelContextSubmissionOutcome.Accepted);
    }

}
