/*
 * Drives the wizard's 3D character preview and the name and birth overlay drawn by the renderer,
 * and keeps the wizard's question flow and progress display in step with the user's answers.
 * Renderer work is tied to a preview owner lease and a lifecycle version that are read and changed
 * under _previewLifecycleGate; bumping the version or clearing the lease makes every earlier
 * captured operation, terminal result and overlay event count as stale. Renderer terminal results
 * and overlay events are checked against that lease before they touch view-model state, and
 * follow-up work such as the waiting motion starts only after the gate is released. Draft and
 * session change notifications feed the overlay, summary and greeting state. Question visibility,
 * answers, progress and stage glow are all recomputed from CharacterWizardQuestions.
 */
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Threading.Channels;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Shared.DesktopUnity.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Voice.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Applies a renderer load result to the preview flags only when it carries a correlation whose
    /// lease generation matches the current owner, and the preview operation is still current with
    /// preview mode on; any other result is dropped.
    /// </summary>
    private void ApplyModelContextTerminal(RendererModelContextTerminalEvent terminal)
    {
        // Filled inside the lock but used after it, so the waiting motion starts without holding
        // _previewLifecycleGate.
        RendererOwnerLease? playWaitingOwner = null;
        long playWaitingLifecycleVersion = 0;
        lock (_previewLifecycleGate)
        {
            if (terminal.Correlation is not { } correlation ||
                _previewOwnerLease is not { } currentOwner ||
                currentOwner.Generation != correlation.OwnerLeaseGeneration ||
                !IsCurrentPreviewOperationUnsafe(
                    currentOwner,
                    _previewLifecycleVersion,
                    requirePreviewMode: true))
            {
                return;
            }

            _modelContextHost.TryApplyCurrentTerminal(
                terminal,
                () =>
                {
                    // Success lowers the summon cover, clears the failure flag and records the
                    // owner and version the waiting motion must still match.
                    if (terminal.Outcome == RendererLoadTerminalOutcome.AcceptedCurrentDesiredReady)
                    {
                        SetCharacterWizardSummonCoverRaised(false);
                        IsCharacterWizardVrmPreviewFailed = false;
                        IsCharacterWizardVrmPreviewActive = true;
                        playWaitingOwner = currentOwner;
                        playWaitingLifecycleVersion = _previewLifecycleVersion;
                    }
                    else if (terminal.Outcome is RendererLoadTerminalOutcome.DestroyedAfterPublicationAttempt
                        or RendererLoadTerminalOutcome.StaleDestroyedAfterPublicationAttempt
                        or RendererLoadTerminalOutcome.TransportFailure)
                    {
                        // Destroyed or transport-failed loads mark the preview failed and post a
                        // warning naming the desired model's file, or "VRM" when no file name is
                        // known.
                        SetCharacterWizardSummonCoverRaised(false);
                        IsCharacterWizardVrmPreviewActive = false;
                        IsCharacterWizardVrmPreviewFailed = true;
                        string? fileName =
                            _modelContextHost.GetSnapshot(CharacterRendererTarget.Wizard)
                                .DesiredModelContext?.LoadSpec.FileName;
                        SetStatus(
                            $"{(string.IsNullOrWhiteSpace(fileName) ? "VRM" : fileName)} のウィザード背景表示に失敗しました。",
                            NotificationType.Warning);
                    }
                });
        }

        // Only set by the success branch, so failed or ignored results start no motion.
        if (playWaitingOwner is { } waitingOwner)
        {
            PlayCharacterWizardWaitingMotionAsync(waitingOwner, playWaitingLifecycleVersion);
        }
    }

    /// <summary>
    /// Raises a change for CharacterWizardSummonCoverOpacity only when the stored value flips, so
    /// repeated calls with the same value stay silent.
    /// </summary>
    private void SetCharacterWizardSummonCoverRaised(bool value)
    {
        if (_isCharacterWizardSummonCoverRaised == value)
        {
            return;
        }

        _isCharacterWizardSummonCoverRaised = value;
        OnPropertyChanged(nameof(CharacterWizardSummonCoverOpacity));
    }

    /// <summary>
    /// Starts a short glow on the name engraving unless ReduceMotion is on; each call takes a new
    /// version so only the latest glow gets cleared.
    /// </summary>
    private void TriggerCharacterWizardNameEngravingGlow()
    {
        if (ReduceMotion)
        {
            return;
        }
        int version = Interlocked.Increment(ref _characterWizardNameEngravingGlowVersion);
        // Setting false before true forces a change notification even when the glow is already on,
        // restarting it.
        IsCharacterWizardNameEngravingGlowActive = false;
        IsCharacterWizardNameEngravingGlowActive = true;
        _ = ResetCharacterWizardNameEngravingGlowAsync(version);
    }

    /// <summary>
    /// Turns the glow off 300 ms later on the dispatcher, but only if no newer trigger has bumped
    /// the version; for example, triggers at 0 ms and 200 ms leave the glow on until about 500 ms.
    /// </summary>
    private async Task ResetCharacterWizardNameEngravingGlowAsync(int version)
    {
        try
        {
            // Cancellation through _shutdownToken ends the wait, and the exception is swallowed
            // below so the glow reset stays silent.
            await Task.Delay(TimeSpan.FromMilliseconds(300), _shutdownToken).ConfigureAwait(false);
            await DispatchAsync(() =>
            {
                if (version == Volatile.Read(ref _characterWizardNameEngravingGlowVersion))
                {
                    IsCharacterWizardNameEngravingGlowActive = false;
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Lists the screens that show the VRM preview; any screen not named here, such as Completed or
    /// Finished, gives false.
    /// </summary>
    private static bool ShouldShowCharacterWizardVrmPreview(CharacterWizardScreen screen)
    {
        return screen is CharacterWizardScreen.VrmSelection
            or CharacterWizardScreen.Start
            or CharacterWizardScreen.Presets
            or CharacterWizardScreen.ManualEntry
            or CharacterWizardScreen.Questions
            or CharacterWizardScreen.VoiceSelection
            or CharacterWizardScreen.Purpose
            or CharacterWizardScreen.WorkerEngineSelection
            or CharacterWizardScreen.Naming
            or CharacterWizardScreen.FewShotCalibration
            or CharacterWizardScreen.Birth;
    }

    /// <summary>
    /// Queues fixed window and camera values (300 by 300 at the origin, distance 2.2, target height
    /// 1.25) together with the draft's framing, and lighting resolved against the global lighting
    /// settings.
    /// </summary>
    private void QueueWizardDisplaySettings(
        RendererOwnerLease ownerLease,
        CharacterEditorDraftView draft)
    {
        var framing = draft.ToCameraFramingSettings();
        _renderer.QueueApplyDisplaySettings(ownerLease, new DisplaySettings
        {
            WindowPosition = new ScreenPoint { X = 0, Y = 0 },
            WindowSize = new ScreenSize { Width = 300, Height = 300 },
            CameraDistance = 2.2f,
            CameraTargetHeight = 1.25f,
            CameraFramingScale = framing.FramingScale,
            CameraOffsetX = framing.OffsetX,
            CameraOffsetY = framing.OffsetY,
            Lighting = draft.ToCharacterLightingSettings()
                .Resolve(ToGlobalLightingSettings())
        });
    }

    /// <summary>
    /// Pushes the overlay state only while a preview lease exists and the renderer still treats it
    /// as current, holding the gate for the whole check and queue.
    /// </summary>
    private void QueueCharacterWizardOverlayState()
    {
        lock (_previewLifecycleGate)
        {
            if (_previewOwnerLease is { } ownerLease &&
                _renderer.IsCurrentOwnerLease(ownerLease))
            {
                QueueCharacterWizardOverlayState(ownerLease);
            }
        }
    }

    private void QueueCharacterWizardOverlayState(RendererOwnerLease ownerLease)
    {
        // Read once so the screen name and the greeting choice agree on the same value.
        bool isBirthVisible = IsCharacterWizardBirthVisible;
        // The overlay is visible when either the naming or the birth preview is visible, and the
        // birth greeting text is sent only once the birth save has finished, otherwise an empty
        // string.
        _renderer.QueueSetWizardOverlay(
            ownerLease,
            visible: IsCharacterWizardNamingVrmPreviewVisible ||
                IsCharacterWizardBirthVrmPreviewVisible,
            screen: isBirthVisible ? "birth" : "naming",
            theme: IsDarkTheme ? "dark" : "light",
            name: CharacterWizardName,
            editable: CanEditCharacterWizardName,
            canComplete: CanCreateCharacterWizard,
            completing: IsCharacterWizardCompleting,
            generated: IsCharacterWizardGenerated,
            canFinish: CanEnterCharacterEditorDetails,
            birthGreeting: isBirthVisible && IsCharacterWizardBirthSaveSaved
                ? CharacterWizardBirthGreeting
                : string.Empty,
            canReplayGreeting: CanReplayCharacterWizardBirthGreeting,
            reducedMotion: ReduceMotion);
    }

    /// <summary>
    /// Locking wrapper around the unlocked check, always requiring preview mode.
    /// </summary>
    private bool IsCurrentPreviewOperation(RendererOwnerLease ownerLease, long lifecycleVersion)
    {
        lock (_previewLifecycleGate)
        {
            return IsCurrentPreviewOperationUnsafe(
                ownerLease,
                lifecycleVersion,
                requirePreviewMode: true);
        }
    }

    /// <summary>
    /// Snapshots the current lifecycle version and, if the preview is current and in preview mode,
    /// its lease; otherwise the lease is null.
    /// </summary>
    private WizardRendererOperation CaptureWizardRendererOperation()
    {
        lock (_previewLifecycleGate)
        {
            return new WizardRendererOperation(
                _previewOwnerLease is { } ownerLease &&
                IsCurrentPreviewOperationUnsafe(
                    ownerLease,
                    _previewLifecycleVersion,
                    requirePreviewMode: true)
                    ? ownerLease
                    : null,
                _previewLifecycleVersion);
        }
    }

    /// <summary>
    /// An operation captured without a lease counts as current regardless of version; one with a
    /// lease must still match both lease and version.
    /// </summary>
    private bool IsCurrentWizardRendererOperation(WizardRendererOperation operation)
    {
        return operation.OwnerLease is not { } ownerLease ||
            IsCurrentPreviewOperation(ownerLease, operation.LifecycleVersion);
    }

    /// <summary>
    /// Reads shared preview state without taking the gate, so each caller here holds
    /// _previewLifecycleGate; it is false after disposal, after any version bump, for a different
    /// lease, or when the renderer no longer treats the lease as current.
    /// </summary>
    private bool IsCurrentPreviewOperationUnsafe(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        bool requirePreviewMode = true)
    {
        return !_disposed &&
            _previewLifecycleVersion == lifecycleVersion &&
            _previewOwnerLease is { } currentOwner &&
            currentOwner == ownerLease &&
            (!requirePreviewMode || Session.IsCharacterWizardPreviewMode) &&
            _renderer.IsCurrentOwnerLease(ownerLease);
    }

    /// <summary>
    /// Closes the preview owner if the given lease and version are still current; closeVersion
    /// reports the version now in effect, the unchanged one on failure or the bumped one on
    /// success.
    /// </summary>
    private bool TryClosePreviewOperation(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        out long closeVersion)
    {
        lock (_previewLifecycleGate)
        {
            closeVersion = _previewLifecycleVersion;
            // Preview mode is not required here, so a preview whose mode has already been turned
            // off can still be closed.
            if (!IsCurrentPreviewOperationUnsafe(
                ownerLease,
                lifecycleVersion,
                requirePreviewMode: false))
            {
                return false;
            }

            // Bumping the version first makes any operation captured under the old version stale
            // before the renderer is told to close.
            closeVersion = ++_previewLifecycleVersion;
            _previewOwnerLease = null;
            _previewOwnerActivationCompleted = false;
            _characterWizardPreviewVrmPath = string.Empty;
            SetCharacterWizardSummonCoverRaised(false);
            // The callback turns session preview mode off as part of the renderer's page-leave
            // close.
            _renderer.CloseWizardOwnerForPageLeave(
                ownerLease,
                () => Session.IsCharacterWizardPreviewMode = false);
            return true;
        }
    }

    /// <summary>
    /// Copies a name typed in the overlay into the view model and the draft, ignoring events from a
    /// stale owner and edits while naming is hidden or not editable.
    /// </summary>
    private void OnWizardOverlayNameChanged(RendererOwnerLease ownerLease, string name)
    {
        if (!IsCurrentWizardOwnerEvent(ownerLease))
        {
            return;
        }
        if (!IsCharacterWizardNamingVisible || !CanEditCharacterWizardName)
        {
            return;
        }

        // Ordinal comparison means case or width differences count as changes; equal names leave
        // both targets untouched.
        if (!string.Equals(CharacterWizardName, name, StringComparison.Ordinal))
        {
            CharacterWizardName = name;
        }

        if (CharacterEditorDraft is { } draft &&
            !string.Equals(draft.DisplayName, name, StringComparison.Ordinal))
        {
            draft.DisplayName = name;
        }
    }

    /// <summary>
    /// Overlay commands are forwarded only for the current owner and only when the matching command
    /// can execute now.
    /// </summary>
    private void OnWizardOverlayCompleteRequested(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentWizardOwnerEvent(ownerLease))
        {
            return;
        }
        if (CompleteCharacterWizardCommand.CanExecute(null))
        {
            CompleteCharacterWizardCommand.Execute(null);
        }
    }

    private void OnWizardOverlayEnterDetailsRequested(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentWizardOwnerEvent(ownerLease))
        {
            return;
        }
        if (EnterCharacterEditorDetailsCommand.CanExecute(null))
        {
            EnterCharacterEditorDetailsCommand.Execute(null);
        }
    }

    private void OnWizardOverlayReplayGreetingRequested(RendererOwnerLease ownerLease)
    {
        if (!IsCurrentWizardOwnerEvent(ownerLease))
        {
            return;
        }
        if (ReplayCharacterWizardBirthGreetingCommand.CanExecute(null))
        {
            ReplayCharacterWizardBirthGreetingCommand.Execute(null);
        }
    }

    /// <summary>
    /// Unlike the preview-operation check, this ignores the lifecycle version and preview mode: an
    /// event counts as current while the lease is the active one and the renderer accepts it.
    /// </summary>
    private bool IsCurrentWizardOwnerEvent(RendererOwnerLease ownerLease)
    {
        lock (_previewLifecycleGate)
        {
            return !_disposed &&
                _previewOwnerLease is { } currentOwner &&
                currentOwner == ownerLease &&
                _renderer.IsCurrentOwnerLease(ownerLease);
        }
    }

    /// <summary>
    /// When the session swaps its draft, rebinds the draft listener first so later notifications
    /// come from the new draft, then refreshes dependent properties.
    /// </summary>
    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CharacterAuthoringSession.Draft))
        {
            ObserveDraft(Session.Draft);
            OnPropertyChanged(nameof(CharacterEditorDraft));
            OnPropertyChanged(nameof(CanReplayCharacterWizardBirthGreeting));
            OnCharacterWizardVrmChanged();
            UpdateCharacterWizardSummary();
        }
    }

    /// <summary>
    /// Moves the PropertyChanged subscription to the given draft, or drops it when null.
    /// </summary>
    private void ObserveDraft(CharacterEditorDraftView? draft)
    {
        // Compared before the field is overwritten; re-observing the same draft just resubscribes
        // once and leaves greeting playback alone.
        bool changedDraft = !ReferenceEquals(_observedDraft, draft);
        if (_observedDraft is not null)
        {
            _observedDraft.PropertyChanged -= OnDraftPropertyChanged;
        }

        _observedDraft = draft;
        if (_observedDraft is not null)
        {
            _observedDraft.PropertyChanged += OnDraftPropertyChanged;
        }

        if (changedDraft)
        {
            // A new draft bumps the greeting session version under its own gate and cancels
            // playback, so greeting work for the old draft no longer matches.
            lock (_characterWizardBirthGreetingCancellationGate)
            {
                _characterWizardBirthGreetingSessionVersion++;
            }
            CancelCharacterWizardBirthGreetingPlayback();
        }
    }

    private void OnDraftPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Voice changes invalidate the generated greeting audio before the dependent properties
        // below are refreshed.
        if (e.PropertyName is "VoicepacketId" or "MarketplaceVoice")
        {
            InvalidateCharacterWizardBirthGreetingAudio();
        }

        // Property names are matched as literal strings because they come from the draft's own
        // notifications.
        if (e.PropertyName is
            "VrmPath" or
            "PreviewImageSource" or
            "DisplayName" or
            "VoicepacketId" or
            "MarketplaceVoice")
        {
            OnPropertyChanged(nameof(CharacterEditorDraft));
            OnCharacterWizardVrmChanged();
            UpdateCharacterWizardSummary();
            OnPropertyChanged(nameof(CanReplayCharacterWizardBirthGreeting));
            QueueCharacterWizardOverlayState();
        }
    }

    /// <summary>
    /// Forwards four picker properties as changes of the three wizard properties derived from them.
    /// </summary>
    private void OnCharacterWizardVoicepacketPickerPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName is
            nameof(VoicepacketPickerViewModel.SelectedVoicepacketId) or
            nameof(VoicepacketPickerViewModel.IsListEmpty) or
            nameof(VoicepacketPickerViewModel.IsDefaultScope) or
            nameof(VoicepacketPickerViewModel.IsMineScope))
        {
            NotifyCharacterWizardVoicepacketPickerStateChanged();
        }
    }

    private void NotifyCharacterWizardVoicepacketPickerStateChanged()
    {
        OnPropertyChanged(nameof(IsCharacterWizardVoicepacketSelected));
        OnPropertyChanged(nameof(IsCharacterWizardVoicepacketEmptyVisible));
        OnPropertyChanged(nameof(CharacterWizardVoicepacketEmptyMessage));
    }

    /// <summary>
    /// Cancels completion and greeting playback on every call, then marks the view model disposed
    /// exactly once under the gate; a second call returns early and releases nothing.
    /// </summary>
    public void Dispose()
    {
        CancelCharacterWizardCompletion();
        CancelCharacterWizardBirthGreetingPlayback();
        bool releaseResources = false;
        try
        {
            lock (_previewLifecycleGate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                releaseResources = true;
                // The version bump and lease clear make any in-flight preview operation and
                // overlay event fail its currency check.
                _previewLifecycleVersion++;
                var ownerLease = _previewOwnerLease;
                _previewOwnerLease = null;
                _previewOwnerActivationCompleted = false;
                if (ownerLease is { } currentOwnerLease)
                {
                    _renderer.CloseWizardOwnerForPageLeave(
                        currentOwnerLease,
                        () => Session.IsCharacterWizardPreviewMode = false);
                }
            }
        }
        finally
        {
            // Runs after the lock is released and only for the call that set _disposed, detaching
            // timers, pickers and every renderer, model-host and session handler.
            if (releaseResources)
            {
                _officialVrmCoachTimer.Stop();
                _officialVrmCoachTimer.Tick -= OnOfficialVrmCoachTimerTick;
                if (_officialVrmModelCache is not null)
                {
                    _officialVrmModelCache.ProgressChanged -= OnOfficialVrmModelDownloadProgressChanged;
                }

                CharacterWizardVrmModelPicker.Dispose();
                CancelCharacterCardImageGeneration();
                _renderer.WizardOverlayNameChanged -= OnWizardOverlayNameChanged;
                _renderer.WizardOverlayCompleteRequested -= OnWizardOverlayCompleteRequested;
                _renderer.WizardOverlayEnterDetailsRequested -= OnWizardOverlayEnterDetailsRequested;
                _renderer.WizardOverlayReplayGreetingRequested -= OnWizardOverlayReplayGreetingRequested;
                _modelContextHost.TerminalObserved -= OnModelContextTerminalObserved;
                CharacterWizardVoicepacketPicker.PropertyChanged -= OnCharacterWizardVoicepacketPickerPropertyChanged;
                _session.PropertyChanged -= OnSessionPropertyChanged;
                // Passing null also unsubscribes from the last draft and bumps the greeting
                // session version.
                ObserveDraft(null);
            }
        }
    }

    /// <summary>
    /// Resets every question, visible or not, then recomputes the progress counters and glow.
    /// </summary>
    private void ClearCharacterWizardAnswers()
    {
        foreach (var question in CharacterWizardQuestions)
        {
            ClearCharacterWizardQuestionAnswer(question);
        }

        UpdateCharacterWizardStageFeedback();
    }

    /// <summary>
    /// Restores a question to the unanswered state; HasSliderSelection false makes a slider count
    /// as unanswered even though its value goes back to 3.
    /// </summary>
    private static void ClearCharacterWizardQuestionAnswer(CharacterWizardQuestionView question)
    {
        question.FreeText = string.Empty;
        question.OtherText = string.Empty;
        question.HasSliderSelection = false;
        question.IsCompleted = false;
        question.IsSkipped = false;
        question.SliderValue = 3;
        foreach (var option in question.Options)
        {
            option.IsSelected = false;
        }
    }

    /// <summary>
    /// Clears answers from startIndex to the end; a negative index is treated as 0 and an index
    /// past the end clears nothing.
    /// </summary>
    private static void ClearCharacterWizardAnswersFrom(
        IReadOnlyList<CharacterWizardQuestionView> visibleQuestions,
        int startIndex)
    {
        for (int i = Math.Max(0, startIndex); i < visibleQuestions.Count; i++)
        {
            ClearCharacterWizardQuestionAnswer(visibleQuestions[i]);
        }
    }

    /// <summary>
    /// Clears answers of questions hidden by their dependency, so a hidden branch keeps no stale
    /// selection.
    /// </summary>
    private void ClearHiddenCharacterWizardAnswers()
    {
        foreach (var question in CharacterWizardQuestions
            .Where(question => !IsCharacterWizardQuestionVisible(question)))
        {
            ClearCharacterWizardQuestionAnswer(question);
        }
    }

    /// <summary>
    /// Sets a question's answer by option value; an unknown question id is ignored.
    /// </summary>
    private void ApplyCharacterWizardAnswer(string questionId, string label, string value)
    {
        var question = CharacterWizardQuestions.FirstOrDefault(item => item.Id == questionId);
        if (question is null)
        {
            return;
        }

        // Every option whose value matches exactly is selected and all others are cleared.
        foreach (var option in question.Options)
        {
            option.IsSelected = string.Equals(option.Value, value, StringComparison.Ordinal);
        }

        // When no option matches, the first option is chosen, so a question with options always
        // ends with a selection.
        if (question.Options.All(option => !option.IsSelected) && question.Options.Count > 0)
        {
            question.Options[0].IsSelected = true;
        }

        // Questions without options store the label as free text.
        if (question.Options.Count == 0)
        {
            question.FreeText = label;
        }

        question.IsCompleted = true;
    }

    /// <summary>
    /// Clamps the current index into the visible questions and derives progress from it; for
    /// example index 2 of 5 visible gives 60 and "Section · 3 / 5".
    /// </summary>
    private void SetCurrentCharacterWizardQuestion()
    {
        CharacterWizardMultiConflictNotice = string.Empty;

        var visibleQuestions = GetVisibleCharacterWizardQuestions();
        // With no visible questions the selection and progress reset to empty values, and the
        // feedback update recomputes totals as "0 / 0".
        if (visibleQuestions.Count == 0)
        {
            SelectedCharacterWizardQuestion = null;
            CharacterWizardProgress = 0;
            CharacterWizardProgressText = string.Empty;
            CharacterWizardQuestionTotal = 0;
            CharacterWizardHeatProgressText = "0 / 0";
            UpdateCharacterWizardStageFeedback();
            return;
        }

        _characterWizardQuestionIndex = Math.Clamp(_characterWizardQuestionIndex, 0, visibleQuestions.Count - 1);
        SelectedCharacterWizardQuestion = visibleQuestions[_characterWizardQuestionIndex];
        CharacterWizardProgress = ((double)(_characterWizardQuestionIndex + 1) / visibleQuestions.Count) * 100;
        CharacterWizardProgressText = $"{SelectedCharacterWizardQuestion.Section} · {_characterWizardQuestionIndex + 1} / {visibleQuestions.Count}";
        UpdateCharacterWizardStageFeedback();
    }

    /// <summary>
    /// Evaluated fresh on each call because visibility depends on the answers currently selected.
    /// </summary>
    private IReadOnlyList<CharacterWizardQuestionView> GetVisibleCharacterWizardQuestions()
    {
        return CharacterWizardQuestions
            .Where(question => IsCharacterWizardQuestionVisible(question))
            .ToArray();
    }

    /// <summary>
    /// Counts completed visible questions and sets the glow level, which is forced to 3 on the
    /// Birth, Completed and Finished screens.
    /// </summary>
    private void UpdateCharacterWizardStageFeedback()
    {
        var visibleQuestions = GetVisibleCharacterWizardQuestions();
        int total = visibleQuestions.Count;
        int completed = visibleQuestions.Count(question => question.IsCompleted);
        CharacterWizardQuestionTotal = total;
        CharacterWizardCompletedQuestionCount = completed;
        CharacterWizardHeatProgressText = $"{completed} / {total}";
        CharacterWizardStageGlowLevel = CharacterWizardScreen is CharacterWizardScreen.Birth or
            CharacterWizardScreen.Completed or
            CharacterWizardScreen.Finished
            ? 3
            : ResolveCharacterWizardStageGlowLevel(completed, total);
    }

    /// <summary>
    /// Maps the completed share to a level: 1 of 3 (0.333) gives 1, 2 of 3 (0.667, just below 0.67)
    /// gives 2, 3 of 3 gives 3; no questions gives 1.
    /// </summary>
    private static int ResolveCharacterWizardStageGlowLevel(int completed, int total)
    {
        if (total <= 0)
        {
            return 1;
        }

        double ratio = (double)completed / total;
        if (ratio < 0.34)
        {
            return 1;
        }

        return ratio < 0.67 ? 2 : 3;
    }

    /// <summary>
    /// Marks the step for the current screen active and all earlier steps done; on Birth every step
    /// is done.
    /// </summary>
    private void UpdateWizardSteps()
    {
        // Naming moves to step 5 while completing, generated or moving to details, otherwise it
        // stays at 4; unlisted screens map to step 0.
        int activeIndex = CharacterWizardScreen switch
        {
            CharacterWizardScreen.VrmSelection => 0,
            CharacterWizardScreen.Start
                or CharacterWizardScreen.Presets
                or CharacterWizardScreen.Questions => 1,
            CharacterWizardScreen.VoiceSelection => 2,
            CharacterWizardScreen.Purpose
                or CharacterWizardScreen.WorkerEngineSelection => 3,
            CharacterWizardScreen.Naming =>
                IsCharacterWizardCompleting ||
                IsCharacterWizardGenerated ||
                IsCharacterWizardTransitioningToDetails
                    ? 5
                    : 4,
            CharacterWizardScreen.FewShotCalibration => 4,
            CharacterWizardScreen.Birth => 5,
            _ => 0
        };
        bool allDone = CharacterWizardScreen == CharacterWizardScreen.Birth;
        for (int i = 0; i < WizardSteps.Count; i++)
        {
            WizardSteps[i].IsActive = i == activeIndex;
            WizardSteps[i].IsDone = allDone || i < activeIndex;
        }
    }

    /// <summary>
    /// Answered means: a valid single choice, at least one multi choice, a touched slider, or
    /// non-blank free text; unknown kinds are never answered.
    /// </summary>
    private static bool IsCharacterWizardQuestionAnswered(CharacterWizardQuestionView question)
    {
        return question.Kind switch
        {
            CharacterWizardQuestionKind.Single => IsCharacterWizardSingleQuestionAnswered(question),
            CharacterWizardQuestionKind.Multi => question.Options.Any(option => option.IsSelected),
            CharacterWizardQuestionKind.Slider => question.HasSliderSelection,
            CharacterWizardQuestionKind.FreeText => !string.IsNullOrWhiteSpace(question.FreeText),
            _ => false
        };
    }

    /// <summary>
    /// Uses the first selected option; if it asks for extra text, OtherText must be non-blank.
    /// </summary>
    private static bool IsCharacterWizardSingleQuestionAnswered(CharacterWizardQuestionView question)
    {
        var selected = question.Options.FirstOrDefault(option => option.IsSelected);
        return selected is not null && (!selected.RequiresTextInput || !string.IsNullOrWhiteSpace(question.OtherText));
    }

    private bool IsCharacterWizardQuestionSkipped(string questionId)
    {
        return CharacterWizardQuestions.FirstOrDefault(question => question.Id == questionId)?.IsSkipped ?? false;
    }

    /// <summary>
    /// A question without a dependency is always visible; otherwise the first selected option of
    /// the parent must equal DependsOnValue exactly.
    /// </summary>
    private bool IsCharacterWizardQuestionVisible(CharacterWizardQuestionView question)
    {
        if (string.IsNullOrWhiteSpace(question.DependsOnQuestionId))
        {
            return true;
        }

        // A missing parent question or a parent with no selection hides the dependent question.
        var selected = FindSelectedWizardOption(question.DependsOnQuestionId);
        return selected is not null && string.Equals(selected.Value, question.DependsOnValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when the question id is unknown or none of its options is selected.
    /// </summary>
    private CharacterWizardOptionView? FindSelectedWizardOption(string questionId)
    {
        return CharacterWizardQuestions.FirstOrDefault(question => question.Id == questionId)?.Options
            .FirstOrDefault(option => option.IsSelected);
    }
}
