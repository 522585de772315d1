using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Taldevan.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketCreationViewModel
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartSequentialRecording))]
    [NotifyPropertyChangedFor(nameof(CanCreateVoicepacketButton))]
    private bool _isVoiceSourceAcknowledgedForCurrentUser;

    [ObservableProperty]
    private bool _isVoicepacketCloseBusy;

    [ObservableProperty]
    private VoicepacketCreateDraftView _voicepacketCreateDraft;

    [ObservableProperty]
    private string _voicepacketCreateProgressText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketCreationRunning))]
    private string _voicepacketCreationFailureMessage;

    [ObservableProperty]
    private string _voicepacketCreationRetryLabel;

    [ObservableProperty]
    private string _voicepacketCloseErrorMessage;

    partial void OnIsVoicepacketBusyChanged(bool value)
    {
        NotifyCreationProperties(new[]
        {
            nameof(HasVoicepacketCreateProgressText),
            nameof(CanEditVoicepacketDraft),
            nameof(CanSelectVoiceRecordingMode),
            nameof(VoiceRecordingUnavailableMessage),
            nameof(HasVoiceRecordingUnavailableMessage),
            nameof(CanCreateVoicepacketButton)
        });
        NotifyCreationCommandsCanExecuteChanged();
        ((IRelayCommand)RetryVoicepacketCreationCommand).NotifyCanExecuteChanged();
    }

    partial void OnIsVoicepacketCreateOpenChanged(bool value)
    {
        if (!value)
        {
            ResetVoiceSourceAcknowledgementDialog();
        }
        ((IRelayCommand)OpenVoicepacketCreateCommand).NotifyCanExecuteChanged();
        WindowRequested?.Invoke(value);
    }

    partial void OnSelectedVoicepacketCreationMethodChanged(VoicepacketCreationMethod value)
    {
        OnPropertyChanged(nameof(IsVoicepacketZipMethodSelected));
        OnPropertyChanged(nameof(IsNewVoicepacketRecordingSelected));
        UpdateVoicepacketCreationStepLabels();
        ((IRelayCommand)GoToNextVoicepacketCreationStepCommand).NotifyCanExecuteChanged();
    }

    partial void OnVoicepacketCreationStageChanged(VoicepacketCreationStage value)
    {
        UpdateVoicepacketCreationStepLabels();
        NotifyCreationProperties(new[]
        {
            nameof(IsVoicepacketSequentialRecordingVisible),
            nameof(IsVoicepacketRecordingReviewVisible),
            nameof(IsVoicepacketZipSettingsVisible),
            nameof(IsVoicepacketCreatingVisible),
            nameof(HasVoicepacketCreationGlobalStatus)
        });
    }

    partial void OnIsVoicepacketRecordingRetakeChanged(bool value)
    {
        OnPropertyChanged(nameof(SequentialRecordingNextButtonLabel));
    }

    partial void OnIsSequentialRecordingCompletionPendingChanged(bool value)
    {
        NotifySequentialRecordingActionPropertiesChanged();
    }

    partial void OnVoicepacketCreationStepChanged(int value)
    {
        UpdateVoicepacketCreationStepLabels();
        for (var i = 0; i < VoicepacketCreationSteps.Count; i++)
        {
            VoicepacketCreationSteps[i].IsActive = i == value - 1;
            VoicepacketCreationSteps[i].IsDone = i < value - 1;
        }
        NotifyCreationProperties(new[]
        {
            nameof(IsVoicepacketCreationMethodStepVisible),
            nameof(IsVoicepacketCreationDetailsStepVisible),
            nameof(HasVoicepacketCreationGlobalStatus)
        });
        ((IRelayCommand)GoToNextVoicepacketCreationStepCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)GoToPreviousVoicepacketCreationStepCommand).NotifyCanExecuteChanged();
    }

    partial void OnIsVoiceSourceAcknowledgementCheckedChanged(bool value)
    {
        ((IRelayCommand)ConfirmVoiceSourceAcknowledgementCommand).NotifyCanExecuteChanged();
    }

    partial void OnIsVoiceSourceAcknowledgementOpenChanged(bool value)
    {
        ((IRelayCommand)GoToNextVoicepacketCreationStepCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ConfirmVoiceSourceAcknowledgementCommand).NotifyCanExecuteChanged();
    }

    partial void OnIsSavingVoiceSourceAcknowledgementChanged(bool value)
    {
        ((IRelayCommand)ConfirmVoiceSourceAcknowledgementCommand).NotifyCanExecuteChanged();
    }

    partial void OnIsVoiceSourceAcknowledgedForCurrentUserChanged(bool value)
    {
        NotifySequentialRecordingActionPropertiesChanged();
        ((IRelayCommand)CreateVoicepacketCommand).NotifyCanExecuteChanged();
    }

    partial void OnVoicepacketCreateDraftChanged(VoicepacketCreateDraftView value)
    {
        ObserveDraft(value);
        DispatchCreateVoicepacketStateChanged();
    }

    partial void OnVoicepacketCreateProgressTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasVoicepacketCreateProgressText));
        OnPropertyChanged(nameof(HasVoicepacketCreationGlobalStatus));
    }

    partial void OnVoicepacketCreationFailureMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasVoicepacketCreationFailure));
        OnPropertyChanged(nameof(ShouldShowVoicepacketCreationRetry));
        ((IRelayCommand)RetryVoicepacketCreationCommand).NotifyCanExecuteChanged();
    }

    partial void OnVoicepacketCloseErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasVoicepacketCloseError));
    }

    [RelayCommand(CanExecute = nameof(CanOpenVoicepacketCreate))]
    private async Task OpenVoicepacketCreateAsync()
    {
        // A build that failed earlier takes priority: its draft is restored instead of starting
        // fresh, so reopening resumes that build rather than discarding it.
        if (_failedVoicepacketBuild != null)
        {
            DisposeCreateDraft();
            VoicepacketCreateDraft = _failedVoicepacketBuild.Draft;
            ResetMultipartDraftAfterLocalRetry(_failedVoicepacketBuild, diagnosticCode: "missing_async_task");
        }
        else
        {
            // Any leftover session or recorded input is torn down before the availability check,
            // so the dialog never reopens on audio from a previous attempt.
            if (_voicepacketSession != null || HasNewVoicepacketRecordingWithInputAudio)
            {
                // The uploaded draft is abandoned before the local session is deleted, while the
                // session reference is still available to identify it.
                await AbandonUploadedVoicepacketDraftIfOf(_voicepacketSession);
                await DeleteVoicepacketSessionAsync();
                _voicepacketSession = null;
                DisposeCreateDraft();
                VoicepacketCreateDraft = CreateFreshDraft();
            }
            await CheckCreateVoicepacketAvailabilityGateAsync();
            // Creation details are cleared only when the draft is idle, so a build in progress
            // keeps the details it was started with.
            if (!VoicepacketCreateDraft.IsBusy)
                (Window as IVoicepacketCreateWindow)?.ClearCreationDetails();
            if (CanUseMultipartVoicepacketCreation)
            {
                // Multipart sync must come before loading the script and picking the method,
                // because the initial method is chosen from the synced draft status.
                await SyncMultipartDraftForCreateAsync();
                await LoadSequentialRecordingScriptAsync();
                SelectedVoicepacketCreationMethod = SelectInitialVoicepacketCreationMethod(VoicepacketCreateDraft.Status);
            }
            else
            {
                ApplyVoicepacketMethodGate();
            }
        }
        // Setting the open flag raises the window request through the change handler; the explicit
        // request below fires in addition to it.
        IsVoicepacketCreateOpen = true;
        RequestWindow(true);
    }

    [RelayCommand]
    private void SelectVoicepacketZipMode() => SelectedVoicepacketZipMode = VoicepacketZipCreationMode.FromZip;

    [RelayCommand]
    private async Task RequestCloseVoicepacketCreateAsync()
    {
        // Closing from the sequential recorder on step one always saves without asking, so
        // recorded words are kept for a later session.
        if (VoicepacketCreationStep == 1 && SelectedVoicepacketCreationMethod == VoicepacketCreationMethod.HumanSpeech && IsVoicepacketSequentialRecordingVisible)
        {
            await SaveAndCloseVoicepacketCreationAsync();
            return;
        }
        // The confirmation dialog takes precedence over the review-save branch below; order
        // matters because both can apply during review.
        if (ShouldShowHumanSpeechCloseConfirmation)
        {
            ShowCloseConfirmationDialog(VoicepacketCloseConfirmationKind.RecordingReview);
            return;
        }
        // On the review screen with at least one confirmed take, or a draft that already has
        // recordings, the work is saved instead of being dropped on close.
        if (IsVoicepacketRecordingReviewVisible &&
            (ConfirmedVoicepacketRecordingTakeCount > 0 || VoicepacketCreateDraft.OpenMultipartVoicepacketCreation is { HasRecordings: true }))
        {
            await SaveAndCloseVoicepacketCreationAsync();
            return;
        }
        CloseVoicepacketCreate();
    }

    [RelayCommand]
    private void CancelCloseVoicepacketRecording() => CloseVoicepacketConfirmationKind = null;

    [RelayCommand]
    private async Task ConfirmSaveAndCloseVoicepacketRecordingAsync()
    {
        // While a sequential recording is in progress, saving leaves clearing the confirmation
        // kind to the save command, which resets it itself.
        if (HasSequentialRecordingInProgress)
        {
            await SaveAndCloseVoicepacketCreationAsync();
            return;
        }
        CloseVoicepacketConfirmationKind = null;
        await SaveAndCloseVoicepacketCreationAsync();
    }

    [RelayCommand]
    private async Task ConfirmDiscardAndCloseVoicepacketRecordingAsync()
    {
        // A sequential recording in progress is discarded by its own path; otherwise only the
        // current take is dropped and the remaining draft is still saved.
        if (HasSequentialRecordingInProgress)
        {
            await DiscardSequentialRecordingAndCloseAsync();
            return;
        }
        DiscardRecording();
        CloseVoicepacketConfirmationKind = null;
        await SaveAndCloseVoicepacketCreationAsync();
    }

    internal async Task ConfirmCloseVoicepacketCreateAsync()
    {
        // The confirmation is cleared first so the dialog disappears before the slower teardown
        // starts.
        CloseVoicepacketConfirmationKind = null;
        // The busy flag is reset in finally so a failed delete never leaves the close control
        // stuck busy.
        IsVoicepacketCloseBusy = true;
        try
        {
            // The server-side draft is abandoned before the session is deleted and the reference
            // nulled, because both steps need the session.
            await AbandonUploadedVoicepacketDraftIfOf(_voicepacketSession);
            await DeleteVoicepacketSessionAsync();
            _voicepacketSession = null;
            DisposeCreateDraft();
            VoicepacketCreateDraft = CreateFreshDraft();
            // The per-word release flag is restored before recording and playback stop, so the
            // next session starts with default release behaviour.
            _suppressMultipartReleasePerWord = false;
            StopMultipartRecordingLoop();
            StopMultipartSequentialRecording();
            StopMultipartPlayback();
            _isMultipartRecording = false;
            ClearVoicepacketCreationError();
            // Closing happens last; the change handler then resets the acknowledgement dialog and
            // notifies the window.
            IsVoicepacketCreateOpen = false;
        }
        finally
        {
            IsVoicepacketCloseBusy = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmCancelVoicepacketCreateAsync()
    {
        CancelCloseVoicepacketRecording();
        await ConfirmCloseVoicepacketCreateAsync();
    }

    [RelayCommand]
    private async Task StartNewVoiceRecordingAsync()
    {
        // Guard kept inside the command because it has no CanExecute binding.
        if (!CanSelectVoiceRecordingMode)
        {
            return;
        }
        await AbandonUploadedVoicepacketDraftIfOf(_voicepacketSession);
        // Existing recorded input is thrown away only when it exists; switching to a new recording
        // otherwise keeps the current draft.
        if (HasNewVoicepacketRecordingWithInputAudio)
        {
            await DeleteVoicepacketSessionAsync();
            _voicepacketSession = null;
            DisposeCreateDraft();
            VoicepacketCreateDraft = CreateFreshDraft();
        }
        SelectedVoiceRecordingMode = VoiceRecordingMode.New;
    }

    [RelayCommand(CanExecute = nameof(CanGoToNextVoicepacketCreationStep))]
    private async Task GoToNextVoicepacketCreationStepAsync()
    {
        if (VoicepacketCreationStep == 0)
        {
            // Only the two speech methods advance from the method step; any other selection is
            // ignored without moving on.
            if (SelectedVoicepacketCreationMethod is not VoicepacketCreationMethod.HumanSpeech and not VoicepacketCreationMethod.AiGenerated)
                return;
            // Generated speech needs the script ready before step one, so sync and script loading
            // run before the step changes.
            if (SelectedVoicepacketCreationMethod == VoicepacketCreationMethod.AiGenerated)
            {
                await SyncMultipartDraftForCreateAsync();
                await EnsureMultipartScriptAsync();
                NotifyMultipartReviewChanged();
            }
            VoicepacketCreationStep = 1;
            return;
        }

        if (SelectedVoicepacketCreationMethod == VoicepacketCreationMethod.HumanSpeech
            && !IsVoicepacketSequentialRecordingVisible)
        {
            // Recording resumes at the first incomplete sentence from the stored upload states,
            // not at sentence zero, so finished sentences are not recorded again.
            if (ConfirmedVoicepacketRecordingTakeCount < VoiceRecordingSequentialScript.SentenceCount)
            {
                await BeginSequentialRecordingAsync(
                    VoiceRecordingUploadSessionStore.FirstIncompleteIndex(
                        BuildHumanSpeechUploadSessionStates(VoicepacketCreationPackageFingerprint),
                        VoiceRecordingSequentialScript.SentenceCount));
            }
            else if (!IsVoiceSourceAcknowledgedForCurrentUser)
            {
                ShowVoiceSourceAcknowledgement();
                return;
            }
            else
            {
                await ShowVoicepacketAddTriggerWordStepAsync();
            }
            return;
        }

        await SyncMultipartDraftForCreateAsync();
        await EnsureMultipartScriptAsync();
        VoicepacketCreationStep = 1;
        NotifyMultipartReviewChanged();
        ((IRelayCommand)CreateVoicepacketCommand).NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void CancelVoiceSourceAcknowledgement()
    {
        IsVoiceSourceAcknowledgementOpen = false;
    }

    [RelayCommand(CanExecute = nameof(CanConfirmVoiceSourceAcknowledgement))]
    private async Task ConfirmVoiceSourceAcknowledgementAsync()
    {
        // The saving flag disables confirm through CanExecute, preventing a double submit while
        // the save is awaited.
        IsSavingVoiceSourceAcknowledgement = true;
        VoiceSourceAcknowledgementErrorMessage = "";
        var saved = await SaveVoiceSourceAcknowledgementAsync();
        // On failure the dialog stays open with an error so the user can retry; the acknowledged
        // flag is left unchanged.
        if (!saved)
        {
            VoiceSourceAcknowledgementErrorMessage = "Could not confirm this for your account. Try again.";
            IsSavingVoiceSourceAcknowledgement = false;
            return;
        }
        IsVoiceSourceAcknowledgedForCurrentUser = true;
        IsVoiceSourceAcknowledgementOpen = false;
        IsSavingVoiceSourceAcknowledgement = false;
        // After a successful confirm the flow continues from where it was requested: step zero
        // goes to the trigger-word step, later steps go to review.
        if (VoicepacketCreationStep == 0)
            await ShowVoicepacketAddTriggerWordStepAsync();
        else
            await ShowVoicepacketRecordingReviewStepAsync();
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousVoicepacketCreationStep))]
    private async Task GoToPreviousVoicepacketCreationStepAsync()
    {
        // Step zero has no previous step; the CanExecute check can be stale, so the guard is
        // repeated here.
        if (VoicepacketCreationStep <= 0) return;
        if (SelectedVoicepacketCreationMethod == VoicepacketCreationMethod.HumanSpeech)
        {
            // Going back from review discards the unconfirmed take; going back from the recorder
            // saves and closes instead of only changing the step.
            if (IsVoicepacketRecordingReviewVisible)
            {
                DiscardRecording();
                await ShowVoicepacketAddTriggerWordStepAsync();
                return;
            }
            if (IsVoicepacketSequentialRecordingVisible)
            {
                await SaveAndCloseVoicepacketCreationAsync();
                return;
            }
        }
        VoicepacketCreationStep = VoicepacketCreationStep - 1;
    }

    [RelayCommand]
    private void SelectNewVoicepacketRecording()
    {
        SelectedVoiceRecordingMode = VoiceRecordingMode.New;
        if (!string.IsNullOrWhiteSpace(SelectedVoiceRecordingFilePath)) UseConfirmedRecordingFile(SelectedVoiceRecordingFilePath);
    }

    [RelayCommand]
    private async Task StartSequentialVoicepacketRecordingAsync()
    {
        if (!IsVoiceSourceAcknowledgedForCurrentUser)
        {
            ShowVoiceSourceAcknowledgement();
            return;
        }

        await BeginSequentialRecordingAsync(NextSequentialScriptEntryIndex());
    }

    [RelayCommand]
    private void MoveToPreviousSequentialRecording()
    {
        if (SequentialEntryIndex <= 0)
        {
            return;
        }
        ResetVoicepacketRecordingState();
        SetCurrentSequentialEntry(SequentialEntryIndex - 1);
        NotifySequentialRecordingActionPropertiesChanged();
    }

    [RelayCommand]
    private void AdvanceSequentialVoicepacketRecording()
    {
        // At the last entry, advancing finishes the script instead of moving on; the index never
        // goes past the entry count minus one.
        if (SequentialEntryIndex >= VoiceRecordingSequentialScript.EntryCount - 1)
        {
            CompleteSequentialScriptIfReady();
            return;
        }
        ResetVoicepacketRecordingState();
        SetCurrentSequentialEntry(SequentialEntryIndex + 1);
        NotifySequentialRecordingActionPropertiesChanged();
    }

    [RelayCommand]
    private void RetakeVoicepacketRecordingSentence(VoiceRecordingSentenceView? sentence)
    {
        // A null sentence or the sentence currently being recorded restarts live recording at that
        // sentence rather than editing takes.
        if (sentence == null || sentence.SentenceIndex == SequentialRecordingSentenceIndex)
        {
            StopVoicepacketRecording();
            ResetVoicepacketRecordingState();
            SetCurrentSequentialEntry(SequentialRecordingSentenceIndex);
            NotifySequentialRecordingActionPropertiesChanged();
            return;
        }
        foreach (var word in sentence.Words)
        {
            var wordIndex = word.WordIndex;
            var discarded = word.TakeAt(word.CurrentTakeIndex);
            // The player is told to drop the take before it is removed, while the take can still
            // be read to build its recording key.
            if (discarded != null) SelectedTakePlayer.AbortStaleRecordingIfOwnedBy(StableRecordingKey(sentence.SentenceIndex, wordIndex, discarded), allowStop: true);
            // Only the current take of each word is removed; earlier takes remain.
            word.RemoveCurrentTake();
        }
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task PlayVoicepacketRecordingSentenceAsync(VoiceRecordingSentenceView? sentence)
    {
        if (sentence == null)
        {
            return;
        }
        foreach (var word in sentence.Words)
        {
            var take = word.CurrentTake;
            // Words without a readable file are skipped; only the first playable word is played,
            // then the method returns.
            if (take == null || string.IsNullOrWhiteSpace(take.FilePath) || !File.Exists(take.FilePath))
            {
                continue;
            }
            try
            {
                // Live recording is stopped before playback so microphone and playback do not
                // overlap; the flag is cleared in finally even on error.
                StopVoicepacketRecording(); IsSequentialDecisionPlaybackActive = true;
                await SelectedVoiceRecordingPlayback.PlayFileAsync(take.FilePath, null,
                    filter => take.RecordingAudioFilter = filter);
            }
            catch (Exception exception)
            {
                RecordingStatusMessage = $"Could not play your recording: {exception.Message}";
            }
            finally
            {
                IsSequentialDecisionPlaybackActive = false;
            }
            return;
        }
    }

    [RelayCommand]
    private async Task AddTwentyVoicepacketRecordingPhrasesAsync()
    {
        var draft = VoicepacketCreateDraft.OpenMultipartVoicepacketCreation;
        // Without an open multipart draft there is no plan to load more phrases from, so the
        // command does nothing.
        if (draft == null)
        {
            return;
        }
        await LoadAdditionalRecordingScriptAsync(draft.Files.PlanUrl);
    }

    [RelayCommand]
    private void DismissReviewAdditionalPrompt()
    {
        IsReviewAdditionalReadOpen = false;
        IsReviewAdditionalPromptDismissed = true;
    }

    [RelayCommand(CanExecute = nameof(CanSaveAndCloseVoicepacketCreation))]
    private async Task SaveAndCloseVoicepacketCreationAsync()
    {
        CloseVoicepacketConfirmationKind = null;
        // Pending silence is flushed before saving so the last word's audio is part of the saved
        // draft.
        await FlushPendingSequentialRecordingSilenceAsync();
        await SaveMultipartAndCloseAsync();
    }

    [RelayCommand(CanExecute = nameof(CanCreateVoicepacket))]
    private async Task CreateVoicepacketAsync()
    {
        if (HasNewVoicepacketRecordingWithInputAudio)
        {
            SelectedVoiceRecordingMode = VoiceRecordingMode.New;
        }

        if (IsVoicepacketCreateImmediateSubmitVisible)
        {
            VoicepacketCreateDraft.IsManualNameEntryVisible = false;
            if (!HasNewVoicepacketRecordingWithInputAudio)
            {
                var confirmedPath = VoicepacketCreateDraft.OpenMultipartVoicepacketCreation?.AudioFiles.FormattedArchivePath;
                // A missing formatted archive is rebuilt by saving the draft once; if it is still
                // missing, the last word has not finished writing and creation stops with a
                // message.
                if (string.IsNullOrWhiteSpace(confirmedPath) || !File.Exists(confirmedPath))
                {
                    await FlushPendingSequentialRecordingSilenceAsync();
                    if (!await SaveMultipartDraftAsync())
                    {
                        return;
                    }
                    confirmedPath = VoicepacketCreateDraft.OpenMultipartVoicepacketCreation?.AudioFiles.FormattedArchivePath;
                    if (string.IsNullOrWhiteSpace(confirmedPath) || !File.Exists(confirmedPath))
                    {
                        VoicepacketCreateProgressText = "Finishing your recording is not ready yet. Wait for the last word to finish recording, then try again.";
                        return;
                    }
                }
                SelectedVoiceRecordingMode = VoiceRecordingMode.New;
                UseConfirmedRecordingFile(confirmedPath);
            }
        }

        ResolveVoicepacketName();

        // A take still being recorded is finished before the name is read and validation runs; if
        // it cannot be finished, nothing is uploaded.
        if (HasNewVoicepacketRecordingWithInputAudio &&
            !await FinishCurrentVoicepacketRecordingAsync(RecordingStateAfterCreate.CompletedTake))
        {
            return;
        }
        VoicepacketCreateDraft.AbandonUnsavedMultipartDraft();

        var name = VoicepacketCreateDraft.EffectiveName;
        var description = VoicepacketCreateDraft.Description;

        // Names built from the package skip local validation; the server name check below applies
        // to every name.
        if (!VoicepacketCreateDraft.IsNameBuiltFromPackage && !TryValidateVoicepacketName(name))
        {
            return;
        }

        // A taken name sets a failure message with a retry label and stops before building, so no
        // upload is attempted.
        if (CheckVoicepacketField(name, description) == VoicepacketCreateAvailabilityCode.VoicepacketNameTaken)
        {
            VoicepacketCreationFailureMessage = "Someone already uploaded a voicepacket with this name. Choose a different name.";
            VoicepacketCreationRetryLabel = "Try again";
            return;
        }

        await BuildAndAttachAsync(name, description, kind: VoicepacketSaveKind.Upload);
    }
}
