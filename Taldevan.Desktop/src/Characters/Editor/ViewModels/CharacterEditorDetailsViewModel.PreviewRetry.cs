/*
 * Retries a failed preview in the character editor and drives the expression editor. A failed
 * initial base motion is retried either through the body-motion service or by reloading the model
 * context, and a preview suspended with no matching resident model is retried through the preview
 * host. Every retry first checks the owner lease, lifecycle version and recorded failure under
 * _previewLifecycleGate, reserves a presentation there, and sets the UI properties only after the
 * lock is released. The expression side fills option and item lists from a VRM catalog, debounces
 * previews of the selected expression with the _expressionPreviewVersion counter, and merges
 * edited and saved definitions into a map.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns false only when no base-motion failure is recorded; every other path returns true,
    /// meaning the failure was handled, including when it was found stale or the retry could not
    /// start. All checks and the presentation reservation happen inside one lock, so the lease,
    /// version and failure record cannot change between them.
    /// </summary>
    private bool TryRetryFailedInitialPreviewBaseMotion()
    {
        // Assigned on both branches inside the lock; null! marks the stale case, which is tested
        // after the lock is released.
        Features.Motion.Models.PreviewBaseMotionFailure failure;
        PreviewPresentationReservation? retryPresentation = null;
        // Captured under the lock so the code after it can pick the reload path and status text
        // without reading shared state again.
        var requiresModelContextRecovery = false;
        lock (_previewLifecycleGate)
        {
            var recordedFailure = _previewBaseMotionFailure;
            if (recordedFailure is null)
            {
                return false;
            }

            // A retry already in flight is left to finish, so a second call cannot start a
            // parallel attempt.
            if (_previewBaseMotionRetryInFlight)
            {
                return true;
            }
            // A non-retryable failure keeps its record and the current UI unchanged.
            if (recordedFailure.RecoveryKind == Features.Motion.Models.PreviewBaseMotionRecoveryKind.NotRetryable)
            {
                return true;
            }

            requiresModelContextRecovery =
                recordedFailure.RecoveryKind == Features.Motion.Models.PreviewBaseMotionRecoveryKind.ReloadModelContext;
            var expectedModel = _previewPresentationExpectedModelIntentIdentity;
            // The retry goes ahead only if the view is not disposed, no grounding calibration is
            // running, the current owner lease equals the one recorded with the failure, that
            // operation is still current, a presentation id and expected model exist, the
            // presentation is not ready, and the renderer still treats the failure's normal-motion
            // token as current; any miss makes the failure stale.
            if (_disposed ||
                _groundingCalibrationOperation is not null ||
                _previewOwnerLease is not { } expectedOwnerLease ||
                expectedOwnerLease != recordedFailure.Correlation.OwnerLease ||
                !IsCurrentPreviewOperationUnsafe(
                    expectedOwnerLease,
                    _previewLifecycleVersion) ||
                _previewPresentationId is null ||
                expectedModel is null ||
                IsPreviewPresentationReady ||
                !_renderer.IsCurrentNormalMotionIssuance(
                    recordedFailure.Correlation.NormalMotionIssuanceToken))
            {
                // Stale failure: recovery state is cleared, and the null failure makes the code
                // after the lock hide the retry action.
                ClearPreviewBaseMotionRecoveryUnsafe();
                failure = null!;
            }
            else
            {
                failure = recordedFailure;
                // Three steps are chained here: reserve a presentation that keeps the recorded
                // base-motion failure, then bind it to the expected model, then queue a commit. The commit is
                // skipped for a model-context reload, because the reload decides when the model
                // becomes resident. If any step fails, retryPresentation stays null.
                if (TryReserveAndPreparePreviewPresentationUnsafe(
                        expectedOwnerLease,
                        _previewLifecycleVersion,
                        out var retryReservation,
                        preserveBaseMotionRecovery: true) &&
                    TryBindPreviewPresentationToModelIntentUnsafe(
                        retryReservation.OwnerLease,
                        retryReservation.LifecycleVersion,
                        retryReservation.PresentationId,
                        expectedModel) &&
                    (requiresModelContextRecovery ||
                     QueueCommitPreviewPresentationForModelIntentUnsafe(
                         retryReservation.OwnerLease,
                         retryReservation.LifecycleVersion,
                         retryReservation.PresentationId,
                         expectedModel,
                         allowCurrentMotion: false)))
                {
                    retryPresentation = retryReservation;
                }
            }
        }

        // UI properties are set only after the lock is released.
        if (failure is null)
        {
            IsPreviewRetryAvailable = false;
            return true;
        }

        // The reservation chain failed, so retry stays available and the status text names the
        // reload or the motion retry, matching the recovery kind.
        if (!retryPresentation.HasValue)
        {
            IsPreviewPresentationReady = false;
            IsPreviewRetryAvailable = true;
            PreviewStatusText = requiresModelContextRecovery
                ? "VRMを再読み込みできませんでした"
                : "初期モーションを再試行できませんでした";
            return true;
        }

        // The reserved presentation is shown as pending with retry disabled before the actual
        // retry or reload begins.
        MarkPreviewPresentationPending(
            retryPresentation.Value,
            requiresModelContextRecovery ? "VRMを再読み込み中" : "初期モーションを再読み込み中",
            retryAvailable: false);
        if (requiresModelContextRecovery)
        {
            return TryReloadModelContextForFailedInitialPreviewBaseMotion(
                failure,
                retryPresentation.Value);
        }

        // The service call runs outside the lock; its outcome is then checked against the failure
        // that is recorded at that moment.
        var outcome = _bodyMotion.TryRetryPreviewBaseMotion(failure.Correlation);
        switch (outcome)
        {
            case Features.Motion.Models.PreviewBaseMotionRetryOutcome.Accepted:
                lock (_previewLifecycleGate)
                {
                    // Between the call and this lock the failure may have been cleared or
                    // replaced; the in-flight flag is set only if the same correlation is still
                    // recorded, so a newer failure is not blocked.
                    if (_previewBaseMotionFailure?.Correlation != failure.Correlation)
                    {
                        return true;
                    }

                    _previewBaseMotionRetryInFlight = true;
                }
                return true;

            // The failure record is kept, so the user can retry again.
            case Features.Motion.Models.PreviewBaseMotionRetryOutcome.NotRetryable:
                IsPreviewPresentationReady = false;
                IsPreviewRetryAvailable = true;
                PreviewStatusText = "初期モーションを再試行できませんでした";
                return true;

            case Features.Motion.Models.PreviewBaseMotionRetryOutcome.StaleOrSuperseded:
                lock (_previewLifecycleGate)
                {
                    // Clears recovery only if the failure is still the same one, so a newer record
                    // that arrived meanwhile survives.
                    if (_previewBaseMotionFailure?.Correlation == failure.Correlation)
                    {
                        ClearPreviewBaseMotionRecoveryUnsafe();
                    }
                }
                IsPreviewRetryAvailable = false;
                return true;

            // Outcomes outside the three handled cases throw rather than leave the preview in an
            // undefined state.
            default:
                throw new InvalidOperationException(
                    "Preview base-motion retry returned an unknown outcome.");
        }
    }

    /// <summary>
    /// Asks the preview host to reload the desired model with the failure's owner lease, then
    /// decides under the lock whether to mark the retry in flight, keep the failure retryable, or
    /// fall back to a no-resident retry. Always returns true, so the caller treats the failure as
    /// handled.
    /// </summary>
    private bool TryReloadModelContextForFailedInitialPreviewBaseMotion(
        Features.Motion.Models.PreviewBaseMotionFailure failure,
        PreviewPresentationReservation retryPresentation)
    {
        // Called before the lock is taken; the result is checked against state that may have
        // changed during the call.
        var reloadStarted = _previewHost.ReloadCurrentDesired(failure.Correlation.OwnerLease);
        var retainedRecovery = false;
        var retainedNextNormalMotion = false;
        lock (_previewLifecycleGate)
        {
            if (!IsCurrentPreviewPresentationUnsafe(
                    retryPresentation.OwnerLease,
                    retryPresentation.LifecycleVersion,
                    retryPresentation.PresentationId) ||
                _previewBaseMotionFailure?.Correlation != failure.Correlation)
            {
                // The presentation or the failure was superseded; the newer state owns the UI, so
                // nothing is changed here.
                return true;
            }

            if (reloadStarted)
            {
                // The reload started, so later calls return early at the in-flight check, and the
                // pending status set by the caller stays.
                _previewBaseMotionRetryInFlight = true;
                return true;
            }

            // The reload was refused but the failure's motion token is still current: the
            // in-flight flag is cleared so the next call can try again.
            if (_renderer.IsCurrentNormalMotionIssuance(
                    failure.Correlation.NormalMotionIssuanceToken))
            {
                _previewBaseMotionRetryInFlight = false;
                retainedNextNormalMotion = true;
            }
            else
            {
                // The failure no longer matches the renderer, so recovery is cleared; retry stays
                // possible only when an expected model exists and the renderer is suspended for
                // lack of a matching resident model.
                ClearPreviewBaseMotionRecoveryUnsafe();
                retainedRecovery =
                    _previewPresentationExpectedModelIntentIdentity is not null &&
                    _renderer.PreviewOwner.IssuanceState is
                        Features.CharacterRenderer.Models.PreviewIssuanceState.SuspendedState
                        {
                            Reason: Features.CharacterRenderer.Models
                                .PreviewIssuanceSuspensionReason.NoMatchingResident,
                        };
            }
        }

        IsPreviewPresentationReady = false;
        // Refused reload with a current token gives retry available and the could-not-reload text;
        // a stale token with a NoMatchingResident suspension gives retry available and the
        // load-failed text; otherwise retry is off.
        IsPreviewRetryAvailable = retainedNextNormalMotion || retainedRecovery;
        PreviewStatusText = retainedRecovery
            ? "VRMの読み込みに失敗しました"
            : "VRMを再読み込みできませんでした";
        return true;
    }

    /// <summary>
    /// Returns NotRequired unless the renderer is suspended for NoMatchingResident, Rejected when
    /// the host does not start the retry, Accepted once it starts, and Unavailable for a stale
    /// operation, a missing expected model, a failed reservation or bind, or a failed commit
    /// against a matching resident. The finally block shows the UI state on every return path after
    /// the suspension check.
    /// </summary>
    private PreviewRetryAttemptOutcome TryRetryCurrentPreviewOperation(PreviewOperationToken currentOperation)
    {
        Features.CharacterRenderer.Models.ModelIntentIdentity? noResidentModelIdentity = null;
        PreviewPresentationReservation? retryPresentation = null;
        var isNoResidentSuspension = false;
        // True from just before the reservation until the host accepts the retry; the finally
        // block passes it as retryAvailable, so an attempt that stops in that window leaves retry
        // offered.
        var ownsUnpublishedRetryPresentation = false;
        var reloadStarted = false;
        try
        {
            lock (_previewLifecycleGate)
            {
                if (!IsCurrentPreviewOperationUnsafe(
                        currentOperation.OwnerLease,
                        currentOperation.LifecycleVersion))
                {
                    return PreviewRetryAttemptOutcome.Unavailable;
                }

                if (_renderer.PreviewOwner.IssuanceState is not
                    Features.CharacterRenderer.Models.PreviewIssuanceState.SuspendedState
                    {
                        Reason: Features.CharacterRenderer.Models
                            .PreviewIssuanceSuspensionReason.NoMatchingResident,
                    })
                {
                    return PreviewRetryAttemptOutcome.NotRequired;
                }

                // Recorded so the finally block shows a retry state even when no presentation was
                // reserved.
                isNoResidentSuspension = true;
                noResidentModelIdentity = _previewPresentationExpectedModelIntentIdentity;
                if (noResidentModelIdentity is null)
                {
                    // With no expected model there is nothing to bind;
                    // ownsUnpublishedRetryPresentation is still false, so the finally block shows
                    // the failure with retry off.
                    return PreviewRetryAttemptOutcome.Unavailable;
                }
                // Set before the reservation, so a failed reservation still leaves retry available
                // through the finally block.
                ownsUnpublishedRetryPresentation = true;
                if (!TryReserveAndPreparePreviewPresentationUnsafe(
                        currentOperation.OwnerLease,
                        currentOperation.LifecycleVersion,
                        out var reservation,
                        preserveBaseMotionRecovery: false))
                {
                    return PreviewRetryAttemptOutcome.Unavailable;
                }
                retryPresentation = reservation;

                // Called under the lock before binding; its result is checked only after the bind
                // succeeds, so a failed bind returns Unavailable whatever the host did.
                reloadStarted = _previewHost.RetryCurrentDesired(
                    currentOperation.OwnerLease);
                if (!TryBindPreviewPresentationToModelIntentUnsafe(
                        reservation.OwnerLease,
                        reservation.LifecycleVersion,
                        reservation.PresentationId,
                        noResidentModelIdentity))
                {
                    return PreviewRetryAttemptOutcome.Unavailable;
                }
                // Rejected keeps the reservation; the finally block marks it pending with the
                // load-failed text and retry available.
                if (!reloadStarted)
                {
                    return PreviewRetryAttemptOutcome.Rejected;
                }
                // From here the host owns the retry, so no retry action is offered while it runs.
                ownsUnpublishedRetryPresentation = false;

                // If the preview already has a resident context for the same model identity, the
                // commit is queued at once; with no proof or a different identity the method
                // returns Accepted without committing. Unavailable here is shown as reloading with
                // retry off, since reloadStarted is true.
                if (_previewHost.TryCreateResidentContextProof(
                        CharacterRendererTarget.Preview,
                        out var residentProof) &&
                    residentProof is not null &&
                    Equals(residentProof.Identity, noResidentModelIdentity) &&
                    !QueueCommitPreviewPresentationForModelIntentUnsafe(
                        reservation.OwnerLease,
                        reservation.LifecycleVersion,
                        reservation.PresentationId,
                        noResidentModelIdentity,
                        allowCurrentMotion: false))
                {
                    return PreviewRetryAttemptOutcome.Unavailable;
                }

                return PreviewRetryAttemptOutcome.Accepted;
            }
        }
        finally
        {
            // Runs on every return, including early ones. Before the suspension check neither
            // branch matches, so the UI is left untouched.
            if (retryPresentation is { } storedRetryReservation)
            {
                MarkPreviewPresentationPending(
                    storedRetryReservation,
                    reloadStarted ? "VRMを再読み込み中" : "VRMの読み込みに失敗しました",
                    retryAvailable: ownsUnpublishedRetryPresentation);
            }
            else if (isNoResidentSuspension)
            {
                MarkPreviewRetryState(
                    currentOperation,
                    "VRMの読み込みに失敗しました",
                    retryAvailable: ownsUnpublishedRetryPresentation);
            }
        }
    }

    /// <summary>
    /// Rebuilds the blend-shape options first, because expression items and saved definitions are
    /// canonicalized against the same catalog view. Saved definitions are looked up by a
    /// case-insensitive key; two saved expressions with the same key make ToDictionary throw.
    /// </summary>
    public void ApplyExpressionCatalog(VrmExpressionCatalogEvent catalog)
    {
        var blendShapeCatalog = new CharacterExpressionBlendShapeCatalogView(
            catalog.BlendShapes);
        CharacterBlendShapeOptions.Clear();
        foreach (var option in blendShapeCatalog.CreateOptions())
        {
            CharacterBlendShapeOptions.Add(option);
        }
        // Filtered list is rebuilt right after the options change, before the selection is reset.
        RefreshFilteredCharacterBlendShapeOptions();

        var savedExpressions = (CharacterEditorDraft?.ExpressionMap.Expressions ?? Array.Empty<CharacterExpressionDefinition>())
            .ToDictionary(
                expression => BuildExpressionKey(expression.Preset, expression.CustomName),
                expression => blendShapeCatalog.Canonicalize(expression),
                StringComparer.OrdinalIgnoreCase);
        CharacterExpressionItems.Clear();
        foreach (var expression in catalog.Expressions)
        {
            // Custom expressions are keyed by "custom" plus their name, preset expressions by
            // preset alone, so each finds its saved definition; a missing key leaves
            // savedExpression null.
            var preset = expression.IsCustom ? "custom" : expression.Preset;
            var customName = expression.IsCustom ? expression.Name : null;
            savedExpressions.TryGetValue(BuildExpressionKey(preset, customName), out var savedExpression);
            CharacterExpressionItems.Add(CharacterExpressionEditorItemView.FromCatalog(
                expression,
                savedExpression,
                blendShapeCatalog,
                item => OnExpressionDefinitionChanged(item)));
        }
        // Selection falls back to the first option, or null when the catalog has no blend shapes.
        SelectedExpressionBlendShape = CharacterBlendShapeOptions.FirstOrDefault();
        SelectedCharacterExpression = SelectInitialCharacterExpression(CharacterExpressionItems);
        // Bound flags are synced after the selected expression is set, since they depend on it.
        SyncExpressionBlendShapeBoundStates();
        // Empty status text when at least one expression can be edited.
        ExpressionEditorStatusText = CharacterExpressionItems.Count == 0
            ? "このVRMには編集可能なExpressionがありません。"
            : "";
    }

    /// <summary>
    /// The current operation and catalog request are checked before dispatch, to drop stale events
    /// early, and again inside the dispatched action, because either may change before it runs.
    /// </summary>
    private void OnVrmExpressionCatalogChanged(VrmExpressionCatalogEvent catalog)
    {
        if (!TryCaptureCurrentPreviewOperation(out var operation) ||
            !_previewHost.IsCurrentModelCatalogRequest(
                operation.OwnerLease,
                catalog.TransferId))
        {
            return;
        }
        _dispatcher.Dispatch(() =>
        {
            if (!IsCurrentPreviewOperation(operation) ||
                !_previewHost.IsCurrentModelCatalogRequest(
                    operation.OwnerLease,
                    catalog.TransferId))
            {
                return;
            }
            ApplyExpressionCatalog(catalog);
        });
    }

    private void ResetExpressionEditor(string statusText)
    {
        // Incrementing the version makes any preview still waiting in
        // QueueSelectedExpressionPreviewAsync return without sending.
        Interlocked.Increment(ref _expressionPreviewVersion);
        CharacterExpressionItems.Clear();
        CharacterBlendShapeOptions.Clear();
        FilteredCharacterBlendShapeOptions.Clear();
        SelectedCharacterExpression = null;
        SelectedExpressionBlendShape = null;
        ExpressionBlendShapeFilterText = string.Empty;
        ExpressionEditorStatusText = statusText;
    }

    private void OnExpressionDefinitionChanged(CharacterExpressionEditorItemView expression)
    {
        // Marked dirty so BuildExpressionMapFromEditor includes it; only the selected expression
        // is re-previewed.
        expression.MarkDirty();
        ExpressionEditorStatusText = $"{expression.DisplayName}: {expression.StatusText}";
        if (ReferenceEquals(SelectedCharacterExpression, expression))
        {
            QueueSelectedExpressionPreview();
        }
    }

    /// <summary>
    /// Runs only in preview mode, on the Expression tab, with a selected expression and a current
    /// preview operation. Lease and version are captured under the lock, and the new preview
    /// version supersedes any earlier queued preview.
    /// </summary>
    private void QueueSelectedExpressionPreview(bool immediate = false)
    {
        var expression = SelectedCharacterExpression;
        if (!Session.IsCharacterEditorPreviewMode ||
            SelectedCharacterEditorTab != CharacterEditorTab.Expression ||
            expression is null)
        {
            return;
        }
        RendererOwnerLease previewOwnerLease;
        long previewLifecycleVersion;
        lock (_previewLifecycleGate)
        {
            if (_previewOwnerLease is not { } ownerLease ||
                !IsCurrentPreviewOperationUnsafe(ownerLease, _previewLifecycleVersion))
            {
                return;
            }

            previewOwnerLease = ownerLease;
            previewLifecycleVersion = _previewLifecycleVersion;
        }
        var version = Interlocked.Increment(ref _expressionPreviewVersion);
        var preset = expression.Preset;
        var customName = expression.CustomName;
        const float previewWeight = 1f;
        var overrideBlink = ToProtoOverrideMode(expression.OverrideBlink);
        // Bindings are copied into new objects, so later edits do not change the queued data;
        // weights are clamped to [0, 1], e.g. 1.4 becomes 1 and -0.2 becomes 0.
        var bindings = expression.Bindings
            .Select(binding => new VrmExpressionBlendShapeBinding
            {
                RelativePath = binding.RelativePath,
                Index = binding.Index,
                BlendShapeName = binding.BlendShapeName,
                Weight = (float)Math.Clamp(binding.Weight, 0d, 1d),
            })
            .ToArray();

        // Not awaited; the async method handles its own cancellation.
        _ = QueueSelectedExpressionPreviewAsync(
            previewOwnerLease,
            previewLifecycleVersion,
            version,
            preset,
            customName,
            previewWeight,
            overrideBlink,
            bindings,
            immediate);
    }

    /// <summary>
    /// Debounces unless immediate. Two edits inside the delay take versions n and n+1; the first
    /// wakes, sees n+1 and returns, so only the second is sent. After ConfigureAwait(false) the
    /// checks may run off the UI thread, and they run under the lock.
    /// </summary>
    private async Task QueueSelectedExpressionPreviewAsync(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        int version,
        string preset,
        string? customName,
        float previewWeight,
        ExpressionOverrideMode overrideBlink,
        VrmExpressionBlendShapeBinding[] bindings,
        bool immediate)
    {
        // Cancellation of _shutdownToken during the delay ends the method quietly through the
        // empty catch.
        try
        {
            if (!immediate)
            {
                await Task.Delay(
                    DisplaySettingsDebounceMilliseconds,
                    _shutdownToken).ConfigureAwait(false);
            }

            lock (_previewLifecycleGate)
            {
                if (version != Volatile.Read(ref _expressionPreviewVersion) ||
                    _shutdownToken.IsCancellationRequested ||
                    SelectedCharacterEditorTab != CharacterEditorTab.Expression ||
                    !IsCurrentPreviewOperationUnsafe(
                        ownerLease,
                        lifecycleVersion))
                {
                    return;
                }

                _renderer.QueuePreviewExpression(
                    ownerLease,
                    preset,
                    customName,
                    previewWeight,
                    overrideBlink,
                    bindings,
                    true);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// With no items (no catalog applied, or after a reset) the draft's map is returned unchanged,
    /// or Empty. Otherwise saved or dirty items win, and saved draft expressions with other keys
    /// are kept: a draft with "happy" and custom "Wink", and only "happy" in the catalog, gives the
    /// edited "happy" plus the saved "Wink".
    /// </summary>
    private CharacterExpressionMap BuildExpressionMapFromEditor()
    {
        if (CharacterExpressionItems.Count == 0)
        {
            return CharacterEditorDraft?.ExpressionMap ?? CharacterExpressionMap.Empty;
        }

        var expressionDefinitions = CharacterExpressionItems
            .Where(item => item.IsSaved || item.IsDirty)
            .Select(item => item.ToDefinition())
            .ToArray();
        var editedKeys = expressionDefinitions
            .Select(expression => BuildExpressionKey(expression.Preset, expression.CustomName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unchangedSavedExpressions = (CharacterEditorDraft?.ExpressionMap.Expressions ?? Array.Empty<CharacterExpressionDefinition>())
            .Where(expression => !editedKeys.Contains(BuildExpressionKey(expression.Preset, expression.CustomName)));
        var concreteExpressions = expressionDefinitions
            .Concat(unchangedSavedExpressions)
            .ToArray();
        // An empty result becomes CharacterExpressionMap.Empty; otherwise the map is built with
        // the literal 2 as its first argument.
        return concreteExpressions.Length == 0
            ? CharacterExpressionMap.Empty
            : new CharacterExpressionMap(2, concreteExpressions);
    }

    private void RefreshFilteredCharacterBlendShapeOptions()
    {
        // The filter is trimmed; a blank filter shows every option, otherwise a case-insensitive
        // substring match on the display name, name or relative path, so "mouth" matches a name
        // such as "Mouth_A".
        var filter = ExpressionBlendShapeFilterText.Trim();
        var options = CharacterBlendShapeOptions.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(filter))
        {
            options = options.Where(option =>
                option.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                option.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                option.RelativePath.Contains(filter, StringComparison.OrdinalIgnoreCase));
        }

        FilteredCharacterBlendShapeOptions.Clear();
        foreach (var option in options)
        {
            FilteredCharacterBlendShapeOptions.Add(option);
        }
    }

    private void SyncExpressionBlendShapeBoundStates()
    {
        var selectedExpression = SelectedCharacterExpression;
        foreach (var option in CharacterBlendShapeOptions)
        {
            // Flags whether each option is already bound to the selected expression; all are false
            // when nothing is selected.
            option.SetIsBoundToSelectedExpression(
                selectedExpression is not null &&
                ContainsBlendShapeBinding(selectedExpression, option));
        }
        // CanAddExpressionBlendShape depends on these bindings, so the command's state is
        // re-evaluated.
        AddExpressionBlendShapeCommand.NotifyCanExecuteChanged();
    }

    private void SyncSelectedCharacterExpressionFlags()
    {
        var selectedExpression = SelectedCharacterExpression;
        foreach (var expression in CharacterExpressionItems)
        {
            expression.IsSelected = ReferenceEquals(expression, selectedExpression);
        }
    }

    /// <summary>
    /// Matches by blend-shape index and ordinal relative path; the blend-shape name is not
    /// compared.
    /// </summary>
    private static bool ContainsBlendShapeBinding(
        CharacterExpressionEditorItemView expression,
        CharacterExpressionBlendShapeOptionView blendShape)
    {
        return expression.Bindings.Any(binding =>
            binding.Index == blendShape.Index &&
            string.Equals(binding.RelativePath, blendShape.RelativePath, StringComparison.Ordinal));
    }

    [RelayCommand]
    private void SelectCharacterExpression(CharacterExpressionEditorItemView? item)
    {
        // A null item is ignored, so the current selection is not cleared.
        if (item is null)
        {
            return;
        }

        SelectedCharacterExpression = item;
    }

    [RelayCommand]
    private void SetExpressionOverrideBlink(string? value)
    {
        var expression = SelectedCharacterExpression;
        if (expression is null)
        {
            return;
        }

        // A null value is stored as "none".
        expression.OverrideBlink = value ?? "none";
    }

    /// <summary>
    /// Uses the passed option, falling back to the selected one, and is false when either is
    /// missing or the option is already bound.
    /// </summary>
    private bool CanAddExpressionBlendShape(CharacterExpressionBlendShapeOptionView? blendShape)
    {
        var expression = SelectedCharacterExpression;
        var option = blendShape ?? SelectedExpressionBlendShape;
        return expression is not null && option is not null && !ContainsBlendShapeBinding(expression, option);
    }
}
