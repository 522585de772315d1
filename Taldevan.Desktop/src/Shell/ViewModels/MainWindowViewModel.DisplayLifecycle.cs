/*
 * Tracks the Desktop renderer's display lifecycle with counters guarded by
 * _desktopActivationLifecycleGate: attempt, claimed-attempt, launch, closure and lifecycle
 * versions, plus an intent flag. A display request moves through stages: begin an attempt stamped
 * with the closure version, claim it into a launch lease, prepare the renderer with display
 * settings, then activate a lifecycle version. Closing, rolling back or aborting bumps the
 * counters, so every older attempt, lease or lifecycle snapshot fails its equality checks.
 * Renderer motion-source activations and model-context terminals are replayed on the UI dispatcher
 * and take effect only while the lifecycle they captured is still current. Where both gates are
 * taken, the model-context gate is taken first.
 */
using System.Security.Cryptography;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Display.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Characters.Models;
using DesktopUnity = Taldevan.Shared.DesktopUnity;
using Taldevan.Shared.DesktopUnity.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using MarkdigMarkdown = Markdig.Markdown;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IShellNavigator, IUserNotificationService, IVoicepacketAuthService, ICharacterPreviewHost, ICharacterStageService, ICharacterAuthoringCoordinator, IAuthoringInterruptionGuard, IAsyncDisposable
{
    /// <summary>
    /// Runs when a renderer endpoint is reset. It invalidates the drag-release and
    /// stable-convergence transactions the caller expected, using the TransportReset reason, and
    /// clears the renderer DOM drag for the lost endpoint. For Desktop, it raises an overlay
    /// placement change with InternalFailureRecovery origin only when a physical drag owned by that
    /// endpoint was actually torn down and its presentation published.
    /// </summary>
    private void ApplyRendererTransportReset(CharacterRendererTarget target, EndpointResetOperationSnapshot reset, DragCompletionKey? expectedReleaseKey, StableConvergenceKey? expectedStableKey)
    {
        if (expectedReleaseKey is { } releaseKey)
        {
            _dragReleaseTransactions.Invalidate(releaseKey, DragCompletionAbortReason.TransportReset);
        }
        if (expectedStableKey is { } convergenceKey)
        {
            // The pending convergence is dropped only when its request key matches the expected
            // key. A pending request with a different key is left in place.
            if (_pendingDesktopStableConvergence?.Request.Key == convergenceKey)
            {
                _pendingDesktopStableConvergence = null;
            }
            _dragReleaseTransactions.Invalidate(
                convergenceKey,
                StableConvergenceAbortReason.TransportReset);
        }
        _renderer.ClearRendererDomDragForTransportReset(target, reset.LostEndpoint);
        // The placement change is tied to the helper's result, so it is raised only when the
        // helper both cleared the session and published a presentation change.
        if (target == CharacterRendererTarget.Desktop
            && ClearRendererDomPhysicalDragForTransportReset(reset))
        {
            RaiseOverlayPlacementChanged(SettleOrigin.InternalFailureRecovery, observeSettleOrigin: true);
        }
    }

    /// <summary>
    /// Returns true only when the active physical drag came from the renderer DOM on the lost
    /// endpoint, was aborted and cleared, and its cleared presentation was published. A failed
    /// guard returns false before any state is touched.
    /// </summary>
    private bool ClearRendererDomPhysicalDragForTransportReset(EndpointResetOperationSnapshot reset)
    {
        PhysicalDragPresentation presentation;
        // The presentation is read under the begin gate for a consistent reference. The checks
        // that follow run outside the lock, which is why the active session is compared again
        // after the abort.
        lock (_physicalDragBeginGate)
        {
            presentation = _physicalDragPresentation;
        }
        // All four conditions must hold: there is a renderer DOM binding, its endpoint is the lost
        // one, the session source is RendererDom, and the session is still the active one.
        if (presentation?.RendererDom is not { } binding
            || binding.Endpoint != reset.LostEndpoint
            || presentation.Session.Source != DragSource.RendererDom
            || _physicalDragSessions.CaptureState().ActiveSession != presentation.Session)
        {
            return false;
        }

        _bodyMotion.AbortPhysicalDragSession(
            CharacterRendererTarget.Desktop,
            presentation.Session.DragSessionId,
            cancelPlayback: true);
        // Aborting playback can change which session is active, so the session is re-checked
        // before clearing. Clearing is attempted only for this session's drag id.
        if (_physicalDragSessions.CaptureState().ActiveSession != presentation.Session
            || !_physicalDragSessions.TryClear(presentation.Session.DragSessionId))
        {
            return false;
        }

        // True only when committing produces a presentation change and publishing that change
        // reports true.
        return TryCommitPhysicalDragPresentation(
            presentation.Session.DragSessionId) is { } presentationChange
            && PublishPhysicalDragPresentation(presentationChange);
    }

    /// <summary>
    /// Targets other than Desktop and Preview are ignored. For Desktop, the activation is mirrored
    /// as the latest source and the lifecycle version is captured in the same lock, so the
    /// dispatched recovery can detect a close or reopen that happened in between.
    /// </summary>
    private void OnRendererMotionSourceActivated(RendererMotionSourceActivation activation)
    {
        if (activation.Target is not CharacterRendererTarget.Desktop and not CharacterRendererTarget.Preview)
        {
            return;
        }
        // Preview activations keep a null version, because only Desktop activations are checked
        // against the display lifecycle.
        long? desktopLifecycleVersion = null;
        if (activation.Target is CharacterRendererTarget.Desktop)
        {
            lock (_desktopActivationLifecycleGate)
            {
                _latestDesktopMotionSourceActivation = activation;
                desktopLifecycleVersion = _desktopDisplayLifecycleVersion;
            }
        }
        _uiDispatcher.Dispatch(
            () => RecoverBodyMotionForActivatedSource(
                activation,
                desktopLifecycleVersion));
    }

    /// <summary>
    /// Both branches go through the model-context host, which supplies the onStateCommitted
    /// callback. Preview completes body motion directly with no rebind session. Desktop adds the
    /// intent, version and drag-rebind checks in ApplyDesktopMotionSourceActivation.
    /// </summary>
    private void RecoverBodyMotionForActivatedSource(
        RendererMotionSourceActivation activation,
        long? desktopLifecycleVersion,
        bool allowCurrentSourceRecovery = false)
    {
        var target = activation.Target;
        if (target == CharacterRendererTarget.Preview)
        {
            _modelContextHost.TryApplyCurrentMotionSourceActivation(
                activation.ActivationId,
                activation.Correlation,
                onStateCommitted => _bodyMotion.CompleteMotionSourceActivation(
                    target,
                    activation.ActivationId,
                    rebindSession: null,
                    onStateCommitted: onStateCommitted));
            return;
        }

        _modelContextHost.TryApplyCurrentMotionSourceActivation(
            activation.ActivationId,
            activation.Correlation,
            onStateCommitted => ApplyDesktopMotionSourceActivation(
                activation,
                desktopLifecycleVersion,
                allowCurrentSourceRecovery,
                onStateCommitted));
    }

    /// <summary>
    /// Runs entirely under the lifecycle gate. With no display intent it deactivates Desktop body
    /// motion and returns false. With a stale version it also returns false. Example: an activation
    /// is captured at version 4, then the display closes (version 5) and reopens (version 6); 4 is
    /// not 6, so the activation is dropped.
    /// </summary>
    private bool ApplyDesktopMotionSourceActivation(
        RendererMotionSourceActivation activation,
        long? desktopLifecycleVersion,
        bool allowCurrentSourceRecovery,
        Action onStateCommitted)
    {
        lock (_desktopActivationLifecycleGate)
        {
            if (_desktopDisplayIntentActive == 0)
            {
                _bodyMotion.DeactivateTarget(CharacterRendererTarget.Desktop);
                return false;
            }
            if (desktopLifecycleVersion != _desktopDisplayLifecycleVersion)
            {
                return false;
            }
            PhysicalDragSession? activeSession = null;
            long? looseDragSessionId = null;
            // A live drag that has a capture lease is rebound when it is still valid for the
            // current endpoint generation. Otherwise its id is marked loose, so it can be cleared
            // before the new source completes.
            if (_physicalDragSessions.CurrentSession is { } current
                && current.CaptureOwner is IPhysicalDragCaptureLease liveLease)
            {
                var currentEndpoint = _renderer.GetCurrentEndpointLifecycle(CharacterRendererTarget.Desktop);
                if (_physicalDragSessions.TryGetRebindableSession(
                        current.DragSessionId,
                        liveLease,
                        currentEndpoint.Generation.Value,
                        out var rebound))
                {
                    activeSession = rebound;
                }
                else
                {
                    looseDragSessionId = current.DragSessionId;
                }
            }

            // The loose drag is cleared and its presentation published before activation, so the
            // new motion source never inherits a drag it cannot rebind.
            if (looseDragSessionId is { } dragSessionId
                && _physicalDragSessions.TryClear(dragSessionId)
                && TryCommitPhysicalDragPresentation(dragSessionId) is { } clearedPresentation)
            {
                PublishPhysicalDragPresentation(clearedPresentation);
            }

            // This is the normal path. The commit callback records the activation id and lifecycle
            // version that the recovery checks below compare against.
            var applied = _bodyMotion.CompleteMotionSourceActivation(
                CharacterRendererTarget.Desktop,
                activation.ActivationId,
                activeSession,
                () => CommitDesktopMotionSourceState(activation, onStateCommitted));
            // This applies only when the lifecycle began from an inactive intent
            // (allowCurrentSourceRecovery). An activation already committed under this same
            // lifecycle version counts as applied instead of being rejected.
            if (!applied
                && allowCurrentSourceRecovery
                && (_lastCommittedDesktopMotionSourceActivationId == activation.ActivationId
                    && _lastCommittedDesktopMotionSourceLifecycleVersion == desktopLifecycleVersion))
            {
                applied = true;
            }
            // The recovery handle must equal the one on the mirrored latest activation.
            // CommitDesktopMotionSourceState removes that handle from the mirror once it is
            // committed, so a handle can drive this rebuild at most once.
            if (!applied
                && allowCurrentSourceRecovery
                && activation.ModelRecovery is { } modelRecovery
                && _latestDesktopMotionSourceActivation is { } latest
                && latest.ActivationId == activation.ActivationId
                && Equals(latest.ModelRecovery, modelRecovery))
            {
                // The renderer can be ready after Desktop lost intent but before
                // that Close/Preempt event reaches this queue. Rebuild only this
                // newer owner-provable activation; stale events keep no epoch or
                // body-provider retry authority.
                _bodyMotion.BeginMotionSourceActivation(
                    CharacterRendererTarget.Desktop,
                    activation.ActivationId,
                    activation.Kind,
                    new RendererOwnerLease(
                        CharacterRendererTarget.Desktop,
                        activation.Correlation.OwnerLeaseGeneration),
                    modelRecovery);
                applied = _bodyMotion.CompleteMotionSourceActivation(
                    CharacterRendererTarget.Desktop,
                    activation.ActivationId,
                    activeSession,
                    () => CommitDesktopMotionSourceState(activation, onStateCommitted));
            }
            else if (!applied && allowCurrentSourceRecovery)
            {
                // A terminal report for a newer owner lease can arrive after the
                // old activation has lost its body lease. Preserve the old
                // model's deferred recovery queue and rebind it under the
                // current owner instead of clearing hidden expressions.
                _bodyMotion.RecoverMotionSource(
                    CharacterRendererTarget.Desktop,
                    activeSession);
                applied = true;
            }
            // Without this early return, a rebound drag would be published for a source that never
            // took effect.
            if (!applied)
            {
                return false;
            }
            // A rebound drag's presentation is published only after the activation has been
            // applied under the current lifecycle.
            if (activeSession is not null
                && TryCommitPhysicalDragRebindPresentation(activeSession.Value)
                    is { } reboundPresentation)
            {
                PublishPhysicalDragPresentation(reboundPresentation);
            }
            return true;
        }
    }

    /// <summary>
    /// The runtime acknowledgement runs first and outside the lifecycle lock. The id and lifecycle
    /// version are then recorded together, so the allowCurrentSourceRecovery check can match both.
    /// </summary>
    private void CommitDesktopMotionSourceState(
        RendererMotionSourceActivation activation,
        Action acknowledgeRuntimeRecovery)
    {
        acknowledgeRuntimeRecovery();
        lock (_desktopActivationLifecycleGate)
        {
            _lastCommittedDesktopMotionSourceActivationId =
                activation.ActivationId;
            _lastCommittedDesktopMotionSourceLifecycleVersion =
                _desktopDisplayLifecycleVersion;
            // Exactly one recovery handle exists per source. It is consumed
            // by this terminal, so clear the mutable mirror without ever
            // granting a stale event another retry.
            if (activation.ModelRecovery is not null
                && _latestDesktopMotionSourceActivation is { } latest
                && latest.ActivationId == activation.ActivationId)
            {
                _latestDesktopMotionSourceActivation = latest with
                {
                    ModelRecovery = null,
                };
            }
        }
    }

    /// <summary>
    /// Preview terminals go straight to the character editor. Desktop terminals are deferred to the
    /// UI dispatcher. Terminals for other targets are ignored.
    /// </summary>
    private void OnModelContextTerminalObserved(
        RendererModelContextTerminalEvent terminal)
    {
        if (terminal.Target == CharacterRendererTarget.Preview)
        {
            CharacterEditor.HandleModelContextTerminal(terminal);
            return;
        }
        if (terminal.Target != CharacterRendererTarget.Desktop)
        {
            return;
        }

        _uiDispatcher.Dispatch(() => ApplyDesktopModelContextTerminal(terminal));
    }

    /// <summary>
    /// The outcome takes effect only while Desktop intent is active. A ready outcome clears the
    /// pending lifecycle version and may post a success status. A failed barrier clears that
    /// version and the play-idle flag, posts an error, and hands the terminal to the failure
    /// handler after both gates are released.
    /// </summary>
    private void ApplyDesktopModelContextTerminal(
        RendererModelContextTerminalEvent terminal)
    {
        var shouldHandleDisplayFailure = false;
        lock (_desktopModelContextGate)
        {
            // A Close/Preempt whose renderer-side acceptance was already
            // locally committed must not fail while waiting for this dispatch.
            _modelContextHost.TryApplyCurrentTerminal(
                terminal,
                () =>
                {
                    lock (_desktopActivationLifecycleGate)
                    {
                        if (_desktopDisplayIntentActive == 0)
                        {
                            return;
                        }
                        switch (terminal.Outcome)
                        {
                            case RendererLoadTerminalOutcome.AcceptedCurrentDesiredReady:
                                _pendingDesktopModelContextLifecycleVersion = null;
                                // The exchange consumes the play-idle flag, so the success status
                                // appears once per flagged load. It names the desired model's file
                                // name, or falls back to "VRM" when that name is blank.
                                if (Interlocked.Exchange(ref _playIdleWhenVrmLoaded, 0) == 1)
                                {
                                    var characterName = _modelContextHost
                                        .GetSnapshot(CharacterRendererTarget.Desktop)
                                        .DesiredModelContext?
                                        .LoadSpec
                                        .FileName;
                                    SetStatus(
                                        $"{(string.IsNullOrWhiteSpace(characterName) ? "VRM" : characterName)} を読み込みました。",
                                        NotificationType.Success);
                                }
                                break;
                            case RendererLoadTerminalOutcome.AcceptedFailedBarrier:
                                _pendingDesktopModelContextLifecycleVersion = null;
                                Interlocked.Exchange(ref _playIdleWhenVrmLoaded, 0);
                                shouldHandleDisplayFailure = true;
                                SetStatus("VRM model contextの適用に失敗しました。", NotificationType.Error);
                                break;
                        }
                    }
                });
        }

        // The failure is handled here, outside both gates, using a flag set inside the callback.
        if (shouldHandleDisplayFailure)
        {
            HandleCharacterDisplayModelContextFailure(terminal);
        }
    }

    /// <summary>
    /// Closes the display. It bumps the closure, launch and lifecycle versions and clears intent,
    /// so every earlier attempt, launch lease and lifecycle snapshot fails its checks. Example:
    /// closure 2 and launch 5 become 3 and 6, and the returned closure carries 3 and 6 for
    /// IsCurrentDesktopDisplayClosure.
    /// </summary>
    private DesktopDisplayClosure DeactivateDesktopDisplayLifecycle()
    {
        lock (_desktopModelContextGate)
        {
            DesktopDisplayClosure closure;
            lock (_desktopActivationLifecycleGate)
            {
                // This independent epoch stops synchronous replacement chains before
                // the wider display activation operation has published version zero.
                _chatPresentationRequests.Invalidate();
                // The checked increments make overflow throw rather than wrap, so a counter can
                // never come back around to match an older stamp.
                _desktopDisplayClosureVersion = checked(_desktopDisplayClosureVersion + 1L);
                _desktopDisplayLaunchVersion = checked(_desktopDisplayLaunchVersion + 1L);
                _desktopDisplayIntentActive = 0;
                _desktopDisplayLifecycleVersion = checked(_desktopDisplayLifecycleVersion + 1L);
                // Revert display options to Default when the Desktop display is
                // closed. These become active settings on next ActivateDesktop /
                // ApplyCharacterDisplaySettings snapshot.
                _activeCameraSettings = CameraFramingSettings.Default;
                _activeLightingSettings = CharacterLightingSettings.Inherit;
                _activePettingSettings = CharacterPettingSettings.Default;
                ClearDesktopPhysicalDragForDisplayDeactivation();
                _bodyMotion.DeactivateTarget(CharacterRendererTarget.Desktop);
                closure = new DesktopDisplayClosure(
                    _desktopDisplayClosureVersion,
                    _desktopDisplayLaunchVersion);
            }
            // The active model context is cleared only when a current Desktop owner lease exists.
            // The pending version and play-idle flag are reset in either case.
            if (_renderer.TryGetCurrentOwnerLease(
                    CharacterRendererTarget.Desktop,
                    out var ownerLease))
            {
                _modelContextHost.ClearActiveModelContext(ownerLease);
            }
            _pendingDesktopModelContextLifecycleVersion = null;
            Interlocked.Exchange(ref _playIdleWhenVrmLoaded, 0);
            return closure;
        }
    }

    /// <summary>
    /// Called with the lifecycle gate held. It advances the drag begin epoch under the begin gate,
    /// marks the grounding window not ready, and invalidates convergence and release transactions
    /// as Deactivated. It then aborts and clears any current session and publishes the cleared
    /// presentation for the session captured earlier.
    /// </summary>
    private void ClearDesktopPhysicalDragForDisplayDeactivation()
    {
        PhysicalDragPresentation presentation;
        lock (_physicalDragBeginGate)
        {
            AdvancePhysicalDragBeginEpochLocked();
            presentation = _physicalDragPresentation;
        }
        _isDesktopGroundingWindowReady = false;
        InvalidatePendingDesktopStableConvergence(StableConvergenceAbortReason.Deactivated);
        _dragReleaseTransactions.Invalidate(DragCompletionAbortReason.Deactivated);
        if (_physicalDragSessions.CurrentSession is { } session)
        {
            // Renderer presentation stays deactivated and stale
            // clocks/callbacks are discarded synchronously.
            _bodyMotion.AbortPhysicalDragSession(
                CharacterRendererTarget.Desktop,
                session.DragSessionId,
                cancelPlayback: true);
            _physicalDragSessions.TryClear(session.DragSessionId);
        }
        if (presentation is not null
            && TryCommitPhysicalDragPresentation(
                presentation.Session.DragSessionId) is { } clearedPresentation)
        {
            PublishPhysicalDragPresentation(clearedPresentation);
        }
    }

    /// <summary>
    /// Only allocates a new attempt version stamped with the current closure version; nothing is
    /// claimed yet. Example: with the attempt counter at 7 and closure 3, this returns attempt 8
    /// for closure 3.
    /// </summary>
    private DesktopDisplayAttempt BeginDesktopDisplayAttempt()
    {
        lock (_desktopActivationLifecycleGate)
        {
            return new DesktopDisplayAttempt(
                checked(++_desktopDisplayAttemptVersion),
                _desktopDisplayClosureVersion);
        }
    }

    /// <summary>
    /// Makes the same comparison as TryClaimDesktopDisplayLaunch but changes nothing, so a caller
    /// can test whether a claim would still succeed.
    /// </summary>
    private bool CanClaimDesktopDisplayAttempt(DesktopDisplayAttempt attempt)
    {
        lock (_desktopActivationLifecycleGate)
        {
            return _desktopDisplayClosureVersion == attempt.ClosureVersion
                && attempt.Version > _latestClaimedDesktopDisplayAttemptVersion;
        }
    }

    /// <summary>
    /// Succeeds only for an attempt newer than the last claimed one within the same closure.
    /// Example: attempts 8 and 9 start; once 9 is claimed, claiming 8 fails because 8 &lt;= 9. Each
    /// claim also bumps the launch version, which invalidates older leases.
    /// </summary>
    private DesktopDisplayLaunchLease? TryClaimDesktopDisplayLaunch(
        DesktopDisplayAttempt attempt)
    {
        lock (_desktopActivationLifecycleGate)
        {
            if (_desktopDisplayClosureVersion != attempt.ClosureVersion
                || attempt.Version <= _latestClaimedDesktopDisplayAttemptVersion)
            {
                return null;
            }

            _latestClaimedDesktopDisplayAttemptVersion = attempt.Version;
            _desktopDisplayLaunchVersion = checked(_desktopDisplayLaunchVersion + 1L);
            return new DesktopDisplayLaunchLease(
                attempt.Version,
                attempt.ClosureVersion,
                _desktopDisplayLaunchVersion);
        }
    }

    /// <summary>
    /// With committed set, the lease must also have reached activation, so intent is active.
    /// </summary>
    private bool IsCurrentDesktopDisplayLaunch(
        DesktopDisplayLaunchLease launch,
        bool committed = false)
    {
        lock (_desktopActivationLifecycleGate)
        {
            return _desktopDisplayClosureVersion == launch.ClosureVersion
                && _desktopDisplayLaunchVersion == launch.LaunchVersion
                && (!committed || _desktopDisplayIntentActive != 0);
        }
    }

    /// <summary>
    /// Returns null for a stale lease. It records whether intent was inactive beforehand, which
    /// later becomes allowCurrentSourceRecovery. It also snapshots the latest motion-source
    /// activation for QueueCurrentDesktopMotionSourceRecovery's id comparison.
    /// </summary>
    private DesktopDisplayLifecycleActivation? ActivateDesktopDisplayLifecycle(
        DesktopDisplayLaunchLease launch)
    {
        lock (_desktopActivationLifecycleGate)
        {
            if (_desktopDisplayClosureVersion != launch.ClosureVersion
                || _desktopDisplayLaunchVersion != launch.LaunchVersion)
            {
                return null;
            }

            // A real overlay reconfiguration must reject handlers queued for
            // the immediately superseded placement epoch.
            _chatPresentationRequests.Invalidate();
            // This is read before intent is set; only a lifecycle that starts from a closed state
            // grants the relaxed recovery path.
            var requiresCurrentSourceRecovery = _desktopDisplayIntentActive == 0;
            _desktopDisplayLifecycleVersion = checked(_desktopDisplayLifecycleVersion + 1L);
            _desktopDisplayIntentActive = 1;
            return new DesktopDisplayLifecycleActivation(
                _desktopDisplayLifecycleVersion,
                launch,
                requiresCurrentSourceRecovery,
                _latestDesktopMotionSourceActivation);
        }
    }

    private bool IsCurrentDesktopDisplayLifecycle(
        DesktopDisplayLifecycleActivation lifecycle)
    {
        lock (_desktopActivationLifecycleGate)
        {
            return _desktopDisplayIntentActive != 0
                && _desktopDisplayLifecycleVersion == lifecycle.Version
                && _desktopDisplayClosureVersion == lifecycle.Launch.ClosureVersion
                && _desktopDisplayLaunchVersion == lifecycle.Launch.LaunchVersion;
        }
    }

    /// <summary>
    /// Nothing is dispatched unless the lifecycle is still current and the latest mirrored source
    /// has the same activation id as the one captured at lifecycle start.
    /// </summary>
    private void QueueCurrentDesktopMotionSourceRecovery(
        DesktopDisplayLifecycleActivation lifecycle)
    {
        RendererMotionSourceActivation activation;
        lock (_desktopActivationLifecycleGate)
        {
            if (_desktopDisplayIntentActive == 0
                || _desktopDisplayLifecycleVersion != lifecycle.Version
                || _desktopDisplayClosureVersion != lifecycle.Launch.ClosureVersion
                || _desktopDisplayLaunchVersion != lifecycle.Launch.LaunchVersion
                || lifecycle.SourceActivationAtStart is not { } launchSource
                || _latestDesktopMotionSourceActivation is not { } currentSource
                || currentSource.ActivationId != launchSource.ActivationId)
            {
                return;
            }
            // Recovery must observe the latest authenticated source on the UI
            // executor. The synchronous bridge's first activation can predate
            // lifecycle registration, so snapshotting it here would starve the
            // later source of recovery and wait forever.
            activation = currentSource;
        }
        _uiDispatcher.Dispatch(
            () => RecoverBodyMotionForActivatedSource(
                activation,
                lifecycle.Version,
                allowCurrentSourceRecovery: lifecycle.RequiresCurrentSourceRecovery));
    }

    /// <summary>
    /// Undoes an activation only while its lifecycle, closure and launch stamps are all still
    /// current. It bumps the closure and lifecycle versions but not the launch version, which lets
    /// IsCurrentRolledBackDesktopDisplayLaunch still recognize the launch. It leaves the model
    /// context and pending version untouched.
    /// </summary>
    private void RollBackDesktopDisplayLifecycle(
        DesktopDisplayLifecycleActivation lifecycle)
    {
        lock (_desktopActivationLifecycleGate)
        {
            if (_desktopDisplayLifecycleVersion != lifecycle.Version
                || _desktopDisplayClosureVersion != lifecycle.Launch.ClosureVersion
                || _desktopDisplayLaunchVersion != lifecycle.Launch.LaunchVersion)
            {
                return;
            }

            _chatPresentationRequests.Invalidate();
            _desktopDisplayClosureVersion = checked(_desktopDisplayClosureVersion + 1L);
            _desktopDisplayIntentActive = 0;
            _desktopDisplayLifecycleVersion = checked(_desktopDisplayLifecycleVersion + 1L);
            _activeCameraSettings = CameraFramingSettings.Default;
            _activeLightingSettings = CharacterLightingSettings.Inherit;
            _activePettingSettings = CharacterPettingSettings.Default;
            ClearDesktopPhysicalDragForDisplayDeactivation();
            _bodyMotion.DeactivateTarget(CharacterRendererTarget.Desktop);
        }
    }

    /// <summary>
    /// True while no newer launch was claimed and intent stayed off after a rollback or close.
    /// </summary>
    private bool IsCurrentRolledBackDesktopDisplayLaunch(
        DesktopDisplayLaunchLease launch)
    {
        lock (_desktopActivationLifecycleGate)
        {
            return _desktopDisplayLaunchVersion == launch.LaunchVersion
                && _desktopDisplayIntentActive == 0;
        }
    }

    /// <summary>
    /// Fails only when a newer launch has been claimed. Display state is torn down only if intent
    /// is still active. On success, the pending model-context version and play-idle flag are always
    /// reset, and the launch version is left unbumped.
    /// </summary>
    private bool TryAbortDesktopDisplayLaunch(DesktopDisplayLaunchLease launch)
    {
        lock (_desktopModelContextGate)
        {
            lock (_desktopActivationLifecycleGate)
            {
                if (_desktopDisplayLaunchVersion != launch.LaunchVersion)
                {
                    return false;
                }

                if (_desktopDisplayIntentActive != 0)
                {
                    _chatPresentationRequests.Invalidate();
                    _desktopDisplayClosureVersion =
                        checked(_desktopDisplayClosureVersion + 1L);
                    _desktopDisplayIntentActive = 0;
                    _desktopDisplayLifecycleVersion =
                        checked(_desktopDisplayLifecycleVersion + 1L);
                    _activeCameraSettings = CameraFramingSettings.Default;
                    _activeLightingSettings = CharacterLightingSettings.Inherit;
                    _activePettingSettings = CharacterPettingSettings.Default;
                    ClearDesktopPhysicalDragForDisplayDeactivation();
                    _bodyMotion.DeactivateTarget(CharacterRendererTarget.Desktop);
                }
            }

            _pendingDesktopModelContextLifecycleVersion = null;
            Interlocked.Exchange(ref _playIdleWhenVrmLoaded, 0);
            return true;
        }
    }

    /// <summary>
    /// A closure stays current only while intent remains off and neither a rollback nor a claim has
    /// moved the closure or launch counter.
    /// </summary>
    private bool IsCurrentDesktopDisplayClosure(
        DesktopDisplayClosure closure)
    {
        lock (_desktopActivationLifecycleGate)
        {
            return _desktopDisplayIntentActive == 0
                && _desktopDisplayClosureVersion == closure.Version
                && _desktopDisplayLaunchVersion == closure.LaunchVersion;
        }
    }

    /// <summary>
    /// Installs the display settings and activates the Desktop renderer only for a current lease.
    /// Because deactivation resets these settings under the same gate, a concurrent close completes
    /// either entirely before or entirely after this step.
    /// </summary>
    private bool TryPrepareDesktopDisplayLaunch(
        DesktopDisplayLaunchLease launch,
        CameraFramingSettings camera,
        CharacterLightingSettings lighting,
        CharacterPettingSettings petting)
    {
        lock (_desktopActivationLifecycleGate)
        {
            if (_desktopDisplayClosureVersion != launch.ClosureVersion
                || _desktopDisplayLaunchVersion != launch.LaunchVersion)
            {
                return false;
            }
            _activeCameraSettings = camera;
            _activeLightingSettings = lighting;
            _activePettingSettings = petting;
            _renderer.ActivateDesktop();
            return true;
        }
    }
}
