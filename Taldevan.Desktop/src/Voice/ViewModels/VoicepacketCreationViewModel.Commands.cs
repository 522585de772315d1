/*
 * Keeps the voicepacket creation screen's computed properties and command availability in step
 * with its observable state. Each partial On...Changed hook is called by the CommunityToolkit.Mvvm
 * source generator after its property changes. Most hooks only raise change notifications for
 * dependent properties or re-check commands, using shared helpers such as NotifyCreationProperties
 * and UpdateVoicepacketCreationStepLabels. A few do more: closing the create window resets the
 * acknowledgement dialog and raises WindowRequested, and a new draft is passed to ObserveDraft.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketCreationViewModel
{
    /// <summary>
    /// Busy state gates draft editing, recording mode selection and creation, so every dependent
    /// flag and command, retry included, is re-evaluated here.
    /// </summary>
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
        RetryVoicepacketCreationCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsVoicepacketCreateOpenChanged(bool value)
    {
        // The acknowledgement dialog is reset only when the window closes; opening it leaves the
        // dialog's state as it is.
        if (!value)
        {
            ResetVoiceSourceAcknowledgementDialog();
        }
        OpenVoicepacketCreateCommand.NotifyCanExecuteChanged();
        // Listeners receive the new open state; with no subscriber the null-conditional call does
        // nothing.
        WindowRequested?.Invoke(value);
    }

    partial void OnSelectedVoicepacketCreationMethodChanged(VoicepacketCreationMethod value)
    {
        OnPropertyChanged(nameof(IsVoicepacketZipMethodSelected));
        OnPropertyChanged(nameof(IsNewVoicepacketRecordingSelected));
        // Step labels depend on the chosen method, so they are rebuilt and the next-step command
        // is re-checked with them.
        UpdateVoicepacketCreationStepLabels();
        GoToNextVoicepacketCreationStepCommand.NotifyCanExecuteChanged();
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
        // Steps are numbered from 1 while the list is 0-based: for value 2, index 1 is active,
        // index 0 is done and later indexes are neither. A value of 0 leaves no step active or
        // done.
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
        GoToNextVoicepacketCreationStepCommand.NotifyCanExecuteChanged();
        GoToPreviousVoicepacketCreationStepCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsVoiceSourceAcknowledgementCheckedChanged(bool value)
    {
        ConfirmVoiceSourceAcknowledgementCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsVoiceSourceAcknowledgementOpenChanged(bool value)
    {
        // Both commands are re-checked whenever the acknowledgement dialog opens or closes.
        GoToNextVoicepacketCreationStepCommand.NotifyCanExecuteChanged();
        ConfirmVoiceSourceAcknowledgementCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsSavingVoiceSourceAcknowledgementChanged(bool value)
    {
        ConfirmVoiceSourceAcknowledgementCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsVoiceSourceAcknowledgedForCurrentUserChanged(bool value)
    {
        // Acknowledgement affects the sequential recording actions as well as whether creation may
        // run.
        NotifySequentialRecordingActionPropertiesChanged();
        CreateVoicepacketCommand.NotifyCanExecuteChanged();
    }

    partial void OnVoicepacketCreateDraftChanged(VoicepacketCreateDraftView value)
    {
        // The new draft is handed to ObserveDraft before the state change is dispatched.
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
        // The failure message drives the failure flag and also whether retry is shown and enabled.
        OnPropertyChanged(nameof(HasVoicepacketCreationFailure));
        OnPropertyChanged(nameof(ShouldShowVoicepacketCreationRetry));
        RetryVoicepacketCreationCommand.NotifyCanExecuteChanged();
    }

    partial void OnVoicepacketCloseErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasVoicepacketCloseError));
    }
}
