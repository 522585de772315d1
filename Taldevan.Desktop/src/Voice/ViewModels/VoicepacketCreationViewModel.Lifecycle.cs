/*
 * Runs the lifecycle of the voice-packet creation dialog: opening a fresh or resumed dialog,
 * tracking which signed-in user owns recording data, handling close, app-exit and logout requests,
 * and disposal. Network and recording work runs with ConfigureAwait(false), and every change the
 * UI observes is marshalled through _creationDispatcher. An exit request first suspends any active
 * recording, then stores the exit intent in _voiceRecordingExitIntent and opens the confirmation
 * dialog, whose text, labels and button visibility are computed from that intent and the session
 * state. App exit and logout wait on the shared _appExitConfirmation task until the dialog
 * resolves it.
 */
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

/// <summary>
/// ボイスパケット一覧からの作成ダイアログおよび録音セッション一覧を扱う ViewModel。
/// </summary>
public sealed partial class VoicepacketCreationViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    // 終了 intent ごとの確認文言。
    public string VoicepacketCloseDialogMessage =>
        _voiceRecordingExitIntent == VoiceRecordingExitIntent.Logout
            ? (HasActiveVoiceRecordingSession
                ? (VoiceRecording.IsResumedSession
                    ? "変更を保存するか、再開前の状態へ戻してからログアウトします。"
                    : "ログアウトする前に、現在の収録を保存するか破棄してください。")
                : "このままログアウトすると、入力した内容は破棄されます。")
            : _voiceRecordingExitIntent == VoiceRecordingExitIntent.AppExit
                ? (HasActiveVoiceRecordingSession
                    ? (VoiceRecording.IsResumedSession
                        ? "変更を保存するか、再開前の状態へ戻してからアプリを終了します。"
                        : "アプリを終了する前に、現在の収録を保存するか破棄してください。")
                    : "このままアプリを終了すると、入力した内容は破棄されます。")
                : !HasActiveVoiceRecordingSession
                    ? "入力した内容を破棄して、ボイス作成を終了します。"
                    : _voiceRecordingExitIntent switch
                    {
                        VoiceRecordingExitIntent.PreviousStep => VoiceRecording.IsResumedSession
                            ? "変更を保存するか、再開前の状態へ戻してから方式選択へ戻れます。"
                            : "現在の収録を保存するか破棄して、方式選択へ戻れます。",
                        VoiceRecordingExitIntent.StartNewRecording => VoiceRecording.IsResumedSession
                            ? "変更を保存するか、再開前の状態へ戻してから新規収録を始めます。"
                            : "現在の収録を保存するか破棄して、新規収録を始めます。",
                        _ => VoiceRecording.CloseDialogMessage
                    };

    /// <summary>
    /// For a resumed session the label says the user leaves without saving rather than discarding,
    /// matching the dialog text that offers a return to the pre-resume state. NativeClose and any
    /// other intent fall back to the recording component's own label.
    /// </summary>
    public string VoicepacketCloseDiscardButtonLabel =>
        _voiceRecordingExitIntent switch
        {
            VoiceRecordingExitIntent.AppExit => VoiceRecording.IsResumedSession ? "保存せず終了" : "破棄して終了",
            VoiceRecordingExitIntent.Logout => VoiceRecording.IsResumedSession ? "保存せずログアウト" : "破棄してログアウト",
            VoiceRecordingExitIntent.PreviousStep => VoiceRecording.IsResumedSession ? "保存せず戻る" : "破棄して戻る",
            VoiceRecordingExitIntent.StartNewRecording => VoiceRecording.IsResumedSession ? "保存せず新規収録" : "破棄して新規収録",
            _ => VoiceRecording.CloseDiscardButtonLabel
        };

    /// <summary>
    /// Only the four named intents get their own save wording. Every other intent, NativeClose
    /// included, uses VoiceRecording.CloseSaveButtonLabel.
    /// </summary>
    public string VoicepacketCloseSaveButtonLabel =>
        _voiceRecordingExitIntent switch
        {
            VoiceRecordingExitIntent.AppExit => "保存して終了",
            VoiceRecordingExitIntent.Logout => "保存してログアウト",
            VoiceRecordingExitIntent.PreviousStep => "保存して戻る",
            VoiceRecordingExitIntent.StartNewRecording => "保存して新規収録",
            _ => VoiceRecording.CloseSaveButtonLabel
        };

    /// <summary>
    /// This button only appears when no recording session is active (see
    /// IsVoicepacketCloseZipDiscardVisible). Logout and app exit get wording that names the exit;
    /// every other intent shows the generic label.
    /// </summary>
    public string VoicepacketCloseZipDiscardButtonLabel =>
        _voiceRecordingExitIntent switch
        {
            VoiceRecordingExitIntent.Logout => "破棄してログアウト",
            VoiceRecordingExitIntent.AppExit => "破棄して終了",
            _ => "やめる"
        };

    /// <summary>
    /// With an active session, Save is shown together with exactly one of Discard (new session) or
    /// Keep (resumed session). Without an active session, only the ZIP discard button is shown. For
    /// example, an active session with IsResumedSession true shows Save and Keep.
    /// </summary>
    public bool IsVoicepacketCloseDiscardVisible => HasActiveVoiceRecordingSession && !VoiceRecording.IsResumedSession;

    public bool IsVoicepacketCloseKeepVisible => HasActiveVoiceRecordingSession && VoiceRecording.IsResumedSession;
    public bool IsVoicepacketCloseZipDiscardVisible => !HasActiveVoiceRecordingSession;
    public bool IsVoicepacketCloseSaveVisible => HasActiveVoiceRecordingSession;

    /// <summary>
    /// Both conditions are required, so a session left in the recording component while the draft
    /// is not in recording mode is treated as inactive and gets the draft-only dialog.
    /// </summary>
    public bool HasActiveVoiceRecordingSession =>
        VoicepacketCreateDraft.IsRecordingMode && VoiceRecording.HasSession;

    public Guid? ActiveRecordingSessionId => VoiceRecording.CurrentSessionId;

    public void RefreshVoiceRecordingAvailability()
    {
        // Availability is re-evaluated first so that the three notifications below read the
        // updated values. They are raised directly, not through _creationDispatcher.
        VoiceRecording.RefreshRecordingAvailability();
        NotifyCreationProperties(
            nameof(CanSelectVoiceRecordingMode),
            nameof(VoiceRecordingUnavailableMessage),
            nameof(HasVoiceRecordingUnavailableMessage));
    }

    public void SetVoicepacketZipPath(string path) => VoicepacketCreateDraft.SetZipPath(path);

    /// <summary>
    /// On sign-in, resolves and records the owner of recording data and scopes the session store to
    /// that owner. On sign-out, clears the voice-source acknowledgement and closes an open dialog
    /// in the background.
    /// </summary>
    public void SetAuthState(bool isAuthenticated, Guid? userId = null)
    {
        if (isAuthenticated)
        {
            // An explicit userId wins. SetAuthState(true) with no id falls back to
            // _auth.CurrentUserId, and a missing or empty id throws rather than proceeding with no
            // owner.
            var effectiveUserId = userId ?? _auth.CurrentUserId;
            if (effectiveUserId is null || effectiveUserId == Guid.Empty)
            {
                // Do not silently treat an authenticated client as signed out after its
                // session service has forgotten which account it represents.
                throw new InvalidOperationException("収録データの所有者を特定できません。");
            }
            // Switching to a different account is refused while the previous owner's recording
            // session or dialog is still open. Re-authenticating as the same user passes this
            // check.
            if (_recordingOwnerUserId is { } previousOwnerUserId
                && previousOwnerUserId != effectiveUserId.Value
                && (VoiceRecording.HasSession || IsVoicepacketCreateOpen))
            {
                throw new InvalidOperationException("前のユーザーの収録画面を閉じてからログインしてください。");
            }
            // The acknowledgement is reset only when the owner changes, including the first
            // sign-in when _recordingOwnerUserId is still null.
            if (_recordingOwnerUserId != effectiveUserId)
            {
                IsVoiceSourceAcknowledgedForCurrentUser = false;
                ResetVoiceSourceAcknowledgementDialog();
            }
            // The store is switched to the new user before the owner field is updated, so a throw
            // here leaves the previous owner recorded.
            _recordingSessionStore.SetCurrentUser(effectiveUserId.Value);
            _recordingOwnerUserId = effectiveUserId.Value;
        }
        else
        {
            // Sign-out keeps _recordingOwnerUserId, so a later sign-in by a different user still
            // hits the owner-change checks above.
            IsVoiceSourceAcknowledgedForCurrentUser = false;
            ResetVoiceSourceAcknowledgementDialog();
        }
        IsAuthenticated = isAuthenticated;
        if (!isAuthenticated && IsVoicepacketCreateOpen)
        {
            // The returned task is discarded, so SetAuthState returns without waiting for the
            // dialog to close.
            _ = HandleAuthenticationLostSafelyAsync();
        }
        // Command availability is re-queried after IsAuthenticated is updated.
        // RetryVoicepacketCreationCommand is not part of the shared helper, so it is refreshed
        // separately.
        NotifyCreationCommandsCanExecuteChanged();
        RetryVoicepacketCreationCommand.NotifyCanExecuteChanged();
    }

    // ----- Command 群 -----

    private void NotifyCreationCommandsCanExecuteChanged()
    {
        OpenVoicepacketCreateCommand.NotifyCanExecuteChanged();
        CreateVoicepacketCommand.NotifyCanExecuteChanged();
        GoToNextVoicepacketCreationStepCommand.NotifyCanExecuteChanged();
        GoToPreviousVoicepacketCreationStepCommand.NotifyCanExecuteChanged();
        SaveAndCloseVoicepacketCreationCommand.NotifyCanExecuteChanged();
        ConfirmVoiceSourceAcknowledgementCommand.NotifyCanExecuteChanged();
    }

    private void UpdateVoicepacketCreationStepLabels()
    {
        // Index access assumes VoicepacketCreationSteps holds at least three entries. The third
        // label follows the stage first: in the Creating stage it is always the create label,
        // otherwise Zip gives the upload label, Recording gives the recording label, and None
        // gives the create label.
        VoicepacketCreationSteps[0].Label = "名前・TTS";
        VoicepacketCreationSteps[1].Label = "方式選択";
        VoicepacketCreationSteps[2].Label = VoicepacketCreationStage == VoicepacketCreationStage.Creating
            ? "作成"
            : SelectedVoicepacketCreationMethod switch
            {
                VoicepacketCreationMethod.Zip => "アップロード",
                VoicepacketCreationMethod.Recording => "収録",
                _ => "作成"
            };
    }

    private void ObserveDraft(VoicepacketCreateDraftView draft)
    {
        // The previous draft is unsubscribed before the new one is attached, so a replaced draft
        // stops driving notifications. Passing the same draft twice still leaves a single handler
        // attached.
        if (_observedDraft is not null)
        {
            _observedDraft.PropertyChanged -= OnVoicepacketCreateDraftPropertyChanged;
        }
        _observedDraft = draft;
        _observedDraft.PropertyChanged += OnVoicepacketCreateDraftPropertyChanged;
    }

    private void OnVoicepacketCreateDraftPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any draft property change, regardless of its name, triggers the full refresh below.
        DispatchCreateVoicepacketStateChanged();
    }

    private void DispatchCreateVoicepacketStateChanged()
    {
        // The refresh runs inside _creationDispatcher, so the notifications and CanExecute
        // re-queries reach the bindings through the dispatcher rather than on the thread that
        // raised the draft event.
        _creationDispatcher.Dispatch(() =>
        {
            NotifyCreationProperties(
                nameof(VoicepacketCreationHeaderTitle),
                nameof(VoicepacketCreationSummaryName),
                nameof(VoicepacketCreationSummaryTts),
                nameof(HasVoicepacketCreationGlobalStatus),
                nameof(CanCreateVoicepacketButton));
            NotifyVoiceRecordingExitDialogPropertiesChanged();
            GoToNextVoicepacketCreationStepCommand.NotifyCanExecuteChanged();
            GoToPreviousVoicepacketCreationStepCommand.NotifyCanExecuteChanged();
            CreateVoicepacketCommand.NotifyCanExecuteChanged();
        });
    }

    private void NotifySequentialRecordingActionPropertiesChanged()
    {
        // Refreshes the sequential-recording button states and labels, then re-queries the three
        // commands whose availability depends on them.
        NotifyCreationProperties(
            nameof(CanStartSequentialRecording),
            nameof(CanAdvanceSequentialRecording),
            nameof(CanMoveToPreviousSequentialRecording),
            nameof(SequentialRecordingRecordButtonLabel),
            nameof(IsSequentialRecordingRecordButtonPrimary),
            nameof(IsSequentialRecordingRecordButtonSecondary),
            nameof(SequentialRecordingPlaybackButtonLabel));
        StartSequentialVoicepacketRecordingCommand.NotifyCanExecuteChanged();
        AdvanceSequentialVoicepacketRecordingCommand.NotifyCanExecuteChanged();
        MoveToPreviousSequentialRecordingCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Raises PropertyChanged once per name, in the order given. An empty call raises nothing.
    /// </summary>
    private void NotifyCreationProperties(params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            OnPropertyChanged(propertyName);
        }
    }

    public void Dispose()
    {
        // Dispose and DisposeAsync share BeginDispose, so whichever runs first disposes
        // _voiceRecording and any later call of either returns at once.
        if (!BeginDispose())
        {
            return;
        }
        _voiceRecording.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (!BeginDispose())
        {
            return;
        }
        await _voiceRecording.DisposeAsync().ConfigureAwait(false);
    }

    private bool BeginDispose()
    {
        // Only the first caller sees 0 and continues, even when calls race. Every later call
        // returns false.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return false;
        }
        _reviewPromptGeneration++;
        // Any outstanding app-exit or logout confirmation is completed with false before the
        // handlers are detached.
        CompleteAppExitConfirmation(false);
        if (_observedDraft is not null)
        {
            _observedDraft.PropertyChanged -= OnVoicepacketCreateDraftPropertyChanged;
        }
        // Both recording-component handlers are detached, so later recording events no longer
        // reach this view model.
        _voiceRecording.PropertyChanged -= OnVoiceRecordingPropertyChanged;
        _voiceRecording.RecordingSaved -= OnVoiceRecordingSaved;
        return true;
    }

    private void OnVoiceRecordingPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to these recording properties refresh the dependent properties and
        // commands. Other names, such as StatusText, trigger nothing here. IsResumedSession is
        // handled separately below.
        if (e.PropertyName is nameof(VoiceRecording.IsRecording)
            or nameof(VoiceRecording.CanStartRecording)
            or nameof(VoiceRecording.CanCreateRecordingVoice)
            or nameof(VoiceRecording.HasCompleteRecordingSet)
            or nameof(VoiceRecording.CanAddExtendedSentences)
            or nameof(VoiceRecording.IsValidating)
            or nameof(VoiceRecording.IsCurrentSentenceRecorded)
            or nameof(VoiceRecording.CurrentSentence)
            or nameof(VoiceRecording.CanCreateBasicVoice)
            or nameof(VoiceRecording.RecordingUnavailableMessage)
            or nameof(VoiceRecording.HasRecordingUnavailableMessage)
            or nameof(VoiceRecording.HasSession)
            or nameof(VoiceRecording.IsPlaying))
        {
            _creationDispatcher.Dispatch(() =>
            {
                NotifyCreationProperties(
                    nameof(CanEditVoicepacketDraft),
                    nameof(CanSelectVoiceRecordingMode),
                    nameof(VoiceRecordingUnavailableMessage),
                    nameof(HasVoiceRecordingUnavailableMessage),
                    nameof(CanCreateVoicepacketButton),
                    nameof(CanAddTwentyPhrases),
                    nameof(ShouldShowVoiceSourceRecordingNotice),
                    nameof(HasActiveVoiceRecordingSession),
                    nameof(IsVoicepacketCloseDiscardVisible),
                    nameof(IsVoicepacketCloseKeepVisible),
                    nameof(IsVoicepacketCloseZipDiscardVisible),
                    nameof(IsVoicepacketCloseSaveVisible));
                NotifySequentialRecordingActionPropertiesChanged();
                CreateVoicepacketCommand.NotifyCanExecuteChanged();
                SaveAndCloseVoicepacketCreationCommand.NotifyCanExecuteChanged();
            });
        }
        // IsResumedSession only changes the exit dialog's texts and labels, so only those are
        // re-notified.
        if (e.PropertyName is nameof(VoiceRecording.IsResumedSession))
        {
            _creationDispatcher.Dispatch(NotifyVoiceRecordingExitDialogPropertiesChanged);
        }
    }

    /// <summary>
    /// True only when the draft is in recording mode and the sequential recording view is visible.
    /// </summary>
    private bool IsRecordingCreationStageActive =>
        VoicepacketCreateDraft.IsRecordingMode && IsVoicepacketSequentialRecordingVisible;

    /// <summary>
    /// A recording run is in progress while its session is open and not paused.
    /// </summary>
    private bool IsVoicepacketRecordingInProgress => VoiceRecording.HasSession && !VoiceRecording.IsPaused;

    /// <summary>
    /// Null when there is no current sentence. In that case OnVoiceRecordingSaved compares a number
    /// with null, the inequality holds, and the save is ignored.
    /// </summary>
    private int? CurrentSequentialRecordingSentenceNumber => VoiceRecording.CurrentSentence?.Number;

    private bool IsSequentialRecordingPlaybackActive => VoiceRecording.IsPlaying;

    private void OnVoiceRecordingSaved(int sentenceNumber)
    {
        // The checks run inside the dispatched callback, so they see the state at dispatch time,
        // not at the moment the save event fired.
        _creationDispatcher.Dispatch(() =>
        {
            // The pending completion is cleared only when the save matches the sentence currently
            // being recorded in an active recording run with no playback; late or unrelated saves
            // are ignored.
            if (!IsVoicepacketCreateOpen
                || !IsRecordingCreationStageActive
                || !IsVoicepacketRecordingInProgress
                || sentenceNumber != CurrentSequentialRecordingSentenceNumber
                || IsSequentialRecordingPlaybackActive)
            {
                return;
            }
            IsSequentialRecordingCompletionPending = false;
        });
    }

    // ----- Command handlers -----

    [RelayCommand(CanExecute = nameof(CanOpenVoicepacketCreate))]
    private async Task OpenVoicepacketCreateAsync()
    {
        // If the dialog is already open, the window is brought forward and the current draft is
        // kept instead of being reinitialised.
        if (IsVoicepacketCreateOpen)
        {
            WindowRequested?.Invoke(true);
            return;
        }
        try
        {
            // No valid session means the dialog silently stays closed.
            var session = await _auth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
            if (session is null)
            {
                return;
            }
            await RefreshVoiceSourceAcknowledgementAsync(session.User.Id).ConfigureAwait(false);
            var ttsKinds = await _voicepacketClient
                .ListTtsKindsAsync(session.AccessToken, _shutdownToken)
                .ConfigureAwait(false);
            // All resets happen in one dispatched block, and IsVoicepacketCreateOpen is set last,
            // so the dialog opens only after step 1, method None and cleared request state are in
            // place.
            await _creationDispatcher.DispatchAsync(() =>
            {
                ApplyAvailableTtsKinds(ttsKinds);
                VoicepacketCreateDraft = VoicepacketCreateDraftView.CreateDefault(_availableTtsKinds);
                _voiceRecording.ResetForNewDialog();
                IsVoicepacketCreateCloseConfirmOpen = false;
                ResetVoiceSourceAcknowledgementDialog();
                SelectedVoicepacketCreationMethod = VoicepacketCreationMethod.None;
                VoicepacketCreationStage = VoicepacketCreationStage.Wizard;
                IsVoicepacketRecordingRetake = false;
                IsSequentialRecordingCompletionPending = false;
                IsReviewAdditionalPromptVisible = false;
                VoicepacketCreationStep = 1;
                VoicepacketCreateProgressText = string.Empty;
                _mioVoicepacketRequestId = null;
                _mioVoicepacketContentFingerprint = null;
                _pendingMioVoicepacketId = null;
                _pendingMioVoicepacketName = null;
                ResetVoicepacketCreationFailure();

                // With no TTS kinds the dialog still opens, but it shows a general error on the
                // draft.
                if (!VoicepacketCreateDraft.HasAvailableTtsKinds)
                {
                    VoicepacketCreateDraft.SetError(
                        "利用可能なTTS種別がありません。",
                        VoicepacketCreateDraftErrorTarget.General);
                }
                IsVoicepacketCreateOpen = true;
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Cancellation is ignored silently. Any other failure is reported as a status, and the
            // dialog stays closed.
            _notifications.SetStatus($"TTS種別一覧の取得に失敗しました: {exception.Message}", NotificationType.Error);
        }
    }

    public async Task<bool> OpenSavedRecordingAsync(Guid sessionId)
    {
        // The flag ensures Release runs only after WaitAsync has succeeded. A cancellation while
        // waiting must not release a slot this call never took.
        var enteredGate = false;
        try
        {
            // The gate serialises calls. For example, with a double click the second call waits,
            // then finds the dialog open and returns whether that dialog shows the requested
            // session.
            await _openSavedRecordingGate.WaitAsync(_shutdownToken).ConfigureAwait(false);
            enteredGate = true;
            if (IsVoicepacketCreateOpen)
            {
                WindowRequested?.Invoke(true);
                // Returns true only when the already-open dialog holds the requested session.
                // Otherwise the window is still brought forward, but the call returns false.
                return ActiveRecordingSessionId == sessionId;
            }
            var session = await _auth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
            if (session is null)
            {
                return false;
            }
            await RefreshVoiceSourceAcknowledgementAsync(session.User.Id).ConfigureAwait(false);
            var ttsKinds = await _voicepacketClient
                .ListTtsKindsAsync(session.AccessToken, _shutdownToken)
                .ConfigureAwait(false);
            await _creationDispatcher.DispatchAsync(() =>
            {
                ApplyAvailableTtsKinds(ttsKinds);
                VoicepacketCreateDraft = VoicepacketCreateDraftView.CreateDefault(_availableTtsKinds);
                // The draft is put into recording mode at step 3 before the resume, so the resumed
                // session lands on the recording step.
                VoicepacketCreateDraft.IsRecordingMode = true;
                IsVoicepacketCreateCloseConfirmOpen = false;
                ResetVoiceSourceAcknowledgementDialog();
                SelectedVoicepacketCreationMethod = VoicepacketCreationMethod.Recording;
                VoicepacketCreationStage = VoicepacketCreationStage.Wizard;
                VoicepacketCreationStep = 3;
                VoicepacketCreateProgressText = string.Empty;
                _mioVoicepacketRequestId = null;
                _mioVoicepacketContentFingerprint = null;
                _pendingMioVoicepacketId = null;
                _pendingMioVoicepacketName = null;
                ResetVoicepacketCreationFailure();
            }).ConfigureAwait(false);
            // The recording component is reset and its choices prepared before looking up the
            // saved session in SavedSessions.
            await _voiceRecording.ResetForNewDialogAsync().ConfigureAwait(false);
            await PrepareVoiceRecordingChoicesAsync().ConfigureAwait(false);

            // An unknown session id shows a warning, raises RecordingSessionsChanged so listeners
            // can refresh their list, and returns false without opening the dialog.
            var summary = _voiceRecording.SavedSessions.FirstOrDefault(item => item.SessionId == sessionId);
            if (summary is null)
            {
                _notifications.SetStatus("選択した収録データが見つかりません。ボイス一覧を更新してください。", NotificationType.Warning);
                RecordingSessionsChanged?.Invoke();
                return false;
            }
            // The saved TTS kind is matched ignoring case, so a kind stored as "abc" matches an
            // available "ABC".
            var savedTtsKind = _availableTtsKinds.FirstOrDefault(item =>
                string.Equals(item.Kind, summary.TtsKind, StringComparison.OrdinalIgnoreCase));
            if (savedTtsKind is null)
            {
                // If the saved TTS kind is no longer offered, the user is alerted that the data
                // still exists, and the resume stops before any session is selected.
                _notifications.RequestUserAlert(new UserAlertView(
                    "保存した収録を再開できません",
                    $"保存時に選択したTTS「{summary.TtsKind}」は現在利用できません。収録データは削除されていません。"));
                return false;
            }

            await _creationDispatcher.DispatchAsync(() => { _voiceRecording.SelectedSavedSession = summary; }).ConfigureAwait(false);
            await ResumeSavedVoiceRecordingAsync(false).ConfigureAwait(false);
            // Success is judged by IsResumedSession. If the resume did not take effect, the dialog
            // is not opened.
            if (!_voiceRecording.IsResumedSession)
            {
                return false;
            }
            await _creationDispatcher.DispatchAsync(() =>
            {
                // The draft takes the saved session's name and the matched TTS kind before the
                // dialog opens. The acknowledgement dialog is requested afterwards if the current
                // user has not yet confirmed.
                VoicepacketCreateDraft.Name = _voiceRecording.SessionName;
                VoicepacketCreateDraft.SelectedTtsKind = savedTtsKind;
                VoicepacketCreateDraft.ClearError();
                IsVoicepacketCreateOpen = true;
                if (!IsVoiceSourceAcknowledgedForCurrentUser)
                {
                    RequestVoiceSourceAcknowledgement(VoiceSourceAcknowledgementContinuation.None);
                }
            }).ConfigureAwait(false);
            if (IsVoicepacketRecordingReviewVisible)
            {
                // The conditions are checked again inside the dispatcher, so a dialog closed or
                // switched to another session in the meantime does not start review validation.
                await _creationDispatcher.DispatchAsync(() =>
                {
                    if (IsVoicepacketCreateOpen
                        && IsVoicepacketRecordingReviewVisible
                        && ActiveRecordingSessionId == sessionId)
                    {
                        StartRecordingReviewValidation();
                    }
                }).ConfigureAwait(false);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns false without a message. The finally block still releases the
            // gate if it was entered.
            return false;
        }
        catch (Exception exception)
        {
            _notifications.SetStatus($"収録を再開できませんでした: {exception.Message}", NotificationType.Error);
            return false;
        }
        finally
        {
            if (enteredGate)
            {
                _openSavedRecordingGate.Release();
            }
        }
    }

    [RelayCommand]
    private void SelectVoicepacketZipMode()
    {
        SelectedVoicepacketCreationMethod = VoicepacketCreationMethod.Zip;
    }

    /// <summary>
    /// Returns true only when the recording component reports the save. Cancellation returns false
    /// without a message.
    /// </summary>
    private async Task<bool> SaveVoicepacketRecordingAsync()
    {
        bool saved;
        try
        {
            saved = await _voiceRecording.SaveAndCloseAsync(
                VoicepacketCreateDraft.Name,
                VoicepacketCreateDraft.TtsKind,
                _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            // An exception leaves the confirmation dialog open with an error asking the user to
            // retry, and the recording status is set as well.
            await _creationDispatcher.DispatchAsync(() =>
            {
                _voiceRecording.SetErrorStatus($"収録を保存できませんでした: {exception.Message}");
                VoicepacketCloseErrorMessage =
                    $"保存できませんでした。確認画面を閉じずに再試行してください。\n{exception.Message}";
            }).ConfigureAwait(false);
            return false;
        }
        if (!saved)
        {
            // A false result from SaveAndCloseAsync reuses the recording component's StatusText as
            // the reason.
            await _creationDispatcher.DispatchAsync(() =>
            {
                VoicepacketCloseErrorMessage =
                    $"保存できませんでした。{_voiceRecording.StatusText}";
            }).ConfigureAwait(false);
            return false;
        }
        return true;
    }

    private async Task<bool> RequestVoicepacketRecordingExitAsync(VoiceRecordingExitIntent intent)
    {
        bool suspended;
        try
        {
            // Recording is suspended before the dialog is shown. If that throws or returns false,
            // the dialog stays closed and the caller gets false.
            suspended = await _voiceRecording.SuspendForCloseConfirmationAsync(_shutdownToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                _voiceRecording.SetErrorStatus($"収録を停止できませんでした。画面を閉じられません: {exception.Message}");
            }).ConfigureAwait(false);
            return false;
        }
        if (!suspended)
        {
            return false;
        }

        // Earlier error and busy state is cleared, and the intent is stored and notified before
        // the dialog opens, so the dialog renders with the new intent's texts.
        await _creationDispatcher.DispatchAsync(() =>
        {
            VoicepacketCloseErrorMessage = string.Empty;
            IsVoicepacketCloseBusy = false;
            _voiceRecordingExitIntent = intent;
            NotifyVoiceRecordingExitDialogPropertiesChanged();
            IsVoicepacketCreateCloseConfirmOpen = true;
        }).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> ConfirmVoicepacketCreationInterruptionForAppExitAsync()
    {
        // Resolves true when the dialog is not open. Otherwise the call waits until the
        // confirmation dialog completes.
        return await ConfirmVoicepacketCreationInterruptionAsync(VoiceRecordingExitIntent.AppExit)
            .ConfigureAwait(false);
    }

    public async Task<bool> ConfirmVoicepacketCreationInterruptionForLogoutAsync()
    {
        // Same flow as the app-exit variant, with the logout intent choosing the dialog texts.
        return await ConfirmVoicepacketCreationInterruptionAsync(VoiceRecordingExitIntent.Logout)
            .ConfigureAwait(false);
    }

    private async Task<bool> ConfirmVoicepacketCreationInterruptionAsync(VoiceRecordingExitIntent intent)
    {
        // Nothing is open, so the exit can proceed immediately.
        if (!IsVoicepacketCreateOpen)
        {
            return true;
        }
        if (IsVoicepacketBusy)
        {
            // An upload or creation in progress blocks the exit. The draft shows why, and the
            // window is brought forward.
            await _creationDispatcher.DispatchAsync(() =>
            {
                VoicepacketCreateDraft.SetError(
                    "アップロードまたは作成処理中のため、完了するまで終了できません。",
                    VoicepacketCreateDraftErrorTarget.General);
                WindowRequested?.Invoke(true);
            }).ConfigureAwait(false);
            return false;
        }

        if (!await PrepareSavedSessionDeleteConfirmationForExitAsync().ConfigureAwait(false))
        {
            return false;
        }

        // RunContinuationsAsynchronously keeps the code that completes this source from running
        // the awaiting exit logic inline.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one confirmation can be pending. A second request, such as logout while an app-exit
        // confirmation is open, brings the window forward and shares the first request's result
        // without changing its intent.
        var activeConfirmation = Interlocked.CompareExchange(ref _appExitConfirmation, completion, null);
        if (activeConfirmation is not null)
        {
            await _creationDispatcher.DispatchAsync(() => { WindowRequested?.Invoke(true); }).ConfigureAwait(false);
            return await activeConfirmation.Task.ConfigureAwait(false);
        }

        var confirmationShown = true;
        // Suspension and its dialog are used only with an active session on step 3. Any other
        // state shows the dialog directly with the given intent.
        if (HasActiveVoiceRecordingSession && VoicepacketCreationStep == 3)
        {
            confirmationShown = await RequestVoicepacketRecordingExitAsync(intent).ConfigureAwait(false);
        }
        else
        {
            // Draft-only state: no native STOP, but the exit still needs a decision dialog.
            await _creationDispatcher.DispatchAsync(() =>
            {
                _voiceRecordingExitIntent = intent;
                NotifyVoiceRecordingExitDialogPropertiesChanged();
                IsVoicepacketCreateCloseConfirmOpen = true;
            }).ConfigureAwait(false);
        }
        // If the dialog could not be shown, the pending confirmation is resolved as false, so the
        // caller does not wait forever.
        if (!confirmationShown)
        {
            CompleteAppExitConfirmation(false);
        }
        else
        {
            await _creationDispatcher.DispatchAsync(() => { WindowRequested?.Invoke(true); }).ConfigureAwait(false);
        }
        // Waits for the user's decision in the dialog. This can also end with false when disposal
        // completes the confirmation.
        return await completion.Task.ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task RequestCloseVoicepacketCreateAsync()
    {
        await RequestNativeVoicepacketCreationCloseAsync().ConfigureAwait(false);
    }

    public async Task RequestNativeVoicepacketCreationCloseAsync()
    {
        // A second close request that arrives while the first is still running returns at once.
        if (Interlocked.Exchange(ref _isNativeVoicepacketClosePending, 1) != 0)
        {
            return;
        }
        try
        {
        // An open confirmation dialog or a save already in progress makes the request a no-op.
        if (IsVoicepacketCreateCloseConfirmOpen || IsVoicepacketCloseBusy)
        {
            return;
        }
        if (IsVoicepacketBusy)
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                VoicepacketCreateDraft.SetError(
                    "アップロードまたは作成処理中のため、完了するまで閉じられません。",
                    VoicepacketCreateDraftErrorTarget.General);
            }).ConfigureAwait(false);
            return;
        }

        if (!await PrepareSavedSessionDeleteConfirmationForExitAsync().ConfigureAwait(false))
        {
            return;
        }

        // With an active session, recording is suspended and the dialog opens with the NativeClose
        // intent. Without one, the dialog opens directly and the intent is left unchanged.
        if (HasActiveVoiceRecordingSession)
        {
            await RequestVoicepacketRecordingExitAsync(VoiceRecordingExitIntent.NativeClose).ConfigureAwait(false);
        }
        else
        {
            await _creationDispatcher.DispatchAsync(() =>
            {
                VoicepacketCloseErrorMessage = string.Empty;
                IsVoicepacketCloseBusy = false;
                IsVoicepacketCreateCloseConfirmOpen = true;
            }).ConfigureAwait(false);
        }
        }
        finally
        {
            // The pending flag is cleared in finally, so early returns and exceptions still allow
            // the next close request.
            Volatile.Write(ref _isNativeVoicepacketClosePending, 0);
        }
    }
}
