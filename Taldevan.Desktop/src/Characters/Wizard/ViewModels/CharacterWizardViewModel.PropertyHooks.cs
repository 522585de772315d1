/*
 * Reacts to changes of the wizard's observable properties through the partial On...Changed hooks
 * that the CommunityToolkit.Mvvm source generator calls after a new value is set. Each hook raises
 * notifications for values the view reads from the changed state and runs side effects such as
 * starting or stopping the VRM preview or cancelling the birth greeting. Every hook here also
 * calls QueueCharacterWizardOverlayState, so any handled change schedules an overlay update.
 */
using Avalonia;
using Avalonia.Platform.Storage;
using Taldevan.Desktop.Features.Vrm;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Channels;
using System.Timers;
using SoundFlow.Abstracts;
using SoundFlow.Components;
using SoundFlow.Interfaces;
using SoundFlow.Providers;
using Taldevan.Desktop.Features.Voice;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels
{
    public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
    {

        /// <summary>
        /// Turning reduced motion on switches off the name engraving glow. The summon cover opacity
        /// is re-announced because it depends on this setting.
        /// </summary>
        partial void OnReduceMotionChanged(bool value)
        {
            if (value)
            {
                IsCharacterWizardNameEngravingGlowActive = false;
            }
            OnPropertyChanged(nameof(CharacterWizardSummonCoverOpacity));
            QueueCharacterWizardOverlayState();
            // When reduced motion is turned on, the coach is shown at once, but only if it is
            // armed, the Start screen is current, and it has been neither interacted with nor
            // shown.
            if (value && _officialVrmCoachArmed && CharacterWizardScreen == CharacterWizardScreen.Start && !_officialVrmCoachInteracted && !_officialVrmCoachShown)
            {
                ShowOfficialVrmCoach();
            }
        }

        partial void OnIsDarkThemeChanged(bool value) => QueueCharacterWizardOverlayState();

        partial void OnCharacterWizardScreenChanged(CharacterWizardScreen value)
        {
            // Leaving the Birth screen stops any greeting that is still playing.
            if (value != CharacterWizardScreen.Birth)
            {
                CancelCharacterWizardBirthGreetingPlayback();
            }

            // Both preview calls discard their tasks, so this handler does not wait for the
            // preview to start or stop before the steps and overlay are refreshed below.
            if (ShouldShowCharacterWizardVrmPreview(value))
            {
                _ = StartCharacterWizardPreviewIfReadyAsync();
            }
            else
            {
                _ = StopCharacterWizardPreviewAsync();
            }

            if (value == CharacterWizardScreen.VoiceSelection)
            {
                EnterCharacterWizardVoiceSelection();
            }

            if (value is CharacterWizardScreen.Purpose or CharacterWizardScreen.WorkerEngineSelection)
            {
                RefreshCharacterWizardAgentAvailability();
            }

            // Entering engine selection clears the error message left from an earlier visit.
            if (value == CharacterWizardScreen.WorkerEngineSelection)
            {
                CharacterWizardWorkerEngineSelectionErrorMessage = string.Empty;
            }

            // Steps and stage feedback are recomputed after the screen-specific work above.
            UpdateWizardSteps();
            UpdateCharacterWizardStageFeedback();
            QueueCharacterWizardOverlayState();
        }

        partial void OnIsCharacterWizardVrmPreviewActiveChanged(bool value)
        {
            OnPropertyChanged(nameof(IsCharacterWizardBirthVrmPreviewVisible));
            OnPropertyChanged(nameof(IsCharacterWizardBirthFallbackVisible));
            QueueCharacterWizardOverlayState();
        }

        partial void OnIsCharacterWizardVrmPreviewFailedChanged(bool value) => QueueCharacterWizardOverlayState();

        partial void OnCharacterWizardNameChanged(string value)
        {
            OnPropertyChanged(nameof(CharacterWizardBirthTitle));
            QueueCharacterWizardOverlayState();
        }

        partial void OnCharacterWizardBirthSaveStateChanged(CharacterWizardBirthSaveState value)
        {
            // Only the Saved state turns greeting playback on. The flag is set under the same gate
            // that the cancellation path uses, and any other state cancels playback instead.
            if (value == CharacterWizardBirthSaveState.Saved)
            {
                lock (_characterWizardBirthGreetingCancellationGate)
                {
                    _isCharacterWizardBirthGreetingPlaybackEnabled = true;
                }
            }
            else
            {
                CancelCharacterWizardBirthGreetingPlayback();
            }

            QueueCharacterWizardOverlayState();
        }

        partial void OnCharacterWizardBirthGreetingChanged(string value)
        {
            // Changing the greeting text invalidates the greeting audio before the overlay is
            // refreshed.
            InvalidateCharacterWizardBirthGreetingAudio();
            QueueCharacterWizardOverlayState();
        }

        partial void OnIsCharacterWizardCompletingChanged(bool value)
        {
            UpdateWizardSteps();
            UpdateCharacterWizardStageFeedback();
            QueueCharacterWizardOverlayState();
        }

        partial void OnIsCharacterWizardGeneratedChanged(bool value)
        {
            UpdateWizardSteps();
            UpdateCharacterWizardStageFeedback();
            QueueCharacterWizardOverlayState();
        }

        partial void OnIsCharacterWizardTransitioningToDetailsChanged(bool value)
        {
            UpdateWizardSteps();
            UpdateCharacterWizardStageFeedback();
            QueueCharacterWizardOverlayState();
        }

        /// <summary>
        /// An external dialog affects every stage, sidebar, naming and birth preview surface. Each
        /// of their visibility properties is re-announced here so that bindings re-read them.
        /// </summary>
        partial void OnIsCharacterWizardExternalDialogOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(IsCharacterWizardStageVrmPreviewVisible));
            OnPropertyChanged(nameof(IsCharacterWizardStageVrmPreviewErrorVisible));
            OnPropertyChanged(nameof(IsCharacterWizardStagePreviewPlaceholderVisible));
            OnPropertyChanged(nameof(IsCharacterWizardSidebarVrmPreviewVisible));
            OnPropertyChanged(nameof(IsCharacterWizardSidebarPreviewPlaceholderVisible));
            OnPropertyChanged(nameof(IsCharacterWizardNamingVrmPreviewVisible));
            OnPropertyChanged(nameof(IsCharacterWizardNamingFallbackVisible));
            OnPropertyChanged(nameof(IsCharacterWizardNamingFallbackScrimVisible));
            OnPropertyChanged(nameof(IsCharacterWizardBirthVrmPreviewVisible));
            OnPropertyChanged(nameof(IsCharacterWizardBirthFallbackVisible));
            QueueCharacterWizardOverlayState();
        }
    }
}
