using Avalonia;
using Avalonia.Platform.Storage;
using Taldevan.Desktop.Features.Foundation;
using Taldevan.Desktop.Features.Foundation.Shell.Text;
using Taldevan.Desktop.Features.Profiles;
using Taldevan.Desktop.Features.Vrm;
using Taldevan.Desktop.Features.Vrm.Sources;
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
using Taldevan.Desktop.Features.Voice.Playback;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels
{
    public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(
            nameof(IsCharacterWizardNotCompleting),
            nameof(CanEditCharacterWizardName),
            nameof(CanCreateCharacterWizard),
            nameof(IsCharacterWizardCreateButtonVisible),
            nameof(IsCharacterWizardCompletionVisible),
            nameof(CanEnterCharacterEditorDetails),
            nameof(IsCharacterWizardNamingFallbackScrimVisible))]
        [NotifyCanExecuteChangedFor(nameof(CompleteCharacterWizardCommand))]
        private bool _isCharacterWizardCompleting;

        [ObservableProperty]
        [NotifyPropertyChangedFor(
            nameof(CanEditCharacterWizardName),
            nameof(CanCreateCharacterWizard),
            nameof(IsCharacterWizardCreateButtonVisible),
            nameof(IsCharacterWizardCompletionVisible),
            nameof(CanEnterCharacterEditorDetails))]
        [NotifyCanExecuteChangedFor(nameof(CompleteCharacterWizardCommand))]
        private bool _isCharacterWizardGenerated;

        [ObservableProperty]
        [NotifyPropertyChangedFor(
            nameof(CanEditCharacterWizardName),
            nameof(CanCreateCharacterWizard),
            nameof(IsCharacterWizardCreateButtonVisible),
            nameof(IsCharacterWizardCompletionVisible),
            nameof(CanEnterCharacterEditorDetails))]
        [NotifyCanExecuteChangedFor(nameof(CompleteCharacterWizardCommand))]
        private bool _isCharacterWizardTransitioningToDetails;

        [ObservableProperty]
        private bool _isCharacterEditorDetailsEntering;

        [ObservableProperty]
        private bool _isCharacterWizardExternalDialogOpen;

        [ObservableProperty]
        private bool _isCharacterWizardNameEngravingGlowActive;

        partial void OnReduceMotionChanged(bool value)
        {
            // Reduced motion turns the name engraving glow off. Turning reduced motion back off
            // does not restore it.
            if (value)
            {
                IsCharacterWizardNameEngravingGlowActive = false;
            }
            OnPropertyChanged(nameof(CharacterWizardSummonCoverOpacity));
            QueueCharacterWizardOverlayState();
            // When motion is reduced, the coach is shown at once. This happens only when the coach
            // is armed, the wizard is on Start, and the user has neither interacted with the coach
            // nor seen it.
            if (value && _officialVrmCoachArmed && CharacterWizardScreen == CharacterWizardScreen.Start && !_officialVrmCoachInteracted && !_officialVrmCoachShown)
            {
                ShowOfficialVrmCoach();
            }
        }

        partial void OnIsDarkThemeChanged(bool value) => QueueCharacterWizardOverlayState();

        partial void OnCharacterWizardScreenChanged(CharacterWizardScreen value)
        {
            // Leaving Birth by any route cancels the greeting playback, so it cannot continue over
            // another screen.
            if (value != CharacterWizardScreen.Birth)
            {
                CancelCharacterWizardBirthGreetingPlayback();
            }

            // The preview starts or stops on each screen change, and neither call is awaited.
            // Screen changes therefore never wait on preview work.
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

            if (value is CharacterWizardScreen.PersonalitySelection or CharacterWizardScreen.WorkerEngineSelection)
            {
                RefreshCharacterWizardAgentAvailability();
            }

            // Entering the engine step clears any earlier engine error, so a stale message is not
            // shown on re-entry.
            if (value == CharacterWizardScreen.WorkerEngineSelection)
            {
                CharacterWizardWorkerEngineSelectionErrorMessage = string.Empty;
            }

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
            // Greeting playback is enabled only after a successful save. The flag is set under the
            // cancellation gate so it cannot race a cancel. Any other save state cancels playback.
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
            // A changed greeting makes any audio already prepared for it invalid. It must be
            // regenerated before it is played.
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

        [RelayCommand]
        private void SelectCharacterWizardLocalVrmSource()
        {
            CharacterWizardLocalVrmFilePath = CharacterWizardLocalVrmRestoredPath;
            CharacterWizardVrmSource = CharacterWizardVrmSource.LocalFile;
            OnPropertyChanged(nameof(SelectedCharacterWizardVrmSourcePath));
            if (!string.IsNullOrWhiteSpace(SelectedCharacterWizardVrmSourcePath))
            {
                StartCharacterWizardPreviewIfReadyAsync();
            }
        }

        [RelayCommand]
        private async Task SelectCharacterWizardOfficialVrmSourceAsync()
        {
            // Cancel the official coach only when the catalog has neither loaded nor started
            // loading, that is, when this tap is what starts the first load.
            if (!_characterWizardOfficialVrmModelsLoaded && !_characterWizardOfficialVrmModelsLoading)
            {
                CancelOfficialVrmCoach();
            }
            // An official model that is already managed is selected directly and starts a preview
            // without touching the catalog.
            if (HasManagedCharacterWizardOfficialVrmModel())
            {
                CharacterWizardVrmSource = CharacterWizardVrmSource.OfficialModel;
                OnPropertyChanged(nameof(SelectedCharacterWizardVrmSourcePath));
                _ = StartCharacterWizardPreviewIfReadyAsync();
                return;
            }

            // Next, try the restored catalog with keepVisible false. A network resolve happens
            // only when both shortcuts fail.
            if (RestoreCharacterWizardOfficialVrmModels(keepVisible: false))
            {
                CharacterWizardVrmSource = CharacterWizardVrmSource.OfficialModel;
                OnPropertyChanged(nameof(SelectedCharacterWizardVrmSourcePath));
                await StartCharacterWizardPreviewIfReadyAsync().ConfigureAwait(false);
                return;
            }

            // These are the timeouts for the first load, in milliseconds: 9000 per candidate and
            // 180000 for the whole pipeline. The browse and retry commands use other limits.
            await SelectCharacterWizardOfficialVrmSourceCoreAsync(9000, 180000, true).ConfigureAwait(false);
        }

        [RelayCommand]
        private async Task BrowseCharacterWizardOfficialVrmModelsAsync()
        {
            await SelectCharacterWizardOfficialVrmSourceCoreAsync(
                    CharacterWizardOfficialVrmSelectionCandidateTimeoutMilliseconds,
                    CharacterWizardOfficialVrmSelectionTimeoutMilliseconds,
                    true)
                .ConfigureAwait(false);
        }

        [RelayCommand]
        private async Task RetryCharacterWizardOfficialVrmModelsAsync()
        {
            // Retry uses a shorter budget, 4200 ms per candidate and 30000 ms overall. It passes
            // forceRefresh, so the catalog is fetched again instead of resolved against the cached
            // view.
            await SelectCharacterWizardOfficialVrmSourceCoreAsync(4200, 30000, true, true).ConfigureAwait(false);
        }

        private async Task SelectCharacterWizardOfficialVrmSourceCoreAsync(
            int candidateTimeoutMilliseconds,
            int pipelineTimeoutMilliseconds,
            bool keepVisible,
            bool forceRefresh = false)
        {
            string? revision;
            // Take the preview session revision under its lock before any await. Every later stale
            // check compares against this value, so a catalog result that arrives after the
            // session has moved on is dropped rather than applied.
            lock (_characterWizardPreviewSessionGate)
            {
                revision = _characterWizardPreviewSession.Revision;
            }

            try
            {
                // Take a clone of the current picker before the request starts. The
                // temporary-failure branch falls back to the list as it was at that point, even if
                // the live view changes while the request is running.
                var cachedView = CloneVrmModelPickerView(CharacterWizardOfficialVrmModels);
                var result = forceRefresh
                    ? await _characterWizardVrmModelCatalogService.RetryOfficialModelCatalogAsync(
                            _characterWizardPreviewCancellation.Token)
                        .ConfigureAwait(false)
                    : await _characterWizardVrmModelCatalogService.ResolveAsync(
                            candidateTimeoutMilliseconds,
                            pipelineTimeoutMilliseconds,
                            cachedView,
                            _characterWizardPreviewCancellation.Token)
                        .ConfigureAwait(false);

                if (IsCharacterWizardVrmModelResultStale(revision))
                {
                    return;
                }

                if (result.Status == VrmModelCatalogStatus.Available && result.View is not null)
                {
                    await RunOnCharacterWizardUiThreadAsync(() =>
                    {
                        // Refresh the cache even when the result is stale. Only the picker view
                        // and the source selection are guarded, and later fallbacks rebuild from
                        // CachedOfficialModels.
                        CachedOfficialModels = CloneVrmModelPickerView(result.View);

                        // Check staleness again on the UI thread. The revision can change between
                        // the check after the await and the moment this delegate runs, and without
                        // this check a late result would overwrite a newer picker.
                        if (!IsCharacterWizardVrmModelResultStale(revision))
                        {
                            ApplyCharacterWizardOfficialVrmPickerView(result.View);
                            CharacterWizardOfficialVrmModelsPageIndex = 0;
                            UpdateCharacterWizardOfficialVrmModelBrowsing();

                            if (keepVisible)
                            {
                                CharacterWizardVrmSource = CharacterWizardVrmSource.OfficialModel;
                                OnPropertyChanged(nameof(SelectedCharacterWizardVrmSourcePath));
                                LogCharacterWizardFlow(
                                    $"official catalog loaded revision={revision} models={result.View.Items.Count} stale=False");
                            }
                        }
                    }).ConfigureAwait(false);
                    // The revision is checked once more after the UI dispatch. A result that went
                    // stale during the dispatch must not start a preview for the newer session.
                    if (!IsCharacterWizardVrmModelResultStale(revision))
                    {
                        await StartCharacterWizardPreviewIfReadyAsync().ConfigureAwait(false);
                    }
                }
                else if (result.Status is VrmModelCatalogStatus.TemporaryFailure or VrmModelCatalogStatus.Cancelled)
                {
                    var failureRevision = revision;
                    await RunOnCharacterWizardUiThreadAsync(() =>
                    {
                        // On a temporary failure or a cancellation, reset the cache to the
                        // pre-request snapshot. When no snapshot existed, the cache becomes the
                        // clone of null.
                        CachedOfficialModels = CloneVrmModelPickerView(cachedView);
                        if (cachedView is not null)
                        {
                            if (!IsCharacterWizardVrmModelResultStale(failureRevision))
                            {
                                ApplyCharacterWizardOfficialVrmPickerView(cachedView);
                                if (keepVisible)
                                {
                                    CharacterWizardVrmSource = CharacterWizardVrmSource.OfficialModel;
                                    OnPropertyChanged(nameof(SelectedCharacterWizardVrmSourcePath));
                                }
                                LogCharacterWizardFlow(
                                    $"official catalog fallback cached-models revision={failureRevision} models={cachedView.Items.Count}");
                            }
                        }
                        else
                        {
                            if (!IsCharacterWizardVrmModelResultStale(failureRevision))
                            {
                                // With no snapshot to fall back to, clear the picker by applying a
                                // null view.
                                ApplyCharacterWizardOfficialVrmPickerView(null);
                            }
                        }
                    }).ConfigureAwait(false);
                    if (!IsCharacterWizardVrmModelResultStale(failureRevision))
                    {
                        _ = StartCharacterWizardPreviewIfReadyAsync();
                    }
                }
                else if (!IsCharacterWizardVrmModelResultStale(revision))
                {
                    await RunOnCharacterWizardUiThreadAsync(() =>
                    {
                        if (!IsCharacterWizardVrmModelResultStale(revision))
                        {
                            ApplyCharacterWizardOfficialVrmPickerView(CloneVrmModelPickerView(CachedOfficialModels));
                            LogCharacterWizardFlow(
                                $"official catalog fallback cached-models revision={revision} models={CachedOfficialModels?.Items.Count ?? 0}");
                        }
                    }).ConfigureAwait(false);
                }
            }
            catch
            {
                if (!IsCharacterWizardVrmModelResultStale(revision))
                {
                    await RunOnCharacterWizardUiThreadAsync(() =>
                    {
                        if (!IsCharacterWizardVrmModelResultStale(revision))
                        {
                            ApplyCharacterWizardOfficialVrmPickerView(CloneVrmModelPickerView(CachedOfficialModels));
                        }
                    }).ConfigureAwait(false);
                }
            }
        }

        [RelayCommand]
        private async Task SelectCharacterWizardOfficialVrmModelAsync(VrmModelPickerItemView? option)
        {
            string? revision;
            lock (_characterWizardPreviewSessionGate)
            {
                revision = _characterWizardPreviewSession.Revision;
            }

            var view = CharacterWizardOfficialVrmModels;
            var resolved = await _characterWizardVrmModelCatalogService
                .SelectModelAsync(view, option, _characterWizardPreviewCancellation.Token)
                .ConfigureAwait(false);

            // Model selection follows the same revision rule as catalog loading. The check is done
            // once after the await and again on the UI thread.
            if (IsCharacterWizardVrmModelResultStale(revision))
            {
                return;
            }

            await RunOnCharacterWizardUiThreadAsync(() =>
            {
                if (IsCharacterWizardVrmModelResultStale(revision))
                {
                    return;
                }

                // A result is applied only when all three parts are present: Available status, a
                // view and a chosen item. Any other result leaves the picker and the source
                // unchanged.
                if (resolved.Status == VrmModelCatalogStatus.Available && resolved.View is not null && resolved.SelectedChoice is not null)
                {
                    CachedOfficialModels = CloneVrmModelPickerView(resolved.View);
                    ApplyCharacterWizardOfficialVrmPickerView(resolved.View, resolved.SelectedChoice);
                    CharacterWizardOfficialVrmModelsPageIndex = 0;
                    UpdateCharacterWizardOfficialVrmModelBrowsing();
                    CharacterWizardVrmSource = CharacterWizardVrmSource.OfficialModel;
                    OnPropertyChanged(nameof(SelectedCharacterWizardVrmSourcePath));
                    _ = StartCharacterWizardPreviewIfReadyAsync();
                }
            }).ConfigureAwait(false);
        }

        [RelayCommand]
        private void ContinueFromCharacterWizardVrmSelection()
        {
            // Continue is ignored when no source is chosen, when a download is still running, or
            // when the wizard is on another screen. A repeated tap after the screen has changed
            // therefore does nothing.
            if (!HasSelectedCharacterWizardVrmSource || IsCharacterWizardVrmDownloadActive || CharacterWizardScreen != CharacterWizardScreen.VrmSelection)
            {
                return;
            }

            // Onboarding returns to Start instead of naming a character and entering the
            // personality or engine steps.
            if (IsCharacterWizardOnboardingMode)
            {
                SetCharacterWizardScreen(CharacterWizardScreen.Start);
                return;
            }

            SetCharacterWizardDetail(CreateCharacterWizardName(CharacterWizardVrmSource, CharacterWizardLocalVrmFilePath), resetPreview: false);
            SetCharacterWizardPreviewSourceToSelection();
            SetCharacterWizardDossierMode(createMode: false);
            var isPrebuiltSetup = UsesCreatedCharacterPrebuiltPipeline;
            // The prebuilt pipeline skips the engine step and goes straight to personality.
            SetCharacterWizardScreen(isPrebuiltSetup
                ? CharacterWizardScreen.PersonalitySelection
                : CharacterWizardScreen.WorkerEngineSelection);
        }

        [RelayCommand]
        private void SelectConversationOnlyPurpose()
        {
            if (CharacterWizardScreen != CharacterWizardScreen.SetupChoice)
            {
                return;
            }

            SelectOption(CharacterWizardPurposeOptions, CharacterWizardOption.ConversationOnly);
            OnPropertyChanged(nameof(ConversationOnlyPurposeBackgroundBrush));
            OnPropertyChanged(nameof(ConversationOnlyPurposeCheckBackgroundBrush));
            OnPropertyChanged(nameof(ConversationOnlyPurposeCheckBorderBrush));
            OnPropertyChanged(nameof(ConversationOnlyPurposeCheckVisibility));
            OnPropertyChanged(nameof(ConversationOnlyPurposeAccessibilityState));
            OnPropertyChanged(nameof(WorkAssistantPurposeBackgroundBrush));
            OnPropertyChanged(nameof(WorkAssistantPurposeCheckBackgroundBrush));
            OnPropertyChanged(nameof(WorkAssistantPurposeCheckBorderBrush));
            OnPropertyChanged(nameof(WorkAssistantPurposeCheckVisibility));
            OnPropertyChanged(nameof(WorkAssistantPurposeAccessibilityState));
            CancelCharacterWizardVoiceTestPlayback();
            CharacterWizardStartErrorMessage = string.Empty;
        }

        [RelayCommand]
        private void SelectWorkAssistantPurpose()
        {
            if (CharacterWizardScreen != CharacterWizardScreen.SetupChoice)
            {
                return;
            }

            SelectOption(CharacterWizardPurposeOptions, CharacterWizardOption.WorkAssistant);
            OnPropertyChanged(nameof(ConversationOnlyPurposeBackgroundBrush));
            OnPropertyChanged(nameof(ConversationOnlyPurposeCheckBackgroundBrush));
            OnPropertyChanged(nameof(ConversationOnlyPurposeCheckBorderBrush));
            OnPropertyChanged(nameof(ConversationOnlyPurposeCheckVisibility));
            OnPropertyChanged(nameof(ConversationOnlyPurposeAccessibilityState));
            OnPropertyChanged(nameof(WorkAssistantPurposeBackgroundBrush));
            OnPropertyChanged(nameof(WorkAssistantPurposeCheckBackgroundBrush));
            OnPropertyChanged(nameof(WorkAssistantPurposeCheckBorderBrush));
            OnPropertyChanged(nameof(WorkAssistantPurposeCheckVisibility));
            OnPropertyChanged(nameof(WorkAssistantPurposeAccessibilityState));
            CancelCharacterWizardVoiceTestPlayback();
            CharacterWizardStartErrorMessage = string.Empty;
        }

        [RelayCommand]
        private void StartCharacterWizardQuestions()
        {
            if (!HasSelectedCharacterWizardVrmSource || CharacterWizardScreen != CharacterWizardScreen.SetupChoice)
            {
                return;
            }

            if (!IsCharacterWizardOnboardingMode)
            {
                CharacterWizardStartErrorMessage = string.Empty;
                SetCharacterWizardScreen(CharacterWizardScreen.Dossier);
                return;
            }

            var activeCharacter = _characterStateStore.CreateDto().Character;
            var conversationOnly = SelectedCharacterWizardPurpose == CharacterWizardOption.ConversationOnly;
            var request = new Taldevan.Shared.Character.StartCharacterRequest
            {
                Name = activeCharacter.Name,
                VrmPath = activeCharacter.VrmPath,
                VrmAssetSource = activeCharacter.VrmAssetSource,
                VrmAssetSourceUrl = activeCharacter.VrmAssetSourceUrl,
                VrmAssetSourceSha256 = activeCharacter.VrmAssetSourceSha256,
                VoiceId = activeCharacter.VoiceId,
                SpeakingFastness = activeCharacter.SpeakingFastness,
                VoiceStyle = activeCharacter.VoiceStyle,
                SignatureGreeting = activeCharacter.SignatureGreeting,
                CharacterToolPolicyPreset = string.Equals(
                        activeCharacter.CharacterToolPolicyPreset,
                        Taldevan.Shared.Character.CharacterToolPolicyPresets.Quiet,
                        StringComparison.OrdinalIgnoreCase)
                    ? Taldevan.Shared.Character.CharacterToolPolicyPresets.Quiet
                    : Taldevan.Shared.Character.CharacterToolPolicyPresets.Casual,
                SetupPurpose = CapabilitySetupPurpose.ConversationOnly,
                DefaultProvider = activeCharacter.DefaultProvider,
                DefaultModelId = activeCharacter.DefaultModelId
            };

            var dto = _characterStateStore.CreateDto();
            // Take the lifecycle path when the character is not in Setup, or when a
            // non-conversation purpose still needs personality selection. Otherwise, take the
            // selective activation path below.
            if (!string.Equals(dto.Lifecycle.LifecycleState, Taldevan.Shared.Character.CharacterLifecycleStates.Setup, StringComparison.OrdinalIgnoreCase)
                || (!conversationOnly && string.Equals(dto.Lifecycle.ActivationReason, Taldevan.Shared.Character.CharacterActivationReasons.PersonalitySelectionRequired, StringComparison.OrdinalIgnoreCase)))
            {
                // Pause the runtime and close the overlays before the lifecycle service changes
                // the character state.
                PushChatSessionRequest(new ChatSessionCommand { PauseOwnerRuntime = true, ResetBeforeOpen = true, OverlayClosed = true });
                ChatOverlayVisible = false;
                CharacterOverlayVisible = false;
                var service = new CharacterLifecycleService(
                    _characterConfigService,
                    _characterStateStore,
                    _characterMemoryService,
                    _characterSkillAdapter,
                    null);
                var pendingResult = service.StartCharacter(request);
                CharacterOperationStatus = pendingResult.Message;
                // Success alone is not enough. The result must also be back in Setup with
                // personality selection required, or the wizard stays on SetupChoice and shows the
                // message.
                if (!pendingResult.Success ||
                    !string.Equals(pendingResult.Lifecycle.LifecycleState, Taldevan.Shared.Character.CharacterLifecycleStates.Setup, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(pendingResult.Lifecycle.ActivationReason, Taldevan.Shared.Character.CharacterActivationReasons.PersonalitySelectionRequired, StringComparison.OrdinalIgnoreCase))
                {
                    CharacterWizardStartErrorMessage = pendingResult.Message;
                    SetCharacterWizardScreen(CharacterWizardScreen.SetupChoice);
                    return;
                }

                CharacterWizardStartErrorMessage = string.Empty;
                SetCharacterWizardScreen(CharacterWizardScreen.PersonalitySelection);
                return;
            }

            var flow = new Taldevan.Shared.Character.SelectiveCharacterActivationFlow(
                _characterConfigService,
                _characterStateStore,
                _characterMemoryService,
                _characterSkillAdapter);
            var result = flow.ActivateUpdatedCharacter(
                request,
                CapabilitySetupMode.Existing,
                configureCapabilities: true);
            CharacterOperationStatus = result.Message;
            if (!result.Success)
            {
                CharacterWizardStartErrorMessage = result.Message;
                SetCharacterWizardScreen(CharacterWizardScreen.SetupChoice);
                return;
            }
            CharacterWizardStartErrorMessage = string.Empty;
            ChatService.Current.Reset();
            PushChatSessionRequest(new ChatSessionCommand { PauseOwnerRuntime = true, ResetBeforeOpen = true, OverlayClosed = true });

            _returnToSettingsAfterSetup = false;
            _returnToVrmViewAfterCharacterSelection = false;
            _returnToCharacterSettingsAfterSetup = true;
            CharacterWizardHelpPromptCount = 0;
            // Cancel, dispose and clear the narration token under its gate, so a narration that is
            // starting cannot pick up a disposed token.
            lock (_characterWizardNarrationCancellationGate)
            {
                _characterWizardNarrationCancellation?.Cancel();
                _characterWizardNarrationCancellation?.Dispose();
                _characterWizardNarrationCancellation = null;
            }
            ReconcileCharacterWizardPreviewSession();
            var creatingCharacterFromVrmSelection = CharacterWizardScreen == CharacterWizardScreen.VrmSelection;
            _characterDialogReturnEditorMode = CreateMode;
            if (creatingCharacterFromVrmSelection)
            {
                BeginReturnToCharacterSettingsAfterEditor(createMode: false);
            }
            RestoreCharacterSettingsAfterCharacterWizardIfPending();
            // Closing is fire-and-forget, and the return flags are set before it so the close
            // picks up the right destination.
            _ = CloseCharacterWizardAsync(creatingCharacterFromVrmSelection);
        }

        [RelayCommand]
        private void ShowCharacterWizardPresets()
        {
            CharacterPresetsEnabled = ShowCharacterWizardPresetsPrompt();
        }

        [RelayCommand]
        private void BackToCharacterWizardStart()
        {
            if (IsCharacterWizardVrmModelBrowserActive)
            {
                CloseOfficialVrmModelPicker();
                return;
            }

            // Back from SetupChoice goes to VrmSelection. Every other screen goes back to Start,
            // unless the model browser is open, in which case Back only closes the browser.
            if (CharacterWizardScreen == CharacterWizardScreen.SetupChoice)
            {
                SetCharacterWizardScreen(CharacterWizardScreen.VrmSelection);
                return;
            }

            SetCharacterWizardScreen(CharacterWizardScreen.Start);
        }

        [RelayCommand]
        private void BackToCharacterWizardVrmSelection()
        {
            // In onboarding, Back cancels the pending transitions and the preview transition
            // before it returns to SetupChoice. Without this, a late transition could move the
            // screen after the jump.
            if (IsCharacterWizardOnboardingMode)
            {
                CancelCharacterWizardTransitions(setNamingScreen: false);
                AbortCharacterWizardPreviewTransition();
                SetCharacterWizardScreen(CharacterWizardScreen.SetupChoice);
                return;
            }

            SetCharacterWizardScreen(CharacterWizardScreen.VrmSelection);
        }

        [RelayCommand]
        private async Task RequestStopCharacterWizardAsync()
        {
            // While completion runs, the wizard is not closed. A stop overlay is queued instead.
            if (IsCharacterWizardCompleting)
            {
                QueueCharacterStopOverlayState();
                return;
            }

            await CloseCharacterWizardAsync(false);
        }

        [RelayCommand]
        private void SelectCharacterWizardPreset(CharacterWizardPresetView? preset)
        {
            if (preset is null || !IsHatchedCharacterWizardFlow)
            {
                return;
            }

            var priorPreset = SelectedCharacterWizardPreset;
            ApplyCharacterWizardPresetSelection(preset.Preset, clearError: false, toggleFields: false, commitSelection: true);

            // Narrate only in the scene-first flow, and only when the committed preset actually
            // differs from the earlier one, so re-selecting the same preset stays silent.
            if (UsesCreatedCharacterSceneFirst && !string.Equals(priorPreset, SelectedCharacterWizardPreset, StringComparison.Ordinal))
            {
                NarrateCharacterWizardCurrentQuestion();
            }
        }

        [RelayCommand]
        private void SelectCharacterWizardOption(CharacterWizardOptionView? option)
        {
            if (option is null || !IsHatchedCharacterWizardFlow)
            {
                return;
            }

            if (CharacterWizardScreen == CharacterWizardScreen.Birth)
            {
                CancelCharacterWizardBirthGreetingPlayback();
            }

            // A value that does not parse becomes empty, so it never counts as a skip-all request.
            var nextOption = CharacterWizardOption.TryParse(option.Value, out var parsed) ? parsed : string.Empty;
            var isChoiceQuestion = CurrentCharacterWizardQuestion.OptionData.Count > 0;
            var bothChoiceQuestionsSkipped =
                CurrentCharacterWizardQuestion.ItemType == CharacterWizardItemType.ChoiceQuestion &&
                CharacterWizardChoiceQuestions.All(question => CharacterWizardAnswers.SkippedQuestionIds.Contains(question.Id));
            // Skip-all is refused while the primary skip is being edited, if both choice questions
            // are already skipped or the difficulty is Essential. The state falls back to
            // Essential.
            var skipPrimaryTooSoon =
                IsCharacterWizardPrimarySkipEditing &&
                !string.IsNullOrWhiteSpace(nextOption) &&
                (bothChoiceQuestionsSkipped || string.Equals(SelectedCharacterWizardSkipDifficulty, CharacterWizardOption.Essential, StringComparison.OrdinalIgnoreCase));
            if (skipPrimaryTooSoon &&
                string.Equals(nextOption, CharacterWizardOption.SkipAll, StringComparison.OrdinalIgnoreCase))
            {
                SetCharacterWizardSkipDifficultyState(CharacterWizardOption.Essential, false);
                return;
            }
            // Choice questions hand off after 180 ms, and other questions hand off at once. The
            // same delay is used for the narration that follows.
            var choice = ApplyCharacterWizardQuestionOption(option.Value, isChoiceQuestion ? 180 : 0);
            // In the modal flow, only the overlay is refreshed. Narration, Gemi QA cancellation
            // and step updates are skipped.
            if (IsModalCharacterWizardFlow)
            {
                QueueCharacterWizardOverlayState();
                return;
            }

            if (CharacterWizardScreen == CharacterWizardScreen.ResponseSkillGemiSelection)
            {
                CancelCharacterWizardGemiQa();
            }
            if (choice != CharacterWizardChoiceResult.Completed && isChoiceQuestion)
            {
                NarrateCharacterWizardAfterCurrentHandoff(180);
            }
            // Run the full refresh only when the answer moved the wizard into setup. The narration
            // that follows depends on the screen it landed on.
            if (choice == CharacterWizardChoiceResult.AdvancedToSetup)
            {
                UpdateWizardSteps();
                UpdateCharacterWizardStageFeedback();
                CharacterWizardPageMotionRevision++;
                if (CharacterWizardScreen == CharacterWizardScreen.Birth)
                {
                    NarrateCharacterWizardBirthGreetingWhenReady();
                }
                else if (CharacterWizardScreen.IsPersonalityFlowScreen())
                {
                    NarrateCharacterWizardPersonalityLead();
                }
                else
                {
                    RefreshCharacterWizardAgentAvailability();
                }
            }
        }

        [RelayCommand]
        private void SelectCharacterWizardScaleStep(CharacterWizardScaleStepView? step)
        {
            if (step is null || !IsHatchedCharacterWizardFlow)
            {
                return;
            }

            ApplyCharacterWizardScaleSelection(step.RawValue);
        }

        [RelayCommand]
        private void SkipCharacterWizardStep()
        {
            if (!IsHatchedCharacterWizardFlow)
            {
                return;
            }

            CancelCharacterWizardBirthGreetingPlayback();
            var choice = CharacterWizardChoiceResult.NoAdvance;
            // On Birth, skipping completes the greeting selection instead of skipping a question.
            if (CharacterWizardScreen == CharacterWizardScreen.Birth)
            {
                CompleteCharacterWizardBirthGreetingSelection();
                return;
            }
            else if (CanSkipCurrentCharacterWizardQuestion)
            {
                choice = ApplyCharacterWizardQuestionOption(CharacterWizardOption.SkipQuestion, ResolveCharacterWizardSkipHandoffDelay());
            }

            if (IsModalCharacterWizardFlow)
            {
                QueueCharacterWizardOverlayState();
                return;
            }

            if (choice != CharacterWizardChoiceResult.Completed)
            {
                NarrateCharacterWizardAfterCurrentHandoff();
            }
        }

        [RelayCommand]
        private void PreviousCharacterWizardStep()
        {
            if (!IsHatchedCharacterWizardFlow)
            {
                return;
            }

            CancelCharacterWizardBirthGreetingPlayback();
            if (CharacterWizardScreen == CharacterWizardScreen.Birth)
            {
                UndoCharacterWizardBirthGreetingSelection();
                return;
            }

            // While the primary skip is being edited and the choice question cannot be undone,
            // Previous steps back through the skipped questions instead of the normal history.
            if (IsCharacterWizardPrimarySkipEditing && !CanUndoCurrentCharacterWizardChoiceQuestion)
            {
                ApplyCharacterWizardQuestionOption(CharacterWizardOption.PreviousSkippedQuestion);
            }
            else
            {
                MovePreviousCharacterWizardQuestion();
            }

            NarrateCharacterWizardAfterCurrentHandoff();
        }

        [RelayCommand]
        private void NextCharacterWizardStep()
        {
            if (!IsHatchedCharacterWizardFlow)
            {
                return;
            }

            CancelCharacterWizardBirthGreetingPlayback();
            if (CharacterWizardScreen == CharacterWizardScreen.Birth)
            {
                CompleteCharacterWizardBirthGreetingSelection();
                return;
            }

            if (CharacterWizardScreen == CharacterWizardScreen.PersonalitySelection)
            {
                // Outside elegant mode, Next with nothing pending defaults to the custom
                // personality prompt. The code below then treats it as a custom selection.
                if (!CharacterWizardElegantMode && PendingCharacterWizardPersonalityOptionValue is null)
                {
                    SelectedCharacterWizardOption = string.Empty;
                    PendingCharacterWizardPersonalityOptionValue = CustomCharacterWizardPersonalityOption;
                    RefreshCharacterWizardInputHint();
                    QueueCharacterWizardOverlayState();
                }
                var pendingPersonalityPrompt = PendingCharacterWizardPersonalityOptionValue;
                if (string.IsNullOrWhiteSpace(pendingPersonalityPrompt))
                {
                    return;
                }

                // For a custom prompt on this screen, Next only restarts the lead narration when
                // custom is already selected. It never advances.
                if (IsCharacterWizardCustomPersonalitySelection(pendingPersonalityPrompt))
                {
                    if (string.Equals(SelectedCharacterWizardOption, CustomCharacterWizardPersonalityOption, StringComparison.OrdinalIgnoreCase))
                    {
                        SelectedCharacterWizardOption = string.Empty;
                        PendingCharacterWizardPersonalityOptionValue = CustomCharacterWizardPersonalityOption;
                        StartCharacterWizardNarration(CharacterWizardPersonalityLeadPrompt);
                        QueueCharacterWizardOverlayState();
                    }
                    return;
                }

                // A card choice is committed unlocked on this screen. The later personality flow
                // screens lock it.
                CharacterWizardPersonalityOptionLocked = false;
                SelectedCharacterWizardOption = pendingPersonalityPrompt;
                return;
            }

            if (CharacterWizardScreen == CharacterWizardScreen.ResponseSkillGemiSelection)
            {
                _ = TryStartCharacterWizardGemiQaAsync();
                return;
            }

            if (CharacterWizardScreen.IsPersonalityFlowScreen())
            {
                if (IsCharacterWizardPersonalityJsonEngineeringActive)
                {
                    ApplyCharacterWizardPersonalityEngineerBuiltin();
                    return;
                }

                // On later personality screens, Next with nothing pending arms the custom option
                // and narrates the lead instead of advancing.
                if (PendingCharacterWizardPersonalityOptionValue is null)
                {
                    SelectedCharacterWizardOption = string.Empty;
                    PendingCharacterWizardPersonalityOptionValue = CustomCharacterWizardPersonalityOption;
                    StartCharacterWizardNarration(CharacterWizardPersonalityLeadPrompt);
                    QueueCharacterWizardOverlayState();
                    return;
                }

                var pendingPersonalityPrompt = PendingCharacterWizardPersonalityOptionValue;
                if (string.IsNullOrWhiteSpace(pendingPersonalityPrompt))
                {
                    return;
                }

                if (IsCharacterWizardCustomPersonalitySelection(pendingPersonalityPrompt))
                {
                    // Select and lock custom only when it is not already selected, so a repeated
                    // Next keeps the lock state as it is.
                    if (!string.Equals(SelectedCharacterWizardOption, CustomCharacterWizardPersonalityOption, StringComparison.OrdinalIgnoreCase))
                    {
                        SelectedCharacterWizardOption = CustomCharacterWizardPersonalityOption;
                        CharacterWizardPersonalityOptionLocked = true;
                    }

                    // Each personality move gets a new lease from an atomic increment. The pending
                    // lease marks the latest request, and the async move receives its own lease so
                    // it can be matched against that value.
                    _csharpPersonalityPendingLease = Interlocked.Increment(ref _csharpPersonalityLeaseSequence);
                    _ = TryMoveCharacterWizardPersonalityWithScreenshotAsync(CustomCharacterWizardPersonalityOption, _csharpPersonalityPendingLease);
                    return;
                }

                // A pending value that is neither custom nor a known card does nothing.
                if (!IsCharacterWizardPersonalityCardSelection(pendingPersonalityPrompt))
                {
                    return;
                }

                if (string.Equals(SelectedCharacterWizardOption, CustomCharacterWizardPersonalityOption, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedCharacterWizardOption = pendingPersonalityPrompt;
                    CharacterWizardPersonalityOptionLocked = true;
                }
                else if (!string.Equals(SelectedCharacterWizardOption, pendingPersonalityPrompt, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedCharacterWizardOption = pendingPersonalityPrompt;
                    CharacterWizardPersonalityOptionLocked = true;
                }

                // A new lease is drawn here too, so a card selection supersedes any
                // custom-personality move that is still in flight.
                _csharpPersonalityPendingLease = Interlocked.Increment(ref _csharpPersonalityLeaseSequence);
                _ = TryMoveCharacterWizardPersonalityWithScreenshotAsync(pendingPersonalityPrompt, _csharpPersonalityPendingLease);
                return;
            }

            CharacterWizardChoiceResult choice;
            var isChoiceQuestion = CurrentCharacterWizardQuestion.OptionData.Count > 0;
            var bothChoiceQuestionsSkipped =
                CurrentCharacterWizardQuestion.ItemType == CharacterWizardItemType.ChoiceQuestion &&
                CharacterWizardChoiceQuestions.All(question => CharacterWizardAnswers.SkippedQuestionIds.Contains(question.Id));
            // Unlike option selection, Next is refused here whatever option is pending.
            var skipPrimaryTooSoon =
                IsCharacterWizardPrimarySkipEditing &&
                (bothChoiceQuestionsSkipped || string.Equals(SelectedCharacterWizardSkipDifficulty, CharacterWizardOption.Essential, StringComparison.OrdinalIgnoreCase));
            if (skipPrimaryTooSoon)
            {
                SetCharacterWizardSkipDifficultyState(CharacterWizardOption.Essential, false);
                return;
            }

            // An explicit selection is applied first. An empty selection falls back to a skip when
            // the question allows it, and otherwise Next does nothing.
            if (!string.IsNullOrWhiteSpace(SelectedCharacterWizardOption))
            {
                choice = ApplyCharacterWizardQuestionOption(SelectedCharacterWizardOption, isChoiceQuestion ? 180 : 0);
            }
            else if (CanSkipCurrentCharacterWizardQuestion)
            {
                choice = ApplyCharacterWizardQuestionOption(CharacterWizardOption.SkipQuestion, ResolveCharacterWizardSkipHandoffDelay());
            }
            else
            {
                return;
            }

            if (IsModalCharacterWizardFlow)
            {
                QueueCharacterWizardOverlayState();
                return;
            }

            if (CharacterWizardScreen == CharacterWizardScreen.ResponseSkillGemiSelection)
            {
                CancelCharacterWizardGemiQa();
            }
            if (choice != CharacterWizardChoiceResult.Completed && isChoiceQuestion)
            {
                NarrateCharacterWizardAfterCurrentHandoff(180);
            }
            if (choice == CharacterWizardChoiceResult.AdvancedToSetup)
            {
                UpdateWizardSteps();
                UpdateCharacterWizardStageFeedback();
                CharacterWizardPageMotionRevision++;
                if (CharacterWizardScreen == CharacterWizardScreen.Birth)
                {
                    NarrateCharacterWizardBirthGreetingWhenReady();
                }
                else if (CharacterWizardScreen.IsPersonalityFlowScreen())
                {
                    NarrateCharacterWizardPersonalityLead();
                }
                else
                {
                    RefreshCharacterWizardAgentAvailability();
                }
            }
        }
    }
}
