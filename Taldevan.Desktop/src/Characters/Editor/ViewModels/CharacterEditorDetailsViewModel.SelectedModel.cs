/*
 * Applies a model picked in the VRM picker to the character draft, starts motion previews, and
 * restores saved editor input after recovery. Marketplace picks only store a reference on the
 * draft, while official models are downloaded through a cache and then applied to the draft. After
 * every await, the download checks that the captured authoring operation, revision and
 * cancellation are still current, and returns quietly if they are not. Motion preview either
 * ensures the existing preview or starts a new one, and hands back its token only if the motion
 * request is still current. Recovery restores plain inputs first, then the dialogs, then grounding
 * calibration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel :
    CommunityToolkit.Mvvm.ComponentModel.ObservableObject,
    IDisposable
{
    private enum GroundingCalibrationStartResult
    {
        Started,
        Superseded,
        RendererRejected,
    }

    private enum PreviewRetryAttemptOutcome
    {
        NotRequired,
        Unavailable,
        Rejected,
        Accepted,
    }

    /// <summary>
    /// The toolkit generates a command for this method. Nothing happens when no item is selected or
    /// a download is already running, so a repeated click cannot start a second download.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task ApplySelectedMarketplaceModelAsync()
    {
        var item = VrmModelPicker.SelectedItem;
        if (item is null || VrmModelPicker.IsDownloading)
        {
            return;
        }

        // The operation is captured once, and its draft and currentness are checked before any
        // work is done.
        var operation = CaptureLocalAuthoringOperation();
        if (operation.Draft is null
            || !IsCurrentLocalAuthoringOperation(operation))
        {
            return;
        }
        // A marketplace item needs no download. Only the reference is stored on the draft, and the
        // flag records an unsaved explicit model replacement, so the model takes effect only after
        // saving.
        if (item.MarketplaceReference is { } reference)
        {
            if (!_marketplaceUiEnabled)
            {
                // 起動中にフラグが変わったビルドでは、グリッドは購入済み一覧を
                // 表示しないため、古いイベント発火を無視します。
                return;
            }
            operation.Draft.SetMarketplaceVrm(reference);
            _hasUnsavedExplicitModelReplacement = true;
            VrmModelPicker.Close();
            _notifications.SetStatus(
                $"{item.Name} をキャラクターのVRMに設定しました。保存後の呼び出しで反映されます。",
                NotificationType.Success);
            return;
        }

        // Without an official model cache, an official item is ignored without any message.
        if (_officialVrmModelCache is null)
        {
            return;
        }
        // The returned revision and cancellation identify this download. Every later check
        // compares against them, so a newer download makes this one stop at its next checkpoint.
        var (downloadRevision, downloadCancellation) =
            BeginOfficialVrmDownloadOperation(operation.CancellationToken);
        VrmModelPicker.SetDownloadState(
            true,
            0,
            "公式モデルをダウンロードしています…");

        try
        {
            // The session can be null, in which case a null access token is passed to the cache.
            AuthSession? session = await _voicepacketAuth
                .GetValidSessionAsync(downloadCancellation.Token)
                .ConfigureAwait(false);
            if (!IsCurrentOfficialVrmDownloadOperation(
                    operation, downloadRevision, downloadCancellation))
            {
                return;
            }
            // Progress callbacks carry the same operation, revision and cancellation, so progress
            // from a stale download can be told apart from the current one.
            var vrmPath = await _officialVrmModelCache
                .GetOrDownloadAsync(
                    session?.AccessToken,
                    item.Id,
                    item.SizeBytes,
                    downloadCancellation.Token,
                    progress => OnOfficialVrmModelDownloadProgressChanged(
                        progress,
                        operation,
                        downloadRevision,
                        downloadCancellation))
                .ConfigureAwait(false);
            if (!IsCurrentOfficialVrmDownloadOperation(
                    operation, downloadRevision, downloadCancellation))
            {
                return;
            }
            // The draft operation is copied with the download's token, so cancelling the download
            // also cancels applying the path. The expression map is reset because the model
            // changes.
            await SetCharacterEditorVrmPathAsync(
                    vrmPath,
                    resetExpressionMap: true,
                    officialVrmModelId: item.Id,
                    operation with { CancellationToken = downloadCancellation.Token })
                .ConfigureAwait(false);
            if (!IsCurrentOfficialVrmDownloadOperation(
                    operation, downloadRevision, downloadCancellation))
            {
                return;
            }
            // Because of ConfigureAwait(false), execution may no longer be on the UI thread, so
            // the picker is closed through the dispatcher.
            await _dispatcher.DispatchAsync(() => VrmModelPicker.Close())
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure is logged and shown only if this download is still current, so an error
            // from a superseded attempt never covers a newer one. Cancellation is swallowed above
            // without any message.
            if (IsCurrentOfficialVrmDownloadOperation(
                    operation, downloadRevision, downloadCancellation))
            {
                await _dispatcher.DispatchAsync(() =>
                {
                    DiagnosticsBootstrap.CaptureHandledException("MarketplaceVrm.LocalSaveFailed", ex);
                    VrmModelPicker.ShowLocalApplyFailure(
                        "公式モデルの適用に失敗しました。時間をおいて再度お試しください。");
                }).ConfigureAwait(false);
            }
        }
        finally
        {
            // This runs on every exit, including the early returns and cancellation.
            CompleteOfficialVrmDownloadOperation(downloadCancellation);
        }
    }

    /// <summary>
    /// Returns the preview token only if the motion operation is still current both before and
    /// after the preview starts. Otherwise it returns null.
    /// </summary>
    private async Task<PreviewOperationToken?> PlayMotionAsync(
        MotionPreviewOperation motionOperation)
    {
        if (!IsCurrentMotionPreviewOperation(motionOperation))
        {
            return null;
        }

        // In preview mode the existing preview is ensured, and no VRM path is checked.
        if (Session.IsCharacterEditorPreviewMode)
        {
            var preview = await EnsureCharacterEditorPreviewAsync()
                .ConfigureAwait(false);
            return preview is { } startedPreview
                && IsCurrentPreviewMotionOperation(startedPreview, motionOperation)
                    ? startedPreview
                    : null;
        }

        var authoring = motionOperation.Authoring;
        var vrmPath = authoring.Draft?.VrmPath;
        // An empty path and a path whose file no longer exists are treated the same, with a
        // warning status dispatched to the UI thread.
        if (string.IsNullOrWhiteSpace(vrmPath)
            || !System.IO.File.Exists(vrmPath))
        {
            await _dispatcher
                .DispatchAsync(() => _notifications.SetStatus(
                    "先にVRMモデルを選んでください",
                    NotificationType.Warning))
                .ConfigureAwait(false);
            return null;
        }

        // The motion's own cancellation replaces the authoring token, so cancelling the motion
        // request also cancels the preview start.
        authoring = authoring with { CancellationToken = motionOperation.Cancellation.Token };
        var result = await StartCharacterEditorPreviewAsync(
                vrmPath,
                RendererModelContextPublishCause.ContinueCurrent,
                authoring)
            .ConfigureAwait(false);
        return result is { } startedPreviewFromStart
            && IsCurrentPreviewMotionOperation(startedPreviewFromStart, motionOperation)
                ? startedPreviewFromStart
                : null;
    }

    /// <summary>
    /// Restores persisted input values keyed by name. Plain inputs come first, then the card image
    /// dialog (only when it was open), the motion set dialog, and grounding calibration.
    /// </summary>
    internal async Task RestorePersistedInputStateAsync(
        Dictionary<string, JsonElement> values)
    {
        RecoveryInputValues.Restore(this, values, RecoveryInputs);

        if (values.TryGetValue("CardImageOpen", out var isOpen)
            && isOpen.GetBoolean())
        {
            // A missing instruction string becomes empty, while the result path may stay null.
            var instruction = values.GetValueOrDefault("CardImageInstruction")
                .GetString() ?? "";
            var resultPath = values.GetValueOrDefault("CardImageResultPath")
                .GetString();
            CharacterCardImageDialog.RestoreUpdateRecovery(instruction, resultPath);
        }

        if (values.TryGetValue("MotionSetDialog", out var motionSetDialog))
        {
            var recovery = JsonSerializer.Deserialize<MotionSetDialogRecovery>(
                motionSetDialog);
            // A JSON null deserializes to null and leaves the motion set dialog untouched.
            if (recovery is not null)
            {
                MotionSetSaveDialog.RestoreUpdateRecovery(recovery);
            }
        }

        if (values.TryGetValue("Grounding", out var groundingJson))
        {
            var grounding = JsonSerializer.Deserialize<GroundingRecovery>(groundingJson);
            if (grounding is not null)
            {
                // When no motion in the current draft has the saved state and path, grounding
                // recovery is skipped silently.
                var motion = CharacterEditorDraft?.MotionGroups
                    .SelectMany(group => group.Motions)
                    .FirstOrDefault(item =>
                        item.State == grounding.State && item.Path == grounding.Path);
                if (motion is not null)
                {
                    // Calibration is reopened for the matched motion and awaited before its saved
                    // numeric offset and offset text are written back.
                    await OpenGroundingCalibrationAsync(motion);
                    GroundingCalibrationWorkingOffsetMeters =
                        grounding.OffsetMeters;
                    GroundingCalibrationWorkingOffsetText =
                        grounding.OffsetText;
                }
            }
        }
    }
}
