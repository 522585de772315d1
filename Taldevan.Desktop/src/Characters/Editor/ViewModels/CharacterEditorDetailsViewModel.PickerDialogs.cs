/*
 * Part of the character editor details view model that runs the grounding-calibration session
 * helpers, the motion library, motion set and voicepacket picker commands, and the motion catalog
 * backend calls behind those pickers. Calibration state lives in _groundingCalibrationOperation
 * and is read or detached under _previewLifecycleGate, and session ids let late callbacks from an
 * older session be told apart from the current one. Picker commands hand work to their picker
 * objects and then re-raise the matching command's CanExecute, so buttons follow selection and
 * busy changes. Catalog calls get an access token from the auth session, and for the first page of
 * the "mine" scope they add motions from installed marketplace releases.
 */
using System.Globalization;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterPreview.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Shared.BackendDesktop.Characters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

// View model for this specific UI area.
public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Ends the body-motion calibration override for this session. With no override token there is
    /// nothing to hand to _bodyMotion, so the result is StaleOrSuperseded and _bodyMotion is not
    /// called.
    /// </summary>
    private PreviewCalibrationOverrideCompletionOutcome CompleteBodyCalibrationOverride(
        GroundingCalibrationOperation calibration,
        PreviewCalibrationOverrideCompletionReason reason)
    {
        if (calibration.BodyOverrideToken is not { } token)
        {
            return PreviewCalibrationOverrideCompletionOutcome.StaleOrSuperseded;
        }

        return _bodyMotion.CompletePreviewCalibrationOverride(token, reason);
    }

    /// <summary>
    /// Suspends the renderer preview only if renderer calibration had begun for this session. Any
    /// exception from the renderer is discarded, so this step cannot throw out of the sync-failure
    /// path that calls it.
    /// </summary>
    private void SuspendPreviewAfterGroundingCalibrationSyncFailure(
        GroundingCalibrationOperation calibration)
    {
        if (!calibration.RendererCalibrationBegun)
        {
            return;
        }

        try
        {
            _renderer.SuspendPreviewForNoMatchingResident(
                calibration.PreviewOperation.OwnerLease);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ends the given session with the Cancel reason. Passing the id as the expected session ties
    /// the call to that one session.
    /// </summary>
    private void CancelGroundingCalibrationSession(long sessionId)
    {
        CompleteGroundingCalibration(
            PreviewCalibrationOverrideCompletionReason.Cancel,
            expectedSessionId: sessionId);
    }

    /// <summary>
    /// The Unsafe suffix follows IsCurrentGroundingCalibrationUnsafe, which is called while
    /// _previewLifecycleGate is held, so the caller must hold that gate. Detached is false and the
    /// other items are null when no session is open. PlaybackId is returned only when renderer
    /// calibration began, so the caller knows whether there is renderer playback to stop.
    /// </summary>
    private (bool Detached, string? PlaybackId, GroundingCalibrationOperation? Calibration) DetachGroundingCalibrationForPageLeaveUnsafe()
    {
        if (_groundingCalibrationOperation is not { } calibration)
        {
            return (false, null, null);
        }

        _groundingCalibrationOperation = null;
        // Moves the sequence past both its own value and the detached session id, so an id issued
        // later cannot equal the detached one. For example, sequence 5 and session 7 give 8.
        // Because of checked, reaching long.MaxValue throws OverflowException instead of wrapping
        // to a negative id.
        _groundingCalibrationSessionSequence = checked(
            Math.Max(_groundingCalibrationSessionSequence, calibration.SessionId) + 1);
        return (
            true,
            calibration.RendererCalibrationBegun ? calibration.PlaybackId : null,
            calibration);
    }

    /// <summary>
    /// Reports a calibration failure for one session. Currency is checked before completion is
    /// attempted, and the error status is shown only when the session was current and completion
    /// succeeded. Failures from a stale or already finished session therefore end without a
    /// message.
    /// </summary>
    private void FailGroundingCalibration(
        long sessionId,
        string message,
        PreviewCalibrationOverrideCompletionReason reason =
            PreviewCalibrationOverrideCompletionReason.Cancel)
    {
        var current = IsCurrentGroundingCalibration(sessionId);
        var completed = CompleteGroundingCalibration(
            reason,
            expectedSessionId: sessionId);
        if (current && completed)
        {
            _notifications.SetStatus(message, NotificationType.Error);
        }
    }

    /// <summary>
    /// Lock-taking wrapper for callers that do not already hold _previewLifecycleGate.
    /// </summary>
    private bool IsCurrentGroundingCalibration(long sessionId)
    {
        lock (_previewLifecycleGate)
        {
            return IsCurrentGroundingCalibrationUnsafe(sessionId);
        }
    }

    /// <summary>
    /// A session is current only when its id matches and its preview operation's owner lease and
    /// lifecycle version are still current. With no open operation the null-conditional comparison
    /// is false.
    /// </summary>
    private bool IsCurrentGroundingCalibrationUnsafe(long sessionId)
    {
        return _groundingCalibrationOperation?.SessionId == sessionId &&
            IsCurrentPreviewOperationUnsafe(
                _groundingCalibrationOperation.PreviewOperation.OwnerLease,
                _groundingCalibrationOperation.PreviewOperation.LifecycleVersion);
    }

    /// <summary>
    /// Computes how far the grounding floor sits above the bottom of the preview, in logical
    /// pixels. It returns 0 without usable bounds. A RenderScaling that is non-finite or at most
    /// zero is treated as 1. Example: height 1200 at scaling 2 gives 600 logical pixels, so sitting
    /// gives 210 and any other posture gives 48.
    /// </summary>
    private double ResolveGroundingCalibrationFloorInsetPx(MotionPosture posture)
    {
        var bounds = _previewBounds;
        if (bounds is null || !bounds.IsUsable)
        {
            return 0;
        }

        var logicalHeight = bounds.Height /
            (double.IsFinite(bounds.RenderScaling) && bounds.RenderScaling > 0
                ? bounds.RenderScaling
                : 1);
        return logicalHeight * (posture == MotionPosture.Sitting
            ? 0.35
            : 0.08);
    }

    /// <summary>
    /// Takes the issuance token and the inset together under the gate, so they come from the same
    /// session. It queues nothing when there is no session or token, or when the renderer no longer
    /// treats the token as current. The renderer call is made after the gate is released, using the
    /// captured values.
    /// </summary>
    private void QueueCurrentGroundingCalibrationStage()
    {
        RendererPreviewCalibrationIssuanceToken issuance;
        double floorInsetPx;
        lock (_previewLifecycleGate)
        {
            if (_groundingCalibrationOperation is not
                {
                    IssuanceToken: { } token,
                    Posture: var currentPosture
                } ||
                !_renderer.IsCurrentPreviewCalibrationIssuance(token))
            {
                return;
            }

            issuance = token;
            floorInsetPx = ResolveGroundingCalibrationFloorInsetPx(currentPosture);
        }

        _renderer.QueuePreviewCalibrationStageGrounding(
            issuance,
            floorInsetPx);
    }

    /// <summary>
    /// Runs the reset through _dispatcher, so the bound properties change on the dispatcher's
    /// thread.
    /// </summary>
    private void ResetGroundingCalibrationViewState()
    {
        _dispatcher.Dispatch(ResetGroundingCalibrationViewStateCore);
    }

    /// <summary>
    /// Clears the target and the status text, zeroes the working offset without a live preview
    /// update, and then marks the state Closed last.
    /// </summary>
    private void ResetGroundingCalibrationViewStateCore()
    {
        GroundingCalibrationTarget = null;
        GroundingCalibrationStatusText = string.Empty;
        SetGroundingCalibrationWorkingOffsetWithoutLiveUpdate(0);
        GroundingCalibrationState = GroundingCalibrationState.Closed;
    }

    /// <summary>
    /// Writes a resolved offset into the property with the suppression flag raised, so the change
    /// can be told apart from a user edit. The flag is cleared in finally even if the setter
    /// throws. The text box is then resynchronised to the same resolved value.
    /// </summary>
    private void SetGroundingCalibrationWorkingOffsetWithoutLiveUpdate(double value)
    {
        var resolved = MotionGroundingOffset.ResolveRuntime(value);
        _suppressGroundingCalibrationWorkingOffsetChange = true;
        try
        {
            GroundingCalibrationWorkingOffsetMeters = resolved;
        }
        finally
        {
            _suppressGroundingCalibrationWorkingOffsetChange = false;
        }

        SynchronizeGroundingCalibrationWorkingOffsetText(resolved);
    }

    /// <summary>
    /// Shows the resolved offset with two decimals in the current culture, for example 0.5 becomes
    /// "0.50", or "0,50" where a comma is the decimal separator. Text built from a resolved number
    /// is valid by construction, so the validity flag is set to true.
    /// </summary>
    private void SynchronizeGroundingCalibrationWorkingOffsetText(double value)
    {
        var resolved = MotionGroundingOffset.ResolveRuntime(value);
        _suppressGroundingCalibrationWorkingOffsetTextChange = true;
        try
        {
            GroundingCalibrationWorkingOffsetText = resolved.ToString(
                "0.00",
                CultureInfo.CurrentCulture);
        }
        finally
        {
            _suppressGroundingCalibrationWorkingOffsetTextChange = false;
        }

        IsGroundingCalibrationWorkingOffsetValid = true;
    }

    /// <summary>
    /// A null group is ignored. The await keeps the captured context, so the CanExecute
    /// notification after opening runs there.
    /// </summary>
    [RelayCommand]
    public async Task OpenMotionLibraryPickerAsync(CharacterMotionGroupView? group)
    {
        if (group is null)
        {
            return;
        }

        await MotionLibraryPicker.OpenAsync(group).ConfigureAwait(true);
        AddSelectedMotionLibraryItemsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void CancelMotionLibraryPicker()
    {
        MotionLibraryPicker.Close();
    }

    /// <summary>
    /// Adding requires a draft, a closed calibration, a selection in the picker and a picker that
    /// is not busy.
    /// </summary>
    private bool CanAddSelectedMotionLibraryItems()
    {
        return CharacterEditorDraft is not null &&
            !IsGroundingCalibrationOpen &&
            MotionLibraryPicker.HasSelection &&
            !MotionLibraryPicker.IsBusy;
    }

    [RelayCommand(CanExecute = nameof(CanAddSelectedMotionLibraryItems))]
    private async Task AddSelectedMotionLibraryItemsAsync()
    {
        // Checked again because the method can run when its CanExecute state is out of date.
        if (!CanAddSelectedMotionLibraryItems())
        {
            return;
        }

        var draft = CharacterEditorDraft;
        if (draft is null)
        {
            return;
        }

        // The cache-path builder lets the picker resolve each selected motion's asset, and each
        // assignment is added together with its asset path.
        foreach (var assignment in MotionLibraryPicker.BuildSelectedAssignments(_motionCatalogCache.BuildCachePath))
        {
            draft.AddMotionAssignment(assignment, assignment.Asset.Path);
        }

        // The preview source is synchronised with the changed draft before the picker closes.
        SyncCharacterEditorPreviewMotionSource();
        MotionLibraryPicker.Close();
        // Awaiting an already completed task adds no waiting.
        await Task.CompletedTask.ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task PreviewMotionLibraryItemAsync(MotionLibraryMotionItemView? item)
    {
        if (item is null)
        {
            return;
        }

        // Plays the item without adding it to the draft. The item's motion id marks which entry is
        // playing.
        var assignment = MotionLibraryPicker.BuildPreviewAssignment(item, string.Empty);
        await PlayPreviewMotionAssignmentAsync(
                assignment,
                item.Name,
                playingMotionId: item.Motion.Id)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the open picker's dialog revision, or null when the picker reports none.
    /// </summary>
    public int? CaptureMotionLibraryUploadRevision()
    {
        return MotionLibraryPicker.CaptureOpenDialogRevision();
    }

    /// <summary>
    /// After the upload, the Add command re-evaluates because the picker's contents or busy state
    /// may have changed.
    /// </summary>
    public async Task UploadMotionLibraryFileAsync(string path)
    {
        await MotionLibraryPicker.UploadMotionFileAsync(path).ConfigureAwait(true);
        AddSelectedMotionLibraryItemsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Takes a revision captured earlier with CaptureMotionLibraryUploadRevision and passes it on
    /// to the picker, so the upload is tied to that dialog opening.
    /// </summary>
    public async Task UploadMotionLibraryFileAsync(string path, int expectedDialogRevision)
    {
        await MotionLibraryPicker.UploadMotionFileAsync(path, expectedDialogRevision).ConfigureAwait(true);
        AddSelectedMotionLibraryItemsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task OpenMotionSetDialogAsync()
    {
        // Without a draft the dialog is not opened, because applying a set needs a draft.
        if (CharacterEditorDraft is null)
        {
            return;
        }

        await MotionSetDialog.OpenAsync(CharacterEditorDraft).ConfigureAwait(true);
        ApplySelectedMotionSetCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void CancelMotionSetDialog()
    {
        MotionSetDialog.Close();
    }

    /// <summary>
    /// Same gating as adding library items, but using the dialog's own applicability and busy
    /// flags.
    /// </summary>
    private bool CanApplySelectedMotionSet()
    {
        return CharacterEditorDraft is not null &&
            !IsGroundingCalibrationOpen &&
            MotionSetDialog.CanApplySelectedSet &&
            !MotionSetDialog.IsBusy;
    }

    [RelayCommand(CanExecute = nameof(CanApplySelectedMotionSet))]
    private async Task ApplySelectedMotionSetAsync()
    {
        if (!CanApplySelectedMotionSet())
        {
            return;
        }

        var draft = CharacterEditorDraft;
        if (draft is null)
        {
            return;
        }

        try
        {
            // If applying throws, neither Close nor the success status is reached, so the dialog
            // stays open and the exception message is shown as an error.
            var result = MotionSetDialog.ApplyToDraft(
                draft,
                buildCachePath: _motionCatalogCache.BuildCachePath);
            SyncCharacterEditorPreviewMotionSource();
            MotionSetDialog.Close();
            // The warning suffix appears only when there are warnings and carries their count, for
            // example 2 warnings add " (2件の警告)".
            var warnings = result.Warnings.Count == 0
                ? string.Empty
                : $" ({result.Warnings.Count}件の警告)";
            _notifications.SetStatus(
                result.AppliedSet.Name + " を適用しました" + warnings,
                NotificationType.Success);
        }
        catch (Exception exception)
        {
            _notifications.SetStatus(
                "モーションセットの適用に失敗しました: " + exception.Message,
                NotificationType.Error);
        }

        await Task.CompletedTask.ConfigureAwait(true);
    }

    [RelayCommand]
    private void SelectCharacterLightingPreset(string presetId)
    {
        // The display settings are queued even when there is no draft, so the preview still
        // receives the current settings.
        CharacterEditorDraft?.ApplyLightingPreset(presetId);
        QueueCurrentPreviewDisplaySettings();
    }

    [RelayCommand]
    private void ResetCharacterLightingToDefault()
    {
        CharacterEditorDraft?.ResetLightingToInherited();
        QueueCurrentPreviewDisplaySettings();
    }

    [RelayCommand]
    private void SelectConversationOnlyPurpose()
    {
        // Conversation-only has no extra precondition, unlike the work-assistant purpose.
        if (CharacterEditorDraft is not null)
        {
            CharacterEditorDraft.Purpose = CharacterPurpose.ConversationOnly;
        }
    }

    [RelayCommand]
    private void SelectWorkAssistantPurpose()
    {
        // The work-assistant purpose is refused while CanSelectWorkAssistantPurpose is false.
        if (!CanSelectWorkAssistantPurpose)
        {
            return;
        }

        if (CharacterEditorDraft is not null)
        {
            CharacterEditorDraft.Purpose = CharacterPurpose.WorkAssistant;
        }
    }

    [RelayCommand]
    public Task RefreshCharacterVoicepacketOptionsAsync()
    {
        // Reloads the options with the draft's current voicepacket kept selected, or with no
        // selection when there is no draft.
        return LoadCharacterVoicepacketOptionsAsync(CharacterEditorDraft?.VoicepacketId);
    }

    [RelayCommand]
    public async Task OpenCharacterVoicepacketPickerAsync()
    {
        var draft = CharacterEditorDraft;
        if (draft is null)
        {
            return;
        }

        // Opens the picker first with an unset choice and the draft's marketplace voice, then
        // fills its options from the load that follows.
        VoicepacketPicker.Open(
            draft.DisplayName,
            draft.VoicepacketId,
            includeUnsetOption: true,
            selectedMarketplaceVoice: draft.MarketplaceVoice);
        await LoadCharacterVoicepacketOptionsAsync(draft.VoicepacketId).ConfigureAwait(true);
    }

    [RelayCommand]
    private void CancelCharacterVoicepacketPicker()
    {
        VoicepacketPicker.Close();
    }

    [RelayCommand]
    private void ConfirmCharacterVoicepacketPicker()
    {
        var selectedId = VoicepacketPicker.SelectedVoicepacketId;
        var selectedMarketplaceVoice = VoicepacketPicker.SelectedMarketplaceVoice;
        // A selected marketplace voice takes precedence over the plain voicepacket id. When the
        // marketplace UI is disabled the picker closes and the draft is left unchanged.
        if (selectedMarketplaceVoice is not null)
        {
            if (!_marketplaceUiEnabled)
            {
                VoicepacketPicker.Close();
                return;
            }

            CharacterEditorDraft?.SetMarketplaceVoice(selectedMarketplaceVoice);
        }
        else
        {
            CharacterEditorDraft?.SetVoicepacketId(selectedId);
        }
        // The editor's own option selection follows the picker's id in both branches that change
        // the draft.
        SelectCharacterVoicepacketOption(selectedId);
        VoicepacketPicker.Close();
    }

    [RelayCommand]
    private async Task PreviewCharacterVoicepacketPickerItemAsync(VoicepacketPickerItemView? item)
    {
        // Only previewable items with an id are played. A null sample is skipped without any
        // status.
        if (item is not { CanPreview: true, Id: { } id })
        {
            return;
        }

        try
        {
            var audio = await _voicepacketPickerService.GetSampleAudioAsync(
                id,
                _shutdownToken).ConfigureAwait(false);
            if (audio is null)
            {
                return;
            }

            // The WAV data is normalised before playback. Cancellation through _shutdownToken ends
            // quietly, and any other failure is shown as an error status.
            var normalized = SpeechPlaybackCoordinator.NormalizeWavForPlayback(audio);
            await _voicePreviewPlaybackService.PlayAsync(
                normalized,
                SpeechPlaybackCoordinator.SegmentContinuationTiming,
                _shutdownToken).ConfigureAwait(false);
            _notifications.SetStatus($"{item.Name} を試聴しました。", NotificationType.Success);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _notifications.SetStatus(
                "ボイス試聴に失敗しました: " + exception.Message,
                NotificationType.Error);
        }
    }

    public async Task LoadCharacterVoicepacketOptionsAsync(Guid? selectedVoicepacketId)
    {
        // The busy flag is set through the dispatcher, and later updates to it also go through the
        // dispatcher, because the work after it runs without a captured context.
        await _dispatcher.DispatchAsync(() =>
        {
            VoicepacketPicker.IsBusy = true;
        }).ConfigureAwait(false);

        try
        {
            var voicepackets = (await _voicepacketPickerService.ListAsync(
                _shutdownToken).ConfigureAwait(false)).ToList();
            // Marketplace voicepackets are added only when the marketplace UI is on, the downloads
            // service exists and a valid session is found. Otherwise only the local list is used.
            if (_marketplaceUiEnabled && _marketplaceDownloads is not null)
            {
                var session = await _voicepacketAuth.GetValidSessionAsync(
                    _shutdownToken).ConfigureAwait(false);
                if (session is not null)
                {
                    var installed = await _marketplaceDownloads.ListInstalledReleasesAsync(
                        session.User.Id,
                        _shutdownToken).ConfigureAwait(false);
                    // Each installed release contributes its voicepacket assets, carrying their
                    // marketplace reference.
                    voicepackets.AddRange(installed.SelectMany(release => release.Voicepackets));
                }
            }

            // The options and the busy flag are updated in one dispatch, so the picker leaves its
            // busy state at the same moment the list appears.
            await _dispatcher.DispatchAsync(() =>
            {
                // The editor's own options (the voice tab's name) and the picker take one list.
                SyncCharacterVoicepacketOptions(voicepackets, selectedVoicepacketId);
                VoicepacketPicker.IsBusy = false;
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // On failure the busy flag is cleared before the error status is set.
            await _dispatcher.DispatchAsync(() =>
            {
                VoicepacketPicker.IsBusy = false;
            }).ConfigureAwait(false);
            _notifications.SetStatus(
                "キャラクター発話用ボイス一覧の取得に失敗しました: " + exception.Message,
                NotificationType.Error);
        }
    }

    /// <summary>
    /// Fetches one catalog page and, only for the first page of the "mine" scope, with the
    /// marketplace UI on, the downloads service present and a valid session, appends motion assets
    /// from installed releases. The appended items are not counted against query.Limit, and
    /// NextCursor comes from the catalog page alone.
    /// </summary>
    private async Task<DesktopMotionListPage> LoadMotionLibraryPageAsync(
        MotionLibraryPickerQuery query,
        CancellationToken cancellationToken)
    {
        // The token may be null when there is no session, and it is passed to the client as it is.
        var accessToken = await GetMotionCatalogAccessTokenAsync(cancellationToken)
            .ConfigureAwait(false);
        var page = await _motionCatalogClient.ListMotionsAsync(
            accessToken,
            query.Scope,
            query.MotionKey,
            query.Search,
            query.Cursor,
            query.Limit,
            cancellationToken).ConfigureAwait(false);
        if (!_marketplaceUiEnabled ||
            _marketplaceDownloads is null ||
            !string.Equals(query.Scope, "mine", StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(query.Cursor))
        {
            return page;
        }

        var session = await _voicepacketAuth
            .GetValidSessionAsync(cancellationToken)
            .ConfigureAwait(false);
        if (session is null)
        {
            return page;
        }

        // Converts each installed motion asset into a DesktopMotion. Durations change from
        // milliseconds to seconds, for example 2500 becomes 2.5, and grounding changes from
        // micrometers to meters, for example 15000 becomes 0.015. The name gets the release's
        // version label in full-width parentheses, and the asset is then filtered by the query's
        // key and search the same way as the catalog.
        var marketplaceMotions = (await _marketplaceDownloads
            .ListInstalledReleasesAsync(session.User.Id, cancellationToken)
            .ConfigureAwait(false))
            .SelectMany(release => release.Assets
                .Where(asset => string.Equals(
                    asset.Kind,
                    "motion",
                    StringComparison.Ordinal))
                .Select(asset => new DesktopMotion(
                    asset.ItemId,
                    session.User.Id,
                    "mine",
                    asset.DisplayName + "（" + release.VersionLabel + "）",
                    asset.GroupName,
                    asset.MotionKey,
                    asset.ContentType,
                    asset.SizeBytes,
                    asset.DurationMilliseconds is { } durationMilliseconds
                        ? durationMilliseconds / 1_000d
                        : null,
                    "available",
                    release.InstalledAt,
                    release.InstalledAt,
                    asset.GroundingOffsetMicrometers is { } grounding
                        ? grounding / 1_000_000d
                        : null,
                    MarketplaceProductId: release.ProductId,
                    MarketplaceReleaseId: release.ReleaseId,
                    MarketplaceItemId: asset.ItemId,
                    MarketplaceGroupName: asset.GroupName)))
            .Where(motion =>
                (string.IsNullOrWhiteSpace(query.MotionKey) ||
                    string.Equals(
                        motion.MotionKey,
                        query.MotionKey,
                        StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(query.Search) ||
                    motion.Name.Contains(query.Search, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        return new DesktopMotionListPage(
            page.Items.Concat(marketplaceMotions).ToArray(),
            page.NextCursor);
    }

    /// <summary>
    /// Uploads in three steps: it requests a target described by the file's name, GLB content type,
    /// length and Base64 SHA-256 checksum, uploads the file to that target, and then registers the
    /// motion under the file name without its extension.
    /// </summary>
    private async Task<DesktopMotion> UploadMotionLibraryFileCoreAsync(
        string path,
        string motionKey,
        CancellationToken cancellationToken)
    {
        // Throws before the file is read when nobody is signed in.
        var accessToken = await RequireMotionCatalogAccessTokenAsync(cancellationToken)
            .ConfigureAwait(false);
        var fileInfo = new FileInfo(path);
        var fileName = fileInfo.Name;
        // This stream is used only for the checksum. It is declared with await using var, so it
        // stays open until the method returns while the upload reads the path separately.
        await using var checksumStream = File.OpenRead(path);
        var contentChecksumBase64 = Convert.ToBase64String(
            await SHA256.HashDataAsync(checksumStream, cancellationToken).ConfigureAwait(false));
        var target = await _motionCatalogClient.CreateUploadTargetAsync(
            accessToken,
            fileName,
            "model/gltf-binary",
            fileInfo.Length,
            contentChecksumBase64,
            cancellationToken).ConfigureAwait(false);
        await _motionCatalogClient.UploadMotionAsync(target, path, cancellationToken).ConfigureAwait(false);
        return await _motionCatalogClient.CreateMotionAsync(
                accessToken,
                new MotionCreateRequest(
                    Path.GetFileNameWithoutExtension(fileName),
                    motionKey,
                    null,
                    target.ObjectKey,
                    null),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists motion sets for the scope and passes a token that may be null.
    /// </summary>
    private async Task<IReadOnlyList<DesktopMotionSet>> LoadMotionSetsAsync(
        string scope,
        CancellationToken cancellationToken)
    {
        var accessToken = await GetMotionCatalogAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        return await _motionCatalogClient.ListMotionSetsAsync(accessToken, scope, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches one set's details and passes a token that may be null.
    /// </summary>
    private async Task<DesktopMotionSetDetails> LoadMotionSetDetailsAsync(
        Guid motionSetId,
        CancellationToken cancellationToken)
    {
        var accessToken = await GetMotionCatalogAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        return await _motionCatalogClient.GetMotionSetAsync(
                accessToken,
                motionSetId,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Null when there is no valid session.
    /// </summary>
    private async Task<string?> GetMotionCatalogAccessTokenAsync(CancellationToken cancellationToken)
    {
        var session = await _voicepacketAuth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false);
        return session?.AccessToken;
    }

    /// <summary>
    /// Converts a missing or whitespace token into a DesktopMotionCatalogException with a sign-in
    /// message, for operations such as uploads that cannot run without a token.
    /// </summary>
    private async Task<string> RequireMotionCatalogAccessTokenAsync(CancellationToken cancellationToken)
    {
        var accessToken = await GetMotionCatalogAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new DesktopMotionCatalogException(
                "ログインしてからモーション操作を行ってください。");
        }

        return accessToken;
    }
}
