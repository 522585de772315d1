/*
 * Runs the main window's startup sequence and home navigation, and drives the begin and end of a
 * physical drag of the desktop character window. Drag begins are ordered by an epoch counter that
 * is issued and claimed under `_physicalDragBeginGate`. A begin commits the session tracker, the
 * body-motion state and the presentation only while its reservation still outranks the last
 * claimed epoch. A reservation from a renderer DOM drag must also still match the latest DOM input
 * revision. Side effects then run outside the lock, and after each one the code checks again that
 * the reservation, presentation, session tracker and body-motion tag still agree, so a newer begin
 * or commit wins. Renderer DOM drag events and transport resets are filtered on the calling thread
 * and then applied through the UI dispatcher.
 */
using System.Text.Json;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.Models;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IShellNavigator, IUserNotificationService, IVoicepacketAuthService, ICharacterPreviewHost, ICharacterStageService, ICharacterAuthoringCoordinator, IAuthoringInterruptionGuard, IAsyncDisposable
{
    public async Task StartAsync()
    {
        // `_started` is set before the first await, so any later call returns here without
        // repeating startup.
        if (_started)
        {
            return;
        }

        _started = true;
        _telemetryDeliveryScheduler?.Start(_shutdown.Token);
        // These two steps sit outside the try block, so an exception from loading diagnostics
        // settings goes to the caller instead of being reported through the status bar.
        await LoadDiagnosticsSettingsAsync(_shutdown.Token).ConfigureAwait(false);
        NotifyPreviousAbnormalExitIfNeeded();

        try
        {
            // Each settings store is loaded with ConfigureAwait(false), and the result is applied
            // through DispatchAsync, because the continuation may not be on the UI thread.
            DisplaySettingsState displaySettings = await _displaySettingsStore.LoadAsync(_shutdown.Token).ConfigureAwait(false);
            await DispatchAsync(() => ApplyDisplaySettings(displaySettings)).ConfigureAwait(false);
            AppAppearanceSettingsState appAppearanceSettings = await _appearanceSettingsStore.LoadAsync(_shutdown.Token).ConfigureAwait(false);
            await DispatchAsync(() => ApplyAppearanceSettings(appAppearanceSettings)).ConfigureAwait(false);
            await WorkerAttention.LoadAsync(_shutdown.Token).ConfigureAwait(false);
            await _updates.LoadSettingsAsync(_shutdown.Token).ConfigureAwait(false);
            await _updates.Monitor.StartAsync(_shutdown.Token).ConfigureAwait(false);
            // The cached entitlement applies only to the signed-in user, so the session is restored
            // first.
            await RestoreAuthSessionAsync().ConfigureAwait(false);
            await InitializeEntitlementsAsync().ConfigureAwait(false);
            await EnqueuePendingCrashReportsSafelyAsync(_shutdown.Token).ConfigureAwait(false);
            // The renderer is started after auth, entitlements and crash-report queuing, and the
            // display and window-interaction queues are filled only after it has started.
            await _renderer.StartAsync(_shutdown.Token).ConfigureAwait(false);
            QueueDisplaySettings();
            QueueDefaultWindowInteraction();
            await StartAgentAsync(_shutdown.Token).ConfigureAwait(false);
            await Debug.ScheduleTtsQaAutoplayIfConfiguredAsync().ConfigureAwait(false);
            await CheckRecoveryDraftAsync().ConfigureAwait(false);
            // Readiness is marked only if every step above finished. The first failure skips all
            // remaining steps and goes to the catch block.
            DiagnosticsBootstrap.MarkReady();
        }
        catch (Exception ex)
        {
            // The status text always blames the character renderer, whichever step actually threw.
            DiagnosticsBootstrap.CaptureHandledException("main_window_start", ex);
            SetStatus("Failed to start character renderer: " + ex.Message, NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task NavigateHomeAsync(HomeNavigationItemView item)
    {
        if (item is null)
        {
            return;
        }

        // If the marketplace UI is disabled, a marketplace item is redirected to the Characters
        // screen.
        HomeScreenKind target = !_marketplaceUiEnabled && item.Target == HomeScreenKind.Marketplace
            ? HomeScreenKind.Characters
            : item.Target;
        // The create and edit screens skip the unsaved-authoring prompt. Any other target asks
        // first, and a refusal cancels the navigation.
        if (target != HomeScreenKind.CreateCharacter && target != HomeScreenKind.EditCharacter)
        {
            bool interruptionChoice = await ConfirmAuthoringInterruptionAsync(
                AuthoringInterruptionKind.Navigate).ConfigureAwait(false);
            if (!interruptionChoice)
            {
                return;
            }
        }

        // Entering Settings always resets the sub-screen to Top, so a revisit never opens on a
        // nested page.
        bool navigationStopped = await NavigateAfterVadTestStoppedAsync(() =>
        {
            SelectedHomeScreen = target;
            if (target == HomeScreenKind.Settings)
            {
                SelectedSettingsScreen = SettingsScreenKind.Top;
            }
        }).ConfigureAwait(false);
        if (!navigationStopped)
        {
            return;
        }

        // These follow-ups run only after the screen has actually changed.
        if (target == HomeScreenKind.Voices)
        {
            await Voicepackets.RefreshVoicepacketsAsync().ConfigureAwait(false);
        }
        else if (target == HomeScreenKind.Settings)
        {
            SetStatus("設定を開きました。", NotificationType.Information);
        }
    }

    /// <summary>
    /// Fire-and-forget: the returned task is discarded, so RefreshMarketplaceSafelyAsync must
    /// capture every exception itself.
    /// </summary>
    private void BeginMarketplaceRefreshIfVisible()
    {
        if (!_marketplaceUiEnabled || !Marketplace.IsVisible)
        {
            return;
        }

        _ = RefreshMarketplaceSafelyAsync();
    }

    private async Task RefreshMarketplaceSafelyAsync()
    {
        try
        {
            await Marketplace.RefreshAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("marketplace_library_refresh", ex);
        }
    }

    private async Task<bool> NavigateAfterVadTestStoppedAsync(Action navigation)
    {
        ArgumentNullException.ThrowIfNull(navigation);
        // Outside the VAD settings screen the navigation is simply dispatched. On that screen, the
        // running VAD test must be stopped first.
        if (!IsVadSettingsScreen)
        {
            await DispatchAsync(navigation).ConfigureAwait(false);
            return true;
        }
        // The callback reports success only if the dispatched navigation really moved away from
        // the VAD screen. The token is None, so shutdown does not cut this short.
        bool success = await VadSettings.Test.LeaveScreenAsync(async () =>
        {
            await DispatchAsync(navigation).ConfigureAwait(false);
            return !IsVadSettingsScreen;
        }, CancellationToken.None).ConfigureAwait(false);
        if (!success)
        {
            SetStatus("VADテストを停止できなかったため、画面を移動できませんでした。", NotificationType.Error);
            return false;
        }
        return true;
    }

    public Task LoadVrmAsync(string path)
    {
        // Loads the model with an empty expression map.
        return LoadVrmAsync(path, CharacterExpressionMap.Empty);
    }

    public void MoveCharacterWindowByScreenDelta(int deltaX, int deltaY)
    {
        // A zero delta does nothing, so no move request is sent.
        if (deltaX == 0 && deltaY == 0)
        {
            return;
        }

        // The target is rounded after adding the delta. For example, WindowX 100.6 plus deltaX 3
        // gives 103.6, which becomes 104.
        MoveCharacterWindowToScreenPosition(
            (int)Math.Round(WindowX + deltaX),
            (int)Math.Round(WindowY + deltaY));
    }

    public long BeginNativeCharacterWindowDrag(IPhysicalDragCaptureLease captureLease)
    {
        NativePhysicalDragBeginResult result = BeginNativeCharacterWindowDragForWindow(captureLease);
        // The public API turns any unaccepted begin, or one without a session id, into an
        // exception instead of a result.
        return result.Accepted && result.DragSessionId is { } dragSessionId
            ? dragSessionId
            : throw new InvalidOperationException("Native physical drag begin did not retain current-session ownership.");
    }

    internal NativePhysicalDragBeginResult BeginNativeCharacterWindowDragForWindow(
        IPhysicalDragCaptureLease captureLease)
    {
        ArgumentNullException.ThrowIfNull(captureLease);

        // The epoch is issued before the disposal and display-intent checks. A rejected begin only
        // uses up an epoch number and never claims it.
        PhysicalDragBeginReservation reservation = ReservePhysicalDragBegin();
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _desktopDisplayIntentActive) == 0)
        {
            return NativePhysicalDragBeginResult.RejectedBeforePhysicalCommit();
        }

        // The desktop endpoint's lifecycle generation is stamped into the session, so later work
        // can tell which renderer endpoint the drag belonged to.
        RendererEndpointLifecycleStamp lifecycle = _renderer.GetCurrentEndpointLifecycle(CharacterRendererTarget.Desktop);

        return BeginPhysicalCharacterWindowDrag(
            DragSource.DockNative,
            captureLease,
            lifecycle.Generation.Value,
            rendererDomDrag: null,
            reservation);
    }

    private NativePhysicalDragBeginResult BeginPhysicalCharacterWindowDrag(
        DragSource source,
        IPhysicalDragCaptureLease captureLease,
        long endpointLifecycleGeneration,
        RendererDomDragBinding? rendererDomDrag,
        PhysicalDragBeginReservation reservation)
    {
        // `pending` is declared outside the try block so the finally block can still run capture
        // cleanup if a later step inside the lock throws.
        DeferredPhysicalDragStartResult? pending = null;
        BodyMotionOrchestrator.PhysicalDragStartEffects bodyEffects;
        PhysicalDragPresentationChange presentationChange;
        try
        {
            lock (_physicalDragBeginGate)
            {
                // The conditions are checked again under the lock, because a newer reservation may
                // have been claimed since ReservePhysicalDragBegin.
                if (!IsPhysicalDragBeginReservationClaimableLocked(reservation)
                    || Volatile.Read(ref _disposed) != 0
                    || Volatile.Read(ref _desktopDisplayIntentActive) == 0)
                {
                    return NativePhysicalDragBeginResult.RejectedBeforePhysicalCommit();
                }

                // The same claimability conditions are also passed to the session tracker as a
                // callback.
                pending = _physicalDragSessions.BeginDeferredCaptureCleanup(
                    source,
                    captureLease,
                    endpointLifecycleGeneration,
                    () => IsPhysicalDragBeginReservationClaimableLocked(reservation)
                        && Volatile.Read(ref _disposed) == 0
                        && Volatile.Read(ref _desktopDisplayIntentActive) != 0);
                bodyEffects = _bodyMotion.CommitPhysicalDragStart(
                    CharacterRendererTarget.Desktop,
                    pending.Value.Start.Session);
                // The reservation is claimed only after the session and body-motion commits
                // return. If either throws, `_physicalDragBeginEpoch` keeps its old value.
                ClaimPhysicalDragBeginReservationLocked(reservation);
                // This must follow the claim, because CommitPhysicalDragPresentationLocked
                // requires the epoch to equal the one just claimed.
                presentationChange = CommitPhysicalDragPresentationLocked(
                    reservation.Epoch,
                    new PhysicalDragPresentation(pending.Value.Start.Session, rendererDomDrag),
                    reservation.RendererDomInputRevision);
            }
        }
        catch (PhysicalDragBeginRejectedException)
        {
            // Only this rejection type becomes a result. Any other exception propagates, although
            // the finally block still runs the cleanup.
            return NativePhysicalDragBeginResult.RejectedBeforePhysicalCommit();
        }
        finally
        {
            if (pending.HasValue)
            {
                // Cleanup runs outside the lock, on both the success path and the failure path.
                pending.Value.CaptureCleanup.TryCleanup();
            }
        }

        // If a cleanup is still outstanding, the attempt counter is reset so the retry chain
        // starts with a fresh budget.
        if (_physicalDragSessions.HasPendingCaptureCleanup)
        {
            Interlocked.Exchange(ref _physicalDragCaptureCleanupRetryAttempts, 0);
            EnsurePendingPhysicalDragCaptureCleanupRetry();
        }

        // `pending` is always set here, since reaching this line means the lock block finished
        // without returning or throwing.
        DeferredPhysicalDragStartResult committed = pending.Value;
        PhysicalDragSession session = committed.Start.Session;
        // Currency is sampled before the body effects run, and checked again afterwards. Either a
        // change before them or a change caused by them makes the begin unaccepted.
        bool startedCurrentAfterCommit = IsCurrentPhysicalDragBegin(reservation, session);
        RunPhysicalDragBeginEffect(
            "body_effects",
            () => _bodyMotion.RunPhysicalDragStartEffects(bodyEffects));

        if (!startedCurrentAfterCommit
            || !IsCurrentPhysicalDragBegin(reservation, session))
        {
            // The physical state is committed, but ownership has passed to something newer, so the
            // caller gets the session marked as not accepted.
            return NativePhysicalDragBeginResult.Committed(session, accepted: false);
        }

        if (!PublishPhysicalDragPresentation(presentationChange)
            || !IsCurrentPhysicalDragBegin(reservation, session))
        {
            return NativePhysicalDragBeginResult.Committed(session, accepted: false);
        }

        // Any pending stable convergence is aborted as a re-drag, and the release transactions
        // learn of the session. Failures here are captured and do not affect the result.
        RunPhysicalDragBeginEffect(
            "observe_started",
            () =>
            {
                InvalidatePendingDesktopStableConvergence(
                    StableConvergenceAbortReason.ReDrag);
                _dragReleaseTransactions.ObservePhysicalDragStarted(session);
            });
        // Acceptance is decided by one last currency check after every effect has run.
        return NativePhysicalDragBeginResult.Committed(
            session,
            accepted: IsCurrentPhysicalDragBegin(reservation, session));
    }

    private PhysicalDragBeginReservation ReservePhysicalDragBegin()
    {
        lock (_physicalDragBeginGate)
        {
            // Only issues a new epoch. Nothing is claimed until
            // ClaimPhysicalDragBeginReservationLocked runs.
            return new PhysicalDragBeginReservation(IssuePhysicalDragBeginEpochLocked());
        }
    }

    private RendererDomDragInputReservation? ReserveRendererDomDragInput(
        RendererDomDragStateEvent state)
    {
        lock (_physicalDragBeginGate)
        {
            // Revisions must strictly increase, so stale or repeated DOM events are dropped.
            if (state.InputRevision <= _rendererDomDragInputRevision)
            {
                return null;
            }

            // Exhaustion is checked before the revision is stored, so a throw here leaves
            // `_rendererDomDragInputRevision` unchanged.
            if (state.Active && _nextPhysicalDragBeginEpoch == long.MaxValue)
            {
                throw new InvalidOperationException(
                    "Physical drag begin epoch is exhausted.");
            }

            // An inactive event still advances the revision. Any outstanding reservation tied to
            // an older revision then stops being claimable, because claimability requires an exact
            // revision match.
            _rendererDomDragInputRevision = state.InputRevision;
            PhysicalDragBeginReservation? reservation = state.Active
                ? new PhysicalDragBeginReservation(
                    IssuePhysicalDragBeginEpochLocked(),
                    state.InputRevision)
                : null;
            return new RendererDomDragInputReservation(
                state.InputRevision,
                reservation);
        }
    }

    private long IssuePhysicalDragBeginEpochLocked()
    {
        // Pre-increment, so each issued epoch is one more than the last. At long.MaxValue the
        // method throws instead of wrapping around.
        return _nextPhysicalDragBeginEpoch < long.MaxValue
            ? ++_nextPhysicalDragBeginEpoch
            : throw new InvalidOperationException(
                "Physical drag begin epoch is exhausted.");
    }

    private long AdvancePhysicalDragBeginEpochLocked()
    {
        // Issues and claims an epoch in one step, for commits that skip the reservation path. Any
        // outstanding reservation with a lower epoch then becomes unclaimable.
        return _physicalDragBeginEpoch = IssuePhysicalDragBeginEpochLocked();
    }

    private bool IsPhysicalDragBeginReservationClaimableLocked(
        PhysicalDragBeginReservation reservation)
    {
        // Example: with 5 claimed, a reservation at epoch 6 is claimable and one at 4 is not. A
        // DOM-bound reservation at revision 7 also fails once the current revision is 8.
        return reservation.Epoch > _physicalDragBeginEpoch
            && (!reservation.RendererDomInputRevision.HasValue
                || reservation.RendererDomInputRevision.Value == _rendererDomDragInputRevision);
    }

    private void ClaimPhysicalDragBeginReservationLocked(
        PhysicalDragBeginReservation reservation)
    {
        // This InvalidOperationException is not caught by the rejection handler in
        // BeginPhysicalCharacterWindowDrag, so it propagates to the caller.
        if (!IsPhysicalDragBeginReservationClaimableLocked(reservation))
        {
            throw new InvalidOperationException(
                "Physical drag begin reservation is no longer claimable.");
        }

        _physicalDragBeginEpoch = reservation.Epoch;
    }

    private PhysicalDragPresentationChange CommitPhysicalDragPresentationLocked(
        long epoch,
        PhysicalDragPresentation? presentation,
        long? expectedRendererDomInputRevision = null)
    {
        // A presentation can be stored only under the epoch claimed most recently.
        if (epoch != _physicalDragBeginEpoch)
        {
            throw new InvalidOperationException(
                "Physical drag presentation commit lost its begin epoch.");
        }

        // The previous activity is recorded so that publishing raises the property change only
        // when drag visibility flips.
        bool wasActive = _physicalDragPresentation is not null;
        _physicalDragPresentation = presentation;
        return new PhysicalDragPresentationChange(
            epoch,
            wasActive,
            presentation,
            expectedRendererDomInputRevision);
    }

    private PhysicalDragPresentationChange? TryCommitPhysicalDragPresentation(
        long expectedDragSessionId,
        PhysicalDragPresentation? presentation = null,
        long? expectedRendererDomInputRevision = null)
    {
        lock (_physicalDragBeginGate)
        {
            // Commits only if the current presentation belongs to the expected session id. If no
            // presentation exists, the null-conditional yields null, the comparison fails, and the
            // method returns null. The default null presentation clears the drag.
            if ((expectedRendererDomInputRevision.HasValue
                    && expectedRendererDomInputRevision.Value != _rendererDomDragInputRevision)
                || _physicalDragPresentation?.Session.DragSessionId != expectedDragSessionId)
            {
                return null;
            }

            long epoch = AdvancePhysicalDragBeginEpochLocked();
            return CommitPhysicalDragPresentationLocked(
                epoch,
                presentation,
                expectedRendererDomInputRevision);
        }
    }

    private PhysicalDragPresentationChange? TryCommitPhysicalDragRebindPresentation(
        PhysicalDragSession session)
    {
        lock (_physicalDragBeginGate)
        {
            PhysicalDragStateSnapshot sessionState = _physicalDragSessions.CaptureState();
            BodyPhysicalDragStateSnapshot bodyState = _bodyMotion.CapturePhysicalDragState(
                CharacterRendererTarget.Desktop);
            PhysicalDragPresentation? current = _physicalDragPresentation;
            // A rebind requires the session tracker, the body-motion tag and the presentation to
            // all name the same session.
            if (sessionState.ActiveSession != session
                || bodyState.TaggedActiveSession != session
                || current is null
                || current.Session != session)
            {
                return null;
            }

            long epoch = AdvancePhysicalDragBeginEpochLocked();
            // A new presentation object replaces the current one with the same RendererDom
            // binding. Because the currency check compares by reference, every older change stops
            // being current.
            return CommitPhysicalDragPresentationLocked(
                epoch,
                new PhysicalDragPresentation(session, current.RendererDom));
        }
    }

    private bool IsCurrentPhysicalDragBegin(
        PhysicalDragBeginReservation reservation,
        PhysicalDragSession session)
    {
        lock (_physicalDragBeginGate)
        {
            // A begin stays current only while its epoch is the last one claimed, its revision (if
            // it has one) still matches, and all three owners still point at its session.
            return reservation.Epoch == _physicalDragBeginEpoch
                && (!reservation.RendererDomInputRevision.HasValue
                    || reservation.RendererDomInputRevision.Value == _rendererDomDragInputRevision)
                    && _physicalDragPresentation?.Session == session
                    && _physicalDragSessions.CaptureState().ActiveSession == session
                    && _bodyMotion.CapturePhysicalDragState(CharacterRendererTarget.Desktop)
                        .TaggedActiveSession == session;
        }
    }

    private bool IsCurrentPhysicalDragPresentation(
        PhysicalDragPresentationChange change)
    {
        lock (_physicalDragBeginGate)
        {
            // The check uses reference identity, so a newer presentation with equal contents still
            // counts as a different one.
            return change.Epoch == _physicalDragBeginEpoch
                && (!change.ExpectedRendererDomInputRevision.HasValue
                    || change.ExpectedRendererDomInputRevision.Value
                        == _rendererDomDragInputRevision)
                && ReferenceEquals(_physicalDragPresentation, change.Presentation);
        }
    }

    private bool PublishPhysicalDragPresentation(
        PhysicalDragPresentationChange change)
    {
        return PublishPhysicalDragPresentation(change, out _, postReleaseContext: null);
    }

    private bool PublishPhysicalDragPresentation(
        PhysicalDragPresentationChange change,
        out bool effectsSucceeded,
        DragReleasePostPhysicalReleaseContext? postReleaseContext)
    {
        // `effectsSucceeded` reports whether the effects ran without error. The return value
        // separately reports whether this change is still current.
        effectsSucceeded = true;
        if (!IsCurrentPhysicalDragPresentation(change))
        {
            return false;
        }

        bool visible = change.Presentation is not null;
        // The property change is raised only on a transition between having a presentation and
        // having none.
        if (change.WasActive != visible)
        {
            effectsSucceeded &= RunPhysicalDragBeginEffect(
                "property_changed",
                () => OnPropertyChanged(nameof(IsCharacterWindowDragActive)));
            if (!IsCurrentPhysicalDragPresentation(change))
            {
                return false;
            }
        }

        // A release whose context has lapsed stops here, before the renderer is told about the
        // presentation.
        if (postReleaseContext is not null && !postReleaseContext.IsCurrent())
        {
            return false;
        }

        effectsSucceeded &= RunPhysicalDragBeginEffect(
            "renderer_presentation",
            () =>
            {
                // The renderer receives the live value of IsNativeCharacterWindowDragActive, not a
                // value taken from `change`.
                _renderer.SetNativeWindowDragActive(IsNativeCharacterWindowDragActive);
                RendererPresentationStateChanged?.Invoke(
                    this,
                    new CharacterRendererPresentationState(visible));
            });
        return IsCurrentPhysicalDragPresentation(change)
            && (postReleaseContext?.IsCurrent() ?? true);
    }

    /// <summary>
    /// Release publishing shares this wrapper, so its failures are also logged under the
    /// physical_drag_begin_ prefix.
    /// </summary>
    private static bool RunPhysicalDragBeginEffect(string operation, Action effect)
    {
        try
        {
            effect();
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "physical_drag_begin_" + operation,
                ex);
            return false;
        }
    }

    internal PhysicalDragOwnershipSnapshot
        CapturePhysicalDragOwnershipForTesting()
    {
        // Taking the snapshot under the gate gives a consistent view of all three owners.
        lock (_physicalDragBeginGate)
        {
            return new PhysicalDragOwnershipSnapshot(
                _physicalDragSessions.CaptureState(),
                _bodyMotion.CapturePhysicalDragState(CharacterRendererTarget.Desktop),
                new PhysicalDragPresentationStateSnapshot(
                    _physicalDragPresentation?.Session));
        }
    }

    internal bool RetryPendingPhysicalDragCaptureCleanup()
    {
        // The attempt counter is reset in both branches. Another retry is scheduled only when this
        // one made progress, and EnsurePendingPhysicalDragCaptureCleanupRetry adds nothing if no
        // cleanup is still pending.
        bool retried = _physicalDragSessions.RetryPendingCaptureCleanups();
        if (retried)
        {
            Interlocked.Exchange(ref _physicalDragCaptureCleanupRetryAttempts, 0);
            EnsurePendingPhysicalDragCaptureCleanupRetry();
            return retried;
        }

        Interlocked.Exchange(ref _physicalDragCaptureCleanupRetryAttempts, 0);
        return retried;
    }

    private void EnsurePendingPhysicalDragCaptureCleanupRetry()
    {
        // Scheduling stops at three attempts. The Exchange lets only the first caller through
        // while a retry is already scheduled.
        if (!_physicalDragSessions.HasPendingCaptureCleanup
            || Volatile.Read(ref _disposed) != 0
            || Volatile.Read(ref _physicalDragCaptureCleanupRetryAttempts) >= 3
            || Interlocked.Exchange(ref _physicalDragCaptureCleanupRetryScheduled, 1) != 0)
        {
            return;
        }

        RunPhysicalDragBeginEffect("capture_cleanup_retry_dispatch", () =>
        {
            try
            {
                // The callback is posted when the dispatcher supports deferred posting, and
                // dispatched directly otherwise.
                if (_uiDispatcher is IDeferredUiDispatcher deferred)
                {
                    deferred.Post(RetryPendingPhysicalDragCaptureCleanupOnUiThread);
                }
                else
                {
                    _uiDispatcher.Dispatch(RetryPendingPhysicalDragCaptureCleanupOnUiThread);
                }
            }
            catch
            {
                // A failed dispatch clears the scheduled flag so a later call can try again. The
                // rethrow is then captured by RunPhysicalDragBeginEffect.
                Interlocked.Exchange(ref _physicalDragCaptureCleanupRetryScheduled, 0);
                throw;
            }
        });
    }

    public DragReleaseTransactionStartResult EndNativeCharacterWindowDrag(
        long dragSessionId,
        IPhysicalDragCaptureLease captureLease,
        PhysicalDragReleaseSignal signal = PhysicalDragReleaseSignal.Release)
    {
        ArgumentNullException.ThrowIfNull(captureLease);
        RendererEndpointLifecycleStamp lifecycle =
            _renderer.GetCurrentEndpointLifecycle(CharacterRendererTarget.Desktop);
        // The release runs as a transaction stamped with the current endpoint generation.
        // Presentation cleanup happens through the callback, which is handed the transaction's
        // context.
        return _dragReleaseTransactions.BeginRelease(
            dragSessionId,
            DragSource.DockNative,
            captureLease,
            lifecycle.Generation.Value,
            signal,
            context => CompletePhysicalDragReleasePresentation(
                dragSessionId,
                null,
                context));
    }

    private void OnRendererDomDragStateChanged(RendererDomDragStateEvent state)
    {
        // Only current desktop DOM drag input is handled, and only while the view model is not
        // disposed and the desktop display intent is active.
        if (state.Target != CharacterRendererTarget.Desktop
            || Volatile.Read(ref _disposed) != 0
            || Volatile.Read(ref _desktopDisplayIntentActive) == 0
            || !_renderer.IsCurrentRendererDomDragInput(state))
        {
            return;
        }

        // The revision is reserved on the calling thread, so events keep their arrival order even
        // though the state is applied later on the UI thread.
        RendererDomDragInputReservation? reservation = ReserveRendererDomDragInput(state);
        if (reservation is null)
        {
            return;
        }

        _uiDispatcher.Dispatch(() =>
        {
            // Disposal is checked again because it can happen between the Dispatch call and the
            // callback running.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            ApplyRendererDomDragState(state, reservation.Value);
        });
    }

    private void OnRendererTransportResetStarted(
        CharacterRendererTarget target,
        EndpointResetOperationSnapshot reset)
    {
        // Resets on targets other than Desktop and Preview, or after disposal, are ignored.
        if ((target != CharacterRendererTarget.Desktop
                && target != CharacterRendererTarget.Preview)
            || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // The active keys are captured when the reset starts, so the UI-thread handler can tell
        // whether the same release and convergence are still in progress. Preview resets carry
        // null keys.
        DragCompletionKey? expectedReleaseKey =
            target == CharacterRendererTarget.Desktop
                ? _dragReleaseTransactions.ActiveKey
                : null;
        // A pending desktop stable convergence key takes precedence over the release transaction's
        // active stable key.
        StableConvergenceKey? expectedStableKey =
            target == CharacterRendererTarget.Desktop
                ? _pendingDesktopStableConvergence?.Request.Key
                    ?? _dragReleaseTransactions.ActiveStableKey
                : null;
        _uiDispatcher.Dispatch(() =>
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            ApplyRendererTransportReset(
                target,
                reset,
                expectedReleaseKey,
                expectedStableKey);
        });
    }
}
