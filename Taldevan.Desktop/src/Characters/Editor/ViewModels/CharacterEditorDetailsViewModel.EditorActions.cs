/*
 * Runs the character editor's user actions: replacing the VRM, loading and cancelling the official
 * VRM picker list, adding motions, switching tabs, saving, discarding and showing confirmation
 * dialogs. Async work first captures a LocalAuthoringOperation (draft reference, revision and
 * token) and rechecks it after every await or dispatch, so work from a discarded or replaced draft
 * is dropped. UI-bound state is changed inside _dispatcher callbacks. Saving takes a lease from
 * Session, saves off the dispatcher, then applies results only while that lease and draft are
 * still current. Only one dialog is pending at a time; showing a new one cancels the previous.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterPreview.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// True when the draft's expression map already has entries or any editor item is saved or
    /// dirty; with no draft the lifted comparison `null &gt; 0` is false, so only the items decide.
    /// </summary>
    public bool HasCharacterExpressionOverrides()
    {
        return CharacterEditorDraft?.ExpressionMap.Expressions.Length > 0 ||
               CharacterExpressionItems.Any(item => item.IsSaved || item.IsDirty);
    }

    /// <summary>
    /// Reports whether a VRM change would throw away work: expression overrides, non-default
    /// petting settings, or grounding calibration on any motion in any group. With no draft there
    /// is nothing to lose, so the answer is false.
    /// </summary>
    public bool RequiresVrmChangeConfirmation()
    {
        var draft = CharacterEditorDraft;
        if (draft is null)
        {
            return false;
        }

        return HasCharacterExpressionOverrides() ||
               draft.ToCharacterPettingSettings() != CharacterPettingSettings.Default ||
               draft.MotionGroups.SelectMany(group => group.Motions)
                   .Any(motion => motion.IsGroundingCalibrated);
    }

    /// <summary>
    /// Captures the operation at call time, so a draft switch or discard while the caller is still
    /// running makes the private overload give up.
    /// </summary>
    public Task SetCharacterEditorVrmPathAsync(
        string path,
        bool resetExpressionMap = false,
        Guid? officialVrmModelId = null)
    {
        return SetCharacterEditorVrmPathAsync(
            path,
            resetExpressionMap,
            officialVrmModelId,
            CaptureLocalAuthoringOperation());
    }

    private async Task SetCharacterEditorVrmPathAsync(
        string path,
        bool resetExpressionMap,
        Guid? officialVrmModelId,
        LocalAuthoringOperation operation)
    {
        // The model cannot change while grounding calibration is open; the user gets an
        // information status and nothing is touched.
        if (IsGroundingCalibrationOpen)
        {
            _notifications.SetStatus("接地校正を閉じてからVRMを変更してください。", NotificationType.Information);
            return;
        }

        // A missing draft or a superseded operation returns silently, with no alert.
        if (operation.Draft is null || !IsCurrentLocalAuthoringOperation(operation)) return;

        // The extension test ignores case, so "Model.VRM" passes; any other extension raises an
        // alert, but only if the operation is still current.
        if (!string.Equals(Path.GetExtension(path), ".vrm", StringComparison.OrdinalIgnoreCase))
        {
            if (IsCurrentLocalAuthoringOperation(operation))
            {
                _notifications.RequestUserAlert(new UserAlertView(
                    "VRMファイルではありません",
                    "拡張子が .vrm のファイルを選択してください。"));
            }

            return;
        }

        // Draft and preview state are changed on the dispatcher; motion preview is cancelled and
        // the playback display is reset first, so no old-model motion keeps playing.
        await _dispatcher.DispatchAsync(() =>
        {
            // Checked again because the operation may have been superseded while this callback was
            // queued.
            if (!IsCurrentLocalAuthoringOperation(operation)) return;

            CancelMotionPreviewOperation();
            IsMotionPlaybackInProgress = false;
            MotionPlaybackPercent = 0;
            MotionPlaybackText = "No motion queued.";
            MotionLibraryPicker.ClearPlayingState();

            var draft = operation.Draft;
            // When requested, the expression map is emptied, which also removes one of the
            // conditions HasCharacterExpressionOverrides counts.
            if (resetExpressionMap)
            {
                draft.SetExpressionMap(CharacterExpressionMap.Empty);
            }

            try
            {
                // The flag stops the draft's VRM path change from syncing the preview on its own;
                // the preview is started explicitly below. The finally clears it even if a draft
                // setter throws.
                _suppressPreviewVrmPathSync = true;
                draft.ClearBaseGroundingCalibrations();
                draft.ResetPettingSettings();
                // An official model id records the path together with that model; without one the
                // path is stored as a plain local VRM.
                if (officialVrmModelId is { } selectedModelId)
                {
                    draft.SetOfficialVrmModel(path, selectedModelId);
                }
                else
                {
                    draft.SetVrmPath(path);
                }
            }
            finally
            {
                _suppressPreviewVrmPathSync = false;
            }

            ResetExpressionEditor("VRMを読み込み中です。");
            // Marks the replacement as unsaved, so HasUnsavedCharacterEditorChanges reports
            // changes even if the fingerprint matches; save and discard clear it.
            _hasUnsavedExplicitModelReplacement = true;
        }).ConfigureAwait(false);
        // Rechecked after the dispatch completes, so a discard during dispatch does not start a
        // preview.
        if (!IsCurrentLocalAuthoringOperation(operation)) return;

        // The preview is published with the explicit-replacement cause, separate from ordinary
        // path syncs that were suppressed above.
        await StartCharacterEditorPreviewAsync(
            path,
            RendererModelContextPublishCause.ExplicitModelReplacement,
            operation).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the picker with the draft's current official model id (null with no draft or none
    /// chosen) before the list loads, so the picker is visible during loading.
    /// </summary>
    public async Task OpenCharacterOfficialVrmPickerAsync()
    {
        VrmModelPicker.Open(CharacterEditorDraft?.OfficialVrmModelId);
        await LoadCharacterOfficialVrmModelsAsync();
    }

    /// <summary>
    /// A retry simply reloads; the new load cancels any earlier list request.
    /// </summary>
    [RelayCommand]
    private Task RetryCharacterOfficialVrmModelsAsync() => LoadCharacterOfficialVrmModelsAsync();

    /// <summary>
    /// Each call starts a new list revision linked to the local authoring token, so an older
    /// request is cancelled and its results are ignored.
    /// </summary>
    private async Task LoadCharacterOfficialVrmModelsAsync()
    {
        var operation = CaptureLocalAuthoringOperation();
        var (listRevision, listCancellation) = BeginOfficialVrmListOperation(operation.CancellationToken);
        // Cancellation from either a superseding load or a discard is expected and swallowed; the
        // finally still runs for every outcome, including the early return.
        try
        {
            // The session may be null; the picker then receives a null access token.
            var session = await _voicepacketAuth.GetValidSessionAsync(listCancellation.Token);
            // A load that was superseded while the session was fetched stops before touching the
            // picker.
            if (!IsCurrentOfficialVrmListOperation(operation, listRevision, listCancellation)) return;

            await VrmModelPicker.LoadAsync(session?.AccessToken, listCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            CompleteOfficialVrmListOperation(listCancellation);
        }
    }

    /// <summary>
    /// Lists server models, then appends VRM assets from installed marketplace releases when the
    /// marketplace UI is enabled, the download service exists and a session is available; otherwise
    /// only the server list is returned.
    /// </summary>
    private async Task<IReadOnlyList<OfficialVrmModel>> LoadVrmModelsWithMarketplaceAsync(
        DesktopVrmModelClient client,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // Materialised into a List so marketplace entries can be appended.
        var models = (await client.ListAsync(accessToken, cancellationToken).ConfigureAwait(false)).ToList();
        if (!_marketplaceUiEnabled || _marketplaceDownloads is null) return models;

        var session = await _voicepacketAuth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false);
        if (session is null) return models;

        var installedReleases = await _marketplaceDownloads
            .ListInstalledReleasesAsync(session.User.Id, cancellationToken)
            .ConfigureAwait(false);
        // Only assets whose Kind is exactly "vrmModel" (ordinal) are added; one release may add
        // several entries, each named with the release's version label and carrying a product,
        // release and item reference.
        models.AddRange(installedReleases
            .SelectMany(release => release.Assets
                .Where(asset => string.Equals(asset.Kind, "vrmModel", StringComparison.Ordinal))
                .Select(asset => new OfficialVrmModel(
                    asset.ItemId,
                    $"{asset.DisplayName}（{release.VersionLabel}）",
                    $"Marketplace・{release.VersionLabel}",
                    "Marketplace",
                    null,
                    null,
                    null,
                    asset.SizeBytes,
                    int.MaxValue,
                    "available",
                    release.InstalledAt,
                    release.InstalledAt,
                    new MarketplaceCharacterAssetReferenceDto(
                        release.ProductId,
                        release.ReleaseId,
                        asset.ItemId)))));
        return models;
    }

    /// <summary>
    /// Selection is delegated to the picker, including a null item.
    /// </summary>
    [RelayCommand]
    private void SelectCharacterOfficialVrmModel(VrmModelPickerItemView? item)
    {
        VrmModelPicker.Select(item);
    }

    /// <summary>
    /// Stops both the list load and any download before closing, so neither can update the closed
    /// picker.
    /// </summary>
    [RelayCommand]
    private void CancelCharacterOfficialVrmPicker()
    {
        CancelOfficialVrmListOperation();
        CancelOfficialVrmDownloadOperation();
        VrmModelPicker.Close();
    }

    /// <summary>
    /// A progress callback is tested twice: once before dispatching, so stale updates are not
    /// queued, and again inside the dispatch, because the download or selection may change while it
    /// waits. Progress for a model that is no longer selected is ignored.
    /// </summary>
    private void OnOfficialVrmModelDownloadProgressChanged(
        OfficialVrmModelDownloadProgress progress,
        LocalAuthoringOperation operation,
        int downloadRevision,
        CancellationOperation downloadCancellation)
    {
        if (!IsCurrentOfficialVrmDownloadOperation(operation, downloadRevision, downloadCancellation) ||
            VrmModelPicker.SelectedModelId != progress.ModelId)
        {
            return;
        }

        _dispatcher.Dispatch(() =>
        {
            if (!IsCurrentOfficialVrmDownloadOperation(
                    operation,
                    downloadRevision,
                    downloadCancellation) ||
                VrmModelPicker.SelectedModelId != progress.ModelId)
            {
                return;
            }

            // The label shows either a cache message or the percent formatted with "0", which
            // rounds: 42.6 becomes "43%".
            VrmModelPicker.SetDownloadState(
                true,
                progress.Percent,
                progress.IsCacheHit ? "キャッシュから読み込みました" : $"ダウンロード中 {progress.Percent:0}%");
        });
    }

    /// <summary>
    /// Rejected while calibration is open, with no draft, or when the group is not one of the
    /// draft's groups. After adding, the preview motion source is synced; playback happens only in
    /// editor preview mode when requested.
    /// </summary>
    public async Task AddCharacterEditorMotionPathAsync(
        CharacterMotionGroupView group,
        string path,
        bool playPreview = true)
    {
        if (IsGroundingCalibrationOpen)
        {
            return;
        }

        var draft = CharacterEditorDraft;
        if (draft is null || !draft.MotionGroups.Contains(group))
        {
            return;
        }

        var motion = draft.AddMotion(group, path);
        SyncCharacterEditorPreviewMotionSource();
        if (playPreview && Session.IsCharacterEditorPreviewMode)
        {
            await PlayPreviewMotionAssignmentAsync(motion).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// With no draft the motion is null and playback is skipped, but the preview motion source is
    /// still synced.
    /// </summary>
    public async Task AddCharacterEditorMotionPathAsync(
        string state,
        string path,
        bool playPreview = true)
    {
        if (IsGroundingCalibrationOpen)
        {
            return;
        }

        var motion = CharacterEditorDraft?.AddMotion(state, path);
        SyncCharacterEditorPreviewMotionSource();
        if (playPreview && Session.IsCharacterEditorPreviewMode && motion is not null)
        {
            await PlayPreviewMotionAssignmentAsync(motion).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Unusable bounds are ignored, as are bounds approximately equal to the last ones; the first
    /// usable bounds are always stored because `null == true` is false.
    /// </summary>
    public void SetCharacterPreviewBounds(CharacterPreviewBounds bounds)
    {
        if (!bounds.IsUsable) return;
        if (_previewBounds?.ApproximatelyEquals(bounds) == true) return;

        _previewBounds = bounds;
        // Bounds are stored in any mode, but the window sync and calibration stage are only
        // refreshed while previewing.
        if (Session.IsCharacterEditorPreviewMode)
        {
            SyncPreviewWindowAsync();
            QueueCurrentGroundingCalibrationStage();
        }
    }

    /// <summary>
    /// Each tab command sets SelectedCharacterEditorTab to one fixed value.
    /// </summary>
    [RelayCommand]
    private void SelectCharacterProfileTab()
    {
        SelectedCharacterEditorTab = CharacterEditorTab.Profile;
    }

    [RelayCommand]
    private void SelectCharacterAppearanceTab()
    {
        SelectedCharacterEditorTab = CharacterEditorTab.Appearance;
    }

    [RelayCommand]
    private void SelectCharacterExpressionTab()
    {
        SelectedCharacterEditorTab = CharacterEditorTab.Expression;
    }

    [RelayCommand]
    private void SelectCharacterMotionTab()
    {
        SelectedCharacterEditorTab = CharacterEditorTab.Motion;
    }

    /// <summary>
    /// Does nothing when no draft is open.
    /// </summary>
    [RelayCommand]
    private void ResetPettingSettings()
    {
        CharacterEditorDraft?.ResetPettingSettings();
    }

    [RelayCommand]
    private void SelectCharacterConversationTab()
    {
        SelectedCharacterEditorTab = CharacterEditorTab.Conversation;
    }

    [RelayCommand]
    private void SelectCharacterVoiceTab()
    {
        SelectedCharacterEditorTab = CharacterEditorTab.Voice;
    }

    [RelayCommand]
    private void SelectCharacterIntegrationTab()
    {
        SelectedCharacterEditorTab = CharacterEditorTab.Integration;
    }

    /// <summary>
    /// Gated by CanSaveCharacterEditor; the result is discarded, so callers that need the outcome
    /// use SaveCharacterEditorWithResultAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveCharacterEditor))]
    private async Task SaveCharacterEditorAsync()
    {
        await SaveCharacterEditorWithResultAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Validates, acquires a save lease, writes the editor's expressions into the draft, saves,
    /// applies results to the still-current draft, then stops the preview, selects the character,
    /// resets the session and navigates home.
    /// </summary>
    public async Task<CharacterEditSaveResult> SaveCharacterEditorWithResultAsync()
    {
        // Calibration open and a save already running both count as interrupted; only the
        // calibration case shows a warning.
        if (IsGroundingCalibrationOpen || Session.IsSaving)
        {
            if (IsGroundingCalibrationOpen)
            {
                _notifications.SetStatus(
                    "接地位置の調整を反映、解除、またはキャンセルしてから保存してください。",
                    NotificationType.Warning);
            }
            RaiseCharacterEditSaveCompleted(CharacterEditSaveResult.Interrupted);
            return CharacterEditSaveResult.Interrupted;
        }

        var draft = CharacterEditorDraft;
        if (draft is null) return CharacterEditSaveResult.Interrupted;

        // Validation order is name, then motion names, then VRM presence for new characters; the
        // first failure wins.
        if (string.IsNullOrWhiteSpace(draft.DisplayName))
        {
            RaiseCharacterEditSaveCompleted(CharacterEditSaveResult.ValidationFailed);
            _notifications.SetStatus(
                "キャラクター名を入力してください。",
                NotificationType.Error);
            return CharacterEditSaveResult.ValidationFailed;
        }

        if (!draft.TryNormalizeMotionDisplayNames())
        {
            RaiseCharacterEditSaveCompleted(CharacterEditSaveResult.ValidationFailed);
            _notifications.SetStatus(
                "モーション名を入力してください。",
                NotificationType.Error);
            return CharacterEditSaveResult.ValidationFailed;
        }

        // A new character needs either a marketplace VRM or a local path that exists on disk; edit
        // mode skips this check.
        if (draft.Mode == CharacterEditorMode.Create &&
            draft.MarketplaceVrm is null &&
            (string.IsNullOrWhiteSpace(draft.VrmPath) || !File.Exists(draft.VrmPath)))
        {
            RaiseCharacterEditSaveCompleted(CharacterEditSaveResult.ValidationFailed);
            _notifications.RequestUserAlert(new UserAlertView(
                "VRMが必要です",
                "キャラクターを新規作成するには、VRMファイルの設定が必須です。"));
            return CharacterEditSaveResult.ValidationFailed;
        }

        CharacterAuthoringSaveLease? saveLease = null;
        // The lease is requested on the dispatcher; a null lease ends the save as interrupted
        // before anything is written.
        await _dispatcher.DispatchAsync(() => saveLease = Session.TryBeginSave(draft))
            .ConfigureAwait(false);
        if (saveLease is null)
        {
            RaiseCharacterEditSaveCompleted(CharacterEditSaveResult.Interrupted);
            return CharacterEditSaveResult.Interrupted;
        }

        // Cancellation maps to Interrupted and any other exception to Failed with its message; the
        // finally completes the lease on the dispatcher on every path after it was acquired.
        try
        {
            // Editor expression items are copied into the draft first, so unsaved expression edits
            // are part of the saved data.
            draft.SetExpressionMap(BuildExpressionMapFromEditor());
            // The save uses the shutdown token, not the local authoring token, so discarding local
            // work does not cancel it.
            var snapshot = await _draftSaveService.SaveAsync(draft, _shutdownToken).ConfigureAwait(false);
            // The replacement flag is read before dispatching so the event reflects the state at
            // save time.
            var explicitModelReplacementSaved = _hasUnsavedExplicitModelReplacement;
            var appliedToCurrentDraft = false;
            await _dispatcher.DispatchAsync(() =>
            {
                // Lease and draft are rechecked after each event, because a handler may reset the
                // session or replace the draft; returning early leaves appliedToCurrentDraft
                // false.
                if (!Session.IsCurrentSave(saveLease) || !ReferenceEquals(Session.Draft, draft)) return;

                // A created character becomes an edit of the new id, so a later save updates it.
                PromoteDraftToEditAfterSuccessfulCreate(draft, snapshot.SelectedCharacter.Id);
                if (explicitModelReplacementSaved)
                {
                    TryRaiseCharacterEditorEvent(() =>
                        ExplicitModelReplacementSaved?.Invoke(snapshot.SelectedCharacter.Id));
                }

                if (!Session.IsCurrentSave(saveLease) || !ReferenceEquals(Session.Draft, draft)) return;

                TryRaiseCharacterEditorEvent(() => CharacterSaved?.Invoke(snapshot));
                if (!Session.IsCurrentSave(saveLease) || !ReferenceEquals(Session.Draft, draft)) return;

                // Flag and fingerprint are cleared only after both events, making the saved state
                // the new baseline.
                _hasUnsavedExplicitModelReplacement = false;
                CaptureCharacterEditorSavedFingerprint();
                appliedToCurrentDraft = true;
            }).ConfigureAwait(false);
            if (!appliedToCurrentDraft)
            {
                RaiseCharacterEditSaveCompleted(CharacterEditSaveResult.Interrupted);
                return CharacterEditSaveResult.Interrupted;
            }

            // Success is reported before the preview stops and navigation happens; the return
            // value can still be Interrupted if the draft changes in between.
            RaiseCharacterEditSaveCompleted(CharacterEditSaveResult.Success);
            RaiseCharacterEditEnded(new CharacterEditEndAnalytics(CharacterEditEndResult.Saved, false));
            await StopCharacterEditorPreviewAsync().ConfigureAwait(false);
            await _agent.SelectCharacterAsync(snapshot.SelectedCharacter.Id, _shutdownToken).ConfigureAwait(false);

            var resetCurrentDraft = false;
            // The session is reset only if the same save and draft are still current.
            await _dispatcher.DispatchAsync(() =>
            {
                if (Session.IsCurrentSave(saveLease) && ReferenceEquals(Session.Draft, draft))
                {
                    Session.Reset();
                    resetCurrentDraft = true;
                }
            }).ConfigureAwait(false);
            if (!resetCurrentDraft) return CharacterEditSaveResult.Interrupted;

            await _navigator.NavigateHomeAsync().ConfigureAwait(false);
            _notifications.SetStatus(
                $"{snapshot.SelectedCharacter.DisplayName} を保存しました。",
                NotificationType.Success);
            return CharacterEditSaveResult.Success;
        }
        catch (OperationCanceledException)
        {
            RaiseCharacterEditSaveCompleted(CharacterEditSaveResult.Interrupted);
            return CharacterEditSaveResult.Interrupted;
        }
        catch (Exception exc)
        {
            RaiseCharacterEditSaveCompleted(CharacterEditSaveResult.Failed);
            _notifications.SetStatus(
                $"キャラクター保存に失敗しました: {exc.Message}",
                NotificationType.Error);
            return CharacterEditSaveResult.Failed;
        }
        finally
        {
            await _dispatcher.DispatchAsync(() => Session.CompleteSave(saveLease)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Mirrors the early guard in SaveCharacterEditorWithResultAsync so the command is disabled
    /// when a save would be refused.
    /// </summary>
    private bool CanSaveCharacterEditor()
    {
        return CharacterEditorDraft is not null && !IsGroundingCalibrationOpen && !Session.IsSaving;
    }

    /// <summary>
    /// Unsaved state is read before the flag is cleared, since the flag is one of its inputs. Then
    /// the preview stops, pending work is cancelled, the session resets and the app navigates home.
    /// </summary>
    public async Task DiscardCharacterEditorAsync(string statusMessage)
    {
        var hadUnsavedChanges = HasUnsavedCharacterEditorChanges();
        _hasUnsavedExplicitModelReplacement = false;
        RaiseCharacterEditEnded(new CharacterEditEndAnalytics(
            hadUnsavedChanges ? CharacterEditEndResult.DiscardedChanges : CharacterEditEndResult.CancelNoChanges,
            hadUnsavedChanges));
        await StopCharacterEditorPreviewAsync().ConfigureAwait(false);
        DiscardPendingLocalAuthoringWork();
        await _dispatcher.DispatchAsync(() => Session.Reset()).ConfigureAwait(false);
        await _navigator.NavigateHomeAsync().ConfigureAwait(false);
        _notifications.SetStatus(statusMessage, NotificationType.Information);
    }

    private void RaiseCharacterEditSaveCompleted(CharacterEditSaveResult result)
    {
        TryRaiseCharacterEditorEvent(() => CharacterEditSaveCompleted?.Invoke(result));
    }

    private void RaiseCharacterEditEnded(CharacterEditEndAnalytics analytics)
    {
        TryRaiseCharacterEditorEvent(() => CharacterEditEnded?.Invoke(analytics));
    }

    /// <summary>
    /// Every edit event in this file is raised through here.
    /// </summary>
    private static void TryRaiseCharacterEditorEvent(Action raise)
    {
        try
        {
            raise();
        }
        catch
        {
            // A listener fault must not change an already completed save into an exception.
        }
    }

    /// <summary>
    /// Only create-mode drafts with a non-blank id are promoted.
    /// </summary>
    private static void PromoteDraftToEditAfterSuccessfulCreate(
        CharacterEditorDraftView draft,
        string characterId)
    {
        if (draft.Mode != CharacterEditorMode.Create || string.IsNullOrWhiteSpace(characterId))
        {
            return;
        }

        draft.PromoteToEdit(characterId);
    }

    /// <summary>
    /// No draft means nothing unsaved; create mode is always unsaved; an edit is unsaved if the
    /// model was replaced or the ordinal fingerprint differs from the saved one.
    /// </summary>
    public bool HasUnsavedCharacterEditorChanges()
    {
        var draft = CharacterEditorDraft;
        if (draft is null)
        {
            return false;
        }

        if (draft.Mode == CharacterEditorMode.Create)
        {
            return true;
        }

        return _hasUnsavedExplicitModelReplacement ||
               !string.Equals(
                   Session.SavedFingerprint,
                   BuildCharacterEditorFingerprint(),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the raw dialog result, so the caller tells cancel, leave-without-saving and save
    /// apart.
    /// </summary>
    public Task<CharacterEditorDialogResult> RequestLeaveEditorDecisionAsync()
    {
        return ShowCharacterEditorDialogWithResultAsync(new CharacterEditorDialogView(
            "変更が保存されていません",
            "一覧に戻る前に、キャラクターの変更を保存しますか?",
            "キャンセル",
            "保存しない",
            "保存"));
    }

    /// <summary>
    /// This dialog has no third button (null), and only Confirm counts as consent.
    /// </summary>
    public Task<bool> RequestVrmChangeConfirmationAsync()
    {
        return ShowCharacterEditorDialogAsync(new CharacterEditorDialogView(
            "VRMを変更しますか？",
            "VRMを変更すると、現在のExpression編集内容、撫で判定範囲、baseモーションの接地校正は初期化されます。続行しますか？",
            "キャンセル",
            "変更する",
            null));
    }

    public Task<CharacterEditorDialogResult> RequestAuthoringInterruptionDecisionAsync(
        CharacterEditorDialogView dialog)
    {
        return ShowCharacterEditorDialogWithResultAsync(dialog);
    }

    /// <summary>
    /// Any result except Confirm, including a Cancel forced by a newer dialog, yields false.
    /// </summary>
    private async Task<bool> ShowCharacterEditorDialogAsync(CharacterEditorDialogView dialog)
    {
        return await ShowCharacterEditorDialogWithResultAsync(dialog).ConfigureAwait(false) ==
               CharacterEditorDialogResult.Confirm;
    }

    private Task<CharacterEditorDialogResult> ShowCharacterEditorDialogWithResultAsync(
        CharacterEditorDialogView dialog)
    {
        // Asynchronous continuations keep the awaiting caller from running inside the command
        // handler that completes the dialog.
        var completion = new TaskCompletionSource<CharacterEditorDialogResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.Dispatch(() =>
        {
            // Any dialog already pending is cancelled first, so only one completion source is ever
            // outstanding.
            CompleteCharacterEditorDialog(CharacterEditorDialogResult.Cancel);
            _characterEditorDialogCompletion = completion;
            ActiveCharacterEditorDialog = dialog;
        });
        return completion.Task;
    }

    [RelayCommand]
    private void CancelCharacterEditorDialog()
    {
        CompleteCharacterEditorDialog(CharacterEditorDialogResult.Cancel);
    }

    [RelayCommand]
    private void ConfirmCharacterEditorDialog()
    {
        CompleteCharacterEditorDialog(CharacterEditorDialogResult.Confirm);
    }

    [RelayCommand]
    private void SaveCharacterEditorDialog()
    {
        CompleteCharacterEditorDialog(CharacterEditorDialogResult.Save);
    }

    /// <summary>
    /// The field is cleared before completing, so a continuation that opens a new dialog is not
    /// overwritten; with no pending dialog this only hides the view.
    /// </summary>
    private void CompleteCharacterEditorDialog(CharacterEditorDialogResult result)
    {
        var completion = _characterEditorDialogCompletion;
        _characterEditorDialogCompletion = null;
        ActiveCharacterEditorDialog = null;
        completion?.TrySetResult(result);
    }

    /// <summary>
    /// Cancels every local operation, clears busy flags, cancels any dialog and closes all pickers
    /// and dialogs, leaving no state tied to the old draft.
    /// </summary>
    public void DiscardPendingLocalAuthoringWork()
    {
        CancelLocalAuthoringOperations();
        IsResponseTestBusy = false;
        IsSystemPromptAssistantBusy = false;
        IsMotionPlaybackInProgress = false;
        CompleteCharacterEditorDialog(CharacterEditorDialogResult.Cancel);
        CancelSystemPromptEditor();
        MotionLibraryPicker.Close();
        MotionSetDialog.Close();
        MotionSetSaveDialog.Close();
        IsMotionSetDeleteConfirmationVisible = false;
        VrmModelPicker.Close();
        VoicepacketPicker.Close();
        CharacterCardImageDialog.CancelCommand.Execute(null);
        _hasUnsavedExplicitModelReplacement = false;
    }

    /// <summary>
    /// After cancelling, the old source is disposed and replaced by a fresh one linked to the
    /// shutdown token, so newly captured operations start uncancelled.
    /// </summary>
    private void ResetLocalAuthoringOperations()
    {
        CancelLocalAuthoringOperations();
        _localAuthoringOperations.Dispose();
        _localAuthoringOperations = new CancellationOperation(_shutdownToken);
    }

    /// <summary>
    /// The revision bump under the lock invalidates every captured operation at once; the token is
    /// cancelled only if it is not already.
    /// </summary>
    private void CancelLocalAuthoringOperations()
    {
        lock (_operationCancellationSync)
        {
            _localAuthoringRevision++;
        }

        CancelOfficialVrmListOperation();
        CancelOfficialVrmDownloadOperation();
        CancelMotionPreviewOperation();
        if (!_localAuthoringOperations.IsCancellationRequested)
        {
            _localAuthoringOperations.Cancel();
        }
    }

    /// <summary>
    /// Revision is read with Volatile.Read because it is changed under a lock that this read does
    /// not take.
    /// </summary>
    private LocalAuthoringOperation CaptureLocalAuthoringOperation()
    {
        return new LocalAuthoringOperation(
            CharacterEditorDraft,
            Volatile.Read(ref _localAuthoringRevision),
            _localAuthoringOperations.Token);
    }

    /// <summary>
    /// Current means the token is not cancelled, the revision is unchanged and the draft is the
    /// same reference.
    /// </summary>
    private bool IsCurrentLocalAuthoringOperation(LocalAuthoringOperation operation)
    {
        return !operation.CancellationToken.IsCancellationRequested &&
               operation.Revision == Volatile.Read(ref _localAuthoringRevision) &&
               ReferenceEquals(operation.Draft, CharacterEditorDraft);
    }

    /// <summary>
    /// A null operation has nothing to invalidate and counts as current.
    /// </summary>
    private bool IsCurrentLocalAuthoringOperation(LocalAuthoringOperation? operation)
    {
        return operation is null || IsCurrentLocalAuthoringOperation(operation.Value);
    }

    /// <summary>
    /// The revision and source are swapped under the lock, and the previous source is cancelled
    /// outside it. Two quick loads get revisions 1 and 2; the first is cancelled and fails its
    /// revision check.
    /// </summary>
    private (int Revision, CancellationOperation Cancellation) BeginOfficialVrmListOperation(
        CancellationToken cancellationToken)
    {
        CancellationOperation? previous;
        CancellationOperation current;
        int revision;
        lock (_operationCancellationSync)
        {
            revision = ++_officialVrmListRevision;
            previous = _officialVrmListCancellation;
            current = new CancellationOperation(cancellationToken);
            _officialVrmListCancellation = current;
        }

        previous?.Cancel();
        return (revision, current);
    }

    /// <summary>
    /// Both the revision and the source instance must still match, besides the local operation
    /// being current.
    /// </summary>
    private bool IsCurrentOfficialVrmListOperation(
        LocalAuthoringOperation operation,
        int revision,
        CancellationOperation cancellation)
    {
        if (!IsCurrentLocalAuthoringOperation(operation) || cancellation.IsCancellationRequested)
        {
            return false;
        }

        lock (_operationCancellationSync)
        {
            return revision == _officialVrmListRevision &&
                   ReferenceEquals(_officialVrmListCancellation, cancellation);
        }
    }

    /// <summary>
    /// Bumping the revision fails in-flight checks even before they observe the token; the source
    /// is cancelled outside the lock.
    /// </summary>
    private void CancelOfficialVrmListOperation()
    {
        CancellationOperation? current;
        lock (_operationCancellationSync)
        {
            _officialVrmListRevision++;
            current = _officialVrmListCancellation;
            _officialVrmListCancellation = null;
        }

        current?.Cancel();
    }
}
