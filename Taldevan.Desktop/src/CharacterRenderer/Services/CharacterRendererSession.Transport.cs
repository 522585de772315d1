using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    /// <summary>
    /// Starts the asset server and then navigates every WebView that was attached before the
    /// renderer address was known.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // ConfigureAwait(true) resumes on the caller's context, so a start on the UI thread can
        // navigate inline.
        await _assetServer.StartAsync(cancellationToken).ConfigureAwait(true);
        foreach (var endpoint in _endpoints.Values)
        {
            // A web view belongs to the UI thread, so a start from another thread (the agent's
            // session start) navigates it there.
            if (endpoint.WebView is null || Dispatcher.UIThread.CheckAccess())
            {
                NavigateAttachedWebView(endpoint);
            }
            else
            {
                // Each navigation is awaited in turn, so endpoints are navigated one after
                // another.
                await Dispatcher.UIThread.InvokeAsync(() => NavigateAttachedWebView(endpoint));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var endpoint in _endpoints.Values)
        {
            NativeWebView? webView;
            // The WebView is read under the gate, but Detach is called outside it because Detach
            // takes the gate and publishes events after releasing it.
            lock (_gate)
            {
                webView = endpoint.WebView;
            }

            if (webView is not null)
            {
                Detach(endpoint.Target, webView);
            }
        }

        // The asset server stops only after every view has been detached and its reset published.
        await _assetServer.DisposeAsync().ConfigureAwait(false);
    }

    public void Attach(CharacterRendererTarget target, NativeWebView webView)
    {
        ArgumentNullException.ThrowIfNull(webView);
        var endpoint = _endpoints[target];
        lock (_gate)
        {
            // Attaching the same view again keeps its document; only a new view is navigated.
            if (ReferenceEquals(endpoint.WebView, webView))
            {
                return;
            }

            endpoint.Attach(
                webView,
                OnNavigationStarted,
                OnNavigationCompleted,
                OnWebMessageReceived,
                OnAdapterDestroyed);
        }

        // Navigation runs outside the gate; NavigateAttachedWebView takes the gate itself and sets
        // Source after releasing it.
        NavigateAttachedWebView(endpoint);
    }

    public void Detach(CharacterRendererTarget target, NativeWebView webView)
    {
        ArgumentNullException.ThrowIfNull(webView);
        var endpoint = _endpoints[target];
        EndpointResetOperationSnapshot? reset;
        lock (_gate)
        {
            // A detach for a view that was already replaced is ignored, so a late detach of the
            // old view cannot reset the new one.
            if (!ReferenceEquals(endpoint.WebView, webView))
            {
                return;
            }

            endpoint.Detach(
                webView,
                OnNavigationStarted,
                OnNavigationCompleted,
                OnWebMessageReceived,
                OnAdapterDestroyed);
            // Losing the view while an owner is active resets the endpoint; without an owner the
            // lifecycle excludes the detach and nothing is reset.
            var outcome = endpoint.Lifecycle.ObserveDetach(
                GetLostEndpointForRawTeardownCause(endpoint),
                _targetStateStore.IsOwnerActive(target));
            reset = ApplyResetOutcome(endpoint, outcome);
            // With no document recorded, renderer events for this endpoint fail
            // IsCurrentRendererEventUnsafe until a new navigation sets it.
            endpoint.DocumentEndpoint = null;
        }

        // The reset is published after the gate is released, so handlers never run inside the
        // lock.
        PublishTransportReset(endpoint, reset);
    }

    private void NavigateAttachedWebView(RendererEndpoint endpoint)
    {
        NativeWebView? webView;
        Uri? rendererUri;
        EndpointResetOperationSnapshot? reset = null;
        lock (_gate)
        {
            webView = endpoint.WebView;
            rendererUri = _assetServer.RendererUri;
            // Until the asset server runs there is no address; StartAsync navigates afterwards.
            if (webView is null || rendererUri is null)
            {
                return;
            }

            reset = PrepareNavigation(endpoint, SelectNavigationPurpose(endpoint));
            // The count is raised under the gate before Source is set, so it already includes this
            // navigation when the navigation-start handler runs.
            endpoint.ExpectedNavigationStarts++;
        }

        // The reset is published before Source is set, so listeners see the reset before the new
        // page starts loading.
        PublishTransportReset(endpoint, reset);
        webView.Background = Brushes.Transparent;
        webView.Source = rendererUri;
    }

    /// <summary>
    /// The caller must hold _gate. Reset recovery keeps the running reset (or starts one) and pins
    /// the document to its replacement endpoint; the other purposes prepare a fresh initial
    /// navigation.
    /// </summary>
    private EndpointResetOperationSnapshot? PrepareNavigation(
        RendererEndpoint endpoint,
        RendererNavigationPurpose purpose)
    {
        if (purpose != RendererNavigationPurpose.ResetRecovery)
        {
            // Any purpose but recovery gives the document a fresh navigation version and no reset
            // to publish.
            PrepareInitialDocument(endpoint, NextNavigationVersion(endpoint.Lifecycle.NavigationVersion));
            return null;
        }

        EndpointResetOperationSnapshot? reset = null;
        if (!endpoint.Lifecycle.IsResetInProgress)
        {
            reset = ApplyResetOutcome(
                endpoint,
                endpoint.Lifecycle.BeginEndpointReset(
                    TransportResetReason.RendererNavigation,
                    GetLostEndpointForRawTeardownCause(endpoint)));
        }

        // Recovery pins the document to the replacement endpoint, so events from the reloaded page
        // match the endpoint the reset created.
        endpoint.DocumentEndpoint = endpoint.Lifecycle.CurrentEndpoint;
        return reset;
    }

    private bool TryNavigateRecovery(RendererEndpoint endpoint)
    {
        NativeWebView? webView;
        Uri? rendererUri;
        EndpointResetOperationSnapshot? reset;
        lock (_gate)
        {
            webView = endpoint.WebView;
            rendererUri = _assetServer.RendererUri;
            if (webView is null || rendererUri is null)
            {
                // Returns false without a view or an address, so the caller knows no recovery
                // navigation was started.
                return false;
            }

            reset = PrepareNavigation(endpoint, SelectNavigationPurpose(endpoint));
            endpoint.ExpectedNavigationStarts++;
        }

        PublishTransportReset(endpoint, reset);
        webView.Background = Brushes.Transparent;
        webView.Source = rendererUri;
        return true;
    }

    private void ObserveDisconnect(CharacterRendererTarget target)
    {
        var endpoint = _endpoints[target];
        EndpointResetOperationSnapshot? reset;
        lock (_gate)
        {
            // The lost endpoint is read under the same lock that applies the outcome, so the reset
            // and the state it clears refer to the same endpoint.
            var outcome = endpoint.Lifecycle.ObserveDisconnect(GetLostEndpointForRawTeardownCause(endpoint));
            reset = ApplyResetOutcome(endpoint, outcome);
        }

        PublishTransportReset(endpoint, reset);
    }

    /// <summary>
    /// The caller must hold _gate. Only a reset that started (or superseded a recovery) drops the
    /// endpoint's correlations and the commands the new endpoint can no longer deliver.
    /// </summary>
    private EndpointResetOperationSnapshot? ApplyResetOutcome(
        RendererEndpoint endpoint,
        EndpointResetOutcome outcome)
    {
        // NotStarted-like outcomes (anything but Started or Superseded) leave correlations and the
        // queue untouched; only a reset that moved the endpoint invalidates them.
        if (outcome is not (EndpointResetOutcome.Started or EndpointResetOutcome.SupersededByNewerNavigation))
        {
            return null;
        }

        endpoint.ActiveRendererEndpointEventCorrelation = null;
        endpoint.ActiveRendererDomDragCorrelation = null;
        endpoint.ActiveRendererPointerCaptureCorrelation = null;
        endpoint.ClearPointerHitRevision();
        endpoint.ClearMotionWindowPresentationRevision();
        endpoint.ResetCharacterVisualTop();
        endpoint.ClearPreviewFrameExpectation();
        endpoint.ClearStageProjectionCorrelation();
        endpoint.LastBootstrapEndpoint = null;
        endpoint.LastBootstrapOwner = null;
        if (endpoint.Target == CharacterRendererTarget.Preview
            && _targetStateStore.TryGetActiveLease(CharacterRendererTarget.Preview, out var previewLease))
        {
            // The Preview lease is suspended rather than released, so the owner survives the reset
            // but issues no motion into a page that is being replaced.
            _targetStateStore.SuspendPreviewForTransportReset(previewLease);
        }

        // This runs after the lifecycle has moved to the new endpoint, so every command stamped
        // with the lost endpoint no longer matches CurrentEndpoint and is removed.
        RemoveUndeliverableCommands(endpoint);
        // The snapshot handed back is the lifecycle's record of this reset. PublishTransportReset
        // raises it only after the caller leaves the gate.
        return endpoint.Lifecycle.LastResetOperation;
    }

    private void PublishTransportReset(
        RendererEndpoint endpoint,
        EndpointResetOperationSnapshot? reset)
    {
        if (reset is null)
        {
            return;
        }

        // Events are raised outside the gate; handlers may call back into the session without
        // nesting inside its lock.
        TransportResetStarted?.Invoke(endpoint.Target, reset);
        PointerHitStateInvalidated?.Invoke(endpoint.Target);
        bool visualTopInvalidated;
        lock (_gate)
        {
            // TryTake consumes the invalidation, so an inactive visual top is published at most
            // once per invalidation even if several resets are published.
            visualTopInvalidated = endpoint.TryTakeCharacterVisualTopInvalidation();
        }

        if (visualTopInvalidated)
        {
            PublishCharacterVisualTopInactive(endpoint.Target);
        }
    }

    private void PublishCharacterVisualTopModelInvalidation(RendererEndpoint endpoint)
    {
        bool invalidated;
        lock (_gate)
        {
            // A model switch invalidates the visual top once; the inactive event follows only when
            // something was active.
            invalidated = endpoint.InvalidateCharacterVisualTopForModelSwitch();
        }

        if (invalidated)
        {
            PublishCharacterVisualTopInactive(endpoint.Target);
        }
    }

    private void PublishCharacterVisualTopInactive(CharacterRendererTarget target)
    {
        CharacterVisualTopChanged?.Invoke(new CharacterVisualTopEvent
        {
            Target = ToJsonTarget(target),
            Active = false
        });
    }

    /// <summary>
    /// The probe may find the bridge before the page reports its runtime as initialized; in that
    /// case the bootstrap waits for the real ready, or for the fallback delay when it never comes.
    /// </summary>
    private void CompleteEndpointReady(
        RendererEndpoint endpoint,
        RendererEndpointLifecycleStamp endpointStamp,
        bool waitForRuntimeInitialized)
    {
        bool waitForReady;
        RendererOwnerLease? ownerLease = null;
        lock (_gate)
        {
            // A stale stamp or a readiness that moved on means this call belongs to an endpoint
            // that was replaced, so a late fallback timer does nothing.
            if (endpoint.Lifecycle.CurrentEndpoint != endpointStamp
                || endpoint.Lifecycle.Readiness != RendererTransportReadiness.ProtocolReady)
            {
                return;
            }

            // Once the real ready was acknowledged there is nothing to wait for, and the bootstrap
            // proceeds at once.
            waitForReady = waitForRuntimeInitialized && !endpoint.Lifecycle.RealReadyAcknowledged;
            if (!waitForReady
                && _targetStateStore.TryGetActiveLease(endpoint.Target, out var activeLease))
            {
                ownerLease = activeLease;
            }
        }

        if (waitForReady)
        {
            // The fallback call passes false, so it bootstraps after one delay at most and never
            // schedules another wait.
            _ = Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await Task.Delay(RendererReadyFallbackDelayMilliseconds).ConfigureAwait(true);
                CompleteEndpointReady(endpoint, endpointStamp, waitForRuntimeInitialized: false);
            });
            return;
        }

        if (ownerLease is { } lease)
        {
            QueueBootstrapIfProtocolReady(lease, true);
        }

        // The flush is requested even without an owner, so commands already queued for this
        // endpoint go out once it is protocol-ready.
        RequestFlush(endpoint);
    }

    /// <summary>
    /// Queues the owner's bootstrap plan ahead of every other command, once per owner and endpoint.
    /// Nothing is queued while the lease is stale, its activation is pending or the transport is not
    /// protocol-ready.
    /// </summary>
    private void QueueBootstrapIfProtocolReady(RendererOwnerLease ownerLease, bool includeFreshModelLoad)
    {
        var endpoint = _endpoints[ownerLease.Target];
        var queued = new List<string>();
        FreshRendererModelContextRequest? freshRequest = null;
        bool shouldFlush;
        lock (_gate)
        {
            var currentEndpoint = endpoint.Lifecycle.CurrentEndpoint;
            if (!IsCurrentOwnerLeaseUnsafe(ownerLease)
                || _pendingOwnerActivations.Contains(ownerLease)
                || !endpoint.CanSend
                || endpoint.LastBootstrapEndpoint == currentEndpoint && endpoint.LastBootstrapOwner == ownerLease
                || !_targetStateStore.TryCreateBootstrapPlan(ownerLease.Target, includeFreshModelLoad, out var plan)
                || plan is null)
            {
                return;
            }

            // The plan restores the whole durable state, so older durable commands of this owner
            // are dropped instead of being sent after it.
            endpoint.Pending.RemoveAll(command =>
                command.OwnerLease == ownerLease && IsDurableBootstrapCommandJson(command.Json));
            var correlation = new RendererEndpointEventCorrelation(
                RendererEndpointEventToken.Create(),
                ownerLease,
                currentEndpoint);
            // A fresh correlation token per bootstrap makes renderer events tagged with an earlier
            // token fail IsCurrentRendererEventUnsafe.
            endpoint.ActiveRendererEndpointEventCorrelation = correlation;
            var bootstrap = new List<PendingRendererCommand>();
            foreach (var step in plan.Steps)
            {
                // The fresh model-context step is not a command. It becomes a request raised after
                // the lock is released, so a handler can queue its own commands without running
                // under the gate.
                if (step is FreshLatestModelContextBootstrapStep)
                {
                    freshRequest = new FreshRendererModelContextRequest(
                        ownerLease.Target,
                        ownerLease,
                        currentEndpoint);
                    continue;
                }

                var command = CreateBootstrapCommandUnsafe(endpoint, ownerLease, correlation, step);
                bootstrap.Add(command);
                queued.Add(command.Json);
            }

            // The bootstrap goes in front of everything already queued, so the page is initialized
            // and restored before any command built for the earlier state.
            endpoint.Pending.InsertRange(0, bootstrap);
            endpoint.LastBootstrapEndpoint = currentEndpoint;
            endpoint.LastBootstrapOwner = ownerLease;
            shouldFlush = endpoint.CanSend;
        }

        // Queued-command notifications and the fresh request are raised outside the lock, after
        // the queue already holds the commands they describe.
        foreach (var json in queued)
        {
            PublishCommandQueued(ownerLease.Target, json);
        }

        if (freshRequest is { } request)
        {
            FreshLatestModelContextRequested?.Invoke(request);
        }

        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }
    }

    private PendingRendererCommand CreateBootstrapCommandUnsafe(
        RendererEndpoint endpoint,
        RendererOwnerLease ownerLease,
        RendererEndpointEventCorrelation correlation,
        RendererBootstrapStep step)
    {
        var currentEndpoint = correlation.Endpoint;
        // A token is created only for the overlay step, so the null-forgiving use below is reached
        // only when it was set.
        WizardOverlayEventToken? overlayToken = step is ApplyWizardOverlayBootstrapStep
            ? WizardOverlayEventToken.Create()
            : null;
        string json = step switch
        {
            InitializeRendererBootstrapStep initialize => JsonSerializer.Serialize(new
            {
                type = "initialize",
                target = ToJsonTarget(initialize.Target),
                sessionId = SessionId,
                token = Token,
                hostPlatform = ToJsonHostPlatform(),
                groundingPresentationMode = ToJsonGroundingPresentationMode(
                    _groundingPresentationModeResolver.Resolve(initialize.Target)),
                rendererEndpointToken = correlation.Token.Value
            }, JsonOptions),
            ApplyPreviewPresentationBootstrapStep presentation => JsonSerializer.Serialize(new
            {
                type = "preparePreviewPresentation",
                presentationId = presentation.Presentation.PresentationId
            }, JsonOptions),
            ApplyDisplaySettingsBootstrapStep display => JsonSerializer.Serialize(
                CreateDisplaySettingsCommand(ToDisplaySettings(display.Settings)),
                JsonOptions),
            ApplyStableInteractionBootstrapStep interaction => JsonSerializer.Serialize(
                CreateWindowInteractionCommand(
                    interaction.Interaction.Mode,
                    interaction.Interaction.ForceTopmost),
                JsonOptions),
            ApplyAutoBlinkBootstrapStep autoBlink => JsonSerializer.Serialize(
                CreateAutoBlinkCommand(autoBlink.AutoBlink),
                JsonOptions),
            ApplyGazeDebugBootstrapStep gazeDebug => JsonSerializer.Serialize(
                new { type = "setGazeDebug", enabled = gazeDebug.Enabled },
                JsonOptions),
            ApplyPettingSettingsBootstrapStep petting => JsonSerializer.Serialize(
                CreatePettingSettingsCommand(petting.Settings),
                JsonOptions),
            ApplyPettingCalibrationPreviewBootstrapStep calibration => JsonSerializer.Serialize(
                CreatePettingCalibrationPreviewCommand(calibration.Calibration),
                JsonOptions),
            ApplyWizardOverlayBootstrapStep overlay => CreateWizardOverlayJson(
                overlay.Overlay,
                overlayToken!.Value.Value),
            ApplySafeStageBootstrapStep safeStage => CreateStageGroundingJsonUnsafe(
                endpoint,
                ownerLease,
                safeStage.Anchor,
                safeStage.FloorInsetPx,
                showGuide: safeStage.ShowGuide,
                projectionContext: null,
                generation: out _),
            _ => throw new ArgumentOutOfRangeException(nameof(step))
        };

        return new PendingRendererCommand(
            currentEndpoint,
            ownerLease,
            json,
            OverlayEventToken: overlayToken);
    }

    private static DisplaySettings ToDisplaySettings(RendererDisplaySettingsSnapshot snapshot)
    {
        return new DisplaySettings
        {
            WindowPosition = snapshot.WindowPosition is { } position
                ? new ScreenPoint { X = position.X, Y = position.Y }
                : null,
            WindowSize = snapshot.WindowSize is { } size
                ? new ScreenSize { Width = size.Width, Height = size.Height }
                : null,
            CameraDistance = snapshot.CameraDistance,
            CameraTargetHeight = snapshot.CameraTargetHeight,
            CameraFramingScale = snapshot.CameraFramingScale,
            CharacterDisplayScale = snapshot.CharacterDisplayScale,
            CameraOffsetX = snapshot.CameraOffsetX,
            CameraOffsetY = snapshot.CameraOffsetY,
            Lighting = snapshot.Lighting
        };
    }

    /// <summary>
    /// The caller must hold _gate. Records the endpoint's grounding and a new projection revision;
    /// with a projection context the revision is also the request that a later stage-grounding
    /// state from the renderer must answer.
    /// </summary>
    private string CreateStageGroundingJsonUnsafe(
        RendererEndpoint endpoint,
        RendererOwnerLease ownerLease,
        StageGroundingAnchor anchor,
        double floorInsetPx,
        bool showGuide,
        StageGroundingProjectionContext? projectionContext,
        out long generation)
    {
        // Every grounding command gets a new revision, even one without a projection context.
        generation = endpoint.NextStageProjectionRevision();
        endpoint.StageGrounding = new StageGroundingState(anchor, floorInsetPx, showGuide);
        endpoint.RequestedStageProjection = new StageProjectionRequest(
            endpoint.Target,
            ownerLease,
            endpoint.Lifecycle.CurrentEndpoint,
            generation,
            projectionContext);
        // The current projection is cleared until the renderer answers this new revision, so an
        // earlier projection is never taken for the new grounding.
        endpoint.CurrentStageProjection = null;
        return JsonSerializer.Serialize(new
        {
            type = "setStageGrounding",
            anchor = ToJsonStageGroundingAnchor(anchor),
            floorInsetPx,
            showGuide,
            projectionRevision = generation
        }, JsonOptions);
    }

    private static string CreateWizardOverlayJson(
        RendererWizardOverlayDesiredState overlay,
        string overlayEventToken)
    {
        return JsonSerializer.Serialize(new
        {
            type = "setWizardOverlay",
            overlayEventToken,
            visible = overlay.Visible,
            screen = overlay.Mode,
            theme = overlay.Theme,
            name = overlay.Name,
            editable = overlay.CanEditName,
            canComplete = overlay.CanCreate,
            completing = overlay.IsCompleting,
            generated = overlay.IsGenerated,
            canFinish = overlay.CanEnterDetails,
            birthGreeting = overlay.Greeting,
            canReplayGreeting = overlay.CanReplayGreeting,
            reducedMotion = overlay.ReduceMotion
        }, JsonOptions);
    }

    private bool IsCurrentOwnerLeaseUnsafe(RendererOwnerLease ownerLease)
    {
        return _targetStateStore.TryGetActiveLease(ownerLease.Target, out var activeLease)
            && activeLease == ownerLease;
    }

    private bool TryGetActiveOwnerLeaseForCurrentTarget(out RendererOwnerLease ownerLease)
    {
        lock (_gate)
        {
            return _targetStateStore.TryGetActiveLease(_activeTarget, out ownerLease);
        }
    }

    internal bool TryGetActiveOwnerLeaseForExpressionPlayer(out RendererOwnerLease ownerLease)
    {
        return TryGetActiveOwnerLeaseForCurrentTarget(out ownerLease);
    }

    private bool CanIssueNormalMotionUnsafe(
        RendererOwnerLease ownerLease,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken)
    {
        // With a token, both its owner and its issuance must still be current; without one, only
        // the owner's normal-motion state is checked.
        return normalMotionIssuanceToken is { } token
            ? token.OwnerLease == ownerLease && _targetStateStore.CanIssueNormalMotion(token)
            : _targetStateStore.CanIssueNormalMotion(ownerLease);
    }

    private void QueueCommand(CharacterRendererTarget target, object payload)
    {
        RendererOwnerLease ownerLease;
        lock (_gate)
        {
            if (!_targetStateStore.TryGetActiveLease(target, out ownerLease))
            {
                return;
            }
        }

        QueueCommandForOwner(target, ownerLease, payload);
    }

    /// <summary>
    /// With allowStaleOwner the caller has already checked ownership (and captured its issuance
    /// token) under the gate, so the command is queued even if the lease went stale in between; the
    /// flush drops it then. A fenced Preview playback becomes the frame the Preview now expects.
    /// </summary>
    private bool QueueCommandForOwner(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        object payload,
        bool allowStaleOwner = false,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken = null,
        string? fencedPreviewPlaybackId = null)
    {
        // A lease for a different target is refused, so a command can never be queued under
        // another target's owner.
        if (ownerLease.Target != target)
        {
            return false;
        }

        // Serialization happens before the lock to keep the gate held only for the queue update.
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        var endpoint = _endpoints[target];
        bool shouldFlush;
        lock (_gate)
        {
            if (!allowStaleOwner && !IsCurrentOwnerLeaseUnsafe(ownerLease))
            {
                return false;
            }

            // The fenced playback is recorded under the same lock as the queue, so the expected
            // frame and the queued playback never disagree.
            if (target == CharacterRendererTarget.Preview && fencedPreviewPlaybackId is not null)
            {
                endpoint.PreviewFrameExpectationIssuance = normalMotionIssuanceToken;
                endpoint.ExpectedPreviewFramePlaybackId = fencedPreviewPlaybackId;
            }

            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                json,
                NormalMotionIssuanceToken: normalMotionIssuanceToken));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(target, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return true;
    }

    /// <summary>
    /// The durable state is updated under the same gate as the queue, so the bootstrap of a later
    /// endpoint and the queued command never disagree. A stale or inactive owner queues nothing.
    /// </summary>
    private bool QueueStatefulCommandForOwner(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        object payload,
        Func<DurableRendererStateUpdateOutcome> updateDesiredState)
    {
        if (ownerLease.Target != target)
        {
            return false;
        }

        var json = JsonSerializer.Serialize(payload, JsonOptions);
        var endpoint = _endpoints[target];
        bool shouldFlush;
        lock (_gate)
        {
            if (!IsCurrentOwnerLeaseUnsafe(ownerLease)
                || updateDesiredState() == DurableRendererStateUpdateOutcome.StaleOrInactiveOwner)
            {
                return false;
            }

            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                json));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(target, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return true;
    }

    /// <summary>
    /// Calibration commands carry their issuance token, so ending the calibration drops them from
    /// the queue. Once a page-leave clean-up is queued on the current endpoint, only commands that
    /// allow it are still accepted.
    /// </summary>
    private bool QueuePreviewCalibrationCommand(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        object payload,
        bool allowAfterCurrentPagePreparation = false)
    {
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        bool shouldFlush;
        lock (_gate)
        {
            // Precedence groups this as: cannot issue, or (not allowed after preparation and a
            // clean-up is already queued for the current endpoint). A stale clean-up from an older
            // endpoint does not block calibration.
            if (!_targetStateStore.CanIssuePreviewCalibration(calibrationIssuanceToken)
                || !allowAfterCurrentPagePreparation
                && endpoint.Pending.Any(command =>
                    command.PreviewPageLeaveCleanupToken is not null
                    && command.Endpoint == endpoint.Lifecycle.CurrentEndpoint))
            {
                return false;
            }

            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                calibrationIssuanceToken.OwnerLease,
                json,
                PreviewCalibrationIssuanceToken: calibrationIssuanceToken));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(CharacterRendererTarget.Preview, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return true;
    }

    private RendererModelContextTransportEnqueueOutcome TryEnqueueModelContextTransportCommand(
        RendererModelContextTransportCorrelation correlation,
        RendererModelContextTransportCommandKind commandKind,
        RendererTransportLoadRequestId? requestId,
        string json)
    {
        // The hook is read with Volatile so a test can install it from another thread; it runs
        // before the gate is taken.
        Volatile.Read(ref _beforeModelContextTransportEnqueueForTesting)?.Invoke(
            new RendererModelContextTransportEnqueueAttempt(commandKind, correlation, requestId));
        var endpoint = _endpoints[correlation.OwnerLease.Target];
        bool shouldFlush;
        lock (_gate)
        {
            // The command goes out only under the exact owner and endpoint it was prepared for.
            if (!IsCurrentOwnerLeaseUnsafe(correlation.OwnerLease)
                || endpoint.Lifecycle.CurrentEndpoint != correlation.Endpoint)
            {
                return RendererModelContextTransportEnqueueOutcome.StaleCorrelation;
            }

            endpoint.Pending.Add(new PendingRendererCommand(
                correlation.Endpoint,
                correlation.OwnerLease,
                json));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(correlation.OwnerLease.Target, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return RendererModelContextTransportEnqueueOutcome.Enqueued;
    }

    /// <summary>
    /// The caller must hold _gate. Drops commands stamped for an older endpoint, commands of an owner
    /// that is no longer current (page-leave clean-up excepted, it belongs to the departed owner) and
    /// commands whose normal-motion or calibration issuance has ended.
    /// </summary>
    private void RemoveUndeliverableCommands(RendererEndpoint endpoint)
    {
        var currentEndpoint = endpoint.Lifecycle.CurrentEndpoint;
        // A page-leave clean-up is kept even though its owner is no longer current, because it is
        // queued for the owner that just left. Endpoint, issuance and calibration checks still
        // apply to it.
        endpoint.Pending.RemoveAll(command =>
            command.Endpoint != currentEndpoint
            || command.PreviewPageLeaveCleanupToken is null && !IsCurrentOwnerLeaseUnsafe(command.OwnerLease)
            || command.NormalMotionIssuanceToken is { } normalMotion
                && !_targetStateStore.CanIssueNormalMotion(normalMotion)
            || command.PreviewCalibrationIssuanceToken is { } calibration
                && !_targetStateStore.CanIssuePreviewCalibration(calibration));
        // Overlay-event correlations whose command was just dropped would otherwise wait for an
        // answer that never comes.
        endpoint.RemoveStaleOverlayEventCorrelation();
    }

    private static void ClearOwnerCommands(RendererEndpoint endpoint)
    {
        endpoint.Pending.Clear();
    }

    private static void ClearOwnerCommandsExceptPreviewPageLeaveCleanup(
        RendererEndpoint endpoint,
        PreviewPageLeaveCleanupToken cleanupToken)
    {
        // Everything without this exact clean-up token goes, including commands with no token at
        // all, so only this page-leave clean-up stays queued.
        endpoint.Pending.RemoveAll(command => command.PreviewPageLeaveCleanupToken != cleanupToken);
    }

    private static void RemovePreviewCalibrationCommandsUnsafe(RendererEndpoint endpoint)
    {
        endpoint.Pending.RemoveAll(command => command.PreviewCalibrationIssuanceToken is not null);
    }

    /// <summary>
    /// The caller must hold _gate. Queues the normal (uncalibrated) stage for the Preview owner.
    /// </summary>
    private (string Command, bool ShouldFlush) QueuePreviewNormalStageUnsafe(
        RendererEndpoint endpoint,
        RendererOwnerLease ownerLease)
    {
        var json = CreateStageGroundingJsonUnsafe(
            endpoint,
            ownerLease,
            StageGroundingAnchor.Center,
            0,
            showGuide: false,
            projectionContext: null,
            generation: out _);
        // The JSON is built first because building it records the new grounding and revision on
        // the endpoint; older grounding commands of the owner are then replaced by it.
        endpoint.Pending.RemoveAll(command =>
            command.OwnerLease == ownerLease && IsStageGroundingCommandJson(command.Json));
        endpoint.Pending.Add(new PendingRendererCommand(
            endpoint.Lifecycle.CurrentEndpoint,
            ownerLease,
            json));
        return (json, endpoint.CanSend);
    }

    /// <summary>
    /// The caller must hold _gate. Clears the frame the Preview was waiting for and fences motion
    /// for that presentation; nothing is queued when no frame was expected.
    /// </summary>
    private PreviewFrameFenceUpdate? QueuePreviewFrameSuspensionUnsafe(RendererOwnerLease ownerLease)
    {
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        if (endpoint.PreviewFrameExpectationPresentationId is not { } presentationId)
        {
            return null;
        }

        // With no issuance the invalidated event carries revision 0.
        var revision = endpoint.PreviewFrameExpectationIssuance?.Revision ?? 0;
        endpoint.PreviewFrameExpectationIssuance = null;
        endpoint.ExpectedPreviewFramePlaybackId = null;
        var json = JsonSerializer.Serialize(new
        {
            type = "setPreviewPresentationMotionFence",
            presentationId,
            normalMotionIssuanceRevision = (string?)null
        }, JsonOptions);
        // Only one motion-fence command is kept queued; an earlier fence would otherwise follow
        // with stale values.
        endpoint.Pending.RemoveAll(command => IsPreviewPresentationMotionFenceCommandJson(command.Json));
        endpoint.Pending.Add(new PendingRendererCommand(
            endpoint.Lifecycle.CurrentEndpoint,
            ownerLease,
            json));
        return new PreviewFrameFenceUpdate(
            json,
            endpoint.CanSend,
            new PreviewFramePresentationInvalidatedEvent(ownerLease, presentationId, revision));
    }

    private void PublishPreviewFrameFenceUpdate(PreviewFrameFenceUpdate? fenceUpdate)
    {
        if (fenceUpdate is not { } update)
        {
            return;
        }

        PublishCommandQueued(CharacterRendererTarget.Preview, update.Json);
        PublishPreviewFramePresentationInvalidated(update.Invalidated);
        if (update.ShouldFlush)
        {
            RequestFlush(_endpoints[CharacterRendererTarget.Preview]);
        }
    }

    private void PublishPreviewFramePresentationInvalidatedNow(
        PreviewFramePresentationInvalidatedEvent invalidated)
    {
        PreviewFramePresentationInvalidated?.Invoke(invalidated);
    }

    private void PublishPreviewNormalMotionIssuanceReady(RendererNormalMotionIssuanceToken issuance)
    {
        if (!RendererModelContextEffectScope.TryCapture(
                new RendererPreviewNormalMotionIssuanceReadyEffect(this, issuance)))
        {
            PublishPreviewNormalMotionIssuanceReadyNow(issuance);
        }
    }

    private void PublishPreviewNormalMotionIssuanceReadyNow(RendererNormalMotionIssuanceToken issuance)
    {
        PreviewNormalMotionIssuanceReady?.Invoke(issuance);
    }

    private static long GetNextRendererPointerCaptureInputRevision(RendererEndpoint endpoint) =>
        checked(endpoint.RendererPointerCaptureInputRevision + 1);

    private static long GetNextRendererDomDragInputRevision(RendererEndpoint endpoint) =>
        checked(endpoint.RendererDomDragInputRevision + 1);

    /// <summary>
    /// The caller must hold _gate. Without a WebView (tests), the current endpoint stands in for
    /// the document.
    /// </summary>
    private static void EnsureTestingDocument(RendererEndpoint endpoint)
    {
        // Only a missing WebView makes the current endpoint stand in for the document; with a view
        // the document is set by navigation.
        if (endpoint.WebView is null)
        {
            endpoint.DocumentEndpoint = endpoint.Lifecycle.CurrentEndpoint;
        }
    }

    /// <summary>
    /// Inside a model-context effect scope the flush waits for the scope to publish.
    /// </summary>
    private void RequestFlush(RendererEndpoint endpoint)
    {
        // Inside an effect scope the flush is captured and runs when the scope publishes its
        // effects; outside one it is requested at once.
        if (!RendererModelContextEffectScope.TryCapture(
                new RendererFlushRequestedEffect(this, endpoint.Target)))
        {
            RequestFlushNow(endpoint.Target);
        }
    }

    private void RequestFlushNow(CharacterRendererTarget target)
    {
        var endpoint = _endpoints[target];
        bool testDispatch;
        lock (_gate)
        {
            testDispatch = endpoint.DispatchForTesting is not null;
        }

        // WebView scripting runs on the UI thread; a test dispatch has no UI thread to wait for.
        if (testDispatch)
        {
            // The flush is fire-and-forget; failures inside a send are turned into a status
            // message by DrainAsync.
            _ = Task.Run(() => FlushAsync(endpoint));
        }
        else
        {
            _ = Dispatcher.UIThread.InvokeAsync(() => FlushAsync(endpoint));
        }
    }

    /// <summary>
    /// The caller must hold _gate. The first caller owns the drain; later callers share its
    /// completion.
    /// </summary>
    private static RendererFlushLease AcquireFlushLeaseUnsafe(RendererEndpoint endpoint)
    {
        // Only one drain runs per endpoint. A second request waits for the running drain, which
        // re-reads the queue on every pass and so also sends commands queued after it started.
        if (endpoint.Flushing && endpoint.ActiveFlushCompletion is { } activeCompletion)
        {
            return new RendererFlushLease(endpoint.ActiveFlushGeneration, activeCompletion, OwnsDrain: false);
        }

        // checked makes an overflow throw instead of wrapping to a generation an older drain might
        // still hold.
        var generation = checked(endpoint.FlushGeneration += 1);
        // RunContinuationsAsynchronously keeps waiters from running inline inside the drain's
        // finally while it still holds the flow.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        endpoint.Flushing = true;
        endpoint.ActiveFlushGeneration = generation;
        endpoint.ActiveFlushCompletion = completion;
        return new RendererFlushLease(generation, completion, OwnsDrain: true);
    }

    private async Task FlushAsync(RendererEndpoint endpoint)
    {
        RendererFlushLease flushLease;
        lock (_gate)
        {
            flushLease = AcquireFlushLeaseUnsafe(endpoint);
        }

        if (!flushLease.OwnsDrain)
        {
            await flushLease.Completion.Task.ConfigureAwait(false);
            return;
        }

        await DrainAsync(endpoint, flushLease).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends queued commands in order, one at a time. A command leaves the queue only after the
    /// page accepted it; a refused send keeps it for the next flush. A flush released by a
    /// page-leave timeout stops at once.
    /// </summary>
    private async Task DrainAsync(RendererEndpoint endpoint, RendererFlushLease flushLease)
    {
        try
        {
            while (true)
            {
                PendingRendererCommand command;
                lock (_gate)
                {
                    // The generation is checked before every send and again after it. A drain
                    // whose generation was replaced, for example by a page-leave timeout, stops
                    // without touching the queue.
                    if (endpoint.ActiveFlushGeneration != flushLease.Generation)
                    {
                        return;
                    }

                    RemoveUndeliverableCommands(endpoint);
                    if (!endpoint.CanSend || endpoint.Pending.Count == 0)
                    {
                        return;
                    }

                    command = endpoint.Pending[0];
                }

                bool sent;
                try
                {
                    // ConfigureAwait(true) brings the loop back to the UI thread, where the next
                    // WebView send must run.
                    sent = await SendJsonAsync(endpoint, command).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    PublishStatus("Character renderer command failed: " + ex.Message);
                    sent = false;
                }

                lock (_gate)
                {
                    // A refused or failed send leaves the command at its place, so the next flush
                    // retries it in the same order instead of skipping ahead.
                    if (endpoint.ActiveFlushGeneration != flushLease.Generation || !sent)
                    {
                        return;
                    }

                    // Remove by value rather than RemoveAt(0): a bootstrap may have been inserted
                    // at the head during the await, so the sent command need not still be first.
                    endpoint.Pending.Remove(command);
                    endpoint.AcceptOverlayEventCorrelation(command);
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                // Only the drain that still owns the generation clears the flushing state. A newer
                // drain that took over keeps its own state.
                if (endpoint.ActiveFlushGeneration == flushLease.Generation)
                {
                    endpoint.Flushing = false;
                    endpoint.ActiveFlushCompletion = null;
                    endpoint.ActiveFlushGeneration = 0;
                }
            }

            // The completion is set on every exit, including returns and exceptions, so callers
            // that share this drain and the page-leave wait never hang.
            flushLease.Completion.TrySetResult(true);
        }
    }

    public RendererOwnerAcquisition AcquirePreviewOwnerForPage(RendererOwnerLease? retainedOwnerLease = null)
    {
        RendererOwnerLease? transferredFromLease = null;
        RendererOwnerLease ownerLease;
        lock (_gate)
        {
            _activeTarget = CharacterRendererTarget.Preview;
            // A retained lease that is still current is handed back unchanged, so a page that
            // comes back keeps its owner and its renderer state.
            if (retainedOwnerLease is { } retainedLease &&
                retainedLease.Target == CharacterRendererTarget.Preview &&
                IsCurrentOwnerLeaseUnsafe(retainedLease))
            {
                return new RendererOwnerAcquisition(retainedLease, WasRetained: true);
            }

            if (_targetStateStore.TryGetActiveLease(CharacterRendererTarget.Preview, out var displacedLease))
            {
                if (DeactivatePreviewOwnerForPageLeaveCore(displacedLease) == RendererOwnerMutationOutcome.Applied)
                    transferredFromLease = displacedLease;
                // The target is set to Preview again after the displaced owner is deactivated, so
                // it ends as Preview whatever the deactivation set.
                _activeTarget = CharacterRendererTarget.Preview;
            }

            ownerLease = _targetStateStore.ActivatePreviewOwner(null);
            // Until the activation is finished, QueueBootstrapIfProtocolReady skips this lease, so
            // no bootstrap is sent for an owner that has not taken over yet.
            _pendingOwnerActivations.Add(ownerLease);
        }

        // Deactivation is reported before activation, and both only after the gate is released.
        if (transferredFromLease is { } previousLease)
            RendererOwnerDeactivated?.Invoke(previousLease);
        RendererOwnerActivated?.Invoke(ownerLease);
        return new RendererOwnerAcquisition(ownerLease, WasRetained: false);
    }

    /// <summary>
    /// Queues the page-leave clean-up for the departing Preview owner, deactivates it and waits for
    /// the clean-up to be sent. A clean-up still unsent after the timeout is dropped, and the page
    /// is reloaded when another owner may see its state.
    /// </summary>
    public async Task DeactivatePreviewOwnerForPageLeaveAsync(
        RendererOwnerLease ownerLease,
        string? calibrationPlaybackId,
        string? modelLoadRequestId,
        Action cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        var cleanupCommands = new List<string>();
        PreviewPageLeaveCleanupOperation operation;
        RendererFlushLease? flushLease = null;
        var outcome = RendererOwnerMutationOutcome.StaleOwnerLease;
        lock (_gate)
        {
            if (ownerLease.Target != CharacterRendererTarget.Preview || !IsCurrentOwnerLeaseUnsafe(ownerLease))
            {
                return;
            }

            var cleanupToken = PreviewPageLeaveCleanupToken.Create();
            operation = new PreviewPageLeaveCleanupOperation(
                cleanupToken,
                ownerLease,
                endpoint.Lifecycle.CurrentEndpoint);
            // The clean-up action, the clean-up commands and the deactivation all happen under one
            // gate, so no command from the departing owner can slip in between them.
            try
            {
                cleanup();
            }
            finally
            {
                // finally queues the clean-up commands and deactivates the owner even when the
                // clean-up action throws; the exception still leaves the method afterwards.
                QueuePreviewPageLeaveCleanupUnsafe(
                    endpoint,
                    ownerLease,
                    cleanupToken,
                    calibrationPlaybackId,
                    modelLoadRequestId,
                    cleanupCommands);
                outcome = DeactivatePreviewOwnerForPageLeaveCore(ownerLease, cleanupToken);
                if (endpoint.CanSend)
                {
                    // The flush lease is taken under the same lock that queued the clean-up, so
                    // the drain it waits for is one that will see those commands.
                    flushLease = AcquireFlushLeaseUnsafe(endpoint);
                }
            }
        }

        foreach (var command in cleanupCommands)
        {
            PublishCommandQueued(CharacterRendererTarget.Preview, command);
        }

        PublishOwnerDeactivation(ownerLease, outcome);
        if (flushLease is not { } lease)
        {
            return;
        }

        // A lease that does not own the drain simply waits for the running drain, which also reads
        // the newly queued clean-up.
        if (lease.OwnsDrain)
        {
            // The drain starts directly when already on the UI thread or in a test dispatch;
            // otherwise it is marshalled, since WebView sends belong to the UI thread.
            _ = Dispatcher.UIThread.CheckAccess() || endpoint.DispatchForTesting is not null
                ? DrainAsync(endpoint, lease)
                : Dispatcher.UIThread.InvokeAsync(() => DrainAsync(endpoint, lease));
        }

        // The wait is bounded. If the timeout wins, the unsent clean-up is handled by the timeout
        // path instead of blocking the page leave.
        var completed = await Task.WhenAny(
                lease.Completion.Task,
                Task.Delay(PreviewPageLeaveCleanupTimeoutMilliseconds))
            .ConfigureAwait(false);
        if (completed != lease.Completion.Task)
        {
            HandlePreviewPageLeaveCleanupTimeout(endpoint, operation, lease);
        }
    }

    public void ClearDesktopTransientCommands()
    {
        lock (_gate)
        {
            // Only transient Desktop commands are dropped; durable ones stay queued.
            _endpoints[CharacterRendererTarget.Desktop].Pending.RemoveAll(
                command => IsDesktopTransientCommandJson(command.Json));
        }
    }

    public void QueueSetPettingSettings(CharacterRendererTarget target, CharacterPettingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Without a current owner the settings are neither stored nor queued.
        if (TryGetCurrentOwnerLease(target, out var ownerLease))
        {
            QueueSetPettingSettings(ownerLease, settings);
        }
    }

    public bool QueueSetPettingSettings(RendererOwnerLease ownerLease, CharacterPettingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var desired = new RendererPettingSettingsDesiredState(
            settings.CenterOffsetXMeters,
            settings.CenterOffsetYMeters,
            settings.WidthMeters,
            settings.HeightMeters);
        return QueueStatefulCommandForOwner(
            ownerLease.Target,
            ownerLease,
            CreatePettingSettingsCommand(desired),
            () => _targetStateStore.SetPettingSettings(ownerLease, desired));
    }

    public bool QueueSetPettingCalibrationPreview(
        RendererOwnerLease ownerLease,
        bool enabled,
        bool showGuide)
    {
        var calibration = new RendererPettingCalibrationPreviewDesiredState(enabled, showGuide);
        return QueueStatefulCommandForOwner(
            ownerLease.Target,
            ownerLease,
            CreatePettingCalibrationPreviewCommand(calibration),
            () => _targetStateStore.SetPettingCalibrationPreview(ownerLease, calibration));
    }

    /// <summary>
    /// Shows the ground guide at the calibrated floor inset for as long as the calibration
    /// issuance stays current.
    /// </summary>
    internal bool QueuePreviewCalibrationStageGrounding(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        double floorInsetPx)
    {
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        string json;
        bool shouldFlush;
        lock (_gate)
        {
            if (!_targetStateStore.CanIssuePreviewCalibration(calibrationIssuanceToken))
            {
                return false;
            }

            json = CreateStageGroundingJsonUnsafe(
                endpoint,
                calibrationIssuanceToken.OwnerLease,
                StageGroundingAnchor.Bottom,
                double.IsFinite(floorInsetPx) ? Math.Max(0, floorInsetPx) : 0,
                showGuide: true,
                projectionContext: null,
                generation: out _);
            // Only the newest calibration grounding stays queued; older calibration grounding
            // commands would otherwise be sent after it and move the floor back.
            endpoint.Pending.RemoveAll(command =>
                command.PreviewCalibrationIssuanceToken is not null && IsStageGroundingCommandJson(command.Json));
            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                calibrationIssuanceToken.OwnerLease,
                json,
                PreviewCalibrationIssuanceToken: calibrationIssuanceToken));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(CharacterRendererTarget.Preview, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return true;
    }

    /// <summary>
    /// Returns the projection revision the renderer must answer, or null when the correlation's
    /// owner or endpoint is no longer current.
    /// </summary>
    internal long? QueueSetStageGroundingProjection(
        GroundingOperationCorrelation correlation,
        StageGroundingAnchor anchor,
        double floorInsetCssPx,
        StageGroundingProjectionContext projectionContext,
        bool showGuide)
    {
        // The correlation is validated before the gate is taken, so a malformed correlation fails
        // without touching endpoint state.
        correlation.Validate();
        var endpoint = _endpoints[correlation.Target];
        string json;
        long projectionRevision;
        bool shouldFlush;
        lock (_gate)
        {
            if (!IsCurrentOwnerLeaseUnsafe(correlation.OwnerLease)
                || endpoint.Lifecycle.CurrentEndpoint != correlation.Endpoint)
            {
                return null;
            }

            json = CreateStageGroundingJsonUnsafe(
                endpoint,
                correlation.OwnerLease,
                anchor,
                floorInsetCssPx,
                showGuide,
                projectionContext,
                out projectionRevision);
            // Older grounding commands of this owner are dropped, so the renderer answers only the
            // revision returned here.
            endpoint.Pending.RemoveAll(command =>
                command.OwnerLease == correlation.OwnerLease && IsStageGroundingCommandJson(command.Json));
            endpoint.Pending.Add(new PendingRendererCommand(
                correlation.Endpoint,
                correlation.OwnerLease,
                json));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(correlation.Target, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return projectionRevision;
    }

    public bool QueueSetWizardOverlay(
        RendererOwnerLease ownerLease,
        bool visible,
        string screen,
        string theme,
        string name,
        bool editable,
        bool canComplete,
        bool completing,
        bool generated,
        bool canFinish,
        string birthGreeting,
        bool canReplayGreeting,
        bool reducedMotion)
    {
        var overlay = new RendererWizardOverlayDesiredState(
            visible,
            screen,
            theme,
            name,
            editable,
            canComplete,
            completing,
            generated,
            canFinish,
            birthGreeting,
            canReplayGreeting,
            reducedMotion);
        // Every overlay command gets its own event token, so renderer events answering an older
        // overlay can be told apart.
        var overlayToken = WizardOverlayEventToken.Create();
        var json = CreateWizardOverlayJson(overlay, overlayToken.Value);
        var endpoint = _endpoints[CharacterRendererTarget.Wizard];
        bool shouldFlush;
        lock (_gate)
        {
            // The durable overlay is updated under the same gate as the queue, so a later
            // bootstrap restores exactly what was last queued.
            if (!IsCurrentOwnerLeaseUnsafe(ownerLease)
                || _targetStateStore.SetWizardOverlay(ownerLease, overlay)
                    == DurableRendererStateUpdateOutcome.StaleOrInactiveOwner)
            {
                return false;
            }

            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                json,
                OverlayEventToken: overlayToken));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(CharacterRendererTarget.Wizard, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return true;
    }

    public bool SuspendNormalMotionIssuance(RendererOwnerLease ownerLease)
    {
        PreviewFrameFenceUpdate? fenceUpdate = null;
        RendererOwnerMutationOutcome outcome;
        lock (_gate)
        {
            outcome = _targetStateStore.SuspendNormalMotionIssuance(ownerLease);
            if (outcome == RendererOwnerMutationOutcome.Applied)
            {
                // Suspension ends the normal-motion issuance, so queued commands carrying it are
                // removed here rather than at the next flush.
                RemoveUndeliverableCommands(_endpoints[ownerLease.Target]);
                if (ownerLease.Target == CharacterRendererTarget.Preview)
                {
                    fenceUpdate = QueuePreviewFrameSuspensionUnsafe(ownerLease);
                }
            }
        }

        PublishPreviewFrameFenceUpdate(fenceUpdate);
        return outcome == RendererOwnerMutationOutcome.Applied;
    }

    public bool ResumeNormalMotionIssuance(RendererOwnerLease ownerLease)
    {
        RendererOwnerMutationOutcome outcome;
        RendererNormalMotionIssuanceToken? issuanceReady = null;
        lock (_gate)
        {
            // Captured before the resume so a resume that changes nothing publishes no
            // issuance-ready.
            var wasNormal = _targetStateStore.CanIssueNormalMotion(ownerLease);
            outcome = _targetStateStore.ResumeNormalMotionIssuance(ownerLease);
            if (outcome == RendererOwnerMutationOutcome.Applied
                && ownerLease.Target == CharacterRendererTarget.Preview
                && !wasNormal
                && _targetStateStore.TryCaptureNormalMotionIssuance(ownerLease, out var issuance))
            {
                issuanceReady = issuance;
            }
        }

        if (issuanceReady is { } readyIssuance)
        {
            PublishPreviewNormalMotionIssuanceReady(readyIssuance);
        }

        return outcome == RendererOwnerMutationOutcome.Applied;
    }

    /// <summary>
    /// Opens the normal-motion barrier of a model recovery. Beginning the recovery that is already
    /// pending succeeds again; any other request while one is pending, or a request for a stale
    /// owner or endpoint generation, fails.
    /// </summary>
    internal bool TryBeginNormalMotionRecovery(RendererModelRecoveryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        PreviewFrameFenceUpdate? fenceUpdate = null;
        lock (_gate)
        {
            // Beginning the same pending recovery again returns true without suspending twice; a
            // different request while one is pending returns false.
            if (_pendingNormalMotionRecoveries.TryGetValue(request.Target, out var pending))
            {
                return pending.Equals(request);
            }

            // Owner and endpoint generations must both still match the request, so a recovery
            // planned against a replaced owner or page is refused.
            if (!_targetStateStore.TryGetActiveLease(request.Target, out var ownerLease)
                || ownerLease.Generation != request.OwnerLeaseGeneration
                || _endpoints[request.Target].Lifecycle.Generation != request.EndpointLifecycleGeneration
                || _targetStateStore.SuspendNormalMotionForModelRecovery(ownerLease)
                    != RendererOwnerMutationOutcome.Applied)
            {
                return false;
            }

            _pendingNormalMotionRecoveries[request.Target] = request;
            // Once motion is suspended, normal-motion commands already queued are no longer
            // deliverable and are removed at once.
            RemoveUndeliverableCommands(_endpoints[request.Target]);
            if (request.Target == CharacterRendererTarget.Preview)
            {
                fenceUpdate = QueuePreviewFrameSuspensionUnsafe(ownerLease);
            }
        }

        PublishPreviewFrameFenceUpdate(fenceUpdate);
        return true;
    }

    internal bool TryCompleteNormalMotionRecovery(
        CharacterRendererTarget target,
        RendererModelRecoveryActivation activation)
    {
        ArgumentNullException.ThrowIfNull(activation);
        return TryCompleteNormalMotionRecovery(new RendererModelRecoveryRequest(
            activation.OperationId,
            target,
            activation.OwnerLeaseGeneration,
            activation.EndpointLifecycleGeneration,
            activation.Cause));
    }

    /// <summary>
    /// Closes the barrier opened for exactly this request and reports whether normal motion was
    /// resumed for the still-current owner.
    /// </summary>
    internal bool TryCompleteNormalMotionRecovery(RendererModelRecoveryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var resumed = false;
        RendererNormalMotionIssuanceToken? issuanceReady = null;
        lock (_gate)
        {
            if (!_pendingNormalMotionRecoveries.TryGetValue(request.Target, out var pending)
                || !pending.Equals(request))
            {
                return false;
            }

            // The pending entry is removed even when the owner changed meanwhile, so the barrier
            // always closes; then the result is false and nothing resumes.
            _pendingNormalMotionRecoveries.Remove(request.Target);
            if (_targetStateStore.TryGetActiveLease(request.Target, out var ownerLease)
                && ownerLease.Generation == request.OwnerLeaseGeneration)
            {
                // wasNormal is read before resuming so that issuance-ready is published only on a
                // real transition back to normal motion.
                var wasNormal = _targetStateStore.CanIssueNormalMotion(ownerLease);
                resumed = _targetStateStore.ResumeNormalMotionAfterModelRecovery(ownerLease)
                    == RendererOwnerMutationOutcome.Applied;
                if (resumed
                    && request.Target == CharacterRendererTarget.Preview
                    && !wasNormal
                    && _targetStateStore.TryCaptureNormalMotionIssuance(ownerLease, out var issuance))
                {
                    issuanceReady = issuance;
                }
            }
        }

        if (issuanceReady is { } readyIssuance)
        {
            PublishPreviewNormalMotionIssuanceReady(readyIssuance);
        }

        return resumed;
    }

    private bool IsCurrentRendererEventUnsafe(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        RendererEndpointLifecycleStamp eventEndpoint)
    {
        var endpoint = _endpoints[target];
        // An event counts only when the owner, the lifecycle endpoint, the loaded document and the
        // active correlation all name the same endpoint; any one out of step rejects it.
        return IsCurrentOwnerLeaseUnsafe(ownerLease)
            && endpoint.Lifecycle.CurrentEndpoint == eventEndpoint
            && endpoint.DocumentEndpoint == eventEndpoint
            && endpoint.ActiveRendererEndpointEventCorrelation is { } correlation
            && correlation.OwnerLease == ownerLease
            && correlation.Endpoint == eventEndpoint;
    }

    public bool IsCurrentRendererCharacterContextMenuRequest(RendererCharacterContextMenuRequestEvent request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_gate)
        {
            return IsCurrentRendererEventUnsafe(request.Target, request.OwnerLease, request.Endpoint);
        }
    }

    public bool IsCurrentRendererPointerHitInput(RendererPointerHitStateEvent state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_gate)
        {
            return IsCurrentRendererEventUnsafe(state.Target, state.OwnerLease, state.Endpoint)
                && _endpoints[state.Target].IsCurrentPointerHit(state);
        }
    }

    /// <summary>
    /// Only the latest capture change is current: its input revision must still be the endpoint's,
    /// and an active capture must still be the endpoint's active capture session.
    /// </summary>
    public bool IsCurrentRendererPointerCaptureInput(RendererPointerCaptureStateEvent state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_gate)
        {
            var endpoint = _endpoints[state.Target];
            // The input revision must match exactly, so an earlier capture event arriving late is
            // rejected even if its session still matches.
            return IsCurrentRendererEventUnsafe(state.Target, state.OwnerLease, state.Endpoint)
                && endpoint.RendererPointerCaptureInputRevision == state.InputRevision
                && (state.Active
                    ? endpoint.ActiveRendererPointerCaptureCorrelation is { } capture
                        && capture.PointerCaptureSessionId == state.PointerCaptureSessionId
                    : endpoint.ActiveRendererPointerCaptureCorrelation is null);
        }
    }

    /// <summary>
    /// The sample is registered on the endpoint before it is sent, so only a pointerHitState that
    /// echoes this sample and frame revision is accepted. A newer sample replaces one still queued.
    /// </summary>
    public bool UpdatePointerState(
        CharacterRendererTarget target,
        double x,
        double y,
        bool inside,
        long frameRevision,
        double? pointerScreenX = null,
        double? pointerScreenY = null)
    {
        var endpoint = _endpoints[target];
        string json;
        bool shouldFlush;
        lock (_gate)
        {
            if (!_targetStateStore.TryGetActiveLease(target, out var ownerLease))
            {
                return false;
            }

            // The sample is registered before the command is queued, so a pointerHitState answer
            // can never arrive for a revision the endpoint does not know yet.
            var pointerSampleRevision = endpoint.RegisterPointerSample(frameRevision, pointerScreenX, pointerScreenY);
            json = JsonSerializer.Serialize(new
            {
                type = "setPointerState",
                x,
                y,
                inside,
                pointerSampleRevision,
                frameRevision
            }, JsonOptions);
            // Only the newest pointer state stays queued; an older unsent sample is replaced
            // rather than sent after it.
            endpoint.Pending.RemoveAll(command => IsPointerStateCommandJson(command.Json));
            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                json));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(target, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return true;
    }

    /// <summary>
    /// Hands the renderer a left click made while the window let clicks through, at the pointer
    /// position of the given frame.
    /// </summary>
    public void ForwardGlobalClick(CharacterRendererTarget target, double x, double y, long frameRevision)
    {
        QueueCommand(target, new
        {
            type = "globalClick",
            x,
            y,
            frameRevision
        });
    }

    /// <summary>
    /// Routes commands that name no target to the Desktop renderer.
    /// </summary>
    public void ActivateDesktop()
    {
        lock (_gate)
        {
            // Set under the gate so a concurrent routing read never sees a half-applied target
            // switch.
            _activeTarget = CharacterRendererTarget.Desktop;
        }
    }

    /// <summary>
    /// Routes commands that name no target to the Preview renderer.
    /// </summary>
    public void ActivatePreview()
    {
        lock (_gate)
        {
            _activeTarget = CharacterRendererTarget.Preview;
        }
    }

    /// <summary>
    /// While the dock drags the window natively, the renderer's drag deltas are ignored.
    /// </summary>
    public void SetNativeWindowDragActive(bool active)
    {
        // The flag is written without the gate; Volatile makes the new value visible to readers on
        // other threads.
        Volatile.Write(ref _nativeWindowDragActive, active);
    }

    /// <summary>
    /// The host's own window position becomes the anchor for later renderer drag deltas.
    /// </summary>
    public void UpdateDesktopWindowPosition(ScreenPoint position)
    {
        ArgumentNullException.ThrowIfNull(position);
        // A copy is stored, so later changes to the caller's object do not move the anchor.
        _lastDesktopPosition = new ScreenPoint { X = position.X, Y = position.Y };
    }

    /// <summary>
    /// A drag begun on the endpoint a reset lost can never end by a renderer event, so it is ended
    /// here and the input revision moves on, which makes the drag's earlier events stale.
    /// </summary>
    public void ClearRendererDomDragForTransportReset(
        CharacterRendererTarget target,
        RendererEndpointLifecycleStamp lostEndpoint)
    {
        var endpoint = _endpoints[target];
        lock (_gate)
        {
            // A drag that belongs to a newer endpoint is left alone; only a drag begun on the lost
            // endpoint is ended.
            if (endpoint.ActiveRendererDomDragCorrelation is not { } drag || drag.Endpoint != lostEndpoint)
            {
                return;
            }

            endpoint.ActiveRendererDomDragCorrelation = null;
            // Moving the revision on makes every event of the ended drag fail the revision check
            // in IsCurrentRendererDomDragInput.
            endpoint.RendererDomDragInputRevision = GetNextRendererDomDragInputRevision(endpoint);
        }

        if (target == CharacterRendererTarget.Desktop)
        {
            _rendererDragCoordinator.Reset();
        }
    }

    /// <summary>
    /// Only the latest drag change is current: its input revision must still be the endpoint's, and
    /// an active drag must still be the endpoint's active drag session.
    /// </summary>
    public bool IsCurrentRendererDomDragInput(RendererDomDragStateEvent state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_gate)
        {
            var endpoint = _endpoints[state.Target];
            return IsCurrentRendererEventUnsafe(state.Target, state.OwnerLease, state.Endpoint)
                && endpoint.RendererDomDragInputRevision == state.InputRevision
                && (state.Active
                    ? endpoint.ActiveRendererDomDragCorrelation is { } drag
                        && drag.DragSessionId == state.DragSessionId
                    : endpoint.ActiveRendererDomDragCorrelation is null);
        }
    }

    /// <summary>
    /// A scale request from the native window (for example a wheel the WebView never saw) is
    /// published like a renderer request, under the current Desktop owner and endpoint.
    /// </summary>
    public bool TryPublishNativeCharacterDisplayScaleRequest(double wheelDelta)
    {
        // NaN, infinities and a zero delta give no scale change, so they are refused before taking
        // the gate.
        if (!double.IsFinite(wheelDelta) || wheelDelta == 0)
        {
            return false;
        }

        RendererCharacterDisplayScaleRequestEvent request;
        lock (_gate)
        {
            var endpoint = _endpoints[CharacterRendererTarget.Desktop];
            if (!_targetStateStore.TryGetActiveLease(CharacterRendererTarget.Desktop, out var ownerLease)
                || endpoint.DocumentEndpoint != endpoint.Lifecycle.CurrentEndpoint)
            {
                return false;
            }

            request = new RendererCharacterDisplayScaleRequestEvent(
                CharacterRendererTarget.Desktop,
                ownerLease,
                endpoint.Lifecycle.CurrentEndpoint,
                wheelDelta);
        }

        // Published outside the gate, like a renderer request, so handlers may call back into the
        // session.
        CharacterDisplayScaleRequested?.Invoke(request);
        return true;
    }
}
