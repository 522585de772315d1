/*
 * Drives the character editor's live preview through the renderer and plays motion previews in it.
 * Each asynchronous step captures a token (owner lease and lifecycle version, plus a generated
 * presentation id for presentations) and checks it again under _previewLifecycleGate before and
 * after each await, so work from a preview that was replaced, left or disposed stops without
 * effect. A presentation is reserved and prepared on the renderer, bound to the model intent
 * identity the host accepts, and then committed. A model context publication the host refuses
 * stays pending until the retry command tries it again. Motion playback prepares its asset, queues
 * through _previewMotionQueueGate one request at a time and reports results on the UI dispatcher.
 */
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Pushes the current preview bounds to the host and then marks the status as live. The
    /// currency check and the queueing share one lock, so settings are never queued for a lease or
    /// version that another thread has just replaced. Missing bounds, or bounds that are not
    /// usable, skip the whole call.
    /// </summary>
    private async Task SyncPreviewWindowAsync(
        RendererOwnerLease ownerLease,
        long lifecycleVersion)
    {
        lock (_previewLifecycleGate)
        {
            var bounds = _previewBounds;
            if (!IsCurrentPreviewOperationUnsafe(ownerLease, lifecycleVersion) ||
                bounds is not { IsUsable: true })
            {
                return;
            }

            _previewHost.QueuePreviewDisplaySettings(ownerLease, bounds);
        }

        // The lock is released before this await. Currency is therefore checked again on the UI
        // thread, and the status changes only once the presentation is also ready.
        await _dispatcher.DispatchAsync(() =>
        {
            if (IsCurrentPreviewOperation(ownerLease, lifecycleVersion) &&
                IsPreviewPresentationReady)
            {
                PreviewStatusText = "Live Preview";
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Locking wrapper for callers that do not already hold _previewLifecycleGate. The methods
    /// ending in Unsafe expect the caller to hold it.
    /// </summary>
    private bool IsCurrentPreviewOperation(
        RendererOwnerLease ownerLease,
        long lifecycleVersion)
    {
        lock (_previewLifecycleGate)
        {
            return IsCurrentPreviewOperationUnsafe(ownerLease, lifecycleVersion);
        }
    }

    private bool IsCurrentPreviewOperation(PreviewOperationToken operation)
    {
        return IsCurrentPreviewOperation(operation.OwnerLease, operation.LifecycleVersion);
    }

    /// <summary>
    /// Locking form of the full presentation check, which tests the lease, the version and the
    /// presentation id together.
    /// </summary>
    private bool IsCurrentPreviewPresentation(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        string presentationId)
    {
        lock (_previewLifecycleGate)
        {
            return IsCurrentPreviewPresentationUnsafe(
                ownerLease,
                lifecycleVersion,
                presentationId);
        }
    }

    private bool HasCurrentPendingPreviewModelContextPublication()
    {
        lock (_previewLifecycleGate)
        {
            return HasCurrentPendingPreviewModelContextPublicationUnsafe();
        }
    }

    /// <summary>
    /// Snapshots the live lease and version into a token in one locked step. Without a lease, or
    /// when the lease is no longer current, it yields default and false, and callers then treat the
    /// preview as unavailable.
    /// </summary>
    private bool TryCaptureCurrentPreviewOperation(out PreviewOperationToken operation)
    {
        lock (_previewLifecycleGate)
        {
            if (_previewOwnerLease is { } ownerLease &&
                IsCurrentPreviewOperationUnsafe(ownerLease, _previewLifecycleVersion))
            {
                operation = new PreviewOperationToken(
                    ownerLease,
                    _previewLifecycleVersion);
                return true;
            }

            operation = default;
            return false;
        }
    }

    /// <summary>
    /// The preview counts as current only when all five conditions hold: the view model is not
    /// disposed, the version matches, the stored lease matches, the session is in editor preview
    /// mode, and the renderer still treats the lease as its owner. Any lifecycle change that bumps
    /// _previewLifecycleVersion invalidates every older token at once.
    /// </summary>
    private bool IsCurrentPreviewOperationUnsafe(
        RendererOwnerLease ownerLease,
        long lifecycleVersion)
    {
        return !_disposed &&
            _previewLifecycleVersion == lifecycleVersion &&
            _previewOwnerLease == ownerLease &&
            Session.IsCharacterEditorPreviewMode &&
            _renderer.IsCurrentOwnerLease(ownerLease);
    }

    /// <summary>
    /// Compares the version and the presentation id but not the lease. The three-argument overload
    /// adds the lease through IsCurrentPreviewOperationUnsafe. The ordinal comparison means ids
    /// must match exactly.
    /// </summary>
    private bool IsCurrentPreviewPresentationUnsafe(
        long lifecycleVersion,
        string presentationId)
    {
        return !_disposed &&
            _previewLifecycleVersion == lifecycleVersion &&
            string.Equals(
                _previewPresentationId,
                presentationId,
                StringComparison.Ordinal);
    }

    private bool IsCurrentPreviewPresentationUnsafe(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        string presentationId)
    {
        return IsCurrentPreviewOperationUnsafe(ownerLease, lifecycleVersion) &&
            IsCurrentPreviewPresentationUnsafe(lifecycleVersion, presentationId);
    }

    /// <summary>
    /// A pending publication counts only while its own reservation is still the current
    /// presentation. A stale one left in the field reads as false.
    /// </summary>
    private bool HasCurrentPendingPreviewModelContextPublicationUnsafe()
    {
        return _pendingPreviewModelContextPublication is { } publication &&
            IsCurrentPreviewPresentationUnsafe(
                publication.Presentation.OwnerLease,
                publication.Presentation.LifecycleVersion,
                publication.Presentation.PresentationId);
    }

    /// <summary>
    /// Matches on the whole reservation (lease, version and id), so a newer pending publication is
    /// not mistaken for an older one.
    /// </summary>
    private bool IsPendingPreviewModelContextPublicationUnsafe(
        PreviewPresentationReservation presentation)
    {
        return _pendingPreviewModelContextPublication is { } publication &&
            publication.Presentation == presentation;
    }

    private void ClearPendingPreviewModelContextPublicationUnsafe()
    {
        _pendingPreviewModelContextPublication = null;
    }

    /// <summary>
    /// Clears the field only if it still holds this presentation's publication, which leaves a
    /// newer reservation's pending work in place.
    /// </summary>
    private void ClearPendingPreviewModelContextPublicationUnsafe(
        PreviewPresentationReservation presentation)
    {
        if (IsPendingPreviewModelContextPublicationUnsafe(presentation))
        {
            _pendingPreviewModelContextPublication = null;
        }
    }

    /// <summary>
    /// Starts a new presentation and clears the state tied to the previous one: the pending
    /// publication, the prepared receipt, the normal motion issuance and the expected model
    /// identity. Base motion recovery is cleared as well unless the caller opts out. The "N" format
    /// gives 32 hex digits without hyphens.
    /// </summary>
    private string ReservePreviewPresentationUnsafe(bool clearBaseMotionRecovery = true)
    {
        var presentationId = Guid.NewGuid().ToString("N");
        ClearPendingPreviewModelContextPublicationUnsafe();
        _previewPresentationId = presentationId;
        _acceptedPreviewPresentationPreparedReceipt = null;
        _acceptedPreviewNormalMotionIssuance = null;
        if (clearBaseMotionRecovery)
        {
            ClearPreviewBaseMotionRecoveryUnsafe();
        }

        _previewPresentationExpectedModelIntentIdentity = null;
        return presentationId;
    }

    private void ClearPreviewBaseMotionRecoveryUnsafe()
    {
        _previewBaseMotionFailure = null;
        _previewBaseMotionRetryInFlight = false;
    }

    /// <summary>
    /// Records the identity that a later commit must match. It refuses when the presentation has
    /// already been superseded, so a late acceptance cannot overwrite a newer presentation's
    /// expectation.
    /// </summary>
    private bool TryBindPreviewPresentationToModelIntentUnsafe(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        string presentationId,
        ModelIntentIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (!IsCurrentPreviewPresentationUnsafe(
                ownerLease,
                lifecycleVersion,
                presentationId))
        {
            return false;
        }

        _previewPresentationExpectedModelIntentIdentity = identity;
        return true;
    }

    /// <summary>
    /// Outcomes of this method: Unavailable means the reservation is stale, and it clears the
    /// pending publication. Rejected means the host refused the publish or the commit could not be
    /// queued, and it leaves the pending publication in place for another retry. Accepted clears
    /// it. When the host has no resident context whose identity equals the accepted one, no commit
    /// is queued here, yet the result is still Accepted.
    /// </summary>
    private PreviewRetryAttemptOutcome
        TryPublishPendingPreviewModelContextUnsafe(
            PendingPreviewModelContextPublication pendingPublication)
    {
        var presentation = pendingPublication.Presentation;
        if (!IsPendingPreviewModelContextPublicationUnsafe(presentation) ||
            !IsCurrentPreviewPresentationUnsafe(
                presentation.OwnerLease,
                presentation.LifecycleVersion,
                presentation.PresentationId))
        {
            ClearPendingPreviewModelContextPublicationUnsafe(presentation);
            return PreviewRetryAttemptOutcome.Unavailable;
        }

        // A successful call with a null identity is treated the same as a refusal.
        if (!_previewHost.PublishModelContext(
                pendingPublication.Request,
                out var acceptedIdentity) ||
            acceptedIdentity is null)
        {
            return PreviewRetryAttemptOutcome.Rejected;
        }

        if (!TryBindPreviewPresentationToModelIntentUnsafe(
                presentation.OwnerLease,
                presentation.LifecycleVersion,
                presentation.PresentationId,
                acceptedIdentity))
        {
            ClearPendingPreviewModelContextPublicationUnsafe(presentation);
            return PreviewRetryAttemptOutcome.Unavailable;
        }

        // The commit is queued only when the preview target already holds a resident context with
        // the accepted identity. The negated queue call inside the condition turns a failed commit
        // into Rejected.
        if (_previewHost.TryCreateResidentContextProof(
                CharacterRendererTarget.Preview,
                out var residentContext) &&
            residentContext is not null &&
            Equals(residentContext.Identity, acceptedIdentity) &&
            !QueueCommitPreviewPresentationForModelIntentUnsafe(
                presentation.OwnerLease,
                presentation.LifecycleVersion,
                presentation.PresentationId,
                acceptedIdentity,
                allowCurrentMotion: true))
        {
            return PreviewRetryAttemptOutcome.Rejected;
        }

        ClearPendingPreviewModelContextPublicationUnsafe(presentation);
        return PreviewRetryAttemptOutcome.Accepted;
    }

    /// <summary>
    /// Short-circuit order matters here. The renderer is asked to commit only after the
    /// presentation is confirmed current and the expected identity, bound earlier, equals this one.
    /// If the identity was never bound, the expected value is null and the call fails.
    /// </summary>
    private bool QueueCommitPreviewPresentationForModelIntentUnsafe(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        string presentationId,
        ModelIntentIdentity identity,
        bool allowCurrentMotion)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return IsCurrentPreviewPresentationUnsafe(
                ownerLease,
                lifecycleVersion,
                presentationId) &&
            Equals(
                _previewPresentationExpectedModelIntentIdentity,
                identity) &&
            _renderer.QueueCommitPreviewPresentation(
                ownerLease,
                presentationId,
                allowCurrentMotion);
    }

    /// <summary>
    /// Reserves a new presentation id and asks the renderer to prepare it. The previous id,
    /// expected identity, pending publication, receipt and issuance are snapshotted first, because
    /// reserving clears them. If the renderer refuses the prepare, these five fields are restored
    /// so the earlier presentation stays current.
    /// </summary>
    private bool TryReserveAndPreparePreviewPresentationUnsafe(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        out PreviewPresentationReservation reservation,
        bool preserveBaseMotionRecovery = false)
    {
        if (!IsCurrentPreviewOperationUnsafe(ownerLease, lifecycleVersion))
        {
            reservation = default;
            return false;
        }

        var previousPresentationId = _previewPresentationId;
        var previousModelIntentIdentity =
            _previewPresentationExpectedModelIntentIdentity;
        var previousPendingModelContext =
            _pendingPreviewModelContextPublication;
        var previousPreparedReceipt = _acceptedPreviewPresentationPreparedReceipt;
        var previousBaseMotionIssuance = _acceptedPreviewNormalMotionIssuance;
        var candidateId = ReservePreviewPresentationUnsafe(
            clearBaseMotionRecovery: !preserveBaseMotionRecovery);
        if (!_renderer.QueuePreparePreviewPresentation(
                ownerLease,
                candidateId))
        {
            _previewPresentationId = previousPresentationId;
            _previewPresentationExpectedModelIntentIdentity =
                previousModelIntentIdentity;
            _pendingPreviewModelContextPublication = previousPendingModelContext;
            _acceptedPreviewPresentationPreparedReceipt = previousPreparedReceipt;
            _acceptedPreviewNormalMotionIssuance = previousBaseMotionIssuance;
            reservation = default;
            return false;
        }

        reservation = new PreviewPresentationReservation(
            ownerLease,
            lifecycleVersion,
            candidateId);
        return true;
    }

    /// <summary>
    /// Runs on the UI dispatcher. The receipt is read under the lock, but the bindable properties
    /// are set after the lock is released. A superseded reservation changes nothing. A null or
    /// whitespace statusText keeps the current status text.
    /// </summary>
    private void MarkPreviewPresentationPending(
        PreviewPresentationReservation reservation,
        string? statusText,
        bool retryAvailable)
    {
        _dispatcher.Dispatch(() =>
        {
            bool acceptedReceipt;
            lock (_previewLifecycleGate)
            {
                if (!IsCurrentPreviewPresentationUnsafe(
                        reservation.OwnerLease,
                        reservation.LifecycleVersion,
                        reservation.PresentationId))
                {
                    return;
                }

                acceptedReceipt = HasCurrentPreviewPresentationPreparedReceiptUnsafe();
            }

            IsPreviewPresentationPrepared = acceptedReceipt;
            IsPreviewPresentationReady = false;
            IsPreviewRetryAvailable = retryAvailable;
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                PreviewStatusText = statusText;
            }
        });
    }

    /// <summary>
    /// The stored receipt counts only when its lease equals the live lease and a presentation id
    /// exists. The renderer then confirms it against the current id. A receipt the renderer no
    /// longer accepts is dropped, so later calls fail early without asking again.
    /// </summary>
    private bool HasCurrentPreviewPresentationPreparedReceiptUnsafe()
    {
        if (_acceptedPreviewPresentationPreparedReceipt is not { } correlation ||
            _previewOwnerLease is not { } ownerLease ||
            ownerLease != correlation.OwnerLease ||
            string.IsNullOrWhiteSpace(_previewPresentationId))
        {
            return false;
        }

        var evidence = new PreviewPresentationPreparedEvent
        {
            Target = "preview",
            PresentationId = _previewPresentationId,
            Correlation = correlation
        };
        if (_renderer.IsCurrentPreviewPresentationPreparedReceipt(evidence))
        {
            return true;
        }

        _acceptedPreviewPresentationPreparedReceipt = null;
        return false;
    }

    /// <summary>
    /// Updates the retry UI for a whole preview operation rather than one presentation, and it
    /// always replaces the status text.
    /// </summary>
    private void MarkPreviewRetryState(
        PreviewOperationToken operation,
        string statusText,
        bool retryAvailable)
    {
        _dispatcher.Dispatch(() =>
        {
            if (!IsCurrentPreviewOperation(operation))
            {
                return;
            }

            IsPreviewPresentationReady = false;
            IsPreviewRetryAvailable = retryAvailable;
            PreviewStatusText = statusText;
        });
    }

    /// <summary>
    /// Character ids must match exactly. Asset ids decide when both sides have one. For example,
    /// assets 5 and 5 match, while 5 and 7 do not. When either side lacks an asset id, the
    /// persistent paths must match and the request must not carry an asset id, so an expected asset
    /// id against a request without one also falls back to path equality.
    /// </summary>
    private static bool IsSameModelIntentIdentity(
        ModelIntentIdentity expected,
        RendererModelContextPublishRequest request)
    {
        if (!string.Equals(
                expected.CharacterId,
                request.CharacterId,
                StringComparison.Ordinal))
        {
            return false;
        }

        var expectedVrm = expected.VrmIdentity;
        var requestedVrm = request.VrmIdentity;
        return expectedVrm.AssetId.HasValue && requestedVrm.AssetId.HasValue
            ? expectedVrm.AssetId == requestedVrm.AssetId
            : expectedVrm.HasSamePersistentPath(requestedVrm) &&
                !requestedVrm.AssetId.HasValue;
    }

    private async Task PlayPreviewMotionAssignmentAsync(CharacterMotionSlotView motion)
    {
        await PlayPreviewMotionAssignmentAsync(motion.BuildPreviewAssignment(), motion.DisplayName, null)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Needs a current local authoring operation with a draft, and otherwise does nothing. It opens
    /// a motion preview operation that every later step checks. The finally block resets the
    /// playback UI only while that operation is current, but it always completes the operation's
    /// cancellation source.
    /// </summary>
    private async Task PlayPreviewMotionAssignmentAsync(
        MotionAssignmentSpec assignment,
        string displayName,
        Guid? playingMotionId)
    {
        Exception? requestFailure = null;
        var localAuthoringOperation = CaptureLocalAuthoringOperation();
        if (localAuthoringOperation.Draft is null ||
            !IsCurrentLocalAuthoringOperation(localAuthoringOperation))
        {
            return;
        }

        var motionOperation = BeginMotionPreviewOperation(localAuthoringOperation);
        try
        {
            try
            {
                await _dispatcher.DispatchAsync(() =>
                {
                    if (!IsCurrentMotionPreviewOperation(motionOperation))
                    {
                        return;
                    }

                    IsMotionPlaybackInProgress = true;
                    MotionPlaybackPercent = 0;
                    MotionPlaybackText = $"{displayName} を準備中...";
                    MotionLibraryPicker.MarkPlaying(playingMotionId);
                }).ConfigureAwait(false);

                // A null result means no usable preview token was obtained, and the method returns
                // early. The finally block still runs.
                var previewOperation = await PlayMotionAsync(motionOperation)
                    .ConfigureAwait(false);
                if (previewOperation is null)
                {
                    return;
                }

                await PlayPreviewMotionAssignmentCoreAsync(
                        assignment,
                        displayName,
                        previewOperation.Value,
                        motionOperation)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException exception)
            {
                requestFailure = exception;
            }
            catch (Exception exception)
            {
                requestFailure = exception;
            }

            // A cancellation shows only a playback message, and only while this operation is
            // current. Any other exception also sets an error notification with its message.
            if (requestFailure is OperationCanceledException)
            {
                if (!IsCurrentMotionPreviewOperation(motionOperation))
                {
                    return;
                }

                await _dispatcher.DispatchAsync(() =>
                {
                    if (IsCurrentMotionPreviewOperation(motionOperation))
                    {
                        MotionPlaybackText = "モーション再生をキャンセルしました。";
                    }
                }).ConfigureAwait(false);
            }
            else if (requestFailure is not null)
            {
                var failure = requestFailure;
                if (IsCurrentMotionPreviewOperation(motionOperation))
                {
                    await _dispatcher.DispatchAsync(() =>
                    {
                        if (!IsCurrentMotionPreviewOperation(motionOperation))
                        {
                            return;
                        }

                        _notifications.SetStatus(
                            $"モーションプレビューに失敗しました: {failure.Message}",
                            NotificationType.Error);
                        MotionPlaybackText = $"失敗: {failure.Message}";
                    }).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            if (IsCurrentMotionPreviewOperation(motionOperation))
            {
                await _dispatcher.DispatchAsync(() =>
                {
                    if (!IsCurrentMotionPreviewOperation(motionOperation))
                    {
                        return;
                    }

                    IsMotionPlaybackInProgress = false;
                    MotionLibraryPicker.ClearPlayingState();
                }).ConfigureAwait(false);
            }

            CompleteMotionPreviewOperation(motionOperation.Cancellation);
        }
    }

    /// <summary>
    /// Currency of both the preview token and the motion operation is checked before and after each
    /// await, because either can be replaced while a download, a dispatch or a queue wait is
    /// pending.
    /// </summary>
    private async Task PlayPreviewMotionAssignmentCoreAsync(
        MotionAssignmentSpec assignment,
        string displayName,
        PreviewOperationToken previewOperation,
        MotionPreviewOperation motionOperation)
    {
        if (!IsCurrentPreviewMotionOperation(previewOperation, motionOperation))
        {
            return;
        }

        var preparedAssignment = await PreparePreviewAssignmentAsync(
                assignment,
                previewOperation,
                motionOperation.Cancellation.Token)
            .ConfigureAwait(false);
        if (preparedAssignment is null ||
            !IsCurrentPreviewMotionOperation(previewOperation, motionOperation))
        {
            return;
        }

        assignment = preparedAssignment;
        var assetPath = assignment.Asset.Path;
        // Marketplace assignments skip the local file check. Any other source needs an existing
        // file at the prepared path, which for catalog motions is the cached download.
        if (!IsMarketplaceMotionAssignment(assignment) &&
            (string.IsNullOrWhiteSpace(assetPath) || !File.Exists(assetPath)))
        {
            _notifications.SetStatus(
                "VRMAファイルが見つかりません。",
                NotificationType.Error);
            return;
        }

        var motionState = ParseMotionStateKey(assignment.Target);
        await _dispatcher.DispatchAsync(() =>
        {
            if (!IsCurrentPreviewMotionOperation(previewOperation, motionOperation))
            {
                return;
            }

            SelectedPreviewMotionState = motionState.Value;
            PreviewStatusText = $"{displayName} をプレビュー中";
        }).ConfigureAwait(false);

        // Serializes queueing on the renderer so that only one motion request captures a normal
        // motion issuance and plays at a time. Cancelling the token abandons the wait, and the
        // semaphore is then never acquired or released.
        await _previewMotionQueueGate.WaitAsync(motionOperation.Cancellation.Token)
            .ConfigureAwait(false);
        MotionPlaybackQueueResult result;
        try
        {
            // Currency is checked again after the issuance is captured, because the capture itself
            // can race with a lifecycle change.
            if (!IsCurrentPreviewMotionOperation(previewOperation, motionOperation) ||
                !_renderer.TryCaptureNormalMotionIssuance(
                    previewOperation.OwnerLease,
                    out var normalMotionIssuance) ||
                !IsCurrentPreviewMotionOperation(previewOperation, motionOperation))
            {
                return;
            }

            result = await _motionPlaybackController.PlayAssignmentAsync(
                previewOperation.OwnerLease,
                assignment,
                normalMotionIssuance,
                motionOperation.Cancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            _previewMotionQueueGate.Release();
        }
        if (!IsCurrentPreviewMotionOperation(previewOperation, motionOperation))
        {
            return;
        }

        await _dispatcher.DispatchAsync(() =>
        {
            if (!IsCurrentPreviewMotionOperation(previewOperation, motionOperation))
            {
                return;
            }

            // A queued result takes its severity from its message. A result that was not queued is
            // always reported as an error.
            _notifications.SetStatus(
                result.Message,
                result.Queued ? ResolveStatusType(result.Message) : NotificationType.Error);
            MotionPlaybackText = result.Message;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Both tokens must be current, so either a preview lifecycle change or a newer motion request
    /// cancels the flow.
    /// </summary>
    private bool IsCurrentPreviewMotionOperation(
        PreviewOperationToken previewOperation,
        MotionPreviewOperation motionOperation)
    {
        return IsCurrentPreviewOperation(previewOperation) &&
            IsCurrentMotionPreviewOperation(motionOperation);
    }

    /// <summary>
    /// Only catalog assets (matched case-insensitively) with a non-empty motion id are rewritten.
    /// All others come back unchanged. A null result means the preview lost currency after the
    /// token fetch or the download. A successful result is a copy whose asset path points to the
    /// locally cached file.
    /// </summary>
    private async Task<MotionAssignmentSpec?> PreparePreviewAssignmentAsync(
        MotionAssignmentSpec assignment,
        PreviewOperationToken operation,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(
                assignment.Asset.Source,
                "catalog",
                StringComparison.OrdinalIgnoreCase) ||
            !assignment.Asset.MotionId.HasValue ||
            assignment.Asset.MotionId.Value == Guid.Empty)
        {
            return assignment;
        }

        var accessToken = await GetMotionCatalogAccessTokenAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!IsCurrentPreviewOperation(operation))
        {
            return null;
        }

        var localPath = await _motionCatalogCache.GetOrDownloadAsync(
                accessToken,
                assignment.Asset.MotionId.Value,
                cancellationToken)
            .ConfigureAwait(false);
        if (!IsCurrentPreviewOperation(operation))
        {
            return null;
        }

        return assignment with
        {
            Asset = assignment.Asset with { Path = localPath }
        };
    }

    /// <summary>
    /// All three ids (product, release and item) must be present and non-empty. For example, a
    /// marketplace asset missing its item id is not treated as marketplace and falls back to the
    /// file check.
    /// </summary>
    private static bool IsMarketplaceMotionAssignment(MotionAssignmentSpec assignment)
    {
        return string.Equals(
                   assignment.Asset.Source,
                   "marketplace",
                   StringComparison.OrdinalIgnoreCase) &&
               assignment.Asset.ProductId is { } productId &&
               productId != Guid.Empty &&
               assignment.Asset.ReleaseId is { } releaseId &&
               releaseId != Guid.Empty &&
               assignment.Asset.ItemId is { } itemId &&
               itemId != Guid.Empty;
    }

    /// <summary>
    /// When the preview is already running, a token is returned only if no publication is pending
    /// and a retry reports NotRequired, meaning there is nothing to recover. Otherwise the method
    /// starts a preview from the draft's VRM, which must exist on disk.
    /// </summary>
    private async Task<PreviewOperationToken?> EnsureCharacterEditorPreviewAsync()
    {
        if (Session.IsCharacterEditorPreviewMode)
        {
            // A pending publication is left to the retry command instead of being reused for
            // playback.
            if (!TryCaptureCurrentPreviewOperation(out var previewOperation) ||
                HasCurrentPendingPreviewModelContextPublication())
            {
                return null;
            }

            if (TryRetryCurrentPreviewOperation(previewOperation) != PreviewRetryAttemptOutcome.NotRequired)
            {
                return null;
            }

            return IsCurrentPreviewOperation(previewOperation)
                ? previewOperation
                : null;
        }

        var vrmPath = CharacterEditorDraft?.VrmPath;
        if (string.IsNullOrWhiteSpace(vrmPath) || !File.Exists(vrmPath))
        {
            _notifications.RequestUserAlert(new UserAlertView(
                "VRMが必要です",
                "モーションをプレビューするには、先にVRMファイルを設定してください。"));
            return null;
        }

        return await StartCharacterEditorPreviewAsync(
                vrmPath,
                RendererModelContextPublishCause.ContinueCurrent,
                null)
            .ConfigureAwait(false);
    }

    private bool CanRetryCharacterEditorPreview()
    {
        return !_disposed && IsPreviewRetryAvailable;
    }

    /// <summary>
    /// Recovery runs in a fixed order: the pending model context publication, then a failed initial
    /// base motion, then the current preview operation. The first step that has work to do ends the
    /// command. Retry availability is cleared when the pending retry is Unavailable, when no
    /// current operation exists, or when nothing needed retrying.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRetryCharacterEditorPreview))]
    private void RetryCharacterEditorPreview()
    {
        var pendingModelContextRetry = TryRetryPendingPreviewModelContextPublication();
        if (pendingModelContextRetry != PreviewRetryAttemptOutcome.NotRequired)
        {
            if (pendingModelContextRetry == PreviewRetryAttemptOutcome.Unavailable)
            {
                IsPreviewRetryAvailable = false;
            }

            return;
        }

        if (TryRetryFailedInitialPreviewBaseMotion())
        {
            return;
        }

        if (!TryCaptureCurrentPreviewOperation(out var operation))
        {
            IsPreviewRetryAvailable = false;
            return;
        }

        var outcome = TryRetryCurrentPreviewOperation(operation);
        if (outcome == PreviewRetryAttemptOutcome.NotRequired)
        {
            IsPreviewRetryAvailable = false;
        }
    }

    /// <summary>
    /// Tries the pending publication under the lock. The finally block runs after the lock is
    /// released and reports the result through MarkPreviewPresentationPending. Acceptance shows a
    /// reloading status. A still-pending current publication shows the retry status and keeps retry
    /// available. Otherwise the status text is left as it is.
    /// </summary>
    private PreviewRetryAttemptOutcome
        TryRetryPendingPreviewModelContextPublication()
    {
        PreviewPresentationReservation? reservation = null;
        bool accepted = false;
        bool retryContinues = false;
        try
        {
            lock (_previewLifecycleGate)
            {
                if (_pendingPreviewModelContextPublication is not { } pending)
                {
                    return PreviewRetryAttemptOutcome.NotRequired;
                }

                reservation = pending.Presentation;
                var outcome = TryPublishPendingPreviewModelContextUnsafe(pending);
                accepted = outcome == PreviewRetryAttemptOutcome.Accepted;
                // Computed after the attempt, because the attempt may have cleared the pending
                // publication or found the presentation stale.
                retryContinues = IsPendingPreviewModelContextPublicationUnsafe(
                        pending.Presentation) &&
                    IsCurrentPreviewPresentationUnsafe(
                        pending.Presentation.OwnerLease,
                        pending.Presentation.LifecycleVersion,
                        pending.Presentation.PresentationId);
                return outcome;
            }
        }
        finally
        {
            if (reservation is { } pendingReservation)
            {
                MarkPreviewPresentationPending(
                    pendingReservation,
                    accepted ? "VRMを再読み込み中" :
                    retryContinues ? PreviewModelContextPublicationRetryStatus : null,
                    retryContinues);
            }
        }
    }
}
