/*
 * Drives the voicepacket creation wizard through its steps. Step 1 takes a name and TTS kind, step
 * 2 takes a method plus a one-time voice-source acknowledgement, and step 3 is either ZIP settings
 * or sentence-by-sentence recording. It also handles the close confirmation that saves or discards
 * a recording. The confirm commands read _voiceRecordingExitIntent to decide whether to start a
 * new session, return to step 2 or close the wizard, then reset it to CloseWizard. For AppExit or
 * Logout intents they also answer the pending app-exit confirmation. UI-bound state changes go
 * through _creationDispatcher, and sign-out or user switches stop and save any open recording,
 * keeping the wizard open when that fails.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.Notifications;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketCreationViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Asks the recording model, on the dispatcher, to dismiss its saved-session delete
    /// confirmation. When it cannot, the window is brought up so the user sees that confirmation,
    /// and false tells the caller to hold the exit. canContinue is read only after the awaited
    /// dispatch has run the lambda.
    /// </summary>
    private async Task<bool> PrepareSavedSessionDeleteConfirmationForExitAsync()
    {
        var canContinue = true;
        await _creationDispatcher.DispatchAsync(() =>
        {
            canContinue = _voiceRecording.TryDismissSavedSessionDeleteConfirmationForExit();
            if (!canContinue)
                WindowRequested?.Invoke(true);
        }).ConfigureAwait(false);
        return canContinue;
    }

    [RelayCommand]
    private void CancelCloseVoicepacketRecording()
    {
        // Ignored while a save or discard is running, so the dialog state is not reset underneath
        // it.
        if (IsVoicepacketCloseBusy)
            return;

        // Captured before the intent is reset to CloseWizard below, which would otherwise lose
        // whether this dialog came from an app exit or logout.
        var wasExternalExit = IsExternalVoicepacketExitIntent(_voiceRecordingExitIntent);
        IsVoicepacketCreateCloseConfirmOpen = false;
        VoicepacketCloseErrorMessage = string.Empty;
        _voiceRecordingExitIntent = VoiceRecordingExitIntent.CloseWizard;
        NotifyVoiceRecordingExitDialogPropertiesChanged();
        // For an app exit or logout, cancelling the dialog answers the pending exit confirmation
        // with false, so the exit does not go ahead.
        if (wasExternalExit)
            CompleteAppExitConfirmation(false);
    }

    [RelayCommand]
    private async Task ConfirmSaveAndCloseVoicepacketRecordingAsync()
    {
        if (IsVoicepacketCloseBusy)
            return;

        await _creationDispatcher.DispatchAsync(() =>
        {
            // The busy flag blocks the other close commands and the cancel command until the save
            // finishes.
            IsVoicepacketCloseBusy = true;
        }).ConfigureAwait(false);

        try
        {
            // The exit is completed only when the save reports success; on false the confirmation
            // dialog stays open so the user can retry or discard instead.
            if (await SaveVoicepacketRecordingAsync().ConfigureAwait(false))
                await CompleteVoicepacketRecordingExitAsync().ConfigureAwait(false);
        }
        finally
        {
            // Runs even if saving throws, so the dialog never stays stuck in its busy state.
            await _creationDispatcher.DispatchAsync(() =>
            {
                IsVoicepacketCloseBusy = false;
            }).ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private async Task ConfirmDiscardAndCloseVoicepacketRecordingAsync()
    {
        if (IsVoicepacketCloseBusy)
            return;

        await _creationDispatcher.DispatchAsync(() =>
        {
            IsVoicepacketCloseBusy = true;
        }).ConfigureAwait(false);

        // With no recording model there is nothing to discard, and the exit proceeds directly.
        if (_voiceRecording is not null)
        {
            try
            {
                await _voiceRecording.DiscardCurrentSessionAsync(_shutdownToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled discard only clears the busy flag and leaves the dialog as it is,
                // without an error message.
                await _creationDispatcher.DispatchAsync(() =>
                {
                    IsVoicepacketCloseBusy = false;
                }).ConfigureAwait(false);
                return;
            }
            catch (Exception exception)
            {
                // On any other failure the dialog stays open with an error, because the exit must
                // not complete while the discarded session could not be cleaned up.
                await _creationDispatcher.DispatchAsync(() =>
                {
                    _voiceRecording.SetErrorStatus($"収録を破棄できませんでした: {exception.Message}");
                    VoicepacketCloseErrorMessage = "元の状態を復元できないため、破棄を完了できません。確認画面を閉じずに再試行してください。";
                    IsVoicepacketCloseBusy = false;
                }).ConfigureAwait(false);
                return;
            }
        }

        try
        {
            await CompleteVoicepacketRecordingExitAsync().ConfigureAwait(false);
        }
        finally
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                IsVoicepacketCloseBusy = false;
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Abandons creation outright rather than saving or discarding a recording. It closes the
    /// dialog and the wizard, clears progress and draft errors, and drops the pending _mio request
    /// id, fingerprint, id and name, so a later create starts without them.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmCancelVoicepacketCreateAsync()
    {
        // Read before the dispatch below resets the intent to CloseWizard.
        var isExternalExit = IsExternalVoicepacketExitIntent(_voiceRecordingExitIntent);
        await _creationDispatcher.DispatchAsync(() =>
        {
            IsVoicepacketCreateCloseConfirmOpen = false;
            VoicepacketCloseErrorMessage = string.Empty;
            IsVoicepacketCloseBusy = false;
            IsVoicepacketCreateOpen = false;
            VoicepacketCreateProgressText = string.Empty;
            VoicepacketCreateDraft.ClearError();
            _mioVoicepacketRequestId = null;
            _mioVoicepacketContentFingerprint = null;
            _pendingMioVoicepacketId = null;
            _pendingMioVoicepacketName = null;
            _voiceRecordingExitIntent = VoiceRecordingExitIntent.CloseWizard;
            NotifyVoiceRecordingExitDialogPropertiesChanged();
        }).ConfigureAwait(false);
        // An app exit or logout that reaches this point is allowed to proceed.
        if (isExternalExit)
            CompleteAppExitConfirmation(true);
    }

    /// <summary>
    /// Goes through the exit confirmation with the StartNewRecording intent.
    /// CompleteVoicepacketRecordingExitAsync then calls StartNewVoiceRecordingCoreAsync once the
    /// current recording has been saved or discarded.
    /// </summary>
    [RelayCommand]
    private Task StartNewVoiceRecordingAsync() => RequestVoicepacketRecordingExitAsync(VoiceRecordingExitIntent.StartNewRecording);

    /// <summary>
    /// Starts a blank session from the draft's name and TTS kind. Callers detect failure afterwards
    /// through VoiceRecording.HasSession, since errors are reported only as recording status and
    /// not thrown.
    /// </summary>
    private async Task StartNewVoiceRecordingCoreAsync()
    {
        if (IsVoicepacketBusy)
            return;

        try
        {
            await _voiceRecording.StartNewSessionAsync(VoicepacketCreateDraft.Name, VoicepacketCreateDraft.TtsKind, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 閉じる・ログアウト時の中断は失敗として扱わない。
        }
        catch (Exception exception)
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                _voiceRecording.SetErrorStatus($"新しい収録を開始できませんでした: {exception.Message}");
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finishes a confirmed save or discard according to the stored intent. StartNewRecording opens
    /// a fresh session, PreviousStep returns to wizard step 2, and every other intent closes the
    /// wizard.
    /// </summary>
    private async Task CompleteVoicepacketRecordingExitAsync()
    {
        // Snapshot, because the field is reset to CloseWizard at the end and a new session start
        // may take time.
        var intent = _voiceRecordingExitIntent;
        await _creationDispatcher.DispatchAsync(() =>
        {
            IsVoicepacketCreateCloseConfirmOpen = false;
            IsVoicepacketCloseBusy = false;
            VoicepacketCloseErrorMessage = string.Empty;
            VoicepacketCreateProgressText = string.Empty;
            VoicepacketCreateDraft.ClearError();
        }).ConfigureAwait(false);

        if (intent == VoiceRecordingExitIntent.StartNewRecording)
            await StartNewVoiceRecordingCoreAsync().ConfigureAwait(false);
        else
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                _voiceRecording.ResetForNewDialog();
                if (intent == VoiceRecordingExitIntent.PreviousStep)
                {
                    VoicepacketCreationStage = VoicepacketCreationStage.Wizard;
                    VoicepacketCreationStep = 2;
                }
                else
                {
                    IsVoicepacketCreateOpen = false;
                }
            }).ConfigureAwait(false);
            // Raised only when the current session was reset rather than replaced, so listeners
            // reload the saved session list.
            RecordingSessionsChanged?.Invoke();
        }

        // Every completed exit falls back to CloseWizard, so the next close request starts from
        // the plain close dialog.
        _voiceRecordingExitIntent = VoiceRecordingExitIntent.CloseWizard;
        NotifyVoiceRecordingExitDialogPropertiesChanged();
        if (IsExternalVoicepacketExitIntent(intent))
            CompleteAppExitConfirmation(true);
    }

    private void CompleteAppExitConfirmation(bool canExit)
    {
        // Exchange takes the pending TaskCompletionSource and clears the field atomically, so only
        // the first caller sets the result; any later call finds null and does nothing.
        Interlocked.Exchange(ref _appExitConfirmation, null)?.TrySetResult(canExit);
    }

    /// <summary>
    /// Runs at most one tracked creation operation at a time. A caller arriving while one is
    /// registered awaits that operation's completion instead, and its own delegate is never
    /// invoked.
    /// </summary>
    private async Task RunTrackedVoicepacketCreationOperationAsync(
        Func<CancellationToken, Task> operation)
    {
        CancellationTokenSource? operationCancellation = null;
        TaskCompletionSource<bool>? operationCompletion = null;
        Task? activeOperation = null;
        lock (_voicepacketCreationOperationGate)
        {
            if (_voicepacketCreationOperationCompletion is not null)
            {
                activeOperation = _voicepacketCreationOperationCompletion.Task;
            }
            else
            {
                // Linked to _shutdownToken, so the operation is cancelled either by shutdown or by
                // CancelAndWaitForVoicepacketCreationOperationAsync.
                operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
                // Asynchronous continuations keep waiters from resuming inline inside the lock
                // when TrySetResult is called in the finally block.
                operationCompletion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _voicepacketCreationOperationCancellation = operationCancellation;
                _voicepacketCreationOperationCompletion = operationCompletion;
            }
        }

        if (activeOperation is not null)
        {
            await activeOperation.ConfigureAwait(false);
            return;
        }

        try
        {
            // The null-forgiving operators hold because this path is reached only when the else
            // branch above created both objects.
            await operation(operationCancellation!.Token).ConfigureAwait(false);
        }
        finally
        {
            lock (_voicepacketCreationOperationGate)
            {
                // Only the call that registered this completion clears the slot. The completion is
                // set to true even when the operation threw, so waiters never see that exception;
                // it reaches this caller only.
                if (ReferenceEquals(_voicepacketCreationOperationCompletion, operationCompletion))
                {
                    operationCompletion!.TrySetResult(true);
                    _voicepacketCreationOperationCancellation = null;
                    _voicepacketCreationOperationCompletion = null;
                }
            }

            // Disposed after the slot is cleared. A concurrent canceller may still hold a
            // reference, which is why it catches ObjectDisposedException.
            operationCancellation!.Dispose();
        }
    }

    /// <summary>
    /// Cancels the tracked operation, if any, and waits until its finally block has released the
    /// slot. Returns at once when nothing is registered.
    /// </summary>
    private async Task CancelAndWaitForVoicepacketCreationOperationAsync()
    {
        CancellationTokenSource? operationCancellation;
        Task? completion;
        lock (_voicepacketCreationOperationGate)
        {
            operationCancellation = _voicepacketCreationOperationCancellation;
            completion = _voicepacketCreationOperationCompletion?.Task;
        }

        if (completion is null)
            return;

        try
        {
            operationCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 操作側が完了処理中・完了後にトークンソースを破棄している場合は
            // 完了済みとして、UI側の終了処理を先へ進める。
        }

        // The completion is always set, even on failure, so this wait ends once the operation
        // stops, however long it takes to observe the token.
        await completion.ConfigureAwait(false);
    }

    /// <summary>
    /// AppExit and Logout are the intents whose close answers the app-exit confirmation through
    /// CompleteAppExitConfirmation.
    /// </summary>
    private static bool IsExternalVoicepacketExitIntent(VoiceRecordingExitIntent intent)
    {
        return intent is VoiceRecordingExitIntent.AppExit
            or VoiceRecordingExitIntent.Logout;
    }

    /// <summary>
    /// Returns true when the wizard may move to another user, after stopping, saving and closing
    /// any recording owned by the previous user. Returns false, with the window raised, when that
    /// cannot be done safely.
    /// </summary>
    internal async Task<bool> PrepareForAuthenticatedUserChangeAsync(
        Guid nextUserId,
        CancellationToken cancellationToken)
    {
        if (nextUserId == Guid.Empty)
            throw new ArgumentException("次のユーザーIDを指定してください。", nameof(nextUserId));

        // Serializes user transitions. The wait sits outside the try, so a cancelled wait does not
        // release a semaphore it never acquired.
        await _authenticationTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // No recording owner, or the same user, means there is nothing to hand over.
            if (_recordingOwnerUserId is null || _recordingOwnerUserId == nextUserId)
                return true;

            // A running creation for the previous user blocks the switch instead of being
            // cancelled here.
            if (IsVoicepacketBusy)
            {
                await _creationDispatcher.DispatchAsync(() =>
                {
                    VoicepacketCreateDraft.SetError(
                        "前のユーザーのボイス作成処理が完了していないため、別のユーザーへ切り替えられません。",
                        VoicepacketCreateDraftErrorTarget.General);
                    WindowRequested?.Invoke(true);
                }).ConfigureAwait(false);
                return false;
            }

            if (VoiceRecording.HasSession)
            {
                // The recording must be stopped before saving. Either step failing keeps the
                // wizard as it is and refuses the switch.
                var stopped = await VoiceRecording.SuspendForCloseConfirmationAsync(cancellationToken).ConfigureAwait(false);
                if (!stopped)
                {
                    await _creationDispatcher.DispatchAsync(() =>
                    {
                        VoicepacketCloseErrorMessage = "前のユーザーの録音を停止できないため、別のユーザーへ切り替えられません。";
                        WindowRequested?.Invoke(true);
                    }).ConfigureAwait(false);
                    return false;
                }

                var saved = await SaveVoicepacketRecordingAsync().ConfigureAwait(false);
                if (!saved)
                {
                    await _creationDispatcher.DispatchAsync(() =>
                    {
                        WindowRequested?.Invoke(true);
                    }).ConfigureAwait(false);
                    return false;
                }
            }

            // Reached with no session or after a successful save, so resetting the recording model
            // cannot drop unsaved audio.
            await _creationDispatcher.DispatchAsync(() =>
            {
                _voiceRecording.ResetForNewDialog();
                IsVoicepacketCreateCloseConfirmOpen = false;
                IsVoicepacketCloseBusy = false;
                VoicepacketCloseErrorMessage = string.Empty;
                IsVoicepacketCreateOpen = false;
            }).ConfigureAwait(false);
            RecordingSessionsChanged?.Invoke();
            return true;
        }
        finally
        {
            _authenticationTransitionGate.Release();
        }
    }

    /// <summary>
    /// Reopens the wizard with an error so the user can still save or discard the recording that
    /// sign-out could not close.
    /// </summary>
    private async Task KeepVoicepacketRecordingOpenAfterAuthenticationLossAsync()
    {
        await _creationDispatcher.DispatchAsync(() =>
        {
            IsVoicepacketCreateOpen = true;
            VoicepacketCloseErrorMessage = "収録を停止または保存できなかったため、画面を保持しています。保存または破棄をもう一度お試しください。";
        }).ConfigureAwait(false);
        _notifications.SetStatus(
            "認証の有効期限が切れましたが、収録を安全に停止または保存できなかったため、ボイス作成画面を保持しています。",
            NotificationType.Error);
    }

    /// <summary>
    /// Closes the wizard after sign-out. A running creation is cancelled first. An open recording
    /// is stopped and saved, never discarded; when that fails the wizard stays open so the user can
    /// still save or discard. Only a completed close lets a pending exit go ahead.
    /// </summary>
    private async Task HandleAuthenticationLostAsync()
    {
        // No creation operation is still running while the recording is saved and the wizard is
        // reset.
        await CancelAndWaitForVoicepacketCreationOperationAsync().ConfigureAwait(false);
        if (VoiceRecording.HasSession)
        {
            var stopped = await VoiceRecording.SuspendForCloseConfirmationAsync(_shutdownToken).ConfigureAwait(false);
            // Short-circuits, so saving is attempted only after the recording has actually
            // stopped.
            if (!stopped || !await SaveVoicepacketRecordingAsync().ConfigureAwait(false))
            {
                await KeepVoicepacketRecordingOpenAfterAuthenticationLossAsync().ConfigureAwait(false);
                // A pending app exit is refused, leaving the recording on screen for the user.
                CompleteAppExitConfirmation(false);
                return;
            }
        }

        await _creationDispatcher.DispatchAsync(() =>
        {
            _voiceRecording.ResetForNewDialog();
            IsVoicepacketCreateCloseConfirmOpen = false;
            IsVoicepacketCloseBusy = false;
            VoicepacketCloseErrorMessage = string.Empty;
            VoicepacketCreateProgressText = string.Empty;
            IsVoicepacketCreateOpen = false;
        }).ConfigureAwait(false);
        RecordingSessionsChanged?.Invoke();
        // Only a fully closed wizard lets a pending exit proceed.
        CompleteAppExitConfirmation(true);
    }

    /// <summary>
    /// Every exception path still answers the app-exit confirmation with false, so a waiting exit
    /// always gets a result.
    /// </summary>
    private async Task HandleAuthenticationLostSafelyAsync()
    {
        try
        {
            await HandleAuthenticationLostAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // ログアウト・アプリ終了時の中断は通常のライフサイクルとして扱う。
            CompleteAppExitConfirmation(false);
        }
        catch (Exception exception)
        {
            CompleteAppExitConfirmation(false);
            _notifications.SetStatus(
                $"認証失効時のボイス作成画面終了に失敗しました: {exception.Message}",
                NotificationType.Error);
        }
    }

    /// <summary>
    /// Raised together whenever the exit intent or busy state changes, so bindings re-read the
    /// dialog's title, message, button labels and button visibility.
    /// </summary>
    private void NotifyVoiceRecordingExitDialogPropertiesChanged()
    {
        OnPropertyChanged(nameof(VoicepacketCloseDialogTitle));
        OnPropertyChanged(nameof(VoicepacketCloseDialogMessage));
        OnPropertyChanged(nameof(VoicepacketCloseDiscardButtonLabel));
        OnPropertyChanged(nameof(VoicepacketCloseSaveButtonLabel));
        OnPropertyChanged(nameof(VoicepacketCloseZipDiscardButtonLabel));
        OnPropertyChanged(nameof(IsVoicepacketCloseDiscardVisible));
        OnPropertyChanged(nameof(IsVoicepacketCloseKeepVisible));
        OnPropertyChanged(nameof(IsVoicepacketCloseZipDiscardVisible));
        OnPropertyChanged(nameof(IsVoicepacketCloseSaveVisible));
        OnPropertyChanged(nameof(IsVoicepacketCloseBusy));
        OnPropertyChanged(nameof(HasVoicepacketCloseError));
    }

    private async Task SelectVoicepacketRecordingModeAsync()
    {
        // Leaves IsRecordingMode untouched, which ContinueFromVoicepacketMethodSelectionAsync
        // checks afterwards to stop before starting a session.
        if (!CanSelectVoiceRecordingMode)
        {
            _voiceRecording.SetErrorStatus(VoiceRecordingUnavailableMessage);
            return;
        }

        VoicepacketCreateDraft.IsRecordingMode = true;
        await PrepareVoiceRecordingChoicesAsync().ConfigureAwait(false);
    }

    private async Task PrepareVoiceRecordingChoicesAsync()
    {
        try
        {
            // Cleanup failure is only a warning and preparation still runs. A cancelled cleanup
            // skips preparation too.
            await _voiceRecording.CleanupExpiredEmptySessionsAsync(_shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            _notifications.SetStatus($"古い空の収録データを整理できませんでした: {exception.Message}", NotificationType.Warning);
        }

        try
        {
            await _voiceRecording.PrepareAsync(VoicepacketCreateDraft.Name, VoicepacketCreateDraft.TtsKind, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 認証失効・アプリ終了時は古い画面状態を更新しない。
        }
        catch (Exception exception)
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                _voiceRecording.SetErrorStatus($"収録画面を準備できませんでした: {exception.Message}");
                VoicepacketCreateDraft.SetError(exception.Message, VoicepacketCreateDraftErrorTarget.General);
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Step 1 checks the name and that a TTS kind is available and chosen. Step 2 checks the
    /// method, then routes through the voice-source acknowledgement dialog if this user has not
    /// accepted it yet. Step 3 is excluded by CanGoToNextVoicepacketCreationStep.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoToNextVoicepacketCreationStep))]
    private async Task GoToNextVoicepacketCreationStepAsync()
    {
        if (VoicepacketCreationStep == 1)
        {
            if (string.IsNullOrWhiteSpace(VoicepacketCreateDraft.Name))
            {
                VoicepacketCreateDraft.SetError("名前を入力してください。", VoicepacketCreateDraftErrorTarget.Name);
                return;
            }

            if (!VoicepacketCreateDraft.HasAvailableTtsKinds || string.IsNullOrWhiteSpace(VoicepacketCreateDraft.TtsKind))
            {
                VoicepacketCreateDraft.SetError("TTSを選択してください。", VoicepacketCreateDraftErrorTarget.General);
                return;
            }

            VoicepacketCreateDraft.ClearError();
            VoicepacketCreationStep = 2;
            return;
        }

        if (VoicepacketCreationStep == 2)
        {
            if (SelectedVoicepacketCreationMethod == VoicepacketCreationMethod.None)
            {
                VoicepacketCreateDraft.SetError("作成方法を選択してください。", VoicepacketCreateDraftErrorTarget.General);
                return;
            }

            VoicepacketCreateDraft.ClearError();
            if (!IsVoiceSourceAcknowledgedForCurrentUser)
            {
                // The continuation makes ConfirmVoiceSourceAcknowledgementAsync resume this
                // advance after the user confirms.
                RequestVoiceSourceAcknowledgement(VoiceSourceAcknowledgementContinuation.AdvanceFromMethodSelection);
                return;
            }

            await ContinueFromVoicepacketMethodSelectionAsync().ConfigureAwait(false);
        }
    }

    private async Task ContinueFromVoicepacketMethodSelectionAsync()
    {
        // ZIP creation leaves recording mode and goes to the ZIP settings stage as step 3.
        if (SelectedVoicepacketCreationMethod == VoicepacketCreationMethod.Zip)
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                VoicepacketCreateDraft.IsRecordingMode = false;
                VoicepacketCreationStage = VoicepacketCreationStage.ZipSettings;
                VoicepacketCreationStep = 3;
            }).ConfigureAwait(false);
            return;
        }

        if (SelectedVoicepacketCreationMethod != VoicepacketCreationMethod.Recording)
            return;

        await SelectVoicepacketRecordingModeAsync().ConfigureAwait(false);
        // Still false here when recording mode was unavailable, and no session is started.
        if (!VoicepacketCreateDraft.IsRecordingMode)
            return;

        // 新規作成は過去の収録を再開せず、常に白紙の収録セッションを作る。
        await StartNewVoiceRecordingCoreAsync().ConfigureAwait(false);
        // StartNewVoiceRecordingCoreAsync reports failures only as status, so a missing session is
        // how failure shows here.
        if (!VoiceRecording.HasSession)
            return;

        await _creationDispatcher.DispatchAsync(() =>
        {
            // Starts at sentence 1 and requires a successful take before advancing.
            VoiceRecording.SelectSentenceByNumber(1);
            VoicepacketCreationStep = 3;
            EnterSequentialVoicepacketRecording(returnToReview: false, requireSuccessfulRecording: true);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the stored acknowledgements and sets the current user's flag on the dispatcher, so the
    /// wizard knows whether step 2 must show the dialog.
    /// </summary>
    private async Task RefreshVoiceSourceAcknowledgementAsync(Guid userId)
    {
        var settings = await _voiceSourceAcknowledgementSettingsStore
            .LoadAsync(_shutdownToken)
            .ConfigureAwait(false);

        await _creationDispatcher.DispatchAsync(() =>
        {
            _voiceSourceAcknowledgementSettings = settings;
            IsVoiceSourceAcknowledgedForCurrentUser = settings.IsAcknowledgedFor(userId);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the dialog with the checkbox cleared each time and remembers which action to resume
    /// after confirmation.
    /// </summary>
    private void RequestVoiceSourceAcknowledgement(VoiceSourceAcknowledgementContinuation continuation)
    {
        _voiceSourceAcknowledgementContinuation = continuation;
        IsVoiceSourceAcknowledgementChecked = false;
        IsSavingVoiceSourceAcknowledgement = false;
        IsVoiceSourceAcknowledgementOpen = true;
    }

    private void ResetVoiceSourceAcknowledgementDialog()
    {
        _voiceSourceAcknowledgementContinuation = VoiceSourceAcknowledgementContinuation.None;
        IsVoiceSourceAcknowledgementChecked = false;
        IsSavingVoiceSourceAcknowledgement = false;
        IsVoiceSourceAcknowledgementOpen = false;
    }

    [RelayCommand]
    private void CancelVoiceSourceAcknowledgement()
    {
        // Ignored while a save runs, so the dialog is not reset while
        // ConfirmVoiceSourceAcknowledgementAsync is still using it.
        if (IsSavingVoiceSourceAcknowledgement)
            return;
        ResetVoiceSourceAcknowledgementDialog();
    }

    [RelayCommand(CanExecute = nameof(CanConfirmVoiceSourceAcknowledgement))]
    private async Task ConfirmVoiceSourceAcknowledgementAsync()
    {
        // Re-checked because the command can be executed without its CanExecute having been
        // queried.
        if (!CanConfirmVoiceSourceAcknowledgement)
            return;

        var currentUserId = _auth.CurrentUserId;
        if (currentUserId is null || currentUserId == Guid.Empty)
        {
            VoicepacketCreateDraft.SetError(
                "ログイン中のユーザーを確認できませんでした。もう一度お試しください。",
                VoicepacketCreateDraftErrorTarget.General);
            return;
        }

        // Captured before ResetVoiceSourceAcknowledgementDialog below sets the continuation back
        // to None.
        var continuation = _voiceSourceAcknowledgementContinuation;
        var updatedSettings = _voiceSourceAcknowledgementSettings.Acknowledge(
            currentUserId.Value,
            DateTimeOffset.UtcNow);

        await _creationDispatcher.DispatchAsync(() =>
        {
            IsSavingVoiceSourceAcknowledgement = true;
        }).ConfigureAwait(false);

        var persisted = false;
        try
        {
            await _voiceSourceAcknowledgementSettingsStore
                .SaveAsync(updatedSettings, _shutdownToken)
                .ConfigureAwait(false);
            persisted = true;
        }
        catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            // 保存失敗時はローカル保存状態を変更しない。
        }

        // The user counts as acknowledged even when saving failed, so the flow continues. The
        // cached settings are replaced only when the save succeeded, so the dialog can appear
        // again after the next load.
        await _creationDispatcher.DispatchAsync(() =>
        {
            if (persisted)
                _voiceSourceAcknowledgementSettings = updatedSettings;
            IsVoiceSourceAcknowledgedForCurrentUser = true;
            ResetVoiceSourceAcknowledgementDialog();
        }).ConfigureAwait(false);

        if (continuation == VoiceSourceAcknowledgementContinuation.AdvanceFromMethodSelection)
            await ContinueFromVoicepacketMethodSelectionAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Example: at step 2 with no method chosen, the last clause is false and the Next command
    /// stays disabled. At step 3 the step check disables it.
    /// </summary>
    private bool CanGoToNextVoicepacketCreationStep()
    {
        return !IsVoicepacketBusy
            && !IsVoiceSourceAcknowledgementOpen
            && !_voiceRecording.IsRecording
            && VoicepacketCreationStep <= 2
            && (VoicepacketCreationStep != 2 || SelectedVoicepacketCreationMethod != VoicepacketCreationMethod.None);
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousVoicepacketCreationStep))]
    private async Task GoToPreviousVoicepacketCreationStepAsync()
    {
        if (VoicepacketCreationStep <= 1)
            return;

        VoicepacketCreateDraft.ClearError();
        if (VoicepacketCreationStep == 3)
        {
            // An open recording goes through the exit confirmation with PreviousStep.
            // CompleteVoicepacketRecordingExitAsync then returns to step 2 once it is saved or
            // discarded.
            if (VoicepacketCreateDraft.IsRecordingMode && VoiceRecording.HasSession)
            {
                await RequestVoicepacketRecordingExitAsync(VoiceRecordingExitIntent.PreviousStep).ConfigureAwait(false);
                return;
            }

            // Without a recording session, step 3 returns straight to the method choice.
            _voiceRecording.ResetForNewDialog();
            VoicepacketCreationStage = VoicepacketCreationStage.Wizard;
            VoicepacketCreationStep = 2;
            return;
        }

        VoicepacketCreationStep--;
        VoicepacketCreationStage = VoicepacketCreationStage.Wizard;
    }

    private bool CanGoToPreviousVoicepacketCreationStep()
    {
        return !IsVoicepacketBusy && VoicepacketCreationStep > 1;
    }

    /// <summary>
    /// Resumes the selected saved session and restores the wizard to step 3. It opens review when
    /// no current sentence remains, or sequential recording at the current sentence otherwise.
    /// </summary>
    private async Task ResumeSavedVoiceRecordingAsync(bool startReviewValidation = true)
    {
        try
        {
            await _voiceRecording.ResumeSelectedSessionAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 認証失効・アプリ終了時は保存済み操作の結果を表示しない。
            return;
        }
        catch (Exception exception)
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                VoicepacketCreateDraft.SetError($"保存データを再開できませんでした。{exception.Message}", VoicepacketCreateDraftErrorTarget.General);
            }).ConfigureAwait(false);
            return;
        }

        // Resume can end without throwing and still leave no resumed session. The recording status
        // text is then shown if it has any content.
        if (!_voiceRecording.IsResumedSession)
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                VoicepacketCreateDraft.SetError(
                    string.IsNullOrWhiteSpace(_voiceRecording.StatusText)
                        ? "選択した保存データを再開できませんでした。もう一度お試しください。"
                        : _voiceRecording.StatusText,
                    VoicepacketCreateDraftErrorTarget.General);
            }).ConfigureAwait(false);
            return;
        }

        await _creationDispatcher.DispatchAsync(() =>
        {
            // Matched case-insensitively against the session's TTS kind. When no available kind
            // matches, the selection becomes null.
            VoicepacketCreateDraft.SelectedTtsKind = _availableTtsKinds.FirstOrDefault(item =>
                string.Equals(item.Kind, _voiceRecording.SessionTtsKind, StringComparison.OrdinalIgnoreCase));
            VoicepacketCreationStep = 3;
            if (_voiceRecording.CurrentSentence is null)
                EnterVoicepacketRecordingReview(startReviewValidation);
            else
                EnterSequentialVoicepacketRecording(returnToReview: false, requireSuccessfulRecording: !_voiceRecording.CurrentSentence.IsRecorded);
        }).ConfigureAwait(false);
    }

    [RelayCommand]
    private void SelectNewVoicepacketRecording()
    {
        if (!CanSelectVoiceRecordingMode)
            return;

        SelectedVoicepacketCreationMethod = VoicepacketCreationMethod.Recording;
    }

    [RelayCommand]
    private async Task StartSequentialVoicepacketRecordingAsync()
    {
        if (!CanStartSequentialRecording || VoiceRecording is null)
            return;

        await VoiceRecording.StartRecordingCommand.ExecuteAsync(null).ConfigureAwait(false);
        // The completion flag is set only if recording actually started. A refused or failed start
        // leaves it unchanged.
        if (VoiceRecording.IsRecording)
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                IsSequentialRecordingCompletionPending = true;
            }).ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private void MoveToPreviousSequentialRecording()
    {
        if (!CanMoveToPreviousSequentialRecording || VoiceRecording.CurrentSentence is null)
            return;

        // Chosen by sentence number rather than list position. For example, with sentences 1 to 10
        // and current 5, this picks 4, and it still works if numbers have gaps.
        var previous = VoiceRecording.Sentences
            .Where(item => item.Number < VoiceRecording.CurrentSentence.Number)
            .OrderByDescending(item => item.Number)
            .FirstOrDefault();
        if (previous is null)
            return;

        VoiceRecording.SelectSentenceByNumber(previous.Number);
        // In retake mode, moving back keeps the retake behaviour: the new take is required and the
        // flow returns to review.
        EnterSequentialVoicepacketRecording(
            returnToReview: IsVoicepacketRecordingRetake,
            requireSuccessfulRecording: IsVoicepacketRecordingRetake || !previous.IsRecorded);
    }

    [RelayCommand]
    private void AdvanceSequentialVoicepacketRecording()
    {
        if (!CanAdvanceSequentialRecording || VoiceRecording.CurrentSentence is null)
            return;

        // A retake ends after its one sentence and goes back to review instead of continuing to
        // the next sentence.
        if (IsVoicepacketRecordingRetake)
        {
            IsVoicepacketRecordingRetake = false;
            EnterVoicepacketRecordingReview(startValidation: true);
            return;
        }

        var next = VoiceRecording.Sentences
            .Where(item => item.Number > VoiceRecording.CurrentSentence.Number)
            .OrderBy(item => item.Number)
            .FirstOrDefault();
        // After the highest-numbered sentence, the flow moves to review with validation.
        if (next is null)
        {
            EnterVoicepacketRecordingReview(startValidation: true);
            return;
        }

        VoiceRecording.SelectSentenceByNumber(next.Number);
        EnterSequentialVoicepacketRecording(returnToReview: false, requireSuccessfulRecording: !next.IsRecorded);
    }

    [RelayCommand]
    private void RetakeVoicepacketRecordingSentence(VoiceRecordingSentenceView? sentence)
    {
        if (sentence is null || VoiceRecording is null || !VoiceRecording.CanSelectSentence)
            return;

        // Retaking always requires a new successful take and returns to review afterwards, whether
        // or not the sentence was recorded before.
        VoiceRecording.SelectSentenceByNumber(sentence.Number);
        EnterSequentialVoicepacketRecording(returnToReview: true, requireSuccessfulRecording: true);
    }
}
