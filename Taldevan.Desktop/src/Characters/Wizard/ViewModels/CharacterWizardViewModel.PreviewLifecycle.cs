/*
 * Runs the character wizard's screen flow and its background VRM preview. The reset and prepare
 * methods put the wizard into a fresh draft, an existing draft or the question screen. The preview
 * start and stop paths take or release a renderer owner lease under _previewLifecycleGate, and
 * they bump _previewLifecycleVersion so that UI flags dispatched later can check whether their
 * operation is still current. The VRM model list merges official models with installed marketplace
 * assets. A timer shows the official-VRM coach once per arming, and analytics events go through a
 * wrapper that swallows handler exceptions.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Shared.BackendDesktop.Characters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    private void SetStatus(string message, NotificationType type)
    {
        _notifications.SetStatus(message, type);
    }

    private void RequestUserAlert(string title, string message)
    {
        _notifications.RequestUserAlert(new Shell.Ports.UserAlertView(title, message));
    }

    private Task DispatchAsync(Action action)
    {
        return _dispatcher.DispatchAsync(action);
    }

    private LightingSettings ToGlobalLightingSettings()
    {
        return _resolveGlobalLighting();
    }

    /// <summary>
    /// Gated by CanEnterCharacterEditorDetails. The transition flag is set synchronously, before
    /// the first await. The later steps run with ConfigureAwait(false), so every property change
    /// after that point goes through DispatchAsync. The order is fixed: a 260 ms pause, then the
    /// entering flag, then the preview is stopped, then the wizard is marked complete, then a 20 ms
    /// pause, then the flags are cleared. If shutdown cancels any delay, the method exits quietly
    /// and skips the final flag reset.
    /// </summary>
    [RelayCommand]
    private async Task EnterCharacterEditorDetailsAsync()
    {
        if (!CanEnterCharacterEditorDetails)
        {
            return;
        }

        IsCharacterWizardTransitioningToDetails = true;
        try
        {
            await Task.Delay(260, _shutdownToken).ConfigureAwait(false);
            await DispatchAsync(() => IsCharacterEditorDetailsEntering = true)
                .ConfigureAwait(false);
            await StopCharacterWizardPreviewAsync().ConfigureAwait(false);
            await DispatchAsync(() => Session.IsCharacterWizardCompleted = true)
                .ConfigureAwait(false);
            await Task.Delay(20, _shutdownToken)
                .ConfigureAwait(false);
            await DispatchAsync(() =>
            {
                IsCharacterEditorDetailsEntering = false;
                IsCharacterWizardGenerated = false;
                IsCharacterWizardTransitioningToDetails = false;
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void PrepareForNewDraft()
    {
        ResetCharacterWizard();
        StartOfficialVrmCoachTimer();
    }

    /// <summary>
    /// Reopens the wizard for a draft that already exists. It marks the session completed, shows
    /// the VRM selection screen, and refreshes the VRM-dependent state and the summary without
    /// clearing the answers.
    /// </summary>
    public void PrepareForExistingDraft(string displayName)
    {
        ResetCharacterWizardCompletionState();
        // Blank names fall back to "Taldevan"; other names are trimmed.
        CharacterWizardName = string.IsNullOrWhiteSpace(displayName)
            ? "Taldevan"
            : displayName.Trim();
        Session.IsCharacterWizardCompleted = true;
        CharacterWizardScreen = CharacterWizardScreen.VrmSelection;
        OnCharacterWizardVrmChanged();
        UpdateCharacterWizardSummary();
    }

    /// <summary>
    /// The draft's display name replaces CharacterWizardName only when it is non-empty. A null
    /// draft or an empty name keeps the current wizard name.
    /// </summary>
    public void ReturnToQuestionsFromEditor()
    {
        var draft = CharacterEditorDraft;
        if (draft?.DisplayName is { Length: > 0 })
        {
            CharacterWizardName = draft.DisplayName;
        }

        // The freeform answer is saved before the completion state is reset. The question flow
        // then restarts at index 0.
        SaveCharacterWizardFreeformAnswer();
        ResetCharacterWizardCompletionState();
        Session.IsCharacterWizardCompleted = false;
        CharacterWizardScreen = CharacterWizardScreen.Questions;
        _characterWizardQuestionIndex = 0;
        SetCurrentCharacterWizardQuestion();
        UpdateCharacterWizardSummary();
    }

    /// <summary>
    /// Puts the wizard back to a fresh draft. The picker and coach are reset, card image generation
    /// is cancelled, and the route goes back to Undecided, which raises route analytics only if the
    /// route actually changes. The name becomes "Taldevan", the answers are cleared, and the first
    /// question is shown.
    /// </summary>
    private void ResetCharacterWizard()
    {
        ResetOfficialVrmPickerState();
        CancelCharacterCardImageGeneration();
        SetCharacterCreationRoute(CharacterCreationRoute.Undecided);
        ResetCharacterWizardCompletionState();
        Session.IsCharacterWizardCompleted = false;
        CharacterWizardScreen = CharacterWizardScreen.VrmSelection;
        CharacterWizardName = "Taldevan";
        ClearCharacterWizardAnswers();
        _characterWizardQuestionIndex = 0;
        SetCurrentCharacterWizardQuestion();
        UpdateCharacterWizardSummary();
    }

    /// <summary>
    /// When no valid session exists, the picker is loaded with a null access token. A cancellation
    /// through the shutdown token ends the load silently.
    /// </summary>
    private async Task LoadCharacterWizardOfficialVrmModelsAsync()
    {
        try
        {
            var session = await _voicepacketAuth.GetValidSessionAsync(_shutdownToken);
            await CharacterWizardVrmModelPicker.LoadAsync(
                session?.AccessToken,
                _shutdownToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Starts from the client's listing. The list comes back unchanged when the marketplace UI is
    /// off, when no download service is present, or when there is no session. Otherwise, every
    /// installed asset of kind "vrmModel" (an ordinal, case-sensitive match) is appended as an
    /// OfficialVrmModel. The asset's display name is combined with the release version label, the
    /// license and thumbnail fields are empty, and the creation and update dates are the install
    /// time.
    /// </summary>
    private async Task<IReadOnlyList<OfficialVrmModel>> LoadVrmModelsWithMarketplaceAsync(
        DesktopVrmModelClient client,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var models = (await client.ListAsync(accessToken, cancellationToken)
            .ConfigureAwait(false))
            .ToList();
        if (!_marketplaceUiEnabled || _marketplaceDownloads is null)
        {
            return models;
        }

        var session = await _voicepacketAuth.GetValidSessionAsync(cancellationToken)
            .ConfigureAwait(false);
        if (session is null)
        {
            return models;
        }

        var installedReleases = await _marketplaceDownloads.ListInstalledReleasesAsync(
            session.User.Id,
            cancellationToken).ConfigureAwait(false);
        models.AddRange(installedReleases.SelectMany(release => release.Assets
            .Where(asset => string.Equals(asset.Kind, "vrmModel", StringComparison.Ordinal))
            .Select(asset => new OfficialVrmModel(
                asset.ItemId,
                $"{asset.DisplayName}（{release.VersionLabel}）",
                $"Marketplace・{release.VersionLabel}",
                "Marketplace",
                LicenseName: string.Empty,
                LicenseUrl: string.Empty,
                ThumbnailUrl: string.Empty,
                asset.SizeBytes,
                SortOrder: int.MaxValue,
                Status: "available",
                CreatedAt: release.InstalledAt,
                UpdatedAt: release.InstalledAt,
                MarketplaceReference: new MarketplaceCharacterAssetReferenceDto(
                    release.ProductId,
                    release.ReleaseId,
                    asset.ItemId)))));
        return models;
    }

    /// <summary>
    /// Disarms the coach and clears its shown and interacted flags, so a later
    /// StartOfficialVrmCoachTimer can show it again. The VRM source also goes back to LocalFile and
    /// the picker is closed.
    /// </summary>
    private void ResetOfficialVrmPickerState()
    {
        _officialVrmCoachTimer.Stop();
        _officialVrmCoachShown = false;
        _officialVrmCoachInteracted = false;
        _officialVrmCoachArmed = false;
        IsCharacterWizardOfficialVrmCoachVisible = false;
        IsCharacterWizardOfficialVrmPickerBrowsing = false;
        SelectedCharacterWizardVrmSource = CharacterWizardVrmSource.LocalFile;
        CharacterWizardVrmModelPicker.Close();
    }

    /// <summary>
    /// Arms the coach. With ReduceMotion on, the timer is skipped and ShowOfficialVrmCoach is
    /// posted to the UI thread at background priority. That path checks only the shown and
    /// interacted flags, not the current screen.
    /// </summary>
    private void StartOfficialVrmCoachTimer()
    {
        _officialVrmCoachTimer.Stop();
        _officialVrmCoachArmed = true;
        if (ReduceMotion)
        {
            Dispatcher.UIThread.Post(ShowOfficialVrmCoach, DispatcherPriority.Background);
            return;
        }

        _officialVrmCoachTimer.Start();
    }

    /// <summary>
    /// The timer is single-shot in effect, because it stops itself on each tick. The coach appears
    /// only if the user is still on VRM selection, the coach is armed, and the coach has neither
    /// been shown nor interacted with.
    /// </summary>
    private void OnOfficialVrmCoachTimerTick(object? sender, EventArgs e)
    {
        _officialVrmCoachTimer.Stop();
        if (CharacterWizardScreen == CharacterWizardScreen.VrmSelection
            && _officialVrmCoachArmed
            && !_officialVrmCoachInteracted
            && !_officialVrmCoachShown)
        {
            ShowOfficialVrmCoach();
        }
    }

    /// <summary>
    /// Shows the coach at most once per reset cycle. Once the user has interacted with it, or it is
    /// already shown, the call does nothing, so both the timer path and the posted path raise the
    /// Shown analytics event at most once.
    /// </summary>
    private void ShowOfficialVrmCoach()
    {
        _officialVrmCoachTimer.Stop();
        if (_officialVrmCoachInteracted || _officialVrmCoachShown)
        {
            return;
        }

        _officialVrmCoachShown = true;
        IsCharacterWizardOfficialVrmCoachVisible = true;
        RaiseOfficialVrmCoachAnalytics(CharacterOfficialVrmCoachAction.Shown);
    }

    /// <summary>
    /// Marking the coach as interacted blocks any later ShowOfficialVrmCoach, even one already
    /// posted to the dispatcher.
    /// </summary>
    private void DismissOfficialVrmCoach()
    {
        _officialVrmCoachInteracted = true;
        _officialVrmCoachTimer.Stop();
        IsCharacterWizardOfficialVrmCoachVisible = false;
    }

    private void RaiseOfficialVrmCoachAnalytics(CharacterOfficialVrmCoachAction action)
    {
        TryRaiseAnalytics(() => CharacterOfficialVrmCoachTracked?.Invoke(
            new CharacterOfficialVrmCoachAnalytics(action)));
    }

    /// <summary>
    /// Progress reports for models other than the one selected in the picker are dropped. A cache
    /// hit shows a fixed message; otherwise the percent is formatted with no decimals, so 42.7 is
    /// shown as 43. The picker update is marshalled to the UI thread.
    /// </summary>
    private void OnOfficialVrmModelDownloadProgressChanged(
        OfficialVrmModelDownloadProgress progress)
    {
        if (CharacterWizardVrmModelPicker.SelectedModelId != progress.ModelId)
        {
            return;
        }

        _dispatcher.Dispatch(() => CharacterWizardVrmModelPicker.SetDownloadState(
            isDownloading: true,
            percent: progress.Percent,
            statusText: progress.IsCacheHit
                ? "キャッシュから読み込みました"
                : $"ダウンロード中 {progress.Percent:0}%"));
    }

    /// <summary>
    /// Raises CharacterCreationRouteChanged only when the route really changes. Setting the same
    /// route twice produces one event.
    /// </summary>
    private void SetCharacterCreationRoute(CharacterCreationRoute route)
    {
        if (_characterCreationRoute == route)
        {
            return;
        }

        _characterCreationRoute = route;
        TryRaiseAnalytics(() => CharacterCreationRouteChanged?.Invoke(route));
    }

    private void RaiseCharacterCreationGenerationCompleted(
        CharacterCreationGenerationAnalytics analytics)
    {
        TryRaiseAnalytics(() => CharacterCreationGenerationCompleted?.Invoke(analytics));
    }

    private void RaiseCharacterCreationSaveCompleted(CharacterCreationSaveResult result)
    {
        TryRaiseAnalytics(() => CharacterCreationSaveCompleted?.Invoke(result));
    }

    private void RaiseCharacterCreationCanceled()
    {
        TryRaiseAnalytics(() => CharacterCreationCanceled?.Invoke());
    }

    private void RaiseCharacterCreationExitSelected(
        CharacterCreationExitDestination destination)
    {
        TryRaiseAnalytics(() => CharacterCreationExitSelected?.Invoke(destination));
    }

    /// <summary>
    /// Invokes an analytics callback and discards any exception it throws. A failing subscriber
    /// therefore cannot interrupt wizard navigation or preview code.
    /// </summary>
    private static void TryRaiseAnalytics(Action raise)
    {
        try
        {
            raise();
        }
        catch
        {
        }
    }

    private static void TryRaiseCharacterWizardEvent(Action raise)
    {
        try
        {
            raise();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels the pending completion and the birth-greeting playback first, then clears every
    /// completion, birth-save, worker-engine and few-shot field. Array.Clear zeroes the selected
    /// few-shot examples but keeps the array length. The progress text is raised by hand because
    /// its value depends on the question index, which was reset just above.
    /// </summary>
    private void ResetCharacterWizardCompletionState()
    {
        CancelCharacterWizardCompletion();
        CancelCharacterWizardBirthGreetingPlayback();
        IsCharacterWizardCompleting = false;
        IsCharacterWizardGenerated = false;
        IsCharacterWizardTransitioningToDetails = false;
        IsCharacterEditorDetailsEntering = false;
        CharacterWizardBirthSaveState = CharacterWizardBirthSaveState.Idle;
        CharacterWizardBirthGreeting = string.Empty;
        CharacterWizardBirthSavedCharacterId = string.Empty;
        CharacterWizardBirthSaveErrorMessage = string.Empty;
        IsCharacterWizardWorkerEngineSelectionBusy = false;
        CharacterWizardWorkerEngineSelectionErrorMessage = string.Empty;
        CharacterWizardFewShotQuestions.Clear();
        SelectedCharacterWizardFewShotQuestion = null;
        CharacterWizardFewShotCustomReply = string.Empty;
        IsCharacterWizardFewShotLoading = false;
        IsCharacterWizardFewShotFinishing = false;
        IsCharacterWizardSystemPromptReady = false;
        _characterWizardFewShotQuestionIndex = 0;
        Array.Clear(_characterWizardSelectedFewShotExamples);
        OnPropertyChanged(nameof(CharacterWizardFewShotProgressText));
    }

    /// <summary>
    /// Any awaiter of the few-shot selection sees cancellation through TrySetCanceled. The
    /// completion context is detached before its token source is cancelled and disposed, so each
    /// context is cancelled and disposed once. A null context ends the call right after the pending
    /// fields are cleared.
    /// </summary>
    private void CancelCharacterWizardCompletion()
    {
        _characterWizardFewShotSelectionCompletion?.TrySetCanceled();
        _characterWizardFewShotSelectionCompletion = null;
        _characterWizardPendingSystemPromptTask = null;
        _characterWizardPendingFallback = null;
        var context = _characterWizardCompletion;
        _characterWizardCompletion = null;
        if (context is null)
        {
            return;
        }

        CancelIgnoringObjectDisposed(context.Cancellation);
        context.Cancellation.Dispose();
    }

    private Task StartCharacterWizardPreviewIfReadyAsync(bool forceReload = false)
    {
        return StartCharacterWizardPreviewCoreIfReadyAsync(
            forceReload,
            RendererModelContextPublishCause.ContinueCurrent);
    }

    /// <summary>
    /// Starts or refreshes the wizard's background preview for the draft's VRM. A missing draft or
    /// a blank path stops the preview normally. A path that cannot be normalized stops it with a
    /// failure.
    /// </summary>
    private async Task StartCharacterWizardPreviewCoreIfReadyAsync(
        bool forceReload,
        RendererModelContextPublishCause publishCause)
    {
        var draft = CharacterEditorDraft;
        var path = draft?.VrmPath;
        if (draft is null || string.IsNullOrWhiteSpace(path))
        {
            await StopCharacterWizardPreviewAsync().ConfigureAwait(false);
            return;
        }

        if (!TryGetCharacterWizardVrmFullPath(path, out var fullPath))
        {
            await StopCharacterWizardPreviewWithFailureAsync().ConfigureAwait(false);
            return;
        }

        // This first check under the lock only decides whether the File.Exists probe can be
        // skipped. An owner that is already activated for the same path (compared
        // case-insensitively) needs no disk check.
        var ownerAlreadyActivated = false;
        lock (_previewLifecycleGate)
        {
            ownerAlreadyActivated = !_disposed
                && !forceReload
                && Session.IsCharacterWizardPreviewMode
                && string.Equals(
                    _characterWizardPreviewVrmPath,
                    fullPath,
                    StringComparison.OrdinalIgnoreCase)
                && _previewOwnerActivationCompleted
                && _previewOwnerLease is { } activeLease
                && _renderer.IsCurrentOwnerLease(activeLease);
        }

        if (!ownerAlreadyActivated && !File.Exists(fullPath))
        {
            await StopCharacterWizardPreviewWithFailureAsync().ConfigureAwait(false);
            return;
        }

        RendererOwnerLease ownerLease;
        long lifecycleVersion;
        bool preserveCurrentFailure;
        // The activation test is evaluated again under the lock, because the state may have
        // changed since the first check. The renderer's acquisition result, WasRetained, then has
        // the final say. Every start that reaches this point increments the lifecycle version. A
        // stop that runs later increments it again, so this operation's dispatched updates no
        // longer match.
        lock (_previewLifecycleGate)
        {
            if (_disposed)
            {
                return;
            }

            ownerAlreadyActivated = !forceReload
                && Session.IsCharacterWizardPreviewMode
                && string.Equals(
                    _characterWizardPreviewVrmPath,
                    fullPath,
                    StringComparison.OrdinalIgnoreCase)
                && _previewOwnerActivationCompleted
                && _previewOwnerLease is { } currentLease
                && _renderer.IsCurrentOwnerLease(currentLease);
            var acquisition = _renderer.AcquireWizardOwnerForPage(
                ownerAlreadyActivated ? _previewOwnerLease : null);
            ownerLease = acquisition.Lease;
            ownerAlreadyActivated = acquisition.WasRetained;
            _previewOwnerLease = ownerLease;
            if (!ownerAlreadyActivated)
            {
                _previewOwnerActivationCompleted = false;
            }

            lifecycleVersion = ++_previewLifecycleVersion;
            // A failure is preserved only when the owner was retained, the cause is
            // ContinueCurrent, and the preview has already failed. In that case nothing is
            // republished, and the UI stays in the failed state instead of showing an active
            // preview.
            preserveCurrentFailure = ownerAlreadyActivated
                && publishCause == RendererModelContextPublishCause.ContinueCurrent
                && IsCharacterWizardVrmPreviewFailed;
        }

        // Repeated because the probe before the lock was skipped when activation looked complete.
        // If the renderer did not retain the lease, the file must still be checked.
        if (!ownerAlreadyActivated && !File.Exists(fullPath))
        {
            await StopCharacterWizardPreviewWithFailureAsync().ConfigureAwait(false);
            return;
        }

        // Retained path: the owner is already live, so only the overlay, the display settings and
        // the model context are re-queued, and the summon cover is lowered. No activation step
        // runs.
        if (ownerAlreadyActivated)
        {
            lock (_previewLifecycleGate)
            {
                if (!IsCurrentPreviewOperationUnsafe(ownerLease, lifecycleVersion, requirePreviewMode: true))
                {
                    return;
                }

                QueueCharacterWizardOverlayState(ownerLease);
                if (!preserveCurrentFailure)
                {
                    QueueWizardDisplaySettings(ownerLease, draft);
                    _modelContextHost.Publish(CreateWizardModelContextRequest(
                        ownerLease,
                        draft,
                        fullPath,
                        publishCause));
                }

                SetCharacterWizardSummonCoverRaised(false);
            }

            await DispatchAsync(() =>
            {
                if (!IsCurrentPreviewOperation(ownerLease, lifecycleVersion))
                {
                    return;
                }

                IsCharacterWizardVrmPreviewFailed = preserveCurrentFailure;
                IsCharacterWizardVrmPreviewActive = !preserveCurrentFailure;
            }).ConfigureAwait(false);
            return;
        }

        // Fresh activation: preview mode is switched on, the path is recorded and the summon cover
        // is raised, all before the UI flags are set and the renderer is activated.
        lock (_previewLifecycleGate)
        {
            if (!IsCurrentPreviewOperationUnsafe(ownerLease, lifecycleVersion, requirePreviewMode: false))
            {
                return;
            }

            Session.IsCharacterWizardPreviewMode = true;
            _characterWizardPreviewVrmPath = fullPath;
            SetCharacterWizardSummonCoverRaised(true);
        }

        try
        {
            await DispatchAsync(() =>
            {
                if (!IsCurrentPreviewOperation(ownerLease, lifecycleVersion))
                {
                    return;
                }

                IsCharacterWizardVrmPreviewFailed = false;
                IsCharacterWizardVrmPreviewActive = true;
            }).ConfigureAwait(false);

            // The version is checked again after the dispatch await, because a stop or a newer
            // start may have run in between. Motion playback is cancelled before the display
            // settings are queued, and then the owner activation is completed.
            lock (_previewLifecycleGate)
            {
                if (!IsCurrentPreviewOperationUnsafe(ownerLease, lifecycleVersion, requirePreviewMode: true))
                {
                    return;
                }

                QueueCharacterWizardOverlayState(ownerLease);
                _renderer.QueueCancelMotionPlayback(ownerLease, playbackId: null);
                QueueWizardDisplaySettings(ownerLease, draft);
                _renderer.CompleteOwnerActivation(ownerLease);
                _previewOwnerActivationCompleted = true;
                // A rejected publish throws here, so it is handled by the same catch block as any
                // other activation failure.
                if (!_modelContextHost.Publish(CreateWizardModelContextRequest(
                    ownerLease,
                    draft,
                    fullPath,
                    publishCause)))
                {
                    throw new InvalidOperationException(
                        "Wizard model context was rejected.");
                }
            }
        }
        catch (Exception error)
        {
            // Only a successfully closed operation updates the UI and posts a status. The failed
            // flags are applied only if no later operation has bumped the version or taken a new
            // lease. Other errors from the UI update are swallowed. Cancellation is rethrown once
            // the cleanup has run, while other errors end here.
            if (TryClosePreviewOperation(
                ownerLease,
                lifecycleVersion,
                out var closeVersion))
            {
                try
                {
                    await DispatchAsync(() =>
                    {
                        lock (_previewLifecycleGate)
                        {
                            if (_previewLifecycleVersion != closeVersion
                                || _previewOwnerLease is not null)
                            {
                                return;
                            }
                        }

                        IsCharacterWizardVrmPreviewActive = false;
                        IsCharacterWizardVrmPreviewFailed = true;
                    }).ConfigureAwait(false);
                }
                catch (Exception updateError)
                    when (updateError is not OperationCanceledException)
                {
                }

                lock (_previewLifecycleGate)
                {
                    if (_previewLifecycleVersion == closeVersion
                        && _previewOwnerLease is null)
                    {
                        SetStatus(
                            $"ウィザード背景のVRM表示に失敗しました: {error.Message}",
                            NotificationType.Warning);
                    }
                }
            }

            if (error is OperationCanceledException)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Path.GetFullPath resolves a relative path against the current directory. Invalid characters,
    /// an unsupported format or an over-long path make it return false with an empty result. Any
    /// other exception propagates to the caller.
    /// </summary>
    private static bool TryGetCharacterWizardVrmFullPath(string path, out string fullPath)
    {
        try
        {
            fullPath = Path.GetFullPath(path);
            return true;
        }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            fullPath = string.Empty;
            return false;
        }
    }

    public async Task StopCharacterWizardPreviewAsync()
    {
        await StopCharacterWizardPreviewCoreAsync(previewFailed: false)
            .ConfigureAwait(false);
    }

    private async Task StopCharacterWizardPreviewWithFailureAsync()
    {
        await StopCharacterWizardPreviewCoreAsync(previewFailed: true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The birth greeting is cancelled and the version is incremented before the lease is released.
    /// The renderer is given a callback that switches preview mode off. For example, if a stop
    /// takes version 6 and a start then moves it to 7 with a new lease, this stop's dispatched
    /// update sees the mismatch and leaves the flags alone.
    /// </summary>
    private async Task StopCharacterWizardPreviewCoreAsync(bool previewFailed)
    {
        long lifecycleVersion;
        CancelCharacterWizardBirthGreetingPlayback();
        lock (_previewLifecycleGate)
        {
            lifecycleVersion = ++_previewLifecycleVersion;
            var priorLease = _previewOwnerLease;
            _previewOwnerLease = null;
            _previewOwnerActivationCompleted = false;
            _characterWizardPreviewVrmPath = string.Empty;
            SetCharacterWizardSummonCoverRaised(false);
            if (priorLease is { } ownerLease)
            {
                _renderer.CloseWizardOwnerForPageLeave(
                    ownerLease,
                    releaseCurrentOwner: () => Session.IsCharacterWizardPreviewMode = false);
            }
        }

        await DispatchAsync(() =>
        {
            lock (_previewLifecycleGate)
            {
                if (_previewLifecycleVersion != lifecycleVersion
                    || _previewOwnerLease is not null)
                {
                    return;
                }
            }

            IsCharacterWizardVrmPreviewActive = false;
            IsCharacterWizardVrmPreviewFailed = previewFailed;
        }).ConfigureAwait(false);
    }

    private static RendererModelContextPublishRequest CreateWizardModelContextRequest(
        RendererOwnerLease ownerLease,
        CharacterEditorDraftView draft,
        string path,
        RendererModelContextPublishCause publishCause)
    {
        // Flattens the motions of every group, in order, into preview assignments.
        var motionSpecifications = draft.MotionGroups
            .SelectMany(group => group.Motions)
            .Select(motion => motion.BuildPreviewAssignment())
            .ToArray();
        // Normalized again because this builder is static and may be given a relative path. The
        // motion source root is the saved character's folder (an official VRM lies in the shared
        // model cache), otherwise the VRM's folder.
        var fullPath = Path.GetFullPath(path);
        // The draft's directory takes priority over the VRM's folder. A path with no parent
        // directory, such as a root, throws here.
        var directoryPath = !string.IsNullOrWhiteSpace(draft.DirectoryPath)
            ? draft.DirectoryPath
            : Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("Wizard VRM directory is unavailable.");
        return new RendererModelContextPublishRequest(
            ownerLease,
            draft.CharacterId,
            new VrmIdentity(null, fullPath),
            VrmLoadSpec.FromExpressionMap(
                fullPath,
                Path.GetFileName(fullPath),
                draft.ExpressionMap),
            new RendererMotionSourceSnapshot(
                draft.CharacterId,
                directoryPath,
                motionSpecifications),
            publishCause);
    }

    /// <summary>
    /// Does nothing when the operation is already stale. A playback that was not queued, or that
    /// throws, is reported only if this lease and version are still current, so a superseded
    /// preview stays silent. Shutdown cancellation is ignored.
    /// </summary>
    private async Task PlayCharacterWizardWaitingMotionAsync(
        RendererOwnerLease ownerLease,
        long lifecycleVersion)
    {
        if (!IsCurrentPreviewOperation(ownerLease, lifecycleVersion))
        {
            return;
        }

        try
        {
            var result = await _motionPlaybackController.PlayBaseStateAsync(
                ownerLease,
                MotionStateKey.StandingBaseWaiting,
                _shutdownToken).ConfigureAwait(false);
            if (!result.Queued
                && IsCurrentPreviewOperation(ownerLease, lifecycleVersion))
            {
                SetStatus(
                    $"ウィザード背景の待機モーション再生に失敗しました: {result.Message}",
                    NotificationType.Warning);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            if (IsCurrentPreviewOperation(ownerLease, lifecycleVersion))
            {
                SetStatus(
                    $"ウィザード背景の待機モーション再生に失敗しました: {error.Message}",
                    NotificationType.Warning);
            }
        }
    }

    /// <summary>
    /// Only terminal events for the Wizard target are handled. They are applied on the UI thread
    /// through the dispatcher.
    /// </summary>
    private void OnModelContextTerminalObserved(
        RendererModelContextTerminalEvent terminal)
    {
        if (terminal.Target != CharacterRendererTarget.Wizard)
        {
            return;
        }

        _dispatcher.Dispatch(() => ApplyModelContextTerminal(terminal));
    }
}
