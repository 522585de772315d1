/*
 * Coordinates character authoring, home-screen navigation, chat and voice controls, and the host
 * interfaces that other features call on this view model, mostly by forwarding to inner services.
 * Authoring-session and home-screen changes are turned into change notifications for the derived
 * visibility properties. Leaving an authoring flow goes through interruption requests. One request
 * is active at a time under _authoringInterruptionSync, and callers of the same kind share its
 * result. A request checks policy, may show a dialog and save or discard, then completes through
 * CompleteAuthoringInterruptionRequestAsync. Work resumes off the UI thread through
 * ConfigureAwait(false), so UI-bound state is written through DispatchAsync.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.CharacterPreview.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Shell.ViewModels;


public partial class MainWindowViewModel : ObservableObject,
    IShellNavigator,
    IUserNotificationService,
    IVoicepacketAuthService,
    ICharacterPreviewHost,
    ICharacterStageService,
    ICharacterAuthoringCoordinator,
    IAuthoringInterruptionGuard,
    IAsyncDisposable
{
    /// <summary>
    /// Maps authoring-session changes onto this view model's own properties; only Draft and
    /// IsCharacterWizardCompleted are handled, and any other property name is ignored.
    /// </summary>
    private void OnCharacterAuthoringSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CharacterAuthoringSession.Draft))
        {
            // The draft hook runs before the change notifications, so bindings that re-read the
            // wrapper properties see state the hook has already processed; the early return skips
            // the wizard-completion branch.
            OnCharacterEditorDraftChanged(CharacterAuthoring.Draft);
            OnPropertyChanged(nameof(CharacterEditorDraft));
            OnPropertyChanged(nameof(HasCharacterEditorDraft));
            return;
        }

        if (e.PropertyName == nameof(CharacterAuthoringSession.IsCharacterWizardCompleted))
        {
            // Completion swaps the wizard for the editor details, so the enter transition is
            // restarted or cleared to match the new visibility before the two flags are re-raised.
            BeginCharacterWizardLayerEnterIfVisible();
            OnPropertyChanged(nameof(IsCharacterWizardVisible));
            OnPropertyChanged(nameof(IsCharacterEditorDetailsVisible));

            // The editor enters from the wizard only when completion turned true while the editor
            // screen is showing; the call is fire-and-forget, so its exceptions are not observed
            // here.
            if (CharacterAuthoring.IsCharacterWizardCompleted && IsCharacterEditorScreen)
            {
                _ = CharacterEditor.EnterFromWizardAsync();
            }
        }
    }

    private void OnSelectedHomeScreenChanged(HomeScreenKind value)
    {
        // Voice and marketplace panes are told their visibility first; with the marketplace UI
        // disabled the marketplace is hidden and not refreshed, even when that screen is selected.
        Voicepackets.SetVisible(value == HomeScreenKind.Voices);
        Marketplace.SetVisible(_marketplaceUiEnabled && value == HomeScreenKind.Marketplace);
        if (_marketplaceUiEnabled && value == HomeScreenKind.Marketplace)
        {
            BeginMarketplaceRefreshIfVisible();
        }
        // Every property below derives from the selected home or settings screen; a new
        // screen-dependent property must be added to this list or its bindings keep the old value.
        UpdateNavigationSelection();
        BeginCharacterWizardLayerEnterIfVisible();
        OnPropertyChanged(nameof(IsCharactersScreen));
        OnPropertyChanged(nameof(IsWorkChatScreen));
        OnPropertyChanged(nameof(IsVoicesScreen));
        OnPropertyChanged(nameof(IsMarketplaceScreen));
        OnPropertyChanged(nameof(IsSettingsScreen));
        OnPropertyChanged(nameof(IsSettingsTopScreen));
        OnPropertyChanged(nameof(IsVadSettingsScreen));
        OnPropertyChanged(nameof(IsUpdateSettingsScreen));
        OnPropertyChanged(nameof(IsDiagnosticsSettingsScreen));
        OnPropertyChanged(nameof(IsCreateCharacterScreen));
        OnPropertyChanged(nameof(IsEditCharacterScreen));
        OnPropertyChanged(nameof(IsCharacterEditorScreen));
        OnPropertyChanged(nameof(IsCharacterWizardVisible));
        OnPropertyChanged(nameof(IsCharacterEditorDetailsVisible));
        OnPropertyChanged(nameof(IsHomeHeaderVisible));
        OnPropertyChanged(nameof(IsGenericHomeHeaderVisible));
        OnPropertyChanged(nameof(HomeHeaderTitle));
    }

    /// <summary>
    /// Starts the short wizard enter transition; when the wizard is hidden or motion is reduced the
    /// flag is cleared at once, so no entering state is left behind.
    /// </summary>
    private void BeginCharacterWizardLayerEnterIfVisible()
    {
        if (!IsCharacterWizardVisible || ReduceMotion)
        {
            IsCharacterWizardLayerEntering = false;
            return;
        }
        IsCharacterWizardLayerEntering = true;
        // Fire-and-forget; the helper clears the flag after its delay and never throws on
        // shutdown.
        _ = CompleteCharacterWizardLayerEnterAsync();
    }

    private async Task CompleteCharacterWizardLayerEnterAsync()
    {
        try
        {
            // The 20 ms delay gives the view one render with the entering state set; if shutdown
            // cancels the delay, the catch swallows it and the flag stays set.
            await Task.Delay(20, _shutdown.Token).ConfigureAwait(false);
            // After ConfigureAwait(false) this code may be off the UI thread, so the property
            // write is dispatched.
            await DispatchAsync(() => IsCharacterWizardLayerEntering = false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal void NotifyWorkChatWindowVisible(bool visible)
    {
        // SetProperty returns false when the value is unchanged, so the dependent
        // IsActiveChatSurfaceVisible is re-raised only on a real change.
        if (!SetProperty(ref _isWorkChatWindowVisible, visible, "IsWorkChatWindowVisible")) return;
        OnPropertyChanged(nameof(IsActiveChatSurfaceVisible));
    }

    [RelayCommand]
    private async Task ToggleChatAsync(CharacterControlInvocationOrigin? origin)
    {
        // A null origin falls back to the enum's default value.
        var resolvedOrigin = origin.GetValueOrDefault();
        // For the work-assistant character, chat opens in its own window through the event; no
        // overlay presentation request is recorded and the agent toggle is not called.
        if (IsWorkAssistantCharacter)
        {
            WorkChatWindowRequested?.Invoke(ChatWindowPresentationRequest.FromOrigin(true, resolvedOrigin));
            return;
        }

        Taldevan.Desktop.Features.Shell.Services.ChatPresentationRequestToken request;
        // The request's session generation, display lifecycle version and snapshot revision are
        // read under the activation lock, so they form one consistent snapshot; this takes the
        // activation lock before the snapshot lock, and taking both in the reverse order elsewhere
        // would risk deadlock.
        lock (_desktopActivationLifecycleGate)
        {
            long latestSnapshotRevision;
            lock (_agentSnapshotApplyGate)
                latestSnapshotRevision = _latestAppliedAgentSnapshotRevision;
            // The first argument is the visibility being requested, the inverse of the overlay's
            // current state.
            request = _chatPresentationRequests.Begin(
                !IsChatOverlayVisible,
                resolvedOrigin,
                Volatile.Read(ref _expectedAgentUserSessionGeneration),
                _desktopDisplayLifecycleVersion,
                latestSnapshotRevision);
        }
        // If the agent toggle throws, the pending request is cancelled so it cannot be matched to
        // a later overlay change, and the exception still reaches the command.
        try
        {
            await _agent.ToggleChatAsync().ConfigureAwait(false);
        }
        catch
        {
            _chatPresentationRequests.Cancel(request);
            throw;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSkipConversationHistory))]
    private async Task SkipConversationHistoryAsync()
    {
        // The shutdown token lets the skip stop when the window is shutting down.
        await _agent.SkipConversationHistoryAsync(_shutdown.Token).ConfigureAwait(false);
    }

    public Task SetChatOverlayVisibleAsync(bool visible)
        => _agent.SetChatVisibleAsync(visible);

    /// <summary>
    /// Each of these three helpers pairs a check that the given launch, closure or rolled-back
    /// launch is still current with an overlay change; the gate runs both, and its bool result is
    /// returned to the caller.
    /// </summary>
    private Task<bool> SetChatOverlayVisibleForLaunchAsync(DesktopDisplayLaunchLease launch, bool visible)
        => _desktopChatVisibilityGate.TryApplyAsync(
            () => IsCurrentDesktopDisplayLaunch(launch, true),
            () => SetChatOverlayVisibleAsync(visible),
            _shutdown.Token);

    /// <summary>
    /// A closure only ever hides the overlay.
    /// </summary>
    private Task<bool> SetChatOverlayVisibleForClosureAsync(DesktopDisplayClosure closure)
        => _desktopChatVisibilityGate.TryApplyAsync(
            () => IsCurrentDesktopDisplayClosure(closure),
            () => SetChatOverlayVisibleAsync(false),
            _shutdown.Token);

    /// <summary>
    /// A rolled-back launch also only hides the overlay.
    /// </summary>
    private Task<bool> SetChatOverlayVisibleForRolledBackLaunchAsync(DesktopDisplayLaunchLease launch)
        => _desktopChatVisibilityGate.TryApplyAsync(
            () => IsCurrentRolledBackDesktopDisplayLaunch(launch),
            () => SetChatOverlayVisibleAsync(false),
            _shutdown.Token);

    public Task SetWorkspaceAsync(string workspace)
        => WorkChat.SetWorkspaceAsync(workspace);

    [RelayCommand(CanExecute = nameof(CanToggleVoiceCapture))]
    private async Task ToggleVoiceCaptureAsync()
    {
        // Other microphone users must be stopped first; if that fails, an error status is shown
        // and the agent toggle is never attempted.
        if (!await PrepareConversationVoiceCaptureAsync(_shutdown.Token).ConfigureAwait(false))
        {
            SetStatus("他のマイク利用を終了できなかったため、マイクをONにできませんでした。",
                NotificationType.Error);
            return;
        }

        try
        {
            // The chat source follows the character kind: WorkChat for the work assistant,
            // NormalChat otherwise, the same rule BeginPushToTalkAsync uses.
            await _agent.ToggleVoiceCaptureAsync(IsWorkAssistantCharacter
                ? Taldevan.Desktop.Features.CodexAgent.Models.ChatSourceKind.WorkChat
                : Taldevan.Desktop.Features.CodexAgent.Models.ChatSourceKind.NormalChat);
        }
        catch (InvalidOperationException ex)
        {
            // Signed out (no user session) or restricted: the button reports why instead of
            // throwing into the UI.
            NotifyVoiceInputError("音声入力を開始できませんでした: " + ex.Message);
        }
    }

    /// <summary>
    /// The toggle is disabled in push-to-talk mode or while restricted; SetPushToTalkModeEnabled
    /// re-raises CanExecute when the mode changes.
    /// </summary>
    private bool CanToggleVoiceCapture()
        => !_isPushToTalkModeEnabled && !_updates.Context.IsRestricted;

    /// <summary>
    /// Returns false without contacting the agent when the microphone could not be freed; otherwise
    /// returns the agent's own result. holdGeneration is passed through unchanged, as in the
    /// complete and cancel calls.
    /// </summary>
    public async Task<bool> BeginPushToTalkAsync(long holdGeneration = 0)
    {
        if (!await PrepareConversationVoiceCaptureAsync(_shutdown.Token).ConfigureAwait(false))
        {
            SetStatus("他のマイク利用を終了できなかったため、Push-to-Talkを開始できませんでした。",
                NotificationType.Error);
            return false;
        }
        return await _agent.BeginPushToTalkAsync(IsWorkAssistantCharacter
            ? Taldevan.Desktop.Features.CodexAgent.Models.ChatSourceKind.WorkChat
            : Taldevan.Desktop.Features.CodexAgent.Models.ChatSourceKind.NormalChat,
            holdGeneration);
    }

    /// <summary>
    /// The VAD test stops first; if it cannot, voice-packet recording is left alone. A warning from
    /// interrupting the recording also counts as failure.
    /// </summary>
    private async Task<bool> PrepareConversationVoiceCaptureAsync(CancellationToken cancellationToken)
    {
        if (!await VadSettings.Test.StopForConversationStartAsync(cancellationToken).ConfigureAwait(false))
            return false;
        var voicePacketInterruption = await Voicepackets.Creation
            .InterruptRecordingForPrimaryVoiceInputAsync(cancellationToken).ConfigureAwait(false);
        return !voicePacketInterruption.HasWarning;
    }

    public Task CompletePushToTalkAsync(long holdGeneration = 0)
        => _agent.CompletePushToTalkAsync(holdGeneration);

    public Task CancelPushToTalkAsync(long holdGeneration = 0)
        => _agent.CancelPushToTalkAsync(holdGeneration);

    public Task EnterPushToTalkModeAsync(Func<bool> isCurrentModeTransition)
        => _agent.EnterPushToTalkModeAsync(isCurrentModeTransition);

    public void SetPushToTalkModeEnabled(bool enabled)
    {
        // The agent is told on every call, even when the value is unchanged; local state, the
        // command's CanExecute and work chat are updated only on an actual change.
        _agent.SetPushToTalkModeEnabled(enabled);
        if (_isPushToTalkModeEnabled == enabled) return;
        _isPushToTalkModeEnabled = enabled;
        ToggleVoiceCaptureCommand.NotifyCanExecuteChanged();
        WorkChat.SetPushToTalkModeEnabled(enabled);
    }

    private void UpdateMicButtonState()
    {
        // The interrupt label wins over the listening state whenever interruption is available.
        if (IsVoiceInterruptAvailable)
        {
            MicButtonText = "話しかけて割り込む";
            return;
        }

        MicButtonText = IsVoiceListening ? "マイクをオフ" : "マイクをオン";
    }

    private void OnOnboardingCreateCharacterRequested()
    {
        // The event handler is synchronous, so work is started fire-and-forget; the wrapper
        // catches every exception so none go unobserved.
        _ = OpenCharacterWizardFromOnboardingAsync();
    }

    private async Task OpenCharacterWizardFromOnboardingAsync()
    {
        try
        {
            // Failures are recorded in diagnostics and shown as an error status instead of
            // propagating.
            await OpenCharacterWizardAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("onboarding_open_character_wizard", ex);
            SetStatus($"キャラクター作成を開けませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    [RelayCommand]
    private void OpenDebugWindow()
    {
        DebugWindowRequested?.Invoke();
    }

    [RelayCommand]
    private async Task OpenUpdateSettingsAsync()
    {
        // The lambda runs only after the VAD test has stopped; a false result means navigation did
        // not happen, and no status is shown.
        if (!await NavigateAfterVadTestStoppedAsync(() =>
            {
                SelectedHomeScreen = HomeScreenKind.Settings;
                SelectedSettingsScreen = SettingsScreenKind.Update;
            }).ConfigureAwait(false))
        {
            return;
        }
        SetStatus("アップデート設定を開きました。", NotificationType.Information);
    }

    [RelayCommand]
    private async Task OpenDiagnosticsSettingsAsync()
    {
        if (!await NavigateAfterVadTestStoppedAsync(() =>
            {
                SelectedHomeScreen = HomeScreenKind.Settings;
                SelectedSettingsScreen = SettingsScreenKind.Diagnostics;
            }).ConfigureAwait(false))
        {
            return;
        }
        SetStatus("診断とプライバシーの設定を開きました。", NotificationType.Information);
    }

    [RelayCommand]
    private async Task OpenVadSettingsAsync()
    {
        // The VAD screen enters the test screen state instead of stopping the test; there is no
        // failure branch, so the status is always shown after navigation.
        await VadSettings.Test.EnterScreenAsync(_shutdown.Token).ConfigureAwait(false);
        await DispatchAsync(() =>
        {
            SelectedHomeScreen = HomeScreenKind.Settings;
            SelectedSettingsScreen = SettingsScreenKind.Vad;
        }).ConfigureAwait(false);
        SetStatus("VAD設定を開きました。", NotificationType.Information);
    }

    [RelayCommand]
    private async Task ShowSettingsTopAsync()
    {
        // Only the settings sub-screen changes; the selected home screen is left as it is.
        if (!await NavigateAfterVadTestStoppedAsync(() => SelectedSettingsScreen = SettingsScreenKind.Top)
            .ConfigureAwait(false))
        {
            return;
        }
        SetStatus("設定を開きました。", NotificationType.Information);
    }

    Task IShellNavigator.ShowSettingsTopAsync() => ShowSettingsTopAsync();
    Task IShellNavigator.OpenUpdateSettingsAsync() => OpenUpdateSettingsAsync();
    /// <summary>
    /// Home means the Characters navigation item; First throws if NavigationItems has no item with
    /// that target.
    /// </summary>
    Task IShellNavigator.NavigateHomeAsync() =>
        NavigateHomeAsync(NavigationItems.First(item => item.Target == HomeScreenKind.Characters));
    void IUserNotificationService.SetStatus(string message) => SetStatus(message);
    void IUserNotificationService.SetStatus(string message, NotificationType type) => SetStatus(message, type);
    /// <summary>
    /// Interface alerts are always shown with the Error type; only the title and message are taken
    /// from the alert.
    /// </summary>
    void IUserNotificationService.RequestUserAlert(UserAlertView alert) =>
        RequestUserAlert(alert.Title, alert.Message, NotificationType.Error);

    bool IVoicepacketAuthService.IsAuthenticated => IsAuthenticated;

    /// <summary>
    /// Null when there is no auth session.
    /// </summary>
    Guid? IVoicepacketAuthService.CurrentUserId => _authSession?.User.Id;

    async Task<AuthSession> IVoicepacketAuthService.GetValidSessionAsync(CancellationToken cancellationToken)
        => await _auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false);

    void ICharacterPreviewHost.ActivatePreview()
    {
        _renderer.ActivatePreview();
        SetStatus("Character renderer is ready for preview.");
    }

    void ICharacterPreviewHost.QueuePreviewDisplaySettings(RendererOwnerLease ownerLease, CharacterPreviewBounds bounds)
    {
        // The bounds are stored in _previewBounds before queueing, so the field holds the most
        // recently requested preview bounds.
        _previewBounds = bounds;
        QueuePreviewDisplaySettings(ownerLease, bounds);
    }

    void ICharacterPreviewHost.QueuePreviewDisplaySettings(RendererOwnerLease ownerLease)
        => QueuePreviewDisplaySettings(ownerLease);

    void ICharacterPreviewHost.QueuePreviewWindowInteraction(RendererOwnerLease ownerLease)
        => QueuePreviewWindowInteraction(ownerLease);

    /// <summary>
    /// The model-context members below forward unchanged to _modelContextHost, which produces their
    /// results.
    /// </summary>
    bool ICharacterPreviewHost.PublishModelContext(RendererModelContextPublishRequest request)
        => _modelContextHost.Publish(request);

    bool ICharacterPreviewHost.PublishModelContext(
        RendererModelContextPublishRequest request,
        out ModelIntentIdentity acceptedIdentity)
        => _modelContextHost.Publish(request, out acceptedIdentity);

    bool ICharacterPreviewHost.RetryCurrentDesired(RendererOwnerLease ownerLease)
        => _modelContextHost.RetryCurrentDesired(ownerLease);

    bool ICharacterPreviewHost.ReloadCurrentDesired(RendererOwnerLease ownerLease)
        => _modelContextHost.ReloadCurrentDesired(ownerLease);

    bool ICharacterPreviewHost.TryCreateResidentContextProof(
        CharacterRendererTarget target,
        out RendererResidentContextProof proof)
        => _modelContextHost.TryCreateResidentContextProof(target, out proof);

    bool ICharacterPreviewHost.TryBeginPreviewCalibration(
        RendererOwnerLease ownerLease,
        ModelIntentIdentity expectedIdentity,
        RendererNormalMotionIssuanceToken expectedNormalMotionIssuance,
        out RendererResidentContextProof proof)
        => _modelContextHost.TryBeginPreviewCalibration(ownerLease, expectedIdentity, expectedNormalMotionIssuance, out proof);

    bool ICharacterPreviewHost.TryApplyCurrentModelContextTerminal(
        RendererModelContextTerminalEvent terminal,
        Action apply)
        => _modelContextHost.TryApplyCurrentTerminal(terminal, apply);

    bool ICharacterPreviewHost.IsCurrentModelCatalogRequest(RendererOwnerLease ownerLease, string requestId)
        => _modelContextHost.IsCurrentModelCatalogRequest(ownerLease, requestId);

    string ICharacterPreviewHost.GetCurrentModelLoadRequestId(RendererOwnerLease ownerLease)
        => _modelContextHost.GetCurrentModelLoadRequestId(ownerLease);

    /// <summary>
    /// The string arguments tag where a start or close came from.
    /// </summary>
    Task ICharacterStageService.StartAsync(CharacterTileView character)
        => StartCharacterAsync(character, "library");

    Task ICharacterStageService.CloseDisplayAsync()
        => CloseCharacterDisplayAsync("character_deleted");

    Task ICharacterAuthoringCoordinator.OpenWizardAsync()
    {
        // While restricted, nothing opens and no message is shown.
        if (_updates.Context.IsRestricted)
            return Task.CompletedTask;
        return OpenCharacterWizardAsync();
    }

    async Task ICharacterAuthoringCoordinator.OpenEditorAsync(string characterId)
    {
        if (_updates.Context.IsRestricted)
            return;
        // Any running character display is closed before the editor opens.
        await CloseCharacterDisplayAsync("authoring_opened").ConfigureAwait(false);
        await BeginEditCharacterAsync(characterId, null).ConfigureAwait(false);
    }

    async Task ICharacterAuthoringCoordinator.StartCharacterAsync(string characterId)
    {
        // Uses the loaded home tile when present; otherwise reloads the library for this id,
        // applies it to the home screen, and builds a tile from the profile whose id matches
        // without regard to case, falling back to the selected character.
        var character = CharactersHome.FindCharacterTileById(characterId);
        if (character is null)
        {
            var snapshot = await _characterLibraryStore.LoadAsync(characterId, _shutdown.Token).ConfigureAwait(false);
            CharactersHome.ApplyCharacterLibrarySnapshot(snapshot);
            var profile = snapshot.Characters.FirstOrDefault(item =>
                string.Equals(item.Id, characterId, StringComparison.OrdinalIgnoreCase)) ?? snapshot.SelectedCharacter;
            character = CharacterTileView.FromSummary(
                CharacterSummaryView.FromProfile(profile, snapshot.SelectedCharacter.Id),
                null);
        }
        await StartCharacterAsync(character, "creation_completed").ConfigureAwait(false);
    }

    async Task ICharacterAuthoringCoordinator.OpenLibraryAsync()
    {
        // The preview stops before navigation; the session reset and screen change happen only if
        // the VAD test stops.
        await CharacterEditor.StopCharacterEditorPreviewAsync().ConfigureAwait(false);
        await NavigateAfterVadTestStoppedAsync(() =>
        {
            CharacterAuthoring.Reset();
            SelectedHomeScreen = HomeScreenKind.Characters;
        }).ConfigureAwait(false);
    }

    async Task ICharacterAuthoringCoordinator.CancelAuthoringAsync()
    {
        // Nothing is torn down unless the interruption is confirmed; the wizard is told of the
        // cancellation before either preview stops.
        if (!await ConfirmAuthoringInterruptionAsync(AuthoringInterruptionKind.Navigate).ConfigureAwait(false))
            return;
        CharacterWizard.NotifyCharacterWizardCancellationConfirmed();
        await CharacterWizard.StopCharacterWizardPreviewAsync().ConfigureAwait(false);
        await CharacterEditor.StopCharacterEditorPreviewAsync().ConfigureAwait(false);
        await NavigateAfterVadTestStoppedAsync(() =>
        {
            CharacterEditor.DiscardPendingLocalAuthoringWork();
            CharacterAuthoring.Reset();
            SelectedHomeScreen = HomeScreenKind.Characters;
            SetStatus("キャラクター作成を中止しました。", NotificationType.Information);
        }).ConfigureAwait(false);
    }

    Task<bool> IAuthoringInterruptionGuard.ConfirmInterruptionAsync(AuthoringInterruptionKind kind)
        => ConfirmAuthoringInterruptionAsync(kind);

    /// <summary>
    /// Only one request is active. A request of the same kind shares the active one's task. A
    /// different kind gets false at once unless an AppExit replaces a non-exit request whose dialog
    /// is not busy. Example: a Navigate dialog is open and AppExit arrives, so the Navigate request
    /// is superseded and the AppExit request starts.
    /// </summary>
    public Task<bool> ConfirmAuthoringInterruptionAsync(AuthoringInterruptionKind kind)
    {
        AuthoringInterruptionRequest request;
        AuthoringInterruptionRequest? supersededRequest = null;
        lock (_authoringInterruptionSync)
        {
            var activeRequest = _activeAuthoringInterruptionRequest;
            if (activeRequest != null)
            {
                if (activeRequest.Kind == kind)
                    return activeRequest.Completion.Task;
                if (IsAuthoringInterruptionDialogBusy ||
                    kind != AuthoringInterruptionKind.AppExit ||
                    activeRequest.Kind == AuthoringInterruptionKind.AppExit)
                    return Task.FromResult(false);
                supersededRequest = activeRequest;
            }
            request = new AuthoringInterruptionRequest(kind);
            _activeAuthoringInterruptionRequest = request;
        }

        // Completed outside the lock. Cancel on DialogCompletion wakes the old runner, which then
        // finds itself no longer active and only calls TrySetResult, a no-op after the false set
        // here.
        if (supersededRequest != null)
        {
            supersededRequest.DialogCompletion.TrySetResult(CharacterEditorDialogResult.Cancel);
            supersededRequest.Completion.TrySetResult(false);
        }

        // Runs in the background; callers only await Completion.
        _ = RunAuthoringInterruptionRequestAsync(request);
        return request.Completion.Task;
    }

    private async Task RunAuthoringInterruptionRequestAsync(AuthoringInterruptionRequest request)
    {
        try
        {
            // On the wizard's birth step with its exit allowed, the preview stops and the session
            // resets with no dialog and no policy check.
            if (IsCharacterWizardVisible &&
                CharacterWizard.IsCharacterWizardBirthVisible &&
                CharacterWizard.CanUseCharacterWizardBirthExit)
            {
                await CharacterWizard.StopCharacterWizardPreviewAsync().ConfigureAwait(false);
                await DispatchAsync(CharacterAuthoring.Reset).ConfigureAwait(false);
                await CompleteAuthoringInterruptionRequestAsync(request, canProceed: true).ConfigureAwait(false);
                return;
            }

            // Policy inputs: a draft exists, a save is running, local work is pending, the wizard
            // is unfinished, and editor changes are unsaved.
            var decision = AuthoringInterruptionPolicy.Evaluate(
                CharacterAuthoring.HasDraft,
                CharacterAuthoring.IsSaving,
                CharacterEditor.HasPendingLocalAuthoringWork,
                !CharacterAuthoring.IsCharacterWizardCompleted,
                CharacterEditor.HasUnsavedCharacterEditorChanges());

            // Nothing needs confirming, so both previews stop and the caller may proceed.
            if (decision == AuthoringInterruptionDecision.Proceed)
            {
                await CharacterWizard.StopCharacterWizardPreviewAsync().ConfigureAwait(false);
                await CharacterEditor.StopCharacterEditorPreviewAsync().ConfigureAwait(false);
                await CompleteAuthoringInterruptionRequestAsync(request, canProceed: true).ConfigureAwait(false);
                return;
            }

            // A save in progress always blocks; an app exit gets a toast, while other kinds get a
            // warning status.
            if (decision == AuthoringInterruptionDecision.BlockSaving)
            {
                if (request.Kind == AuthoringInterruptionKind.AppExit)
                    await ShowAuthoringSavingBlockedToastAsync().ConfigureAwait(false);
                else
                    await DispatchAsync(() => SetStatus(
                        AuthoringInterruptionMessages.SavingBlocked(request.Kind),
                        NotificationType.Warning)).ConfigureAwait(false);
                await CompleteAuthoringInterruptionRequestAsync(request, canProceed: false).ConfigureAwait(false);
                return;
            }

            // The save action is withheld while grounding calibration is open.
            request.Dialog = AuthoringInterruptionMessages.BuildConfirmDialog(
                request.Kind,
                decision,
                allowSaveAction: !CharacterEditor.IsGroundingCalibrationOpen);
            await ShowAuthoringInterruptionDialogAsync(request).ConfigureAwait(false);
            // The user's choice arrives through DialogCompletion, set by the dialog, the cancel
            // command or a superseding AppExit.
            var result = await request.DialogCompletion.Task.ConfigureAwait(false);

            if (result == CharacterEditorDialogResult.Cancel)
            {
                await CompleteAuthoringInterruptionRequestAsync(request, canProceed: false).ConfigureAwait(false);
                return;
            }

            // The dialog shows busy while saving; the caller proceeds only on Success, and a
            // failed save keeps the authoring state.
            if (result == CharacterEditorDialogResult.Save)
            {
                await SetAuthoringInterruptionBusyAsync(request, true).ConfigureAwait(false);
                var saveResult = await CharacterEditor.SaveCharacterEditorWithResultAsync().ConfigureAwait(false);
                await CompleteAuthoringInterruptionRequestAsync(
                    request,
                    saveResult == CharacterEditSaveResult.Success
                ).ConfigureAwait(false);
                return;
            }

            // Discard path: pending local work is dropped, both previews stop, and the session
            // resets before the caller may proceed.
            await DispatchAsync(CharacterEditor.DiscardPendingLocalAuthoringWork).ConfigureAwait(false);
            await CharacterWizard.StopCharacterWizardPreviewAsync().ConfigureAwait(false);
            await CharacterEditor.StopCharacterEditorPreviewAsync().ConfigureAwait(false);
            await DispatchAsync(CharacterAuthoring.Reset).ConfigureAwait(false);
            await CompleteAuthoringInterruptionRequestAsync(request, canProceed: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure is recorded and refuses to proceed, so the caller is never left waiting
            // on Completion.
            DiagnosticsBootstrap.CaptureHandledException("authoring_interruption", ex);
            await CompleteAuthoringInterruptionRequestAsync(request, canProceed: false).ConfigureAwait(false);
        }
    }
    private async Task ShowAuthoringInterruptionDialogAsync(AuthoringInterruptionRequest request)
    {
        await DispatchAsync(() =>
        {
            lock (_authoringInterruptionSync)
            {
                // A request that is no longer active never shows its dialog over a newer one.
                if (!ReferenceEquals(_activeAuthoringInterruptionRequest, request))
                    return;
            }
            IsAuthoringInterruptionDialogBusy = false;
            ActiveAuthoringInterruptionDialog = request.Dialog;
        }).ConfigureAwait(false);
    }

    private async Task SetAuthoringInterruptionBusyAsync(AuthoringInterruptionRequest request, bool isBusy)
    {
        await DispatchAsync(() =>
        {
            lock (_authoringInterruptionSync)
            {
                if (!ReferenceEquals(_activeAuthoringInterruptionRequest, request))
                    return;
            }
            // Skipped when the request was replaced, so it cannot mark a newer dialog busy.
            IsAuthoringInterruptionDialogBusy = isBusy;
        }).ConfigureAwait(false);
    }

    private async Task CompleteAuthoringInterruptionRequestAsync(
        AuthoringInterruptionRequest request,
        bool canProceed)
    {
        // The active slot is cleared only if this request still owns it. An AppExit that proceeds
        // after a dialog switches to the busy shutdown dialog; an exit that proceeded without a
        // dialog simply closes any dialog.
        var isActive = false;
        var showShutdownBusy = false;
        lock (_authoringInterruptionSync)
        {
            if (ReferenceEquals(_activeAuthoringInterruptionRequest, request))
            {
                isActive = true;
                _activeAuthoringInterruptionRequest = null;
                showShutdownBusy = request.Kind == AuthoringInterruptionKind.AppExit &&
                                   canProceed &&
                                   request.Dialog != null;
            }
        }

        if (isActive)
        {
            await DispatchAsync(() =>
            {
                IsAuthoringInterruptionDialogBusy = showShutdownBusy;
                ActiveAuthoringInterruptionDialog = showShutdownBusy ? ApplicationShutdownDialog : null;
            }).ConfigureAwait(false);
        }

        // Set even when no longer active; TrySetResult makes a second completion a no-op.
        request.Completion.TrySetResult(canProceed);
    }

    [RelayCommand]
    private void CancelAuthoringInterruptionDialog()
    {
        // The Cancel result wakes the runner waiting on DialogCompletion, which then completes the
        // request with false.
        CompleteActiveAuthoringInterruptionDialog(CharacterEditorDialogResult.Cancel);
    }
}
