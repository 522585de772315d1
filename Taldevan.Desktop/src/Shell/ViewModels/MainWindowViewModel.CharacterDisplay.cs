/*
 * Runs the desktop character display lifecycle and the shell state bound to the main window. A
 * start first registers a pending launch. The renderer's desktop Loading event ties that launch to
 * a transfer id. The matching first-frame event then commits the character on the UI thread, while
 * a model-context failure with the same id rolls the launch back and can reselect the previous
 * character. _pendingCharacterDisplayLaunch is shared by these handlers under
 * _characterDisplayPresentationGate, and _desktopDisplayStartGate serializes starts with
 * rollbacks. Session transitions from the tracker update the runtime telemetry flag and go out as
 * analytics batches, one at a time under their own semaphore.
 */
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Billing.Services;
using Taldevan.Desktop.Features.Billing.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Marketplace.ViewModels;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Onboarding.ViewModels;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.Debug;
using Taldevan.Desktop.Features.Shell.WindowOrchestration;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Updates.ViewModels;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.WorkChat.Models;
using Taldevan.Desktop.Features.WorkChat.Services;
using Taldevan.Desktop.Features.WorkChat.ViewModels;
using Taldevan.Desktop.Features.VoiceInput.Services;
using Taldevan.Desktop.Features.VoiceInput.ViewModels;
using Taldevan.Shared.BackendDesktop.Observability;
using LiveMarkdown.Avalonia;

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
    /// Only the desktop Loading state does any work here. It rewrites the pending launch's
    /// RequestId to the renderer's transfer id, which is the key that OnCharacterPresented and
    /// HandleCharacterDisplayModelContextFailure later match against with ordinal comparison.
    /// </summary>
    private void OnVrmLoadStateChanged(VrmLoadStateEvent state)
    {
        // The comparison ignores case, so "Desktop" and "desktop" both pass; preview and any other
        // target return at once.
        if (!string.Equals(state.Target, "desktop", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (state.State == VrmLoadState.Loading)
        {
            // A transfer that is not the current desktop load request is ignored, so a superseded
            // load cannot claim the pending launch.
            if (!_modelContextHost.IsCurrentTransportLoadRequest(CharacterRendererTarget.Desktop, state.TransferId))
            {
                return;
            }

            // The same lock guards the presented and failure handlers, so registering the load and
            // rebinding RequestId cannot interleave with them matching or clearing the pending
            // launch.
            lock (_characterDisplayPresentationGate)
            {
                var pending = _pendingCharacterDisplayLaunch;
                // With no pending launch, the tracker is not told about the load, so no
                // presentation is expected for it.
                if (pending is null)
                {
                    return;
                }

                _characterDisplaySessionTracker.RegisterLoadStarted(state.TransferId);
                // The with expression stores a new instance with only RequestId changed; the
                // instance read under the lock is not modified.
                _pendingCharacterDisplayLaunch = pending with { RequestId = state.TransferId };
            }
            return;
        }
    }

    /// <summary>
    /// The tracker's pending presentation for this id is cancelled whether or not it matches the
    /// pending launch. Only a matching launch is taken out of the field for rollback.
    /// </summary>
    private void HandleCharacterDisplayModelContextFailure(
        RendererModelContextTerminalEvent terminal)
    {
        // The terminal event's id is turned into a string so that it compares with the string
        // RequestId set by the Loading handler.
        var requestId = terminal.RequestId.ToString();
        PendingCharacterDisplayLaunch? failedPending = null;
        lock (_characterDisplayPresentationGate)
        {
            _characterDisplaySessionTracker.CancelPendingPresentation(requestId);
            var pending = _pendingCharacterDisplayLaunch;
            if (pending is not null
                && string.Equals(pending.RequestId, requestId, StringComparison.Ordinal))
            {
                failedPending = pending;
                _pendingCharacterDisplayLaunch = null;
            }
        }

        // The rollback awaits a semaphore and I/O, so it starts after the lock is released and its
        // task is discarded; that method catches its own exceptions.
        if (failedPending is not null)
        {
            _ = CancelPendingCharacterDisplayPresentationSafelyAsync(failedPending);
        }
    }

    /// <summary>
    /// The tracker transition is computed under the lock even when no pending launch matches, so
    /// session analytics follow every desktop presentation and not only committed launches.
    /// </summary>
    private void OnCharacterPresented(CharacterPresentedEvent presented)
    {
        if (!string.Equals(
            presented.Target,
            "desktop",
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        PendingCharacterDisplayLaunch? pending = null;
        CharacterDisplaySessionTransition transition;
        lock (_characterDisplayPresentationGate)
        {
            transition = _characterDisplaySessionTracker.MarkPresented(presented.RequestId);
            var candidate = _pendingCharacterDisplayLaunch;
            if (candidate is not null
                && string.Equals(candidate.RequestId, presented.RequestId, StringComparison.Ordinal))
            {
                pending = candidate;
                _pendingCharacterDisplayLaunch = null;
            }
        }

        // Both follow-ups run outside the lock. The transition is queued before the commit is
        // scheduled.
        QueueCharacterDisplayTransition(transition);
        if (pending is not null)
        {
            _ = CompletePendingCharacterDisplayLaunchSafelyAsync(pending);
        }
    }

    /// <summary>
    /// Holds _desktopDisplayStartGate so the rollback cannot run in the middle of
    /// StartCharacterAsync. It stops if the launch is no longer current or the abort fails.
    /// Otherwise it clears the rolled-back state and reselects the previous character only when
    /// that id is not blank and this launch is still the current rolled-back one.
    /// </summary>
    private async Task CancelPendingCharacterDisplayPresentationSafelyAsync(
        PendingCharacterDisplayLaunch pending)
    {
        try
        {
            // WaitAsync sits outside the inner try, so the finally releases the semaphore only
            // after it was actually acquired. Shutdown cancellation is swallowed by the filtered
            // catch.
            await _desktopDisplayStartGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
            try
            {
                if (!IsCurrentDesktopDisplayLaunch(pending.Launch, true)
                    || !TryAbortDesktopDisplayLaunch(pending.Launch))
                {
                    return;
                }

                await ClearRolledBackDesktopDisplayStateAsync(pending.Launch)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(pending.PreviousCharacterId)
                    && IsCurrentRolledBackDesktopDisplayLaunch(pending.Launch))
                {
                    await _agent.SelectCharacterAsync(
                        pending.PreviousCharacterId,
                        _shutdown.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                _desktopDisplayStartGate.Release();
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Other failures are recorded and not rethrown, because the caller discards this task.
            DiagnosticsBootstrap.CaptureHandledException(
                "character_display_restore_after_load_failure",
                ex);
        }
    }

    /// <summary>
    /// Currency is checked twice: once before dispatching, to skip needless work, and again inside
    /// the delegate, because a newer launch may replace this one before the delegate runs.
    /// </summary>
    private async Task CompletePendingCharacterDisplayLaunchSafelyAsync(
        PendingCharacterDisplayLaunch pending)
    {
        if (!IsCurrentDesktopDisplayLaunch(pending.Launch, true))
        {
            return;
        }

        try
        {
            await DispatchAsync(() =>
            {
                if (!IsCurrentDesktopDisplayLaunch(pending.Launch, true))
                {
                    return;
                }

                // The active id and flag are set before CharacterWindowsRequested is raised, so
                // its handlers see the display as active.
                ActiveCharacterId = pending.CharacterId;
                IsCharacterDisplayActive = true;
                CharactersHome.SetRunningCharacterId(pending.CharacterId);
                // The windows are placed and the chat overlay shown now that the display is active.
                CharacterWindowsRequested?.Invoke();
                TraceCharacterDisplayLaunch(
                    "active profile=" + pending.CharacterId);
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "character_display_commit_after_first_frame",
                ex);
        }
    }

    /// <summary>
    /// Unlike the queued path, this awaits the analytics enqueue under the shutdown token, so
    /// failures and cancellation reach the caller.
    /// </summary>
    private async Task StopCharacterDisplaySessionAsync(string stopReason)
    {
        var transition = _characterDisplaySessionTracker.Stop(stopReason);
        await ApplyCharacterDisplayTransitionAsync(
            transition,
            _shutdown.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The runtime flag changes at once, on the caller's thread. A transition with neither Started
    /// nor Stopped ends here without queuing any analytics.
    /// </summary>
    private void QueueCharacterDisplayTransition(
        CharacterDisplaySessionTransition transition)
    {
        UpdateCharacterDisplayRuntimeState(transition);
        if (transition.Stopped is null && transition.Started is null)
        {
            return;
        }

        _ = EnqueueCharacterDisplayTransitionSafelyAsync(transition);
    }

    /// <summary>
    /// Fire-and-forget wrapper: shutdown cancellation is silent, and any other exception is
    /// recorded under the analytics tag instead of being lost on the discarded task.
    /// </summary>
    private async Task EnqueueCharacterDisplayTransitionSafelyAsync(
        CharacterDisplaySessionTransition transition)
    {
        try
        {
            await EnqueueCharacterDisplayTransitionAsync(
                transition,
                _shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "character_display_analytics",
                ex);
        }
    }

    /// <summary>
    /// Awaitable form of QueueCharacterDisplayTransition. It has no empty-transition shortcut,
    /// because the enqueue itself returns when it has nothing to send.
    /// </summary>
    private async Task ApplyCharacterDisplayTransitionAsync(
        CharacterDisplaySessionTransition transition,
        CancellationToken cancellationToken)
    {
        UpdateCharacterDisplayRuntimeState(transition);
        await EnqueueCharacterDisplayTransitionAsync(
            transition,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// _characterDisplayAnalyticsGate lets only one transition build and enqueue its request at a
    /// time. A lone stop or a lone start becomes a single-event request. Both together become one
    /// batch, stop first, such as the end of one character's session followed by the next one's
    /// start.
    /// </summary>
    private async Task EnqueueCharacterDisplayTransitionAsync(
        CharacterDisplaySessionTransition transition,
        CancellationToken cancellationToken)
    {
        await _characterDisplayAnalyticsGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DesktopAnalyticsEventsRequest? request = null;
            if (transition.Stopped is not null)
            {
                request = DesktopTelemetryEventFactory.CreateCharacterDisplayStopped(
                    transition.Stopped.DisplaySessionId,
                    transition.Stopped.StopReason,
                    transition.Stopped.DurationMilliseconds,
                    transition.Stopped.DurationBucket,
                    transition.Stopped.DurationKnown,
                    transition.Stopped.OccurredAt);
            }

            if (transition.Started is not null)
            {
                var start = DesktopTelemetryEventFactory.CreateCharacterDisplayStarted(
                    transition.Started.DisplaySessionId,
                    transition.Started.StartReason,
                    transition.Started.OccurredAt);
                // The combined batch takes the first event from each factory request and gets a
                // fresh time-ordered version 7 Guid as its batch id.
                request = request is null
                    ? start
                    : new DesktopAnalyticsEventsRequest
                    {
                        SchemaVersion = 2,
                        BatchId = Guid.CreateVersion7(),
                        Events = [request.Events[0], start.Events[0]]
                    };
            }

            if (request is null)
            {
                return;
            }

            // The stop is acknowledged to the tracker only when EnqueueAnalyticsSafelyAsync
            // returns true. After a failed enqueue the stopped session stays unacknowledged.
            if (await EnqueueAnalyticsSafelyAsync(request, cancellationToken).ConfigureAwait(false)
                && transition.Stopped is not null)
            {
                _characterDisplaySessionTracker.AcknowledgeStoppedPersisted(
                    transition.Stopped.DisplaySessionId);
            }
        }
        finally
        {
            _characterDisplayAnalyticsGate.Release();
        }
    }

    /// <summary>
    /// Stop is applied before start, so a transition carrying both leaves the flag active. For
    /// example, a switch from one character to another ends with true.
    /// </summary>
    internal static void UpdateCharacterDisplayRuntimeState(
        CharacterDisplaySessionTransition transition)
    {
        if (transition.Stopped is not null)
        {
            DesktopTelemetryRuntimeState.SetDisplaySessionActive(false);
        }

        if (transition.Started is not null)
        {
            DesktopTelemetryRuntimeState.SetDisplaySessionActive(true);
        }
    }

    /// <summary>
    /// Without a delivery scheduler this does nothing. Otherwise the flush gets a token linked to
    /// shutdown that also expires after two seconds, so logout waits at most about that long for
    /// it.
    /// </summary>
    private async Task FlushCharacterDisplayAnalyticsBeforeLogoutAsync()
    {
        if (_telemetryDeliveryScheduler is null)
        {
            return;
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            // Either an expired timeout or shutdown cancels the linked token, and both are
            // swallowed. Other flush exceptions propagate to the caller.
            await _telemetryDeliveryScheduler.FlushAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
        }
    }

    private void DisposeCharacterDisplayAnalytics()
    {
        // Interlocked.Exchange resets the flag and returns its old value in one step. Only the
        // call that sees a nonzero value unsubscribes, so repeated or concurrent disposal runs the
        // teardown once.
        if (Interlocked.Exchange(ref _characterDisplayAnalyticsInitialized, 0) == 0)
        {
            return;
        }

        _renderer.CharacterPresented -= OnCharacterPresented;
        DesktopTelemetryRuntimeState.SetDisplaySessionActive(false);
    }

    /// <summary>
    /// The CommunityToolkit generator exposes this method as LaunchCharacterRendererCommand for
    /// binding. The renderer is activated before the desktop settings and window interaction are
    /// queued.
    /// </summary>
    [RelayCommand]
    private void LaunchCharacterRenderer()
    {
        _renderer.ActivateDesktop();
        SetStatus("Character renderer is ready for desktop display.");
        QueueDisplaySettings();
        QueueDefaultWindowInteraction();
    }

    /// <summary>
    /// Preview counterpart of LaunchCharacterRenderer. It activates the preview target and queues
    /// the preview-specific settings and interaction.
    /// </summary>
    private void LaunchCharacterRendererForPreview()
    {
        _renderer.ActivatePreview();
        SetStatus("Character renderer is ready for preview.");
        QueuePreviewDisplaySettings();
        QueuePreviewWindowInteraction();
    }

    /// <summary>
    /// A null tile returns before any attempt is recorded. The whole start runs under
    /// _desktopDisplayStartGate, which the load-failure rollback also takes, so the two never
    /// overlap.
    /// </summary>
    private async Task StartCharacterAsync(
        CharacterTileView character,
        string startReason = "library")
    {
        if (character is null)
        {
            return;
        }

        // The attempt is begun before waiting on the gate, so it is recorded even while another
        // start or a rollback still holds it.
        var displayAttempt = BeginDesktopDisplayAttempt();
        try
        {
            await _desktopDisplayStartGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation while waiting returns before the try whose finally releases the
            // gate, so a gate that was never acquired is not released.
            return;
        }

        try
        {
            await StartCharacterCoreAsync(character, displayAttempt, startReason).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Unexpected failures are recorded and shown to the user as an error status that
            // includes the exception message.
            DiagnosticsBootstrap.CaptureHandledException("character_display_command", ex);
            SetStatus($"キャラクターを呼び出せませんでした: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            _desktopDisplayStartGate.Release();
        }
    }

    /// <summary>
    /// Returns true only when a login exists, the authenticated user session starts, and the agent
    /// reports it Active. Each failure sets its own status, except shutdown, which returns false
    /// silently.
    /// </summary>
    private async Task<bool> EnsureCharacterDisplayUserSessionAsync()
    {
        if (_authSession is null || !IsAuthenticated)
        {
            SetStatus("キャラクターを呼び出すにはログインしてください。", NotificationType.Warning);
            return false;
        }

        try
        {
            await StartAuthenticatedUserSessionAsync(_shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            SetStatus("ログインセッションが終了したため、キャラクターを呼び出せませんでした。", NotificationType.Warning);
            return false;
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "character_display_user_session_start",
                ex);
            SetStatus($"キャラクターを呼び出す準備ができませんでした: {ex.Message}", NotificationType.Error);
            return false;
        }

        // Authentication and the agent's session state are checked again after the await, because
        // a logout can happen while the session is starting.
        if (_authSession is not null
            && IsAuthenticated
            && _agent.UserSessionState == UserSessionState.Active)
        {
            return true;
        }

        SetStatus("ログインセッションが終了したため、キャラクターを呼び出せませんでした。", NotificationType.Warning);
        return false;
    }

    /// <summary>
    /// Wraps TryAbortDesktopDisplayLaunch so that an exception counts as a failed abort. The
    /// exception is recorded under a tag made of a fixed prefix followed by the operation name.
    /// </summary>
    private bool TryAbortDesktopDisplayLaunchSafely(
        DesktopDisplayLaunchLease launch,
        string operation)
    {
        try
        {
            return TryAbortDesktopDisplayLaunch(launch);
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "character_display_rollback_abort_" + operation,
                ex);
            return false;
        }
    }

    /// <summary>
    /// Writes to standard error only when the environment variable is exactly "1". The variable is
    /// read on every call, so it can change while the app runs.
    /// </summary>
    private static void TraceCharacterDisplayLaunch(string message)
    {
        if (!string.Equals(
            Environment.GetEnvironmentVariable("DALDALIX_DESKTOP_TRACE_WINDOW_BEHAVIOR"),
            "1",
            StringComparison.Ordinal))
        {
            return;
        }

        Console.Error.WriteLine("[character-display] " + message);
    }

    /// <summary>
    /// The running display is closed with reason "authoring_opened" before navigating. If
    /// NavigateAfterVadTestStoppedAsync returns false, the wizard state set in the delegate has no
    /// follow-up: no voicepacket options are loaded and no status is shown.
    /// </summary>
    private async Task OpenCharacterWizardAsync()
    {
        await CloseCharacterDisplayAsync("authoring_opened").ConfigureAwait(false);

        if (!await NavigateAfterVadTestStoppedAsync(() =>
            {
                // The new draft starts from the current global lighting settings, and the selected
                // character is cleared, because a new draft has no library entry.
                var draft = CharacterEditorDraftView.CreateNew(
                    ToGlobalLightingSettings());
                CharacterAuthoring.BeginWizard(draft);

                CharactersHome.ApplySelectedCharacterDetails(draft.DisplayName, draft.Description);
                CharactersHome.SetSelectedCharacter(null);
                CharacterEditor.PrepareForDraft(CharacterEditorTab.Profile);
                CharacterWizard.PrepareForNewDraft();
                SelectedHomeScreen = HomeScreenKind.CreateCharacter;
            }).ConfigureAwait(false))
        {
            return;
        }

        // Runs only after navigation succeeded and reads the draft stored by BeginWizard. When no
        // draft is present, the null-conditional passes null.
        await CharacterEditor.LoadCharacterVoicepacketOptionsAsync(
            CharacterEditorDraft?.VoicepacketId)
            .ConfigureAwait(false);
        SetStatus("新しいキャラクターを作成します。", NotificationType.Information);
    }

    /// <summary>
    /// Opens the editor on the stored character; the draft starts from the saved profile, so its
    /// fingerprint marks it as unchanged.
    /// </summary>
    private async Task BeginEditCharacterAsync(string characterId, CharacterEditorTab? initialTab)
    {
        // The character is matched by ordinal string equality on Id. If it is not in the loaded
        // snapshot, a warning is shown and the current screen is kept.
        var snapshot = await _characterLibraryStore.LoadAsync(characterId, _shutdown.Token).ConfigureAwait(false);
        var profile = snapshot.Characters.FirstOrDefault(character => character.Id == characterId);
        if (profile is null)
        {
            SetStatus("編集するキャラクターが見つかりませんでした。", NotificationType.Warning);
            return;
        }

        if (!await NavigateAfterVadTestStoppedAsync(() =>
            {
                var draft = CharacterEditorDraftView.FromProfile(profile, ToGlobalLightingSettings());
                CharacterAuthoring.BeginEditor(draft, CharacterEditorDraftFingerprint.Create(draft));
                CharactersHome.SetSelectedCharacterById(profile.Id);
                CharactersHome.ApplySelectedCharacterDetails(draft.DisplayName, draft.Description);
                // A null initialTab opens the Profile tab.
                CharacterEditor.PrepareForDraft(initialTab ?? CharacterEditorTab.Profile);
                SelectedHomeScreen = HomeScreenKind.EditCharacter;
            }).ConfigureAwait(false))
        {
            return;
        }

        // The voicepacket options load before the preview starts, and neither runs if navigation
        // was refused.
        await CharacterEditor.LoadCharacterVoicepacketOptionsAsync(
            CharacterEditorDraft?.VoicepacketId)
            .ConfigureAwait(false);
        // The live preview shows the stored VRM, as it does when the editor is entered from the
        // wizard; grounding calibration and the expression catalog work on it.
        await CharacterEditor.StartCharacterEditorPreviewIfReadyAsync().ConfigureAwait(false);
        SetStatus($"{profile.DisplayName} を編集します。", NotificationType.Information);
    }

    public event Action? OverlayPlacementChanged;

    public event Action<SettleOrigin>? OverlayPlacementChangedWithOrigin;

    public event Action<ChatWindowPresentationRequest>? ChatOverlayVisibilityChanged;

    public event Action? DebugWindowRequested;

    /// <summary>
    /// Raised by CompletePendingCharacterDisplayLaunchSafelyAsync on the UI thread, after the
    /// active character and display flag are committed.
    /// </summary>
    public event Action? CharacterWindowsRequested;

    public event Action? CharacterWindowsCloseRequested;

    public event Action? CharacterWindowBehaviorChanged;

    public event Action<ChatWindowPresentationRequest>? WorkChatWindowRequested;

    public event Action<UserAlertView>? UserAlertRequested;

    public event Action<WorkerAttentionCue>? WorkerAttentionRequested;

    public event EventHandler<CharacterRendererPresentationState>? RendererPresentationStateChanged;

    public UpdatesViewModel Updates { get; }

    public DebugToolsViewModel Debug { get; }

    public AudioDeviceSettingsViewModel AudioDevices { get; }

    public VadSettingsViewModel VadSettings { get; }

    public PushToTalkSettingsViewModel PushToTalk { get; }

    public CharactersHomeViewModel CharactersHome { get; }

    public VoicepacketsHomeViewModel Voicepackets { get; }

    public MarketplaceHomeViewModel Marketplace { get; }

    public PremiumGateViewModel PremiumGate { get; }

    public WorkChatViewModel WorkChat { get; }

    public WorkerAttentionSettingsViewModel WorkerAttention { get; }

    public ConversationChatViewModel ConversationChat { get; }

    public OnboardingViewModel Onboarding { get; }

    public CharacterWizardViewModel CharacterWizard { get; }

    public CharacterEditorDetailsViewModel CharacterEditor { get; }

    /// <summary>
    /// True when any one of the six dialogs is open. The value is computed on read, so bound views
    /// update only when a change notification for this property is raised.
    /// </summary>
    public bool IsCharacterDialogBlurActive =>
        CharactersHome.IsCharacterDialogOpen
        || CharacterEditor.IsCharacterEditorDialogOpen
        || IsAuthoringInterruptionDialogOpen
        || IsDiagnosticsDataDeletionConfirmationOpen
        || WorkChat.IsCodexPermissionModeConfirmationOpen
        || PushToTalk.IsShortcutCaptureOpen;

    public ObservableCollection<HomeNavigationItemView> NavigationItems { get; }

    public bool HasCopyableTranscript => Transcript.Count > 0;

    public HomeScreenKind SelectedHomeScreen
    {
        get => _selectedHomeScreen;
        set
        {
            // When the marketplace UI is disabled, Marketplace becomes Characters. SetProperty
            // returns false when the stored value is unchanged, so for example asking for
            // Marketplace while already on Characters does not run OnSelectedHomeScreenChanged.
            var screen = !_marketplaceUiEnabled && value == HomeScreenKind.Marketplace
                ? HomeScreenKind.Characters
                : value;
            if (SetProperty(ref _selectedHomeScreen, screen))
            {
                OnSelectedHomeScreenChanged(screen);
            }
        }
    }

    /// <summary>
    /// Every item whose Target equals the current screen is marked active and all others inactive;
    /// if no item targets the screen, none is active.
    /// </summary>
    private void UpdateNavigationSelection()
    {
        foreach (var item in NavigationItems)
        {
            item.Active = item.Target == SelectedHomeScreen;
        }
    }

    public bool IsCharactersScreen => SelectedHomeScreen == HomeScreenKind.Characters;

    public bool IsWorkChatScreen => SelectedHomeScreen == HomeScreenKind.WorkChat;

    public bool IsVoicesScreen => SelectedHomeScreen == HomeScreenKind.Voices;

    /// <summary>
    /// This stays false whenever the marketplace UI is disabled, whatever the stored screen is.
    /// </summary>
    public bool IsMarketplaceScreen =>
        _marketplaceUiEnabled && SelectedHomeScreen == HomeScreenKind.Marketplace;

    public bool IsSettingsScreen => SelectedHomeScreen == HomeScreenKind.Settings;

    /// <summary>
    /// Each settings sub-screen flag also requires the Settings home screen, so a leftover
    /// SelectedSettingsScreen does not light it elsewhere.
    /// </summary>
    public bool IsSettingsTopScreen =>
        IsSettingsScreen && SelectedSettingsScreen == SettingsScreenKind.Top;

    public bool IsVadSettingsScreen =>
        IsSettingsScreen && SelectedSettingsScreen == SettingsScreenKind.Vad;

    public bool IsUpdateSettingsScreen =>
        IsSettingsScreen && SelectedSettingsScreen == SettingsScreenKind.Update;

    public bool IsDiagnosticsSettingsScreen =>
        IsSettingsScreen && SelectedSettingsScreen == SettingsScreenKind.Diagnostics;

    public bool IsCreateCharacterScreen => SelectedHomeScreen == HomeScreenKind.CreateCharacter;

    public bool IsEditCharacterScreen => SelectedHomeScreen == HomeScreenKind.EditCharacter;

    public bool IsCharacterEditorScreen =>
        SelectedHomeScreen is HomeScreenKind.CreateCharacter or HomeScreenKind.EditCharacter;

    /// <summary>
    /// On the create and edit screens exactly one of the wizard and the details is visible: the
    /// wizard until it is completed, then the details. On other screens neither is.
    /// </summary>
    public bool IsCharacterWizardVisible => IsCharacterEditorScreen && !IsCharacterWizardCompleted;

    public bool IsCharacterEditorDetailsVisible => IsCharacterEditorScreen && !IsCharacterWizardVisible;

    public bool IsHomeHeaderVisible => !IsCharacterEditorScreen && !IsWorkChatScreen;

    public bool IsGenericHomeHeaderVisible =>
        IsHomeHeaderVisible
        && !IsCharactersScreen
        && !IsMarketplaceScreen
        && !IsVadSettingsScreen
        && !IsUpdateSettingsScreen
        && !IsDiagnosticsSettingsScreen;

    /// <summary>
    /// The default arm covers Characters and every screen not listed, including the editor screens.
    /// </summary>
    public string HomeHeaderTitle => SelectedHomeScreen switch
    {
        HomeScreenKind.WorkChat => "作業チャット",
        HomeScreenKind.Voices => "ボイス一覧",
        HomeScreenKind.Marketplace => "購入済みアイテム",
        HomeScreenKind.Settings => "設定",
        _ => "キャラ一覧"
    };

    /// <summary>
    /// The draft is stored in CharacterAuthoring. This wrapper raises no change notification of its
    /// own, and only this class can set it.
    /// </summary>
    public CharacterEditorDraftView? CharacterEditorDraft
    {
        get => CharacterAuthoring.Draft;
        private set => CharacterAuthoring.Draft = value;
    }

    public bool HasCharacterEditorDraft => CharacterEditorDraft is not null;

    private bool IsCharacterWizardCompleted
    {
        get => CharacterAuthoring.IsCharacterWizardCompleted;
        set => CharacterAuthoring.IsCharacterWizardCompleted = value;
    }

    public bool IsAuthoringInterruptionDialogOpen => ActiveAuthoringInterruptionDialog is not null;

    public bool HasAuthAvatarImage => AuthAvatarImageSource is not null;

    public bool IsAuthAvatarFallbackVisible => !HasAuthAvatarImage;

    public bool IsLoginActionVisible => !IsAuthenticated;

    public bool IsWelcomeNoticeVisible => WelcomeNoticeText.Length > 0;

    public bool IsWorkChatWindowVisible => _isWorkChatWindowVisible;

    /// <summary>
    /// Work-assistant characters use the separate work chat window; other characters use the chat
    /// overlay.
    /// </summary>
    public bool IsActiveChatSurfaceVisible =>
        IsWorkAssistantCharacter ? IsWorkChatWindowVisible : IsChatOverlayVisible;

    public bool IsCharacterWindowDragActive
    {
        get
        {
            // The field is read under the same lock that guards drag begin, so the read agrees
            // with a begin or end running at the same moment.
            lock (_physicalDragBeginGate)
            {
                return _physicalDragPresentation is not null;
            }
        }
    }

    private bool IsNativeCharacterWindowDragActive
    {
        get
        {
            lock (_physicalDragBeginGate)
            {
                var presentation = _physicalDragPresentation;
                // True only for drags whose source is DockNative; any other active drag reads
                // false.
                return presentation is not null
                    && presentation.Session.Source == DragSource.DockNative;
            }
        }
    }

    /// <summary>
    /// The "0" format rounds to whole numbers, so for example 800.4 by 600.6 shows "800 x 601".
    /// </summary>
    public string WindowSizeText => $"{WindowWidth:0} x {WindowHeight:0}";

    public CharacterRendererSession Renderer => _renderer;

    internal DockOverlayCapabilityState DockOverlayCapability => _dockOverlayCapability;

    internal NativeWindowLandingPresentationReceiptBridge NativeWindowLandingPresentationReceiptBridge =>
        _nativeWindowLandingPresentationReceiptBridge;

    internal void SetNativeWindowLandingPresentationReceiptEnabled(bool enabled)
    {
        _nativeWindowLandingPresentationReceiptBridge.SetEnabled(enabled);
    }

    internal bool TryCaptureNativeWindowLandingPresentationWindow(
        NativeWindowLandingPresentationRequest request,
        out DockingWindowGeometrySnapshot window)
    {
        // ThrowIfNull and Validate throw before anything is captured. The out value is set to
        // default so every false return leaves an empty window.
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        window = default;
        // The drag state is captured first and compared with the snapshot's, so a drag that
        // changed between the two captures is rejected.
        var dragState = _physicalDragSessions.CaptureState();
        // The snapshot is accepted only when target, target generation, window pose revision,
        // ordinal screen identity and the requested surface all match the request. Any mismatch
        // returns false.
        if (!_dragReleaseDockingRuntime.TryCaptureSnapshot(dragState, out var snapshot)
            || snapshot.PhysicalDragState != dragState
            || snapshot.Correlation.Target != request.Target
            || snapshot.Correlation.TargetGeneration != request.TargetGeneration
            || snapshot.Window.WindowPoseRevision != request.WindowPoseRevision
            || !string.Equals(
                snapshot.Window.ScreenIdentity,
                request.Surface.ScreenIdentity,
                StringComparison.Ordinal)
            || !snapshot.Surfaces.Any(candidate => candidate.Surface == request.Surface))
        {
            return false;
        }

        window = snapshot.Window;
        return true;
    }

    /// <summary>
    /// The float literal is widened to double, so the minimum reads as about 0.4000000059604645
    /// rather than exactly 0.4.
    /// </summary>
    public double MinimumLightingBrightness => 0.4f;

    /// <summary>
    /// Lighting profile version 1 allows brightness up to 8; any other version caps it at 1.8.
    /// </summary>
    public double MaximumLightingBrightness => _globalLightingProfileVersion == 1 ? 8f : 1.8f;

    /// <summary>
    /// Key light azimuth runs from -80 to 80 degrees, and elevation from 15 to 75 degrees.
    /// </summary>
    public double MinimumLightingKeyAzimuthDegrees => -80;

    public double MaximumLightingKeyAzimuthDegrees => 80;

    public double MinimumLightingKeyElevationDegrees => 15;

    public double MaximumLightingKeyElevationDegrees => 75;

    public double MinimumLightingWarmth => -1;

    public double MaximumLightingWarmth => 1;

    public double MinimumLightingFill => 0;

    public double MaximumLightingFill => 1;

    public double MinimumLightingEnvironmentStrength => 0;

    public double MaximumLightingEnvironmentStrength => 2;

    public double MinimumLightingWarmthOffset => -1;

    public double MaximumLightingWarmthOffset => 1;

    /// <summary>
    /// The parameterless constructor builds the default runtime services and passes them to the
    /// services constructor.
    /// </summary>
    public MainWindowViewModel()
        : this(DesktopRuntimeServices.CreateDefault())
    {
    }

    /// <summary>
    /// The services constructor adds the default authoring-interruption toast duration and null for
    /// the last argument, and passes all three to the full constructor.
    /// </summary>
    public MainWindowViewModel(DesktopRuntimeServices services)
        : this(services, DefaultAuthoringInterruptionToastDuration, null)
    {
    }
}
