/*
 * Turns one JSON message from a renderer endpoint into a host-side event or a change to endpoint
 * state. The work runs in two phases. First, for owner-scoped message types, it takes `_gate` and
 * checks the target's active lease and the endpoint's correlation tokens against the current
 * endpoint lifecycle. In that phase it updates per-endpoint capture and drag state and copies the
 * validated values into locals. Second, outside the lock, a switch on the message type raises
 * events using those locals. A message that fails any check returns before the switch, so nothing
 * is published for it.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    private void HandleRendererEvent(RendererEndpoint endpoint, string json)
    {
        // The document is disposed when the method exits, after the switch, which still reads from
        // `root`. Malformed JSON makes `Parse` throw, and nothing here catches it, so the
        // exception reaches the caller.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing `type` property makes `GetProperty` throw, and a non-string value makes
        // `GetString` throw. Only an explicit JSON null yields null, and that message is dropped.
        var type = root.GetProperty("type").GetString();
        if (type is null)
        {
            return;
        }

        // These locals carry results from the locked validation phase into the dispatch switch. A
        // null or zero left here means the value was never validated, and several switch cases
        // skip publishing when they see that.
        RendererOwnerLease? ownerLease = null;
        RendererEndpointLifecycleStamp? eventEndpoint = null;
        MotionWindowPresentationEvent? motionWindowPresentation = null;
        PreviewPresentationPreparedReceiptCorrelation? previewPresentationPreparedReceiptCorrelation = null;
        PreviewFramePresentedReceiptCorrelation? previewFramePresentedReceiptCorrelation = null;
        CharacterVisualTopEvent? characterVisualTopEvent = null;
        RendererPointerHitStateEvent? pointerHitEvent = null;
        RendererCharacterDisplayScaleRequestEvent? displayScaleRequestEvent = null;
        long pointerCaptureSessionId = 0;
        var pointerCaptureActive = false;
        long pointerCaptureInputRevision = 0;
        long domDragSessionId = 0;
        var domDragActive = false;
        long domDragInputRevision = 0;
        // Types for which `IsOwnerScopedRendererEvent` returns false skip the lock entirely. They
        // reach the switch with `ownerLease` and `eventEndpoint` still null.
        if (IsOwnerScopedRendererEvent(type))
        {
            // The lease lookup, the correlation checks and the writes to endpoint correlation and
            // revision fields all happen under one lock. This keeps the active correlation from
            // changing between a check and the update that depends on it.
            lock (_gate)
            {
                // When the target has no active owner lease, every owner-scoped message for it is
                // dropped without any status.
                if (!_targetStateStore.TryGetActiveLease(endpoint.Target, out var eventOwnerLease))
                {
                    return;
                }

                // Wizard overlay input is matched against the overlay correlation rather than the
                // renderer endpoint correlation. It must come from the Wizard target and carry a
                // token equal to the active overlay token. That correlation's lease must equal the
                // active lease, and its endpoint must equal both the lifecycle's current endpoint
                // and the document endpoint.
                if (IsWizardOverlayInputEvent(type))
                {
                    if (endpoint.Target != CharacterRendererTarget.Wizard ||
                        !TryGetOverlayEventToken(root, out var token) ||
                        endpoint.ActiveOverlayEventCorrelation is not { } activeCorrelation ||
                        activeCorrelation.Token != token ||
                        activeCorrelation.OwnerLease != eventOwnerLease ||
                        activeCorrelation.Endpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        endpoint.DocumentEndpoint != activeCorrelation.Endpoint)
                    {
                        return;
                    }

                    // `eventEndpoint` stays null for overlay input. The wizard switch cases use
                    // only `ownerLease`.
                    ownerLease = activeCorrelation.OwnerLease;
                }
                else if (type is "characterClicked" or "characterContextMenuRequested" or "characterDisplayScaleRequested")
                {
                    // A click is accepted from any target, but context-menu and display-scale
                    // requests are accepted only from Desktop. Every type in this branch must
                    // match the active endpoint event token, the lease and the current endpoint.
                    if ((type is "characterContextMenuRequested" or "characterDisplayScaleRequested" &&
                         endpoint.Target != CharacterRendererTarget.Desktop) ||
                        endpoint.DocumentEndpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        !TryGetRendererEndpointEventToken(root, out var eventToken) ||
                        endpoint.ActiveRendererEndpointEventCorrelation is not { } activeEventCorrelation ||
                        activeEventCorrelation.Token != eventToken ||
                        activeEventCorrelation.OwnerLease != eventOwnerLease ||
                        activeEventCorrelation.Endpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        endpoint.DocumentEndpoint != activeEventCorrelation.Endpoint)
                    {
                        return;
                    }

                    ownerLease = activeEventCorrelation.OwnerLease;
                    eventEndpoint = activeEventCorrelation.Endpoint;
                    // The correlation checks above already passed at this point, so only the
                    // payload is left to validate.
                    if (type is "characterDisplayScaleRequested")
                    {
                        // A zero delta is dropped because it would change nothing, and a
                        // non-finite value fails `TryGetFiniteDouble`. For example, a delta of 0.1
                        // goes through, while 0 returns here and raises no event.
                        if (!TryGetFiniteDouble(root, "delta", out var delta) || delta == 0)
                        {
                            return;
                        }

                        displayScaleRequestEvent = new RendererCharacterDisplayScaleRequestEvent(endpoint.Target, activeEventCorrelation.OwnerLease, activeEventCorrelation.Endpoint, delta);
                    }
                }
                else if (type is "pointerHitState")
                {
                    // Pointer hit state is accepted only from the Desktop target. Other targets
                    // return before any token parsing.
                    if (endpoint.Target != CharacterRendererTarget.Desktop)
                    {
                        return;
                    }

                    // Besides the shared token, lease and endpoint match, the hit and sample
                    // revisions must be positive, while the frame revision may be 0. `||`
                    // short-circuits, so `TryAcceptPointerHitRevision` runs only after the sample
                    // was confirmed current for this correlation.
                    if (endpoint.DocumentEndpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        !TryGetRendererEndpointEventToken(root, out var eventToken) ||
                        endpoint.ActiveRendererEndpointEventCorrelation is not { } activeEventCorrelation ||
                        activeEventCorrelation.Token != eventToken ||
                        activeEventCorrelation.OwnerLease != eventOwnerLease ||
                        activeEventCorrelation.Endpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        endpoint.DocumentEndpoint != activeEventCorrelation.Endpoint ||
                        !TryGetPositiveInt64(root, "pointerHitRevision", out var pointerHitRevision) ||
                        !TryGetPositiveInt64(root, "pointerSampleRevision", out var pointerSampleRevision) ||
                        !TryGetNonNegativeInt64(root, "frameRevision", out var frameRevision) ||
                        !endpoint.IsCurrentPointerSample(activeEventCorrelation, pointerSampleRevision, frameRevision) ||
                        !endpoint.TryAcceptPointerHitRevision(activeEventCorrelation, pointerHitRevision))
                    {
                        return;
                    }

                    ownerLease = activeEventCorrelation.OwnerLease;
                    eventEndpoint = activeEventCorrelation.Endpoint;
                    // The screen coordinates come from the endpoint's current pointer position,
                    // read under the lock, not from the message.
                    pointerHitEvent = new RendererPointerHitStateEvent(
                        endpoint.Target,
                        activeEventCorrelation.OwnerLease,
                        root.GetBoolean("hit"),
                        activeEventCorrelation.Endpoint,
                        pointerHitRevision,
                        pointerSampleRevision,
                        frameRevision,
                        endpoint.CurrentPointerScreenX,
                        endpoint.CurrentPointerScreenY);
                }
                else if (type is "pointerCaptureState")
                {
                    if (endpoint.Target != CharacterRendererTarget.Desktop)
                    {
                        return;
                    }

                    // The session id is written straight into the outer local so the switch can
                    // put it into the published capture event.
                    if (endpoint.DocumentEndpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        !TryGetRendererEndpointEventToken(root, out var eventToken) ||
                        endpoint.ActiveRendererEndpointEventCorrelation is not { } activeEventCorrelation ||
                        activeEventCorrelation.Token != eventToken ||
                        activeEventCorrelation.OwnerLease != eventOwnerLease ||
                        activeEventCorrelation.Endpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        endpoint.DocumentEndpoint != activeEventCorrelation.Endpoint ||
                        !TryGetPositiveInt64(root, "pointerCaptureSessionId", out pointerCaptureSessionId))
                    {
                        return;
                    }

                    // This candidate correlation is compared with the endpoint's active capture
                    // correlation to decide whether the message starts, repeats or ends a capture.
                    var pointerCaptureCorrelation = new RendererPointerCaptureCorrelation(
                        activeEventCorrelation.Token,
                        activeEventCorrelation.OwnerLease,
                        activeEventCorrelation.Endpoint,
                        pointerCaptureSessionId);
                    pointerCaptureActive = root.GetBoolean("active");
                    if (pointerCaptureActive)
                    {
                        // A start is ignored when the same token, lease and endpoint are already
                        // active with a session id at least as large. For example, with session 5
                        // active, a start for 5 or 4 is dropped, while a start for 6 replaces it.
                        // A start under a different token, lease or endpoint replaces the active
                        // one whatever its session id.
                        if (endpoint.ActiveRendererPointerCaptureCorrelation is { } activeCaptureCorrelation &&
                            activeCaptureCorrelation.Token == pointerCaptureCorrelation.Token &&
                            activeCaptureCorrelation.OwnerLease == pointerCaptureCorrelation.OwnerLease &&
                            activeCaptureCorrelation.Endpoint == pointerCaptureCorrelation.Endpoint &&
                            activeCaptureCorrelation.PointerCaptureSessionId >= pointerCaptureCorrelation.PointerCaptureSessionId)
                        {
                            return;
                        }

                        // A fresh input revision is allocated and stored together with the new
                        // correlation. The same revision goes into the published event, so
                        // listeners can order capture transitions.
                        pointerCaptureInputRevision = GetNextRendererPointerCaptureInputRevision(endpoint);
                        endpoint.ActiveRendererPointerCaptureCorrelation = pointerCaptureCorrelation;
                        endpoint.RendererPointerCaptureInputRevision = pointerCaptureInputRevision;
                    }
                    else
                    {
                        // A release is honoured only when it equals the active correlation
                        // exactly, session id included. A release for session 4 while session 5 is
                        // active is dropped and capture stays active.
                        if (endpoint.ActiveRendererPointerCaptureCorrelation != pointerCaptureCorrelation)
                        {
                            return;
                        }

                        // An accepted release also gets a new input revision, so the end of a
                        // capture is ordered after its start.
                        pointerCaptureInputRevision = GetNextRendererPointerCaptureInputRevision(endpoint);
                        endpoint.ActiveRendererPointerCaptureCorrelation = null;
                        endpoint.RendererPointerCaptureInputRevision = pointerCaptureInputRevision;
                    }

                    ownerLease = activeEventCorrelation.OwnerLease;
                    eventEndpoint = activeEventCorrelation.Endpoint;
                }
                else if (type is "dragState" or "dragDelta")
                {
                    // Drag messages have no target check, unlike pointer messages; any target with
                    // a matching token and endpoint passes.
                    if (endpoint.DocumentEndpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        !TryGetRendererEndpointEventToken(root, out var eventToken) ||
                        endpoint.ActiveRendererEndpointEventCorrelation is not { } activeEventCorrelation ||
                        activeEventCorrelation.Token != eventToken ||
                        activeEventCorrelation.OwnerLease != eventOwnerLease ||
                        activeEventCorrelation.Endpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        endpoint.DocumentEndpoint != activeEventCorrelation.Endpoint ||
                        !TryGetPositiveInt64(root, "dragSessionId", out domDragSessionId))
                    {
                        return;
                    }

                    var dragCorrelation = new RendererDomDragCorrelation(
                        activeEventCorrelation.Token,
                        activeEventCorrelation.OwnerLease,
                        activeEventCorrelation.Endpoint,
                        domDragSessionId);
                    // `dragState` follows the same start/replace/release rules as pointer capture,
                    // using drag session ids and the drag input revision.
                    if (type is "dragState")
                    {
                        domDragActive = root.GetBoolean("active");
                        if (domDragActive)
                        {
                            if (endpoint.ActiveRendererDomDragCorrelation is { } activeDragCorrelation &&
                                activeDragCorrelation.Token == dragCorrelation.Token &&
                                activeDragCorrelation.OwnerLease == dragCorrelation.OwnerLease &&
                                activeDragCorrelation.Endpoint == dragCorrelation.Endpoint &&
                                activeDragCorrelation.DragSessionId >= dragCorrelation.DragSessionId)
                            {
                                return;
                            }

                            domDragInputRevision = GetNextRendererDomDragInputRevision(endpoint);
                            endpoint.ActiveRendererDomDragCorrelation = dragCorrelation;
                            endpoint.RendererDomDragInputRevision = domDragInputRevision;
                        }
                        else
                        {
                            if (endpoint.ActiveRendererDomDragCorrelation != dragCorrelation)
                            {
                                return;
                            }

                            domDragInputRevision = GetNextRendererDomDragInputRevision(endpoint);
                            endpoint.ActiveRendererDomDragCorrelation = null;
                            endpoint.RendererDomDragInputRevision = domDragInputRevision;
                        }
                    }
                    else if (endpoint.ActiveRendererDomDragCorrelation != dragCorrelation)
                    {
                        return;
                    }

                    ownerLease = activeEventCorrelation.OwnerLease;
                    eventEndpoint = activeEventCorrelation.Endpoint;
                }
                else if (type is "motionWindowPresentation")
                {
                    // Motion window presentation is Desktop-only. The payload is parsed first, and
                    // `TryAcceptMotionWindowPresentationRevision` runs last, so it sees only
                    // messages that passed every other check.
                    if (endpoint.Target != CharacterRendererTarget.Desktop ||
                        endpoint.DocumentEndpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        !TryGetRendererEndpointEventToken(root, out var eventToken) ||
                        endpoint.ActiveRendererEndpointEventCorrelation is not { } activeEventCorrelation ||
                        activeEventCorrelation.Token != eventToken ||
                        activeEventCorrelation.OwnerLease != eventOwnerLease ||
                        activeEventCorrelation.Endpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        endpoint.DocumentEndpoint != activeEventCorrelation.Endpoint ||
                        !TryParseMotionWindowPresentation(
                            root,
                            endpoint.Target,
                            out var motionWindowPresentationEvent) ||
                        !endpoint.TryAcceptMotionWindowPresentationRevision(
                            activeEventCorrelation,
                            motionWindowPresentationEvent.PresentationRevision))
                    {
                        return;
                    }

                    ownerLease = activeEventCorrelation.OwnerLease;
                    eventEndpoint = activeEventCorrelation.Endpoint;
                    motionWindowPresentation = motionWindowPresentationEvent;
                }
                else if (type is "previewPresentationPrepared")
                {
                    // `presentationId` defaults to empty when absent, and a blank id is rejected
                    // by the condition below.
                    var presentationId = root.GetString("presentationId", string.Empty);
                    if (endpoint.Target != CharacterRendererTarget.Preview ||
                        endpoint.DocumentEndpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        !TryGetRendererEndpointEventToken(root, out var eventToken) ||
                        string.IsNullOrWhiteSpace(presentationId) ||
                        endpoint.ActiveRendererEndpointEventCorrelation is not { } activeEventCorrelation ||
                        activeEventCorrelation.Token != eventToken ||
                        activeEventCorrelation.OwnerLease != eventOwnerLease ||
                        activeEventCorrelation.Endpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        endpoint.DocumentEndpoint != activeEventCorrelation.Endpoint)
                    {
                        return;
                    }

                    // A candidate event is built with the correlation taken from the active
                    // endpoint correlation, so its currency can be checked while the lock is held.
                    // Only the correlation is carried forward, and the switch rebuilds the
                    // published event from it.
                    var ownedPreparedEvent = new PreviewPresentationPreparedEvent
                    {
                        Target = ToJsonTarget(endpoint.Target),
                        PresentationId = presentationId,
                        Correlation = new PreviewPresentationPreparedReceiptCorrelation(
                            activeEventCorrelation.OwnerLease,
                            activeEventCorrelation.Endpoint,
                            activeEventCorrelation.Token.Value)
                    };
                    // `IsCurrentPreviewPresentationPreparedReceiptUnsafe` is called here with
                    // `_gate` held.
                    if (!IsCurrentPreviewPresentationPreparedReceiptUnsafe(ownedPreparedEvent))
                    {
                        return;
                    }

                    ownerLease = activeEventCorrelation.OwnerLease;
                    eventEndpoint = activeEventCorrelation.Endpoint;
                    previewPresentationPreparedReceiptCorrelation = ownedPreparedEvent.Correlation;
                }
                else if (type is "previewFramePresented")
                {
                    // Both ids default to empty, and either one being blank rejects the message.
                    var presentationId = root.GetString("presentationId", string.Empty);
                    var playbackId = root.GetString("playbackId", string.Empty);
                    if (endpoint.Target != CharacterRendererTarget.Preview ||
                        endpoint.DocumentEndpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        !TryGetRendererEndpointEventToken(root, out var eventToken) ||
                        string.IsNullOrWhiteSpace(presentationId) ||
                        string.IsNullOrWhiteSpace(playbackId) ||
                        !TryGetRendererNormalMotionIssuanceRevision(root, out var motionIssuanceRevision) ||
                        endpoint.ActiveRendererEndpointEventCorrelation is not { } activeEventCorrelation ||
                        activeEventCorrelation.Token != eventToken ||
                        activeEventCorrelation.OwnerLease != eventOwnerLease ||
                        activeEventCorrelation.Endpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        endpoint.DocumentEndpoint != activeEventCorrelation.Endpoint)
                    {
                        return;
                    }

                    // The issuance token pairs the active owner lease with the revision parsed
                    // from the message. The receipt is therefore tied to a motion issued under
                    // this lease.
                    var motionIssuanceToken = new RendererNormalMotionIssuanceToken(
                        activeEventCorrelation.OwnerLease,
                        motionIssuanceRevision);
                    var ownedPresentedEvent = new PreviewFramePresentedEvent
                    {
                        Target = ToJsonTarget(endpoint.Target),
                        PresentationId = presentationId,
                        PlaybackId = playbackId,
                        Correlation = new PreviewFramePresentedReceiptCorrelation(
                            activeEventCorrelation.OwnerLease,
                            activeEventCorrelation.Endpoint,
                            activeEventCorrelation.Token.Value,
                            motionIssuanceToken)
                    };
                    // The same currency check applies as for prepared receipts. It also runs with
                    // `_gate` held.
                    if (!IsCurrentPreviewFramePresentedReceiptUnsafe(ownedPresentedEvent))
                    {
                        return;
                    }

                    ownerLease = activeEventCorrelation.OwnerLease;
                    eventEndpoint = activeEventCorrelation.Endpoint;
                    previewFramePresentedReceiptCorrelation = ownedPresentedEvent.Correlation;
                }
                else if (type is "characterVisualTop")
                {
                    // Visual top reports are Desktop-only. They must parse and then be accepted by
                    // the endpoint, and acceptance is checked last.
                    if (endpoint.Target != CharacterRendererTarget.Desktop ||
                        endpoint.DocumentEndpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        !TryGetRendererEndpointEventToken(root, out var eventToken) ||
                        endpoint.ActiveRendererEndpointEventCorrelation is not { } activeEventCorrelation ||
                        activeEventCorrelation.Token != eventToken ||
                        activeEventCorrelation.OwnerLease != eventOwnerLease ||
                        activeEventCorrelation.Endpoint != endpoint.Lifecycle.CurrentEndpoint ||
                        endpoint.DocumentEndpoint != activeEventCorrelation.Endpoint ||
                        !TryParseCharacterVisualTop(root, endpoint.Target, out var visualTopEvent) ||
                        !endpoint.TryAcceptCharacterVisualTop(activeEventCorrelation, visualTopEvent))
                    {
                        return;
                    }

                    ownerLease = activeEventCorrelation.OwnerLease;
                    eventEndpoint = activeEventCorrelation.Endpoint;
                    characterVisualTopEvent = visualTopEvent;
                }
                else
                {
                    // Other owner-scoped types get no token check. They take the active lease and
                    // the lifecycle's current endpoint.
                    ownerLease = eventOwnerLease;
                    eventEndpoint = endpoint.Lifecycle.CurrentEndpoint;
                    // `characterPresented` also requires that the loaded document belongs to the
                    // current endpoint. A presentation from a superseded document is dropped.
                    if (type is "characterPresented" && endpoint.DocumentEndpoint != eventEndpoint)
                    {
                        return;
                    }
                }
            }
        }

        // The dispatch runs after the lock is released, so event handlers run without `_gate`
        // held. Each case reads only the locals set during validation plus fields of `root`.
        switch (type)
        {
            case "ready":
                PublishStatus(root.GetString("message", "Character renderer ready."));
                // Readiness is attributed to the document endpoint when one is set, and otherwise
                // to the lifecycle's current endpoint.
                ObserveRealReady(endpoint, endpoint.DocumentEndpoint ?? endpoint.Lifecycle.CurrentEndpoint);
                break;
            case "status":
                PublishStatus(root.GetString("message", "Character renderer status."));
                break;
            case "error":
                PublishStatus(root.GetString("message", "Character renderer error."));
                break;
            case "rendererHealth":
                UpdateRendererHealth(endpoint, root);
                break;
            case "characterClicked":
                CharacterClicked?.Invoke(endpoint.Target);
                break;
            case "characterContextMenuRequested":
                // Both values are set only by the validated click/context-menu branch. Without
                // them nothing is raised.
                if (ownerLease is not { } ownerForContextMenu || eventEndpoint is not { } endpointForContextMenu)
                {
                    break;
                }
                CharacterContextMenuRequested?.Invoke(new RendererCharacterContextMenuRequestEvent(
                    endpoint.Target,
                    ownerForContextMenu,
                    endpointForContextMenu));
                break;
            case "characterDisplayScaleRequested":
                // The event object was already built under the lock. A null here means validation
                // did not produce one.
                if (displayScaleRequestEvent is null)
                {
                    break;
                }
                CharacterDisplayScaleRequested?.Invoke(displayScaleRequestEvent);
                break;
            case "pointerHitState":
                if (pointerHitEvent is null)
                {
                    break;
                }
                PointerHitStateChanged?.Invoke(pointerHitEvent);
                break;
            case "pointerCaptureState":
                // The session id, active flag and input revision published here are the ones
                // stored on the endpoint under the lock.
                if (ownerLease is not { } pointerCaptureOwnerLease || eventEndpoint is not { } pointerCaptureEndpoint)
                {
                    break;
                }

                PointerCaptureStateChanged?.Invoke(new RendererPointerCaptureStateEvent(
                    endpoint.Target,
                    pointerCaptureOwnerLease,
                    pointerCaptureSessionId,
                    pointerCaptureActive,
                    pointerCaptureEndpoint,
                    pointerCaptureInputRevision));
                break;
            case "dragState":
                // Window drag state and `CharacterDragStateChanged` are updated in every case.
                // `RendererDomDragStateChanged` is raised only when a lease and endpoint were
                // captured. `domDragActive` stays false unless a validated `dragState` set it.
                UpdateRendererWindowDragState(endpoint.Target, domDragActive, root);
                if (ownerLease is { } domDragOwner &&
                    eventEndpoint is { } domDragEndpoint)
                {
                    RendererDomDragStateChanged?.Invoke(new RendererDomDragStateEvent(
                        endpoint.Target,
                        domDragOwner,
                        domDragSessionId,
                        domDragActive,
                        domDragEndpoint,
                        domDragInputRevision));
                }
                CharacterDragStateChanged?.Invoke(endpoint.Target, domDragActive);
                break;
            case "dragDelta":
                // While a native window drag is in progress, renderer drag deltas are ignored
                // rather than published.
                if (_nativeWindowDragActive)
                {
                    break;
                }
                PublishWindowDragDelta(root);
                break;
            case "windowInteractionState":
                WindowInteractionStateChanged?.Invoke(new WindowInteractionStateEvent
                {
                    Mode = ToProtoInteractionMode(root.GetString("mode", "clickThrough")),
                    ForceTopmost = root.GetBoolean("forceTopmost"),
                    Message = root.GetString("message", string.Empty)
                });
                break;
            case "vrmLoadState":
                // Missing fields fall back to empty strings, and the byte counts use
                // `GetInt64OrDefault`. The renderer's `requestId` becomes the transfer id.
                var vrmLoadState = new VrmLoadStateEvent
                {
                    Target = ToJsonTarget(endpoint.Target),
                    State = ToProtoVrmLoadState(root.GetString("state", string.Empty)),
                    TransferId = root.GetString("requestId", string.Empty),
                    FileName = root.GetString("fileName", string.Empty),
                    Message = root.GetString("message", string.Empty),
                    BytesReceived = root.GetInt64OrDefault("bytesReceived"),
                    TotalBytes = root.GetInt64OrDefault("totalBytes")
                };
                // A finished model load invalidates the visual-top model for this endpoint before
                // the load state is published.
                if (vrmLoadState.State == VrmLoadState.Loaded)
                {
                    PublishCharacterVisualTopModelInvalidation(endpoint);
                }
                VrmLoadStateChanged?.Invoke(vrmLoadState);
                break;
            case "characterPresented":
                // The locked phase already checked the document endpoint. Here presentation is
                // further limited to the Desktop target.
                if (endpoint.Target != CharacterRendererTarget.Desktop)
                {
                    break;
                }

                CharacterPresented?.Invoke(new CharacterPresentedEvent
                {
                    Target = ToJsonTarget(endpoint.Target),
                    RequestId = root.GetString("requestId", string.Empty)
                });
                break;
            case "previewPresentationPrepared":
                if (endpoint.Target != CharacterRendererTarget.Preview ||
                    previewPresentationPreparedReceiptCorrelation is not { } preparedReceiptCorrelation)
                {
                    break;
                }

                // The event is rebuilt from the correlation validated under the lock.
                // `presentationId` is read again from the same `root`, so it matches the value
                // that was checked.
                var previewPresentationPrepared = new PreviewPresentationPreparedEvent
                {
                    Target = ToJsonTarget(endpoint.Target),
                    PresentationId = root.GetString("presentationId", string.Empty),
                    Correlation = preparedReceiptCorrelation
                };
                PreviewPresentationPrepared?.Invoke(previewPresentationPrepared);
                break;
            case "previewFramePresented":
                if (endpoint.Target != CharacterRendererTarget.Preview ||
                    previewFramePresentedReceiptCorrelation is not { } presentedReceiptCorrelation)
                {
                    break;
                }

                // This case likewise republishes only a receipt whose correlation passed the
                // currency check. Both ids are re-read from the same message.
                var previewFramePresented = new PreviewFramePresentedEvent
                {
                    Target = ToJsonTarget(endpoint.Target),
                    PresentationId = root.GetString("presentationId", string.Empty),
                    PlaybackId = root.GetString("playbackId", string.Empty),
                    Correlation = presentedReceiptCorrelation
                };
                PreviewFramePresented?.Invoke(previewFramePresented);
                break;
            case "stageGroundingState":
                HandleStageGroundingState(endpoint, root);
                break;
            case "motionWindowPresentation":
                if (motionWindowPresentation is null)
                {
                    break;
                }

                MotionWindowPresentationChanged?.Invoke(motionWindowPresentation);
                break;
            case "characterVisualTop":
                if (characterVisualTopEvent is null)
                {
                    break;
                }

                CharacterVisualTopChanged?.Invoke(characterVisualTopEvent);
                break;
            case "motionPlaybackState":
                // Unrecognized state strings are left to `ToProtoMotionPlaybackState`. Only the
                // failure reason is given a fallback below.
                var motionPlaybackState = ToProtoMotionPlaybackState(root.GetString("state", string.Empty));
                var motionPlaybackFailureReason = ToProtoMotionPlaybackFailureReason(
                    root.GetString("failureReason", string.Empty));
                // A failed state whose reason was missing or unrecognized is reported as
                // `RendererError` and a status message is published. A known reason such as a
                // recognized `failureReason` string passes through unchanged.
                if (motionPlaybackState == MotionPlaybackState.Failed && motionPlaybackFailureReason is null)
                {
                    PublishStatus("Character renderer sent a failed motion event without a recognized failureReason; treating it as rendererError.");
                    motionPlaybackFailureReason = MotionPlaybackFailureReason.RendererError;
                }

                MotionPlaybackStateChanged?.Invoke(new MotionPlaybackStateEvent
                {
                    Target = ToJsonTarget(endpoint.Target),
                    State = motionPlaybackState,
                    FailureReason = motionPlaybackState == MotionPlaybackState.Failed
                        ? motionPlaybackFailureReason
                        : null,
                    PlaybackId = root.GetString("requestId", string.Empty),
                    MotionId = root.GetString("motionId", string.Empty),
                    DisplayName = root.GetString("displayName", string.Empty),
                    MotionKey = root.GetString("motionKey", string.Empty),
                    Message = root.GetString("message", string.Empty)
                });
                break;
            case "expressionPlaybackState":
                ExpressionPlaybackStateChanged?.Invoke(new ExpressionPlaybackStateEvent
                {
                    State = ToProtoExpressionPlaybackState(root.GetString("state", string.Empty)),
                    ExpressionName = root.GetString("expressionName", string.Empty),
                    Weight = root.GetSingleOrDefault("weight"),
                    Message = root.GetString("message", string.Empty)
                });
                break;
            case "expressionCatalog":
                VrmExpressionCatalogChanged?.Invoke(ParseCatalog(root));
                break;
            case "wizardOverlayNameChanged":
                if (endpoint.Target != CharacterRendererTarget.Wizard)
                {
                    break;
                }

                // This relies on the locked phase having set `ownerLease` for this message. The
                // name defaults to empty when absent.
                WizardOverlayNameChanged?.Invoke(ownerLease!.Value, root.GetString("name", string.Empty));
                break;
            case "wizardOverlayCompleteRequested":
                if (endpoint.Target != CharacterRendererTarget.Wizard)
                {
                    break;
                }

                // The name is optional. When it is present, the name change is raised before the
                // completion request, so listeners see the final name first. A JSON null name is
                // sent as an empty string.
                if (root.TryGetProperty("name", out var completedName))
                {
                    WizardOverlayNameChanged?.Invoke(ownerLease!.Value, completedName.GetString() ?? string.Empty);
                }
                WizardOverlayCompleteRequested?.Invoke(ownerLease!.Value);
                break;
            case "wizardOverlayEnterDetailsRequested":
                if (endpoint.Target != CharacterRendererTarget.Wizard)
                {
                    break;
                }

                // The name-before-request order is the same as for the completion request.
                if (root.TryGetProperty("name", out var enteredDetailsName))
                {
                    WizardOverlayNameChanged?.Invoke(ownerLease!.Value, enteredDetailsName.GetString() ?? string.Empty);
                }
                WizardOverlayEnterDetailsRequested?.Invoke(ownerLease!.Value);
                break;
            case "wizardOverlayReplayGreetingRequested":
                if (endpoint.Target != CharacterRendererTarget.Wizard)
                {
                    break;
                }

                WizardOverlayReplayGreetingRequested?.Invoke(ownerLease!.Value);
                break;
            case "captureState":
                // The capture's `requestId` is published as `CaptureId`, and missing fields become
                // empty strings.
                PreviewImageCaptureStateChanged?.Invoke(new PreviewImageCaptureStateEvent
                {
                    State = ToProtoCaptureState(root.GetString("state", string.Empty)),
                    CaptureId = root.GetString("requestId", string.Empty),
                    Message = root.GetString("message", string.Empty)
                });
                break;
        }
    }
}
