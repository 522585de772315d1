/*
 * Wires the main window view model to the update system, to screen analytics and to the authoring
 * interruption dialog. InitializeUpdateOrchestration gives the update view model callbacks. These
 * let it prepare a restart, save or restore an in-progress character draft, discard it, and resume
 * the agent session when a restart fails. Saving and restoring the recovery snapshot share
 * _updateRecoveryGate, so they never interleave. View model state is read and written inside
 * DispatchAsync callbacks. Screen analytics subscribes to property changes and authoring events on
 * the child view models and forwards them to a coordinator that InitializeScreenAnalytics creates
 * and DisposeScreenAnalytics removes.
 */
namespace Taldevan.Desktop.Features.Shell.ViewModels;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Diagnostics.Analytics;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Shared.BackendDesktop.Characters;
using Taldevan.Shared.BackendDesktop.Observability;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using LiveMarkdown.Avalonia;
using Markdig;
using TextMateSharp.Grammars;

public partial class MainWindowViewModel
{
    [RelayCommand]
    private void ConfirmAuthoringInterruptionDialog() =>
        CompleteActiveAuthoringInterruptionDialog(CharacterEditorDialogResult.Confirm);

    [RelayCommand]
    private void SaveAuthoringInterruptionDialog() =>
        CompleteActiveAuthoringInterruptionDialog(CharacterEditorDialogResult.Save);

    /// <summary>
    /// Resolves the waiting interruption dialog with the button the user chose. The active request
    /// is read under _authoringInterruptionSync so the null and busy checks see a consistent
    /// request. While the dialog is busy, clicks are ignored. TrySetResult runs after the lock is
    /// released, so any continuation it runs synchronously does not hold the lock. A second
    /// completion of the same request is a no-op.
    /// </summary>
    private void CompleteActiveAuthoringInterruptionDialog(CharacterEditorDialogResult result)
    {
        AuthoringInterruptionRequest? request;
        lock (_authoringInterruptionSync)
        {
            request = _activeAuthoringInterruptionRequest;
            if (request is null || IsAuthoringInterruptionDialogBusy)
            {
                return;
            }
        }

        request.DialogCompletion.TrySetResult(result);
    }

    /// <summary>
    /// Leaves the editor only if the Navigate interruption check returns true; otherwise nothing
    /// changes. The preview is stopped before the reset callback runs. The callback then discards
    /// local authoring work, clears the shared authoring state and returns the home screen to the
    /// character list.
    /// </summary>
    public async Task CancelCharacterEditorAsync()
    {
        if (!await ConfirmAuthoringInterruptionAsync(AuthoringInterruptionKind.Navigate).ConfigureAwait(false))
        {
            return;
        }

        await CharacterEditor.StopCharacterEditorPreviewAsync().ConfigureAwait(false);
        await NavigateAfterVadTestStoppedAsync(() =>
        {
            CharacterEditor.DiscardPendingLocalAuthoringWork();
            CharacterAuthoring.Reset();
            SelectedHomeScreen = HomeScreenKind.Characters;
            SetStatus("キャラクター編集を終了しました。");
        }).ConfigureAwait(false);
    }

    private async Task ShowAuthoringSavingBlockedToastAsync()
    {
        // Each show takes a new version number, so a hide scheduled by an earlier show can tell it
        // is stale. Example: show A gets 1, show B gets 2; A's timer fires, reads 2 ≠ 1 and leaves
        // B's toast visible; B's timer later reads 2 and hides it.
        var version = Interlocked.Increment(ref _authoringInterruptionToastVersion);
        await DispatchAsync(() =>
        {
            AuthoringInterruptionToastMessage = AuthoringSavingBlockedAppExitMessage;
            IsAuthoringInterruptionToastVisible = true;
        }).ConfigureAwait(false);

        // Not awaited, so the caller returns as soon as the toast is visible while the hide timer
        // runs separately.
        _ = HideAuthoringSavingBlockedToastAfterDelayAsync(version);
    }

    private async Task HideAuthoringSavingBlockedToastAfterDelayAsync(long version)
    {
        try
        {
            // The delay is bound to the shutdown token, and only cancellation caused by shutdown
            // is swallowed. A closing app then skips the hide without an unobserved exception.
            await Task.Delay(_authoringInterruptionToastDuration, _shutdown.Token).ConfigureAwait(false);
            await DispatchAsync(() =>
            {
                if (Volatile.Read(ref _authoringInterruptionToastVersion) == version)
                {
                    IsAuthoringInterruptionToastVisible = false;
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    private void UpdateAuthoringUiObscuration()
    {
        // The wizard and editor are treated as covered whenever either the dialog or the toast is
        // showing. Both children always receive the same flag.
        var obscured = IsAuthoringInterruptionDialogOpen || IsAuthoringInterruptionToastVisible;
        CharacterWizard.IsCharacterWizardExternalDialogOpen = obscured;
        CharacterEditor.IsExternalAuthoringInterruptionOpen = obscured;
    }

    private void OnVoicepacketsChanged(IReadOnlyList<DesktopVoicepacket> voicepackets)
    {
        // Passes the current draft's selected voicepacket id with the new list, or null when no
        // draft exists.
        CharacterEditor.SyncCharacterVoicepacketOptions(voicepackets, CharacterEditorDraft?.VoicepacketId);
    }

    /// <summary>
    /// Runs after the editor saves. The draft's OriginalServerUpdatedAt moves to the server's new
    /// timestamp, so the next save compares against the version just written. After that, the
    /// library view takes the snapshot and selects the saved character.
    /// </summary>
    private void OnCharacterEditorSaved(CharacterLibrarySnapshot snapshot)
    {
        var savedDraft = CharacterAuthoring.Draft;
        if (savedDraft is not null)
        {
            savedDraft.OriginalServerUpdatedAt = snapshot.SelectedCharacter.UpdatedAt;
        }
        var restoredScope = _restoredUpdateRecoveryScope;
        // Cleanup is recorded only for a draft restored from update recovery under the same
        // backend and user scope. The draft must also either carry a create-operation id or be an
        // edit of the character just saved. A different user or backend yields a different scope
        // key, so nothing is recorded.
        if (restoredScope is not null && _authSession?.User.Id is { } userId &&
            restoredScope == CharacterRecoveryStore.ScopeKey(_auth.BackendBaseUri, userId) &&
            (_restoredUpdateRecoveryOperationId is not null ||
             _restoredUpdateRecoveryCharacterId == snapshot.SelectedCharacter.Id))
        {
            _savedRecoveryCleanup = (
                snapshot.SelectedCharacter.Id,
                restoredScope,
                _restoredUpdateRecoveryOperationId);
        }
        CharactersHome.ApplyCharacterLibrarySnapshot(snapshot);
        CharactersHome.SetSelectedCharacterById(snapshot.SelectedCharacter.Id);
    }

    private void OnCharacterEditorExplicitModelReplacementSaved(string characterId)
    {
        // Blank ids are ignored. The add happens under _desktopModelContextGate because the
        // pending collection is shared with code that takes the same lock.
        if (string.IsNullOrWhiteSpace(characterId)) return;
        lock (_desktopModelContextGate)
            _pendingExplicitModelReplacementCharacterIds.Add(characterId);
    }

    /// <summary>
    /// Returns early on a second call, so handlers are never subscribed twice. The coordinator
    /// receives a state builder and predicates for sign-in, an empty library and unsaved edits. It
    /// also gets a poster that queues work on the UI thread at Background priority and an enqueue
    /// function bound to the shutdown token.
    /// </summary>
    private void InitializeScreenAnalytics()
    {
        if (_screenAnalytics is not null) return;
        _screenAnalytics = new DesktopScreenAnalyticsCoordinator(
            BuildDesktopScreenState,
            () => IsAuthenticated,
            () => CharactersHome.CharacterTiles.Count == 0,
            CharacterEditor.HasUnsavedCharacterEditorChanges,
            action => Dispatcher.UIThread.Post(action, DispatcherPriority.Background),
            request => EnqueueAnalyticsSafelyAsync(request, _shutdown.Token));
        PropertyChanged += OnScreenAnalyticsMainPropertyChanged;
        CharacterAuthoring.PropertyChanged += OnScreenAnalyticsAuthoringPropertyChanged;
        CharacterAuthoring.PropertyChanging += OnScreenAnalyticsAuthoringPropertyChanging;
        CharacterWizard.PropertyChanged += OnScreenAnalyticsWizardPropertyChanged;
        CharacterEditor.PropertyChanged += OnScreenAnalyticsEditorPropertyChanged;
        CharacterWizard.CharacterCreationRouteChanged += OnCharacterCreationRouteChanged;
        CharacterWizard.CharacterCreationGenerationCompleted += OnCharacterCreationGenerationCompleted;
        CharacterWizard.CharacterCreationSaveCompleted += OnCharacterCreationSaveCompleted;
        CharacterWizard.CharacterCreationCanceled += OnCharacterCreationCanceled;
        CharacterWizard.CharacterCreationExitSelected += OnCharacterCreationExitSelected;
        CharacterWizard.CharacterOfficialVrmCoachTracked += OnCharacterOfficialVrmCoachTracked;
        CharacterEditor.CharacterEditSaveCompleted += OnCharacterEditSaveCompleted;
        CharacterEditor.CharacterEditEnded += OnCharacterEditEnded;
        CharactersHome.CharacterDeleteCompleted += OnCharacterDeleteCompleted;
        // Reports the starting screen once all subscriptions are in place, so later changes are
        // measured from it.
        _screenAnalytics.NotifyStateChanged(DesktopScreenNavigationSource.Startup);
    }

    internal void NotifyIndependentScreenShown(DesktopIndependentScreen screen) =>
        _screenAnalytics?.NotifyIndependentScreenShown(screen);

    internal void NotifyIndependentScreenHidden(DesktopIndependentScreen screen) =>
        _screenAnalytics?.NotifyIndependentScreenHidden(screen);

    private void CompleteScreenAnalyticsForAppExit() => _screenAnalytics?.CompleteForAppExit();

    /// <summary>
    /// Removes exactly the handlers InitializeScreenAnalytics added, then disposes the coordinator.
    /// Every handler uses a null-conditional call, so an event arriving after _screenAnalytics is
    /// cleared does nothing. Calling this again is harmless because of the null check.
    /// </summary>
    private void DisposeScreenAnalytics()
    {
        if (_screenAnalytics is null) return;
        PropertyChanged -= OnScreenAnalyticsMainPropertyChanged;
        CharacterAuthoring.PropertyChanged -= OnScreenAnalyticsAuthoringPropertyChanged;
        CharacterAuthoring.PropertyChanging -= OnScreenAnalyticsAuthoringPropertyChanging;
        CharacterWizard.PropertyChanged -= OnScreenAnalyticsWizardPropertyChanged;
        CharacterEditor.PropertyChanged -= OnScreenAnalyticsEditorPropertyChanged;
        CharacterWizard.CharacterCreationRouteChanged -= OnCharacterCreationRouteChanged;
        CharacterWizard.CharacterCreationGenerationCompleted -= OnCharacterCreationGenerationCompleted;
        CharacterWizard.CharacterCreationSaveCompleted -= OnCharacterCreationSaveCompleted;
        CharacterWizard.CharacterCreationCanceled -= OnCharacterCreationCanceled;
        CharacterWizard.CharacterCreationExitSelected -= OnCharacterCreationExitSelected;
        CharacterWizard.CharacterOfficialVrmCoachTracked -= OnCharacterOfficialVrmCoachTracked;
        CharacterEditor.CharacterEditSaveCompleted -= OnCharacterEditSaveCompleted;
        CharacterEditor.CharacterEditEnded -= OnCharacterEditEnded;
        CharactersHome.CharacterDeleteCompleted -= OnCharacterDeleteCompleted;
        _screenAnalytics.Dispose();
        _screenAnalytics = null;
    }

    /// <summary>
    /// Captures which screen is showing across shell, settings, wizard and editor. The question id
    /// is null when no wizard question is selected.
    /// </summary>
    private DesktopScreenState BuildDesktopScreenState() => new(
        IsAuthenticated,
        IsAuthSessionRestoring,
        IsLoginInProgress,
        SelectedHomeScreen,
        SelectedSettingsScreen,
        IsCharacterWizardVisible,
        CharacterWizard.CharacterWizardScreen,
        CharacterWizard.SelectedCharacterWizardQuestion?.Id,
        CharacterEditor.SelectedCharacterEditorTab);

    private void OnScreenAnalyticsMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Maps a property name to the navigation source it represents. Any other property yields
        // null and is ignored. The cast on the first arm gives the switch a nullable enum type so
        // the null arm compiles.
        var source = e.PropertyName switch
        {
            nameof(IsAuthenticated) or nameof(IsAuthSessionRestoring) or nameof(IsLoginInProgress) =>
                (DesktopScreenNavigationSource?)DesktopScreenNavigationSource.AuthState,
            nameof(SelectedHomeScreen) => DesktopScreenNavigationSource.ShellNavigation,
            nameof(SelectedSettingsScreen) => DesktopScreenNavigationSource.SettingsNavigation,
            _ => null
        };
        if (source is { } value) _screenAnalytics?.NotifyStateChanged(value);
    }

    private void OnScreenAnalyticsAuthoringPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CharacterAuthoring.Draft) or nameof(CharacterAuthoring.IsCharacterWizardCompleted))
            _screenAnalytics?.NotifyStateChanged(DesktopScreenNavigationSource.AuthoringState);
    }

    /// <summary>
    /// PropertyChanging fires before Draft is replaced. The coordinator can therefore capture the
    /// outgoing draft's unsaved state before PropertyChanged reports the new one.
    /// </summary>
    private void OnScreenAnalyticsAuthoringPropertyChanging(object? sender, PropertyChangingEventArgs e)
    {
        if (e.PropertyName == nameof(CharacterAuthoring.Draft))
            _screenAnalytics?.CaptureEditorUnsavedState();
    }

    private void OnScreenAnalyticsWizardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CharacterWizard.CharacterWizardScreen) or nameof(CharacterWizard.SelectedCharacterWizardQuestion))
            _screenAnalytics?.NotifyStateChanged(DesktopScreenNavigationSource.WizardNavigation);
    }

    private void OnScreenAnalyticsEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CharacterEditor.SelectedCharacterEditorTab))
            _screenAnalytics?.NotifyStateChanged(DesktopScreenNavigationSource.EditorNavigation);
    }

    private void OnCharacterCreationRouteChanged(CharacterCreationRoute route) =>
        _screenAnalytics?.SetCreationRoute(route);

    private void OnCharacterCreationGenerationCompleted(CharacterCreationGenerationAnalytics analytics) =>
        _screenAnalytics?.RecordCreationGeneration(analytics);

    private void OnCharacterCreationSaveCompleted(CharacterCreationSaveResult result) =>
        _screenAnalytics?.RecordCreationSave(result);

    private void OnCharacterCreationCanceled() => _screenAnalytics?.RecordCreationCanceled();

    private void OnCharacterCreationExitSelected(CharacterCreationExitDestination destination) =>
        _screenAnalytics?.RecordCreationExit(destination);

    private void OnCharacterOfficialVrmCoachTracked(CharacterOfficialVrmCoachAnalytics analytics) =>
        _screenAnalytics?.RecordOfficialVrmCoach(analytics);

    private void OnCharacterEditSaveCompleted(CharacterEditSaveResult result) =>
        _screenAnalytics?.RecordEditSave(result);

    private void OnCharacterEditEnded(CharacterEditEndAnalytics analytics) =>
        _screenAnalytics?.RecordEditEnded(analytics);

    private void OnCharacterDeleteCompleted(CharacterDeleteResult result) =>
        _screenAnalytics?.RecordCharacterDeleted(result);

    /// <summary>
    /// If there is no session, the view model is disposed or shutdown has begun, agent snapshots
    /// stop being accepted and startup is skipped.
    /// </summary>
    private async Task StartAgentAsync(CancellationToken cancellationToken)
    {
        if (_authSession is null || Volatile.Read(ref _disposed) != 0 || _shutdown.IsCancellationRequested)
        {
            Interlocked.Exchange(ref _acceptAgentSnapshots, 0);
            return;
        }
        try
        {
            await StartAuthenticatedUserSessionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it. Any other startup failure becomes an
            // error status and does not stop the onboarding check below.
            throw;
        }
        catch (Exception exception)
        {
            var message = $"エージェントデーモンの起動に失敗しました: {exception.Message}";
            SetStatus(message, NotificationType.Error);
        }

        // Rechecks the same conditions because sign-out, disposal or shutdown may have happened
        // while the session was starting.
        if (_authSession is not null && Volatile.Read(ref _disposed) == 0 && !_shutdown.IsCancellationRequested)
            await Onboarding.ShowIfPendingAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Installs the shell callbacks that the update view model invokes. SaveDraftAsync points at
    /// HandleUpdateCompatibilityChangedAsync, so a save request writes a snapshot only when the
    /// update is required. ShowWorkerAsync raises the chat window request on the UI thread.
    /// </summary>
    private void InitializeUpdateOrchestration()
    {
        WorkChat.Updates = Updates;
        Updates.PrepareRestartAsync = PrepareUpdateRestartAsync;
        Updates.RestoreDraftAsync = RestoreUpdateRecoveryAsync;
        Updates.SaveDraftAsync = HandleUpdateCompatibilityChangedAsync;
        Updates.ShowWorkerAsync = () => DispatchAsync(() => WorkChatWindowRequested?.Invoke(
            ChatWindowPresentationRequest.FromOrigin(
                true,
                CharacterControlInvocationOrigin.Default)));
        CharacterAuthoring.PropertyChanged += TrackUpdateDraftOwner;
        Updates.DiscardDraftAsync = DiscardUpdateRecoveryAsync;
        Updates.ResumeAfterRestartFailureAsync = ResumeAfterUpdateRestartFailureAsync;
        Updates.NotifyBackground = NotifyUpdateInBackground;
        _updates.Context.Changed += OnUpdateCompatibilityChanged;
    }

    /// <summary>
    /// Forwards window activation to the update monitor, cancelled by app shutdown.
    /// </summary>
    public Task CheckUpdatesOnActivatedAsync() => _updates.Monitor.OnActivatedAsync(_shutdown.Token);

    /// <summary>
    /// Command availability depends on update restrictions, so every affected command re-evaluates
    /// on the UI thread whenever the context changes.
    /// </summary>
    private void OnUpdateCompatibilityChanged()
    {
        _ = DispatchAsync(() =>
        {
            CharactersHome.NotifyUpdateRestrictionChanged();
            WorkChat.SendWorkChatMessageCommand.NotifyCanExecuteChanged();
            WorkChat.ToggleVoiceCaptureCommand.NotifyCanExecuteChanged();
            WorkChat.CreateWorkProjectChatCommand.NotifyCanExecuteChanged();
            WorkChat.CreateInstantWorkChatCommand.NotifyCanExecuteChanged();
            ToggleVoiceCaptureCommand.NotifyCanExecuteChanged();
        });
        // Runs the handler only when the policy revision differs from the last handled one; a
        // missing policy counts as -1. Example: two Changed events at revision 5 after revision 4
        // run the handler for the first only, because the second exchange returns 5.
        var revision = _updates.Context.Policy?.Revision ?? -1;
        if (Interlocked.Exchange(ref _lastHandledUpdateRevision, revision) != revision)
            _ = HandleUpdateCompatibilityChangedAsync();
    }

    /// <summary>
    /// A required update stops voice capture and then saves a recovery snapshot. An unrestricted
    /// context resumes a session stopped for a restart and looks for a stored draft. A restricted
    /// but not required context does nothing. Any exception other than shutdown cancellation is
    /// shown through IsRecoverySaveFailed and RecoveryStatus.
    /// </summary>
    private async Task HandleUpdateCompatibilityChangedAsync()
    {
        try
        {
            if (_updates.Context.IsRequired)
            {
                await _agent.StopVoiceCaptureForCharacterDisplayStopAsync().ConfigureAwait(false);
                await SaveUpdateRecoveryAsync().ConfigureAwait(false);
                return;
            }
            if (!_updates.Context.IsRestricted)
            {
                await ResumeAfterUpdateRestartFailureAsync().ConfigureAwait(false);
                await CheckRecoveryDraftAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await DispatchAsync(() =>
            {
                Updates.IsRecoverySaveFailed = true;
                Updates.RecoveryStatus = "一時保存できませんでした。更新前に再試行してください: " + exception.Message;
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Holds _updateRecoveryGate so a save never overlaps a restore. If WaitAsync is cancelled, it
    /// throws before the try, so Release is never called for a gate that was not taken.
    /// </summary>
    private async Task SaveUpdateRecoveryAsync()
    {
        await _updateRecoveryGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
        try
        {
        CharacterRecoverySnapshot? snapshot = null;
        await DispatchAsync(() =>
        {
            var draft = CharacterAuthoring.Draft;
            // `!= true` treats a missing draft like a draft without changes. With no session there
            // is no scope to store under, so no snapshot is built.
            if (draft?.HasPendingChanges != true || _authSession is null) return;
            snapshot = new CharacterRecoverySnapshot(
                CharacterRecoveryStore.SchemaVersion,
                CharacterRecoveryStore.ScopeKey(_auth.BackendBaseUri, _authSession.User.Id),
                DateTimeOffset.UtcNow,
                draft.ToRecoveryData(CharacterEditor.CaptureRecoveryExpressions()),
                CharacterAuthoring.SavedFingerprint,
                CharacterAuthoring.IsCharacterWizardCompleted,
                CharacterWizard.CaptureUpdateRecovery(),
                CharacterEditor.CaptureUpdateRecovery());
        }).ConfigureAwait(false);
        // Nothing to save leaves the store and the status unchanged.
        if (snapshot is null) return;
        // The write happens off the UI thread. The success status is set only after it completes.
        await _updateRecoveryStore.SaveAsync(snapshot, _shutdown.Token).ConfigureAwait(false);
        await DispatchAsync(() =>
        {
            Updates.IsRecoverySaveFailed = false;
            Updates.RecoveryStatus = "作成・編集・生成途中のキャラクターを復旧用に一時保存しました。";
        }).ConfigureAwait(false);
        }
        finally
        {
            _updateRecoveryGate.Release();
        }
    }

    /// <summary>
    /// Returns false when the agent refuses to prepare and throws while any authoring work is in
    /// flight. Otherwise it saves a recovery snapshot, stops the user session, flushes preference
    /// saves and returns true. This order keeps a snapshot on disk before the session ends and the
    /// executable is replaced.
    /// </summary>
    private async Task<bool> PrepareUpdateRestartAsync()
    {
        // Close the authorization gate before any asynchronous voice/Codex request
        // can begin accepting new work during the preparation window.
        _updates.Context.SetPreparingRestart(true);
        if (!await _agent.TryPrepareUpdateRestartAsync(_shutdown.Token).ConfigureAwait(false))
        {
            await DispatchAsync(
                    () => SetStatus("実行中の作業と結果の保存が完了してから更新してください。", NotificationType.Warning))
                .ConfigureAwait(false);
            return false;
        }
        var authoringBusy = false;
        // The busy flags are view model state, so they are read on the UI thread and copied into a
        // local.
        await DispatchAsync(() =>
        {
            authoringBusy = CharacterAuthoring.IsSaving ||
                            CharacterWizard.HasInFlightUpdateWork ||
                            CharacterEditor.HasInFlightUpdateWork;
        }).ConfigureAwait(false);
        if (authoringBusy)
        {
            throw new InvalidOperationException("生成・アップロード・保存の完了を待ってから更新してください。");
        }
        await SaveUpdateRecoveryAsync().ConfigureAwait(false);
        // 更新インストールへ進める時点でエージェント接続を畳む。
        // 自然な準備完了で進んだ更新を再起動失敗で巻き戻したときだけ復旧する。
        await _agent.StopUserSessionAsync(
            UserSessionStopReason.ApplicationShutdown,
            _shutdown.Token).ConfigureAwait(false);
        // Lets ResumeAfterUpdateRestartFailureAsync know that this path stopped the session.
        _updateUserSessionStopped = true;
        // Await every pending preference save before the update agent writes the
        // replacement executable. Dispatcher-level debouncing is not sufficient here.
        await PushToTalk.FlushPendingSavesAsync().ConfigureAwait(false);
        await VadSettings.FlushPendingSavesAsync().ConfigureAwait(false);
        await WorkerAttention.FlushPendingSavesAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Restarts only a session this restart path stopped, and only once updates no longer restrict
    /// use. When signed out, the flag is cleared without a restart. If the restart throws, the flag
    /// stays set, so a later call tries again.
    /// </summary>
    private async Task ResumeAfterUpdateRestartFailureAsync()
    {
        if (!_updateUserSessionStopped || _updates.Context.IsRestricted) return;
        if (_authSession is not null)
            await StartAuthenticatedUserSessionAsync(_shutdown.Token).ConfigureAwait(false);
        _updateUserSessionStopped = false;
    }

    /// <summary>
    /// With no signed-in user, HasRecoveryDraft is cleared and nothing is loaded. Otherwise the
    /// candidate for the current backend and user scope is loaded. It is kept in
    /// _updateRecoveryCandidate for RestoreUpdateRecoveryAsync. When none exists, the recovery
    /// status text is left as it was.
    /// </summary>
    private async Task CheckRecoveryDraftAsync()
    {
        var userId = _authSession?.User.Id;
        if (userId is null) { await DispatchAsync(() => Updates.HasRecoveryDraft = false).ConfigureAwait(false); return; }
        var scope = CharacterRecoveryStore.ScopeKey(_auth.BackendBaseUri, userId.Value);
        var candidate = await _updateRecoveryStore.LoadAsync(scope, _shutdown.Token).ConfigureAwait(false);
        await DispatchAsync(() =>
        {
            _updateRecoveryCandidate = candidate;
            Updates.HasRecoveryDraft = candidate is not null;
            if (candidate is not null) Updates.RecoveryStatus = $"前回の変更を発見: {DescribeRecoveryDraft(candidate.Draft)}";
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads DisplayName from the draft's JSON inputs. Example: an edit named Aki gives "Aki の編集".
    /// A new draft with a blank name gives "新規キャラクター", and a new draft named Aki gives just "Aki".
    /// </summary>
    private static string DescribeRecoveryDraft(CharacterDraftRecoveryData draft)
    {
        var displayName = draft.Inputs.TryGetValue(nameof(CharacterEditorDraftView.DisplayName), out var value)
            ? value.GetString()
            : null;
        return draft.Mode == CharacterEditorMode.Edit
            ? $"{displayName} の編集"
            : string.IsNullOrWhiteSpace(displayName) ? "新規キャラクター" : displayName;
    }

    /// <summary>
    /// Under the recovery gate, it restores the stored draft only when update restrictions allow
    /// it. The candidate must belong to the current backend and user scope, and no other draft may
    /// be open. A missing or foreign candidate returns silently. The other refusals throw and are
    /// reported through RecoveryStatus.
    /// </summary>
    private async Task RestoreUpdateRecoveryAsync()
    {
        await _updateRecoveryGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
        try
        {
        _updates.Context.ThrowIfRestricted();
        var candidate = _updateRecoveryCandidate;
        var userId = _authSession?.User.Id;
        if (candidate is null || userId is null ||
            candidate.Scope != CharacterRecoveryStore.ScopeKey(_auth.BackendBaseUri, userId.Value)) return;
        if (CharacterAuthoring.HasDraft)
            throw new InvalidOperationException("現在の作成・編集を保存または閉じてから復元してください。");
        if (candidate.Draft.Mode == CharacterEditorMode.Edit)
        {
            // Recomputes the server profile's fingerprint using the current global lighting
            // settings, so it can be compared with the fingerprint the draft was saved against. A
            // deleted character passes nulls to MatchesServerVersion. On mismatch, the exception
            // leaves the stored snapshot and the candidate in place.
            var snapshot = await _characterLibraryStore.LoadAsync(candidate.Draft.CharacterId, _shutdown.Token).ConfigureAwait(false);
            var original = snapshot.Characters.FirstOrDefault(profile => profile.Id == candidate.Draft.CharacterId);
            var originalFingerprint = original is null
                ? null
                : CharacterEditorDraftFingerprint.Create(CharacterEditorDraftView.FromProfile(original, ToGlobalLightingSettings()));
            if (!candidate.MatchesServerVersion(original?.Id, original?.UpdatedAt, originalFingerprint))
                throw new InvalidOperationException("サーバー側のキャラクターが変更または削除されています。一時保存は保持しています。自動で上書きはしません。");
        }
        // A restored edit of the character on screen stops its display first, as opening the
        // editor does.
        if (candidate.Draft.Mode == CharacterEditorMode.Edit &&
            CharactersHome.SelectedCharacterTile?.Id == candidate.Draft.CharacterId)
        {
            await CloseCharacterDisplayAsync("authoring_opened").ConfigureAwait(false);
        }
        // The candidate is cleared before the draft is applied, so the same snapshot cannot be
        // restored twice.
        await DispatchAsync(() =>
        {
            _updateRecoveryCandidate = null;
            Updates.HasRecoveryDraft = false;
        }).ConfigureAwait(false);
        // The editor's input restore is started inside the UI callback and awaited after it. This
        // keeps the dispatched callback itself synchronous.
        var restoreEditor = Task.CompletedTask;
        await DispatchAsync(() =>
        {
            // These ids let OnCharacterEditorSaved recognise the first save of the restored draft
            // and record its recovery cleanup.
            _restoredUpdateRecoveryCharacterId = candidate.Draft.CharacterId;
            _restoredUpdateRecoveryScope = candidate.Scope;
            _restoredUpdateRecoveryOperationId = candidate.Draft.CreateOperationId;
            var draft = CharacterEditorDraftView.FromRecoveryData(candidate.Draft, candidate.SavedFingerprint);
            // A draft past the wizard reopens in the editor; otherwise the wizard takes it back
            // where it stood.
            if (candidate.WizardCompleted)
            {
                // A completed wizard reopens the editor on the Profile tab, using an empty
                // fingerprint when none was saved. The home screen becomes edit or create to match
                // the draft's mode.
                CharacterAuthoring.BeginEditor(draft, candidate.SavedFingerprint ?? string.Empty);
                if (draft.CharacterId is not null) CharactersHome.SetSelectedCharacterById(draft.CharacterId);
                CharactersHome.ApplySelectedCharacterDetails(draft.DisplayName, draft.Description);
                CharacterEditor.PrepareForDraft(CharacterEditorTab.Profile);
                SelectedHomeScreen = draft.Mode == CharacterEditorMode.Edit
                    ? HomeScreenKind.EditCharacter
                    : HomeScreenKind.CreateCharacter;
                restoreEditor = CharacterEditor.RestorePersistedInputStateAsync(candidate.Editor);
            }
            else
            {
                // An unfinished wizard restarts from a fresh wizard state, then reapplies the
                // captured wizard position. The home character selection is cleared.
                CharacterAuthoring.BeginWizard(draft);
                CharactersHome.ApplySelectedCharacterDetails(draft.DisplayName, draft.Description);
                CharactersHome.SetSelectedCharacter(null);
                CharacterEditor.PrepareForDraft(CharacterEditorTab.Profile);
                CharacterWizard.PrepareForNewDraft();
                CharacterWizard.RestoreUpdateRecovery(candidate.Wizard);
                SelectedHomeScreen = HomeScreenKind.CreateCharacter;
            }
            Updates.IsRecoverySaveFailed = false;
            Updates.RecoveryStatus = "作成・編集・生成途中の作業を復元しました。";
        }).ConfigureAwait(false);
        await restoreEditor.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any failure, including restriction, ends as a status message instead of propagating.
            // The finally block still releases the gate.
            await DispatchAsync(() => Updates.RecoveryStatus = "復元できませんでした: " + exception.Message).ConfigureAwait(false);
        }
        finally
        {
            _updateRecoveryGate.Release();
        }
    }
}
