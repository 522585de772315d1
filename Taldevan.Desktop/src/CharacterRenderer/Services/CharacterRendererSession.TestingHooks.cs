/*
 * Validates the JSON payloads a renderer endpoint reports (stage grounding, motion-window
 * presentation, the character's visual top and correlation tokens) and exposes internal hooks that
 * let tests inject events, inspect or add pending commands and drive dispatch for one target. All
 * per-target endpoint state and the target state store are read and written under the shared _gate
 * lock. An accepted stage grounding report is stored on the endpoint next to the request it
 * answers, and the change event is raised only after the lock is released. Test hooks call
 * EnsureTestingDocument before they read or correlate endpoint stamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    /// <summary>
    /// Accepts a grounding report only if both revisions are non-negative integers, both sizes are
    /// finite and non-negative, and the inset is at most 40% of the canvas height; any failure
    /// drops the message without raising anything.
    /// </summary>
    private void HandleStageGroundingState(RendererEndpoint endpoint, JsonElement root)
    {
        // Example: a 500 px canvas allows an inset of up to 200 px, and the 1e-9 slack lets
        // 200.0000000005 through, while 201 returns early.
        if (!TryGetNonNegativeInt64(root, "projectionRevision", out var projectionRevision)
            || !TryGetNonNegativeInt64(root, "viewportRevision", out var viewportRevision)
            || !TryGetNonNegativeFiniteDouble(root, "canvasHeightCssPx", out var canvasHeightCssPx)
            || !TryGetNonNegativeFiniteDouble(root, "effectiveFloorInsetPx", out var effectiveFloorInsetPx)
            || effectiveFloorInsetPx > canvasHeightCssPx * 0.4 + 0.000000001)
        {
            return;
        }

        StageGroundingProjection? projection = null;
        lock (_gate)
        {
            var request = endpoint.RequestedStageProjection;
            // Drops the report if there is no outstanding request, the revision differs, the
            // request has no context, or the request is no longer current. It is also dropped when
            // a projection for this same request is already stored with an equal or newer viewport
            // revision: with 5 stored, 5 and 4 are ignored and only 6 replaces it.
            if (request is null
                || request.ProjectionRevision != projectionRevision
                || request.ProjectionContext is not { } context
                || !IsStageProjectionRequestCurrentUnsafe(endpoint, request)
                || endpoint.CurrentStageProjection is { } current
                && current.Request == request
                && current.Projection.Identity.ViewportRevision >= viewportRevision)
            {
                return;
            }

            // The identity combines the renderer's revisions with the screen identity and scaling
            // from the request context, so a reader can match the projection against what it asked
            // for.
            projection = new StageGroundingProjection(
                new StageProjectionIdentity(
                    projectionRevision,
                    viewportRevision,
                    context.ScreenIdentity,
                    context.Scaling),
                canvasHeightCssPx,
                effectiveFloorInsetPx);
            // Request and projection are stored as one pair, so
            // TryGetCurrentStageGroundingProjectionCore never sees a projection without the
            // request it answers.
            endpoint.CurrentStageProjection = new CurrentStageProjection(request, projection);
        }

        // Raised outside _gate so handlers can call back into the session without deadlocking;
        // projection is non-null here because every rejecting path has already returned.
        StageGroundingProjectionChanged?.Invoke(endpoint.Target, projection);
    }

    /// <summary>
    /// The caller must hold _gate. A request counts as current only if it targets this endpoint, is
    /// still the endpoint's requested projection, and its endpoint stamp and the document's stamp
    /// both equal the lifecycle's current endpoint. The target's active owner lease must also be
    /// the lease that made the request, so an endpoint reset or a lease change invalidates it.
    /// </summary>
    private bool IsStageProjectionRequestCurrentUnsafe(
        RendererEndpoint endpoint,
        StageProjectionRequest request)
    {
        return request.Target == endpoint.Target
            && endpoint.RequestedStageProjection == request
            && request.Endpoint == endpoint.Lifecycle.CurrentEndpoint
            && endpoint.DocumentEndpoint == endpoint.Lifecycle.CurrentEndpoint
            && _targetStateStore.TryGetActiveLease(endpoint.Target, out var ownerLease)
            && ownerLease == request.OwnerLease;
    }

    /// <summary>
    /// Exact, case-sensitive match on the event type string; any type not in this list returns
    /// false.
    /// </summary>
    private static bool IsOwnerScopedRendererEvent(string type) =>
        type is "characterClicked"
            or "characterContextMenuRequested"
            or "characterDisplayScaleRequested"
            or "wizardOverlayCompleteRequested"
            or "pointerHitState"
            or "pointerCaptureState"
            or "stageGroundingState"
            or "motionPlaybackState"
            or "dragState"
            or "dragDelta"
            or "windowInteractionState"
            or "vrmLoadState"
            or "captureState"
            or "characterPresented"
            or "characterVisualTop"
            or "previewPresentationPrepared"
            or "previewFramePresented"
            or "motionWindowPresentation"
            or "wizardOverlayNameChanged"
            or "expressionPlaybackState"
            or "expressionCatalog"
            or "wizardOverlayEnterDetailsRequested"
            or "wizardOverlayReplayGreetingRequested";

    /// <summary>
    /// These four overlay input types also appear in the owner-scoped list above.
    /// </summary>
    private static bool IsWizardOverlayInputEvent(string type) =>
        type is "wizardOverlayNameChanged"
            or "wizardOverlayCompleteRequested"
            or "wizardOverlayEnterDetailsRequested"
            or "wizardOverlayReplayGreetingRequested";

    /// <summary>
    /// Succeeds only for a non-empty JSON string; a missing property, null, a number or "" yields
    /// false and a default token.
    /// </summary>
    private static bool TryGetOverlayEventToken(
        JsonElement root,
        out WizardOverlayEventToken overlayEventToken)
    {
        if (root.TryGetProperty("overlayEventToken", out var token)
            && token.ValueKind == JsonValueKind.String
            && token.GetString() is { Length: > 0 } value)
        {
            overlayEventToken = new WizardOverlayEventToken(value);
            return true;
        }

        overlayEventToken = default;
        return false;
    }

    /// <summary>
    /// Same acceptance rules as the overlay token, applied to the endpoint correlation token.
    /// </summary>
    private static bool TryGetRendererEndpointEventToken(
        JsonElement root,
        out RendererEndpointEventToken rendererEndpointToken)
    {
        if (root.TryGetProperty("rendererEndpointToken", out var token)
            && token.ValueKind == JsonValueKind.String
            && token.GetString() is { Length: > 0 } value)
        {
            rendererEndpointToken = new RendererEndpointEventToken(value);
            return true;
        }

        rendererEndpointToken = default;
        return false;
    }

    /// <summary>
    /// TryGetInt64 rejects fractional or out-of-range numbers such as 1.5 or 1e20, and zero is
    /// rejected too; on failure the out value is reset to 0.
    /// </summary>
    private static bool TryGetPositiveInt64(JsonElement root, string propertyName, out long value)
    {
        if (root.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out value)
            && value > 0)
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Same as TryGetPositiveInt64 except that 0 is accepted, so revision counters may start at
    /// zero.
    /// </summary>
    private static bool TryGetNonNegativeInt64(JsonElement root, string propertyName, out long value)
    {
        if (root.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out value)
            && value >= 0)
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// NaN and infinity are already excluded by the parser for JSON numbers, but the IsFinite check
    /// also rejects values that overflow double, such as 1e400.
    /// </summary>
    private static bool TryGetNonNegativeFiniteDouble(
        JsonElement root,
        string propertyName,
        out double value)
    {
        if (root.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetDouble(out value)
            && double.IsFinite(value)
            && value >= 0)
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// An inactive presentation needs only a positive presentationRevision. An active one also
    /// needs a non-blank requestId and five finite metrics, and its visual bottom must fall inside
    /// the viewport.
    /// </summary>
    private static bool TryParseMotionWindowPresentation(
        JsonElement root,
        CharacterRendererTarget target,
        out MotionWindowPresentationEvent presentation)
    {
        presentation = new MotionWindowPresentationEvent
        {
            Target = ToJsonTarget(target),
            Active = root.GetBoolean("active"),
            PlaybackId = root.GetString("requestId", string.Empty)
        };
        // On any rejection the out value is set to null, so callers must rely on the return value
        // alone.
        if (!TryGetPositiveInt64(root, "presentationRevision", out var revision))
        {
            presentation = null!;
            return false;
        }

        presentation.PresentationRevision = revision;
        if (!presentation.Active)
        {
            return true;
        }

        // The grounding offset is limited to ±2 meters, worldZeroCssY to non-negative values, and
        // the scale, viewport height and device pixel ratio must be strictly positive.
        if (string.IsNullOrWhiteSpace(presentation.PlaybackId)
            || !TryGetFiniteDouble(root, "groundingOffsetMeters", out var groundingOffset)
            || !TryGetFiniteDouble(root, "worldZeroCssY", out var worldZero)
            || !TryGetFiniteDouble(root, "cssPixelsPerMeter", out var metersToCss)
            || !TryGetFiniteDouble(root, "viewportHeightCssPx", out var viewportHeight)
            || !TryGetFiniteDouble(root, "devicePixelRatio", out var devicePixelRatio)
            || Math.Abs(groundingOffset) > 2
            || worldZero < 0
            || metersToCss <= 0
            || viewportHeight <= 0
            || devicePixelRatio <= 0)
        {
            presentation = null!;
            return false;
        }

        // Example: worldZero 600, offset -0.5 and 400 px/m give 600 - 200 = 400, inside an 800 px
        // viewport. An offset of 0.6 gives 840, which exceeds 800 and is rejected.
        var visualBottomCssY = worldZero + groundingOffset * metersToCss;
        if (!double.IsFinite(visualBottomCssY) || visualBottomCssY < 0 || visualBottomCssY > viewportHeight)
        {
            presentation = null!;
            return false;
        }

        // The metrics are copied only after every check passes, and every failure path has already
        // set the out value to null.
        presentation.GroundingOffsetMeters = groundingOffset;
        presentation.WorldZeroCssY = worldZero;
        presentation.CssPixelsPerMeter = metersToCss;
        presentation.ViewportHeightCssPx = viewportHeight;
        presentation.DevicePixelRatio = devicePixelRatio;
        return true;
    }

    /// <summary>
    /// visualTop stays null unless every check passes.
    /// </summary>
    private static bool TryParseCharacterVisualTop(
        JsonElement root,
        CharacterRendererTarget target,
        out CharacterVisualTopEvent visualTop)
    {
        visualTop = null!;
        // active must be a JSON literal true or false; a string such as "true" or a missing
        // property rejects the whole event.
        if (!root.TryGetProperty("active", out var activeProperty)
            || activeProperty.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !TryGetPositiveInt64(root, "visualRevision", out var revision)
            || !TryGetNonNegativeFiniteDouble(root, "topCssY", out var topCssY)
            || !TryGetNonNegativeFiniteDouble(root, "viewportWidthCssPx", out var viewportWidthCssPx)
            || !TryGetNonNegativeFiniteDouble(root, "viewportHeightCssPx", out var viewportHeightCssPx))
        {
            return false;
        }

        var active = activeProperty.GetBoolean();
        // topCssY must lie within the viewport height even when inactive. A zero-size viewport is
        // allowed only when inactive: top 0 in a 0×0 viewport passes with active false and fails
        // with active true.
        if (topCssY > viewportHeightCssPx || active && (viewportWidthCssPx <= 0 || viewportHeightCssPx <= 0))
        {
            return false;
        }

        visualTop = new CharacterVisualTopEvent
        {
            Target = ToJsonTarget(target),
            VisualRevision = revision,
            Active = active,
            TopCssY = topCssY,
            ViewportWidthCssPx = viewportWidthCssPx,
            ViewportHeightCssPx = viewportHeightCssPx
        };
        return true;
    }

    /// <summary>
    /// Like TryGetNonNegativeFiniteDouble but allows negative values, which grounding offsets need.
    /// </summary>
    private static bool TryGetFiniteDouble(JsonElement root, string propertyName, out double value)
    {
        if (root.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetDouble(out value)
            && double.IsFinite(value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Feeds a JSON event through the normal handler as if the renderer had sent it. The testing
    /// document and token correlation are prepared under _gate, and HandleRendererEvent then runs
    /// after the lock is released.
    /// </summary>
    internal void HandleRendererEventForTesting(CharacterRendererTarget target, string json)
    {
        var endpoint = _endpoints[target];
        lock (_gate)
        {
            EnsureTestingDocument(endpoint);
            json = CorrelateRendererInputEventForTesting(endpoint, json);
        }

        HandleRendererEvent(endpoint, json);
    }

    /// <summary>
    /// Returns the token a renderer would stamp on input events for the current endpoint and lease,
    /// and throws if the target has no active owner lease. Repeated calls return the same token
    /// while the lease and endpoint stamp stay unchanged.
    /// </summary>
    internal string GetRendererEndpointEventTokenForTesting(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            var endpoint = _endpoints[target];
            EnsureTestingDocument(endpoint);
            if (!_targetStateStore.TryGetActiveLease(target, out var ownerLease))
            {
                throw new InvalidOperationException("The renderer target has no active owner lease.");
            }

            var endpointStamp = endpoint.Lifecycle.CurrentEndpoint;
            return GetOrCreateRendererEndpointEventCorrelationForTesting(
                endpoint,
                ownerLease,
                endpointStamp).Token.Value;
        }
    }

    /// <summary>
    /// Rewrites only click, context-menu, pointer and drag events while an owner lease is active;
    /// any other type, or no lease, returns the JSON unchanged. Missing correlation fields are
    /// filled with defaults, and fields already present are kept as given. GetString throws if
    /// "type" is neither a string nor null.
    /// </summary>
    private string CorrelateRendererInputEventForTesting(RendererEndpoint endpoint, string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (!root.TryGetProperty("type", out var typeProperty)
            || typeProperty.GetString() is not
                ("characterClicked" or "characterContextMenuRequested" or "pointerHitState"
                or "pointerCaptureState" or "dragState" or "dragDelta")
            || !_targetStateStore.TryGetActiveLease(endpoint.Target, out var ownerLease))
        {
            return json;
        }

        // Clone detaches each value from the document, which is disposed when this method returns,
        // before the values are re-serialized.
        var values = root.EnumerateObject().ToDictionary(
            property => property.Name,
            property => (object?)property.Value.Clone(),
            StringComparer.Ordinal);
        // A token already present is kept as given, even one that no longer matches the current
        // correlation.
        if (!root.TryGetProperty("rendererEndpointToken", out _))
        {
            values["rendererEndpointToken"] = GetOrCreateRendererEndpointEventCorrelationForTesting(
                endpoint,
                ownerLease,
                endpoint.Lifecycle.CurrentEndpoint).Token.Value;
        }
        var type = typeProperty.GetString();
        if (type is "dragState" or "dragDelta"
            && !root.TryGetProperty("dragSessionId", out _))
        {
            // A default drag session id of 1 is added only for drag events that omit one.
            values["dragSessionId"] = 1L;
        }
        if (type == "pointerHitState")
        {
            if (!root.TryGetProperty("pointerHitRevision", out _))
            {
                // Pointer hit events that omit their revisions get 1 for hit and sample and 0 for
                // frame; supplied values are never overwritten.
                values["pointerHitRevision"] = 1L;
            }

            if (!root.TryGetProperty("pointerSampleRevision", out _))
            {
                values["pointerSampleRevision"] = 1L;
            }

            if (!root.TryGetProperty("frameRevision", out _))
            {
                values["frameRevision"] = 0L;
            }
        }
        if (type == "pointerCaptureState" && !root.TryGetProperty("pointerCaptureSessionId", out _))
        {
            values["pointerCaptureSessionId"] = 1L;
        }

        // The rebuilt dictionary is serialized with the session's shared JsonOptions.
        return JsonSerializer.Serialize(values, JsonOptions);
    }

    /// <summary>
    /// The endpoint keeps one active correlation. It is reused only when both the owner lease and
    /// the endpoint stamp match; otherwise a newly created token replaces the stored correlation.
    /// </summary>
    private static RendererEndpointEventCorrelation GetOrCreateRendererEndpointEventCorrelationForTesting(
        RendererEndpoint endpoint,
        RendererOwnerLease ownerLease,
        RendererEndpointLifecycleStamp currentEndpoint)
    {
        if (endpoint.ActiveRendererEndpointEventCorrelation is { } existing
            && existing.OwnerLease == ownerLease
            && existing.Endpoint == currentEndpoint)
        {
            return existing;
        }

        var correlation = new RendererEndpointEventCorrelation(
            RendererEndpointEventToken.Create(),
            ownerLease,
            currentEndpoint);
        endpoint.ActiveRendererEndpointEventCorrelation = correlation;
        return correlation;
    }

    internal void SetAssetServerBaseUriForTesting(Uri baseUri)
    {
        _assetServer.SetBaseUriForTesting(baseUri);
    }

    internal void SetPreviewCalibrationBegunObserverForTesting(Action? observer)
    {
        lock (_gate)
        {
            // Written under _gate like other session state, so a replaced or cleared observer
            // takes effect for later readers that hold the lock.
            _previewCalibrationBegunObserverForTesting = observer;
        }
    }

    internal void SetBeforeModelContextTransportEnqueueForTesting(
        Action<RendererModelContextTransportEnqueueAttempt>? observer)
    {
        // Interlocked.Exchange publishes the observer atomically without taking _gate.
        Interlocked.Exchange(ref _beforeModelContextTransportEnqueueForTesting, observer);
    }

    internal IReadOnlyList<string> GetPendingCommandsForTesting(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            // Copied to an array under the lock, so the caller can enumerate it after the lock is
            // released.
            return _endpoints[target].Pending.Select(command => command.Json).ToArray();
        }
    }

    internal DurableRendererDesiredState? GetDesiredStateForTesting(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            // The boolean result is ignored, and the out value is returned as-is.
            _targetStateStore.TryGetDesiredState(target, out var state);
            return state;
        }
    }

    /// <summary>
    /// Includes only endpoints that have reported health, ordered by target, with the pending count
    /// capped at 100 in each snapshot.
    /// </summary>
    internal IReadOnlyList<CharacterRendererHealthSnapshot> GetHealthSnapshotsForDiagnostics()
    {
        lock (_gate)
        {
            return _endpoints.Values
                .Where(endpoint => endpoint.HasRendererHealthSnapshot)
                .OrderBy(endpoint => endpoint.Target)
                .Select(endpoint => new CharacterRendererHealthSnapshot(
                    endpoint.Target,
                    endpoint.RendererHealthObservedAt,
                    endpoint.RendererHealthSequence,
                    endpoint.WebView is not null,
                    endpoint.Lifecycle.Readiness == RendererTransportReadiness.ProtocolReady,
                    Math.Min(endpoint.Pending.Count, 100),
                    endpoint.RendererHealthIntervalMilliseconds,
                    endpoint.RendererFramesPerSecond,
                    endpoint.RendererMaxFrameTimeMilliseconds,
                    endpoint.RendererSlowFrameCount,
                    endpoint.RendererWebGlContextLost,
                    endpoint.RendererWebGlContextLossCount,
                    endpoint.RendererJavaScriptErrorCount,
                    endpoint.RendererUnhandledRejectionCount))
                .ToArray();
        }
    }

    internal void AddPendingCommandForTesting(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        string json)
    {
        lock (_gate)
        {
            var endpoint = _endpoints[target];
            // The command is stamped with the endpoint's current lifecycle stamp and the given
            // lease; every optional field is null and the flag is false.
            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                json,
                null,
                null,
                null,
                null,
                false));
        }
    }

    /// <summary>
    /// Acts as the renderer acknowledging a Wizard overlay command. It throws unless the lease
    /// targets the Wizard and is still current, and unless a pending command from that lease
    /// carries an overlay token.
    /// </summary>
    internal string CompleteWizardOverlayDispatchForTesting(RendererOwnerLease ownerLease)
    {
        lock (_gate)
        {
            if (ownerLease.Target != CharacterRendererTarget.Wizard
                || !IsCurrentOwnerLeaseUnsafe(ownerLease))
            {
                throw new InvalidOperationException("The Wizard owner lease is not active.");
            }

            var endpoint = _endpoints[CharacterRendererTarget.Wizard];
            EnsureTestingDocument(endpoint);
            // When several commands share the lease, the most recently added one is chosen and the
            // earlier ones stay pending.
            var command = endpoint.Pending
                .LastOrDefault(candidate => candidate.OwnerLease == ownerLease);
            if (command is null)
            {
                throw new InvalidOperationException("No pending Wizard overlay command exists.");
            }

            if (command.OverlayEventToken is not { } overlayEventToken)
            {
                throw new InvalidOperationException("The Wizard overlay command has no event token.");
            }

            // The command leaves the pending list before its correlation is accepted, so it cannot
            // be flushed again.
            endpoint.Pending.Remove(command);
            endpoint.AcceptOverlayEventCorrelation(command);

            return overlayEventToken.Value;
        }
    }

    internal void RemoveUndeliverableCommandsForTesting(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            RemoveUndeliverableCommands(_endpoints[target]);
        }
    }

    internal IReadOnlyList<string> GetCurrentEndpointPendingCommandsForTesting(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            var endpoint = _endpoints[target];
            // Commands stamped with an older endpoint are filtered out, which shows what would
            // survive an endpoint change.
            return endpoint.Pending
                .Where(command => command.Endpoint == endpoint.Lifecycle.CurrentEndpoint)
                .Select(command => command.Json)
                .ToArray();
        }
    }

    internal void SetRendererDispatchForTesting(
        CharacterRendererTarget target,
        Func<string, Task<bool>>? dispatch)
    {
        lock (_gate)
        {
            var endpoint = _endpoints[target];
            // Setting a dispatch also forces the endpoint to report that it can send, and passing
            // null turns both off.
            endpoint.DispatchForTesting = dispatch;
            endpoint.ForceCanSendForTesting = dispatch is not null;
        }
    }

    /// <summary>
    /// Requires a dispatch set through SetRendererDispatchForTesting and throws otherwise. The
    /// flush runs on the thread pool outside _gate, and the returned task completes when FlushAsync
    /// does.
    /// </summary>
    internal Task FlushPendingCommandsForTestingAsync(CharacterRendererTarget target)
    {
        RendererEndpoint endpoint;
        lock (_gate)
        {
            endpoint = _endpoints[target];
            if (endpoint.DispatchForTesting is null)
            {
                throw new InvalidOperationException(
                    "A renderer test dispatch must be configured before flushing pending commands.");
            }
        }

        return Task.Run(() => FlushAsync(endpoint));
    }

    internal RendererEndpointLifecycleStamp GetEndpointLifecycleForTesting(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            var endpoint = _endpoints[target];
            EnsureTestingDocument(endpoint);
            return endpoint.Lifecycle.CurrentEndpoint;
        }
    }

    /// <summary>
    /// Unlike GetEndpointLifecycleForTesting, this does not call EnsureTestingDocument and only
    /// reads the current stamp.
    /// </summary>
    internal RendererEndpointLifecycleStamp GetCurrentEndpointLifecycle(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            return _endpoints[target].Lifecycle.CurrentEndpoint;
        }
    }

    internal RendererTransportReadiness GetEndpointReadinessForTesting(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            return _endpoints[target].Lifecycle.Readiness;
        }
    }

    internal (StageGroundingAnchor Anchor, double FloorInsetPx, bool ShowGuide)? GetStageGroundingForTesting(
        CharacterRendererTarget target)
    {
        lock (_gate)
        {
            var grounding = _endpoints[target].StageGrounding;
            // Returns null when the endpoint has no grounding settings; otherwise it returns a
            // tuple copy of three of its values.
            return grounding is null
                ? null
                : (grounding.Anchor, grounding.FloorInsetPx, grounding.ShowGuide);
        }
    }

    /// <summary>
    /// Public overload that checks revision and context but not which operation correlation made
    /// the request.
    /// </summary>
    public bool TryGetCurrentStageGroundingProjection(
        CharacterRendererTarget target,
        long expectedProjectionRevision,
        StageGroundingProjectionContext expectedContext,
        out StageGroundingProjection? projection)
    {
        return TryGetCurrentStageGroundingProjectionCore(
            target,
            null,
            expectedProjectionRevision,
            expectedContext,
            out projection);
    }

    internal bool TryGetCurrentStageGroundingProjection(
        GroundingOperationCorrelation expectedCorrelation,
        long expectedProjectionRevision,
        StageGroundingProjectionContext expectedContext,
        out StageGroundingProjection? projection)
    {
        // The target is taken from the correlation, which is validated before the lookup.
        expectedCorrelation.Validate();
        return TryGetCurrentStageGroundingProjectionCore(
            expectedCorrelation.Target,
            expectedCorrelation,
            expectedProjectionRevision,
            expectedContext,
            out projection);
    }

    /// <summary>
    /// Returns the stored projection only if its request is still current. The given revision must
    /// equal both the request's revision and the projection identity's revision, and the context
    /// must match. Any given correlation must match the target, lease and endpoint; for example, a
    /// lease change after the report arrived makes this return false.
    /// </summary>
    private bool TryGetCurrentStageGroundingProjectionCore(
        CharacterRendererTarget target,
        GroundingOperationCorrelation? expectedCorrelation,
        long expectedProjectionRevision,
        StageGroundingProjectionContext expectedContext,
        out StageGroundingProjection? projection)
    {
        lock (_gate)
        {
            var endpoint = _endpoints[target];
            if (endpoint.CurrentStageProjection is not { } current
                || !IsStageProjectionRequestCurrentUnsafe(endpoint, current.Request)
                || expectedCorrelation is { } correlation
                && (correlation.Target != target
                    || correlation.OwnerLease != current.Request.OwnerLease
                    || correlation.Endpoint != current.Request.Endpoint)
                || current.Request.ProjectionRevision != expectedProjectionRevision
                || current.Projection.Identity.ProjectionRevision != expectedProjectionRevision
                || current.Request.ProjectionContext != expectedContext)
            {
                projection = null;
                return false;
            }

            projection = current.Projection;
            return true;
        }
    }

    internal EndpointResetOperationSnapshot? GetLastResetForTesting(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            // May be null if no reset snapshot has been recorded for this target.
            return _endpoints[target].Lifecycle.LastResetOperation;
        }
    }
}
