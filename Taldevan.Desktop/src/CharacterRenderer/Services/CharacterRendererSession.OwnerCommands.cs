/*
 * Manages who owns each renderer target and queues that owner's JSON commands onto the target's
 * endpoint. The Wizard owner is handed out by AcquireWizardOwnerForPage, and a new lease stays in
 * _pendingOwnerActivations until CompleteOwnerActivation asks for its bootstrap. The page-leave
 * close paths clear the owner's queued commands and move _activeTarget back to Desktop. The queue
 * methods check the lease, edit endpoint.Pending and the target state store under _gate, then
 * raise events and request a flush only after the lock is released. The two
 * IRendererModelContextTransport methods build loadVrm and setExpressionOverrides JSON, and a
 * failure while building becomes a TransportFailure outcome rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    /// <summary>
    /// A retained lease is handed back as retained only while it is still the current Wizard owner.
    /// Any other case opens a fresh lease, and that lease stays pending until
    /// CompleteOwnerActivation runs.
    /// </summary>
    public RendererOwnerAcquisition AcquireWizardOwnerForPage(RendererOwnerLease? retainedOwnerLease = null)
    {
        // Holds the displaced Wizard lease only when closing it actually applied, so
        // RendererOwnerDeactivated can be raised for it after the lock is released.
        RendererOwnerLease? transferredFromLease = null;
        RendererOwnerLease ownerLease;
        lock (_gate)
        {
            // Set before any check, so even the retained path below leaves Wizard as the active
            // target.
            _activeTarget = CharacterRendererTarget.Wizard;
            // The retained path neither adds the lease to the pending activations nor raises
            // events, so CompleteOwnerActivation ignores it later and no second bootstrap is
            // queued for it.
            if (retainedOwnerLease is { } retainedLease &&
                retainedLease.Target == CharacterRendererTarget.Wizard &&
                IsCurrentOwnerLeaseUnsafe(retainedLease))
            {
                return new RendererOwnerAcquisition(retainedLease, WasRetained: true);
            }

            // Any Wizard lease still active at this point is not the retained one and is closed
            // before a new lease is opened.
            if (_targetStateStore.TryGetActiveLease(CharacterRendererTarget.Wizard, out var displacedLease))
            {
                var outcome = CloseWizardOwnerForPageLeaveCore(displacedLease);
                if (outcome == RendererOwnerMutationOutcome.Applied)
                    transferredFromLease = displacedLease;
                // CloseWizardOwnerForPageLeaveCore sets _activeTarget back to Desktop when it was
                // Wizard, so Wizard has to be restored here.
                _activeTarget = CharacterRendererTarget.Wizard;
            }

            ownerLease = _targetStateStore.OpenWizardOwner(null);
            // Registering the lease as pending is what later allows CompleteOwnerActivation to act
            // on it exactly once.
            _pendingOwnerActivations.Add(ownerLease);
        }

        // Both events run outside the lock, and the old owner's deactivation is raised before the
        // new owner's activation.
        if (transferredFromLease is { } previousLease)
            RendererOwnerDeactivated?.Invoke(previousLease);
        RendererOwnerActivated?.Invoke(ownerLease);
        return new RendererOwnerAcquisition(ownerLease, WasRetained: false);
    }

    public void CompleteOwnerActivation(RendererOwnerLease ownerLease)
    {
        lock (_gate)
        {
            // The Remove makes this one-shot: a second call, a retained lease or a lease that has
            // since been replaced all return without queuing a bootstrap.
            if (!IsCurrentOwnerLeaseUnsafe(ownerLease) || !_pendingOwnerActivations.Remove(ownerLease))
                return;
        }

        // The bootstrap is requested after the lock is released, and only for a lease that passed
        // both checks above.
        QueueBootstrapIfProtocolReady(ownerLease, true);
    }

    public RendererOwnerMutationOutcome CloseWizardOwnerForPageLeave()
    {
        RendererOwnerLease ownerLease;
        RendererOwnerMutationOutcome outcome;
        lock (_gate)
        {
            // This overload closes whichever Wizard lease is active; when there is none, it
            // reports StaleOwnerLease without touching any state.
            if (!_targetStateStore.TryGetActiveLease(CharacterRendererTarget.Wizard, out ownerLease))
                return RendererOwnerMutationOutcome.StaleOwnerLease;

            outcome = CloseWizardOwnerForPageLeaveCore(ownerLease);
        }

        // An event is raised only if the outcome is Applied, so a stale close stays silent.
        PublishOwnerDeactivation(ownerLease, outcome);
        return outcome;
    }

    public RendererOwnerMutationOutcome CloseWizardOwnerForPageLeave(RendererOwnerLease expectedOwnerLease)
    {
        RendererOwnerMutationOutcome outcome;
        lock (_gate)
        {
            // Here the store alone decides whether the expected lease is still the owner; a
            // mismatch comes back as its non-Applied outcome.
            outcome = CloseWizardOwnerForPageLeaveCore(expectedOwnerLease);
        }

        PublishOwnerDeactivation(expectedOwnerLease, outcome);
        return outcome;
    }

    public RendererOwnerMutationOutcome CloseWizardOwnerForPageLeave(
        RendererOwnerLease expectedOwnerLease,
        Action releaseCurrentOwner)
    {
        ArgumentNullException.ThrowIfNull(releaseCurrentOwner);

        var deactivated = false;
        try
        {
            lock (_gate)
            {
                // Checked under the lock before the callback runs, so a stale or non-Wizard lease
                // never calls releaseCurrentOwner.
                if (!IsCurrentOwnerLeaseUnsafe(expectedOwnerLease) ||
                    expectedOwnerLease.Target != CharacterRendererTarget.Wizard)
                    return RendererOwnerMutationOutcome.StaleOwnerLease;

                try
                {
                    // The callback runs while _gate is held, so the release and the close happen
                    // with no other session call in between.
                    releaseCurrentOwner();
                }
                finally
                {
                    // Inside finally, so the lease is closed and its queued commands are cleared
                    // even when releaseCurrentOwner throws.
                    deactivated = CloseWizardOwnerForPageLeaveCore(expectedOwnerLease) ==
                        RendererOwnerMutationOutcome.Applied;
                }
                return RendererOwnerMutationOutcome.Applied;
            }
        }
        finally
        {
            // The outer finally raises the deactivation after the lock is released, and it also
            // runs when the callback threw.
            if (deactivated)
                PublishOwnerDeactivation(expectedOwnerLease, RendererOwnerMutationOutcome.Applied);
        }
    }

    private RendererOwnerMutationOutcome DeactivatePreviewOwnerForPageLeaveCore(
        RendererOwnerLease expectedOwnerLease,
        PreviewPageLeaveCleanupToken? cleanupToken = null)
    {
        // When the store does not apply the deactivation, its outcome is returned and none of the
        // session's local state below is changed.
        var outcome = _targetStateStore.DeactivatePreviewOwnerForPageLeave(expectedOwnerLease);
        if (outcome != RendererOwnerMutationOutcome.Applied)
            return outcome;

        _pendingOwnerActivations.Remove(expectedOwnerLease);
        // A pending normal-motion recovery for Preview is dropped together with the owner it
        // belonged to.
        _pendingNormalMotionRecoveries.Remove(CharacterRendererTarget.Preview);
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        // With a cleanup token, the token-aware clear is used in place of a plain
        // ClearOwnerCommands on the Preview endpoint.
        if (cleanupToken is { } token)
        {
            ClearOwnerCommandsExceptPreviewPageLeaveCleanup(endpoint, token);
        }
        else
        {
            ClearOwnerCommands(endpoint);
        }
        endpoint.StageGrounding = new StageGroundingState(StageGroundingAnchor.Center, 0, false);
        // The active target falls back to Desktop only when Preview was active; any other active
        // target is left unchanged.
        if (_activeTarget == CharacterRendererTarget.Preview)
            _activeTarget = CharacterRendererTarget.Desktop;
        return outcome;
    }

    private void QueuePreviewPageLeaveCleanupUnsafe(
        RendererEndpoint endpoint,
        RendererOwnerLease ownerLease,
        PreviewPageLeaveCleanupToken cleanupToken,
        string? calibrationPlaybackId,
        string? modelLoadRequestId,
        ICollection<string> cleanupCommands)
    {
        // An index loop is used because matching entries are replaced in place. Only
        // calibration-cleanup commands of this lease on the current endpoint get the token, so
        // commands queued for an earlier endpoint are left untagged.
        for (var index = 0; index < endpoint.Pending.Count; index++)
        {
            var queued = endpoint.Pending[index];
            if (!queued.IsPreviewCalibrationCleanup ||
                queued.OwnerLease != ownerLease ||
                queued.Endpoint != endpoint.Lifecycle.CurrentEndpoint)
                continue;

            endpoint.Pending[index] = queued.WithPreviewPageLeaveCleanupToken(cleanupToken);
        }

        // The first cleanup command switches the petting calibration preview panel off, with both
        // desired flags false.
        var panelOff = JsonSerializer.Serialize(
            CreatePettingCalibrationPreviewCommand(new RendererPettingCalibrationPreviewDesiredState(false, false)),
            JsonOptions);
        // Every cleanup command is stamped with the current endpoint, the owner lease and the
        // token. Its JSON is also appended to cleanupCommands, in the same order as the queue.
        endpoint.Pending.Add(new PendingRendererCommand(
            endpoint.Lifecycle.CurrentEndpoint,
            ownerLease,
            panelOff,
            PreviewPageLeaveCleanupToken: cleanupToken));
        cleanupCommands.Add(panelOff);

        // A null or whitespace-only request id queues no cancelVrmLoad; likewise for the
        // calibration playback id below.
        if (!string.IsNullOrWhiteSpace(modelLoadRequestId))
        {
            var cancelLoad = JsonSerializer.Serialize(
                new { type = "cancelVrmLoad", requestId = modelLoadRequestId },
                JsonOptions);
            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                cancelLoad,
                PreviewPageLeaveCleanupToken: cleanupToken));
            cleanupCommands.Add(cancelLoad);
        }

        if (!string.IsNullOrWhiteSpace(calibrationPlaybackId))
        {
            var cancelCalibrationMotion = JsonSerializer.Serialize(
                new { type = "cancelMotion", playbackId = calibrationPlaybackId },
                JsonOptions);
            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                cancelCalibrationMotion,
                PreviewPageLeaveCleanupToken: cleanupToken));
            cleanupCommands.Add(cancelCalibrationMotion);
        }

        // A cancelMotion with a null playbackId is always queued, after the targeted calibration
        // cancel when there is one.
        var clearMotion = JsonSerializer.Serialize(new { type = "cancelMotion", playbackId = (string?)null }, JsonOptions);
        endpoint.Pending.Add(new PendingRendererCommand(
            endpoint.Lifecycle.CurrentEndpoint,
            ownerLease,
            clearMotion,
            PreviewPageLeaveCleanupToken: cleanupToken));
        cleanupCommands.Add(clearMotion);

        // The grounding reset to Center with 0 and no guide matches the state that
        // DeactivatePreviewOwnerForPageLeaveCore writes to the endpoint. The queued command and
        // the local state therefore agree after leaving the page.
        var groundingJson = CreateStageGroundingJsonUnsafe(
            endpoint,
            ownerLease,
            StageGroundingAnchor.Center,
            0,
            showGuide: false,
            projectionContext: null,
            generation: out _);
        endpoint.Pending.Add(new PendingRendererCommand(
            endpoint.Lifecycle.CurrentEndpoint,
            ownerLease,
            groundingJson,
            PreviewPageLeaveCleanupToken: cleanupToken));
        cleanupCommands.Add(groundingJson);
    }

    private RendererOwnerMutationOutcome CloseWizardOwnerForPageLeaveCore(
        RendererOwnerLease expectedOwnerLease)
    {
        // A non-Applied outcome from the store leaves the pending activations, the queued commands
        // and the active target as they were.
        var outcome = _targetStateStore.CloseWizardOwner(expectedOwnerLease);
        if (outcome != RendererOwnerMutationOutcome.Applied)
            return outcome;

        _pendingOwnerActivations.Remove(expectedOwnerLease);
        // All queued owner commands on the Wizard endpoint are cleared; this path has no
        // token-based exception like the Preview one.
        ClearOwnerCommands(_endpoints[CharacterRendererTarget.Wizard]);
        if (_activeTarget == CharacterRendererTarget.Wizard)
            _activeTarget = CharacterRendererTarget.Desktop;
        return outcome;
    }

    private void PublishOwnerDeactivation(
        RendererOwnerLease ownerLease,
        RendererOwnerMutationOutcome outcome)
    {
        if (outcome == RendererOwnerMutationOutcome.Applied)
            RendererOwnerDeactivated?.Invoke(ownerLease);
    }

    public bool QueueLoadVrm(
        string requestId,
        string path,
        CharacterExpressionMap expressionMap)
    {
        RendererOwnerLease ownerLease;
        lock (_gate)
        {
            // The lease is looked up under the lock, but the overload is called outside it. If the
            // lease is replaced in between, the current-lease check in the overload rejects it.
            if (!_targetStateStore.TryGetActiveLease(_activeTarget, out ownerLease))
                return false;
        }

        return QueueLoadVrm(ownerLease, requestId, path, expressionMap);
    }

    public bool QueueLoadVrm(
        RendererOwnerLease ownerLease,
        string requestId,
        string path,
        CharacterExpressionMap expressionMap)
    {
        // Checked before the file is registered, so a stale lease does not add an asset to the
        // asset server.
        if (!IsCurrentOwnerLease(ownerLease))
            return false;

        // FileInfo yields an absolute FullName for registration, while only the bare Name is sent
        // as fileName.
        var file = new FileInfo(path);
        var assetUri = _assetServer.RegisterAsset(file.FullName);
        return QueueLoadVrm(ownerLease, requestId, assetUri, file.Name, expressionMap);
    }

    public CharacterRendererAssetRegistration RegisterStreamAsset(
        string fileName,
        string? contentType,
        long contentLength,
        Func<CancellationToken, Task<Stream>> openReadAsync)
    {
        // A pure pass-through to the asset server; it performs no owner lease check.
        return _assetServer.RegisterStreamAsset(
            fileName,
            contentType,
            contentLength,
            openReadAsync);
    }

    public bool QueueLoadVrm(
        RendererOwnerLease ownerLease,
        string requestId,
        Uri assetUri,
        string fileName,
        CharacterExpressionMap expressionMap)
    {
        var overrides = ToExpressionOverrideDefinitions(expressionMap);
        // The command goes to the lease's own target, not to _activeTarget. On rejection no status
        // is published and false is returned.
        if (!QueueCommandForOwner(
                ownerLease.Target,
                ownerLease,
                new
                {
                    type = "loadVrm",
                    requestId,
                    assetUrl = assetUri.ToString(),
                    fileName,
                    expressionOverrides = overrides.ToArray()
                }))
        {
            return false;
        }

        PublishStatus($"Queued VRM load for {ownerLease.Target}: {fileName}");
        return true;
    }

    public bool QueuePreparePreviewPresentation(
        RendererOwnerLease ownerLease,
        string presentationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(presentationId);
        // A wrong target throws rather than returning false, unlike a stale lease, which returns
        // false below.
        if (ownerLease.Target != CharacterRendererTarget.Preview)
            throw new ArgumentException(
                "Preview presentation requires the Preview owner lease.",
                nameof(ownerLease));

        var desiredState = new RendererPreviewPresentationDesiredState(presentationId);
        // Serialized before taking the lock, so only the state updates and queue edits happen
        // under _gate.
        var command = JsonSerializer.Serialize(new
        {
            type = "preparePreviewPresentation",
            presentationId
        }, JsonOptions);
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        bool shouldFlush;
        lock (_gate)
        {
            // Either a lease that is no longer current or a store result of StaleOrInactiveOwner
            // rejects the call before the endpoint is changed.
            if (!IsCurrentOwnerLeaseUnsafe(ownerLease) ||
                _targetStateStore.SetPreviewPresentation(ownerLease, desiredState) ==
                    DurableRendererStateUpdateOutcome.StaleOrInactiveOwner)
                return false;

            // Starts a new frame expectation for this presentation id and drops the issuance and
            // playback id left from an earlier one.
            endpoint.PreviewFrameExpectationPresentationId = presentationId;
            endpoint.PreviewFrameExpectationIssuance = null;
            endpoint.ExpectedPreviewFramePlaybackId = null;
            // Queued motion-fence commands and ackPreviewFramePresented commands are removed
            // before the prepare is appended, so none queued for an earlier presentation is sent
            // after it.
            endpoint.Pending.RemoveAll(command =>
                IsPreviewPresentationMotionFenceCommandJson(command.Json) ||
                IsCommandTypeJson(command.Json, "ackPreviewFramePresented"));
            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                command));
            // CanSend is read under the lock, and the flush it decides on is requested after the
            // lock is released.
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(CharacterRendererTarget.Preview, command);
        if (shouldFlush)
            RequestFlush(endpoint);
        return true;
    }

    public bool QueueCommitPreviewPresentation(
        RendererOwnerLease ownerLease,
        string presentationId,
        bool allowCurrentMotion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(presentationId);
        if (ownerLease.Target != CharacterRendererTarget.Preview)
            throw new ArgumentException(
                "Preview presentation requires the Preview owner lease.",
                nameof(ownerLease));

        // Commit goes through the generic owner queue and does not reset the frame expectation
        // that the prepare call set up.
        return QueueCommandForOwner(
            CharacterRendererTarget.Preview,
            ownerLease,
            new
            {
                type = "commitPreviewPresentation",
                presentationId,
                allowCurrentMotion
            });
    }

    RendererModelContextTransportEnqueueOutcome IRendererModelContextTransport.TryEnqueueLoadVrm(
        RendererModelContextTransportCorrelation correlation,
        RendererTransportLoadRequestId requestId,
        VrmLoadSpec loadSpec)
    {
        ArgumentNullException.ThrowIfNull(loadSpec);

        string json;
        try
        {
            var source = loadSpec.ResolvedSourcePathOrUri;
            string assetReference;
            // Only absolute http or https URIs pass through unchanged. Anything else is a local
            // path (a file URI by its local path) and is served through the asset server.
            if (Uri.TryCreate(source, UriKind.Absolute, out var sourceUri) &&
                sourceUri.Scheme is "http" or "https")
            {
                assetReference = sourceUri.ToString();
            }
            else
            {
                // When Uri.TryCreate failed, sourceUri is null and the raw source is used. For
                // example, a relative "models/a.vrm" is made absolute against the current
                // directory before registration.
                var absoluteSourcePath = Path.GetFullPath(sourceUri is { IsFile: true } ? sourceUri.LocalPath : source);
                assetReference = _assetServer.RegisterAsset(absoluteSourcePath).ToString();
            }

            json = JsonSerializer.Serialize(new
            {
                type = "loadVrm",
                requestId = requestId.ToString(),
                assetUrl = assetReference,
                fileName = loadSpec.FileName,
                expressionOverrides = loadSpec.ExpressionOverridesSnapshot
                    .Select(ToExpressionOverrideDefinition).ToArray()
            }, JsonOptions);
        }
        catch (Exception ex)
        {
            // Any failure in resolving the path, registering the asset or serializing is reported
            // as status and turned into TransportFailure, and nothing is queued.
            PublishStatus($"Failed to prepare correlated VRM load: {ex.Message}");
            return RendererModelContextTransportEnqueueOutcome.TransportFailure;
        }

        var result = TryEnqueueModelContextTransportCommand(
            correlation,
            RendererModelContextTransportCommandKind.LoadVrm,
            requestId,
            json);
        // Status is published only for Enqueued; every other outcome is returned without a
        // message.
        if (result == RendererModelContextTransportEnqueueOutcome.Enqueued)
            PublishStatus(
                $"Queued correlated VRM load for {correlation.OwnerLease.Target}: {loadSpec.FileName}");
        return result;
    }

    RendererModelContextTransportEnqueueOutcome
        IRendererModelContextTransport.TryEnqueueExpressionOverrides(
            RendererModelContextTransportCorrelation correlation,
            ImmutableArray<VrmExpressionOverrideSnapshot> expressionOverrides)
    {
        string json;
        try
        {
            json = JsonSerializer.Serialize(new
            {
                type = "setExpressionOverrides",
                expressionOverrides = expressionOverrides
                    .Select(ToExpressionOverrideDefinition)
                    .ToArray()
            }, JsonOptions);
        }
        catch (Exception ex)
        {
            PublishStatus($"Failed to prepare correlated expression overrides: {ex.Message}");
            return RendererModelContextTransportEnqueueOutcome.TransportFailure;
        }

        // Expression overrides are not tied to a load request, so no request id is passed with
        // them.
        return TryEnqueueModelContextTransportCommand(
            correlation,
            RendererModelContextTransportCommandKind.ExpressionOverrides,
            null,
            json);
    }

    public bool QueueCancelVrmLoad(CharacterRendererTarget target, string? requestId = null)
    {
        RendererOwnerLease ownerLease;
        lock (_gate)
        {
            // No active lease for the target means nothing is queued and false is returned.
            if (!_targetStateStore.TryGetActiveLease(target, out ownerLease))
                return false;
        }

        return QueueCancelVrmLoad(ownerLease, requestId);
    }

    public bool QueueCancelVrmLoad(RendererOwnerLease ownerLease, string? requestId = null)
    {
        // A null requestId is still serialized into the cancelVrmLoad command rather than left out
        // by this code.
        return QueueCommandForOwner(ownerLease.Target, ownerLease, new { type = "cancelVrmLoad", requestId });
    }

    /// <summary>
    /// Cancels a specific request only if the lease is still current.
    /// </summary>
    internal bool QueueModelContextCancellationForOwner(
        RendererOwnerLease ownerLease,
        string requestId)
    {
        var json = JsonSerializer.Serialize(
            new { type = "cancelVrmLoad", requestId },
            JsonOptions);
        var endpoint = _endpoints[ownerLease.Target];
        bool shouldFlush;
        lock (_gate)
        {
            if (!IsCurrentOwnerLeaseUnsafe(ownerLease))
                return false;
            // Only this owner's queued loadVrm, setExpressionOverrides and cancelVrmLoad commands
            // are removed, so at most one cancel remains for it. Commands of other owners are
            // kept.
            endpoint.Pending.RemoveAll(command =>
                command.OwnerLease == ownerLease &&
                (IsCommandTypeJson(command.Json, "loadVrm") ||
                    IsCommandTypeJson(command.Json, "setExpressionOverrides") ||
                    IsCommandTypeJson(command.Json, "cancelVrmLoad")));
            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                json));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(ownerLease.Target, json);
        if (shouldFlush)
            RequestFlush(endpoint);
        return true;
    }

    public void QueueApplyDisplaySettings(DisplaySettings settings)
    {
        // Without an active lease for the current target, the settings are dropped silently.
        if (TryGetActiveOwnerLeaseForCurrentTarget(out var ownerLease))
            QueueApplyDisplaySettings(ownerLease, settings);
    }

    public void QueueApplyDisplaySettings(CharacterRendererTarget target, DisplaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        RendererOwnerLease ownerLease;
        lock (_gate)
        {
            if (!_targetStateStore.TryGetActiveLease(target, out ownerLease))
                return;
        }

        QueueApplyDisplaySettings(ownerLease, settings);
    }

    public bool QueueApplyDisplaySettings(RendererOwnerLease ownerLease, DisplaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The snapshot is taken before queuing. The state callback therefore stores the values as
        // they were at this call, not a later change to settings.
        var snapshot = RendererDisplaySettingsSnapshot.Capture(settings);
        return QueueStatefulCommandForOwner(
            ownerLease.Target,
            ownerLease,
            CreateDisplaySettingsCommand(settings),
            () =>
            {
                // Only the Desktop target remembers its window position, and only when the
                // snapshot has one.
                if (snapshot.WindowPosition is { } position && ownerLease.Target == CharacterRendererTarget.Desktop)
                    _lastDesktopPosition = new ScreenPoint { X = position.X, Y = position.Y };
                return _targetStateStore.SetDisplaySettings(ownerLease, snapshot);
            });
    }

    /// <summary>
    /// Missing values get fixed defaults: a null position is sent as (0, 0), a null size as 1 by 1,
    /// and lighting is normalized or sent as null.
    /// </summary>
    private static object CreateDisplaySettingsCommand(DisplaySettings settings)
    {
        return new
        {
            type = "applyDisplaySettings",
            settings = new
            {
                windowPosition = new
                {
                    x = settings.WindowPosition?.X ?? 0,
                    y = settings.WindowPosition?.Y ?? 0
                },
                windowSize = new
                {
                    width = settings.WindowSize?.Width ?? 1,
                    height = settings.WindowSize?.Height ?? 1
                },
                cameraDistance = settings.CameraDistance,
                cameraTargetHeight = settings.CameraTargetHeight,
                cameraFramingScale = settings.CameraFramingScale,
                displayScale = settings.CharacterDisplayScale,
                cameraOffsetX = settings.CameraOffsetX,
                cameraOffsetY = settings.CameraOffsetY,
                lighting = settings.Lighting?.Normalize()
            }
        };
    }
}
