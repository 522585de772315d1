/*
 * Drives the character wizard's voice picker and its final generation flow. Voice previews fetch a
 * sample, normalize it, compute a lip-sync track and play it through the wizard's speech
 * coordinator. The voice list combines local voicepackets with installed marketplace releases when
 * a session exists. StartCharacterWizardFinalPreparation creates a completion context and starts
 * system-prompt and few-shot generation at the same time, storing the pending prompt task and a
 * local fallback. CompleteCharacterWizardAsync later consumes those fields, swaps the name
 * placeholder for the chosen name, merges few-shot examples and moves to the Birth screen. Every
 * await checks the shared _characterWizardCompletion context, so a superseded or cancelled run
 * stops without touching the UI.
 */
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LipSyncSharp;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Reloads using the picker's current selection rather than the draft's voice, so a retry keeps
    /// whatever the user already picked.
    /// </summary>
    [RelayCommand]
    private Task RetryLoadCharacterWizardVoicepacketsAsync()
        => LoadCharacterWizardVoicepacketOptionsAsync(CharacterWizardVoicepacketPicker.SelectedVoicepacketId);

    /// <summary>
    /// Stops without a status message when the item cannot be previewed, the sample is missing, or
    /// a newer renderer operation has started. Cancellation is swallowed silently, and any other
    /// failure shows its message.
    /// </summary>
    [RelayCommand]
    private async Task PreviewCharacterWizardVoicepacketAsync(VoicepacketPickerItemView? item)
    {
        // The pattern needs a non-null item, CanPreview true and an Id holding a Guid; anything
        // else is a silent no-op.
        if (item is not { CanPreview: true, Id: Guid voicepacketId })
        {
            return;
        }

        // Captured before the await so the check after the download can tell whether another
        // renderer operation started meanwhile; its owner lease is what playback runs under.
        var rendererOperation = CaptureWizardRendererOperation();
        try
        {
            var audio = await _voicepacketPickerService.GetSampleAudioAsync(voicepacketId, _shutdownToken)
                .ConfigureAwait(false);
            if (audio is null)
            {
                return;
            }
            // Without this check, a slow download could start playing over a preview or renderer
            // action that began later.
            if (!IsCurrentWizardRendererOperation(rendererOperation))
            {
                return;
            }

            var wavBytes = SpeechPlaybackCoordinator.NormalizeWavForPlayback(audio, false);
            // May be null when lip-sync computation fails; playback still goes ahead without mouth
            // movement.
            var lipSyncTrack = CreateCharacterWizardLipSyncTrack(wavBytes);
            await _wizardSpeechPlaybackCoordinator.PlayAsync(
                rendererOperation.OwnerLease,
                $"wizard-voice-{Guid.NewGuid():N}",
                wavBytes,
                lipSyncTrack,
                expressionName: null,
                SpeechPlaybackCoordinator.DefaultTiming,
                _shutdownToken).ConfigureAwait(false);
            // Reached only after PlayAsync has finished awaiting, so success is reported after
            // playback rather than at its start.
            SetStatus(item.Name + " を試聴しました。", NotificationType.Success);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Non-cancellation failures, including a failing PlayAsync, show the exception text in
            // the status bar.
            SetStatus("ボイス試聴に失敗しました: " + exception.Message, NotificationType.Error);
        }
    }

    /// <summary>
    /// Rebuilds the worker provider options from scratch on each call and probes every runtime
    /// provider synchronously, so availability reflects the moment of the refresh.
    /// </summary>
    private void RefreshCharacterWizardAgentAvailability()
    {
        CharacterWizardWorkerProviderOptions.Clear();
        foreach (var provider in _agent.RuntimeProviders)
        {
            var probe = provider.AvailabilityProbe();
            CharacterWizardWorkerProviderOptions.Add(new CharacterWizardWorkerProviderOptionView(
                provider.Id,
                provider.DisplayName,
                provider.Description ?? $"{provider.DisplayName}で作業を実行します。",
                probe.IsAvailable,
                probe.IsAvailable ? "検出済み" : "見つかりません",
                provider.InstallationHelp));
        }
        // These properties are computed from the option list and are not notified by it, so they
        // are raised by hand after the rebuild.
        OnPropertyChanged(nameof(IsCharacterWizardWorkAssistantSelectable));
        OnPropertyChanged(nameof(IsCharacterWizardWorkAssistantUnavailableVisible));
        OnPropertyChanged(nameof(IsCharacterWizardRuntimeProviderChipVisible));
        OnPropertyChanged(nameof(CharacterWizardRuntimeProviderChipText));
    }

    /// <summary>
    /// Opens the picker with the draft's name and voice when a draft exists, otherwise with the
    /// typed wizard name and no selection. includeUnsetOption lets the user choose no voice.
    /// </summary>
    private void EnterCharacterWizardVoiceSelection()
    {
        var draft = CharacterEditorDraft;
        CharacterWizardVoicepacketPicker.Open(
            draft?.DisplayName ?? CharacterWizardName,
            draft?.VoicepacketId,
            includeUnsetOption: true,
            draft?.MarketplaceVoice);
        // Fire-and-forget; the load method catches its own failures and reports them through the
        // picker and the status bar.
        _ = LoadCharacterWizardVoicepacketOptionsAsync(draft?.VoicepacketId);
    }

    /// <summary>
    /// Puts the picker into its loading state, lists local voicepackets, optionally appends
    /// marketplace voices, then hands the list and the preferred selection to the picker. Picker
    /// calls go through DispatchAsync because ConfigureAwait(false) can leave the continuations off
    /// the original context.
    /// </summary>
    private async Task LoadCharacterWizardVoicepacketOptionsAsync(Guid? selectedVoicepacketId)
    {
        await DispatchAsync(() => CharacterWizardVoicepacketPicker.BeginLoad()).ConfigureAwait(false);
        try
        {
            // Materialized into a List so marketplace entries can be appended to it.
            var voicepackets = (await _voicepacketPickerService.ListAsync(_shutdownToken).ConfigureAwait(false))
                .ToList();
            if (_marketplaceUiEnabled && _marketplaceDownloads is not null)
            {
                // Attach installed marketplace voices without logging the user
                // into the desktop character wizard.
                var session = await _voicepacketAuth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
                // With no valid session, the picker shows only the local list and no error is
                // raised.
                if (session is not null)
                {
                    var installed = await _marketplaceDownloads
                        .ListInstalledReleasesAsync(session.User.Id, _shutdownToken).ConfigureAwait(false);
                    // Flattens every voicepacket of every installed release into the list; nothing
                    // here removes entries that duplicate local ones.
                    voicepackets.AddRange(installed.SelectMany(release => release.Voicepackets));
                }
            }
            await DispatchAsync(() => CharacterWizardVoicepacketPicker.ApplyLoaded(voicepackets, selectedVoicepacketId))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // A failure moves the picker into its error state and also raises an error
            // notification.
            await DispatchAsync(() => CharacterWizardVoicepacketPicker.FailLoad(exception.Message))
                .ConfigureAwait(false);
            SetStatus("ウィザード用ボイス一覧の取得に失敗しました: " + exception.Message, NotificationType.Error);
        }
    }

    /// <summary>
    /// Does nothing without a draft. Otherwise it replaces any previous completion run, resets the
    /// generation and few-shot UI state, and shows the calibration screen. It then starts both AI
    /// requests, using the name placeholder because the user has not named the character yet.
    /// </summary>
    private void StartCharacterWizardFinalPreparation()
    {
        if (CharacterEditorDraft is null)
        {
            return;
        }

        // Cancelling the previous run first makes its pending continuations see themselves as
        // stale and stop before touching the new state.
        CancelCharacterWizardCompletion();
        // Linked to the shutdown token, so closing the app also cancels this run. The source is
        // disposed in CompleteCharacterWizardAsync's finally block.
        var completionCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
        var completion = new CharacterWizardCompletionContext(
            completionCancellation,
            completionCancellation.Token);
        // From here on, only continuations holding this exact context pass
        // IsCurrentCharacterWizardCompletion.
        _characterWizardCompletion = completion;
        // Start time for the generation-duration analytics reported at completion or failure.
        _characterWizardGenerationStartedAt = DateTimeOffset.UtcNow;
        IsCharacterWizardGenerated = false;
        IsCharacterWizardTransitioningToDetails = false;
        IsCharacterEditorDetailsEntering = false;
        IsCharacterWizardCompleting = false;
        IsCharacterWizardFewShotLoading = true;
        IsCharacterWizardFewShotFinishing = false;
        IsCharacterWizardSystemPromptReady = false;
        CharacterWizardFewShotQuestions.Clear();
        SelectedCharacterWizardFewShotQuestion = null;
        CharacterWizardFewShotCustomReply = string.Empty;
        // Clears the user's earlier choices so MergeCharacterWizardFewShotExamples does not reuse
        // answers from a previous run.
        Array.Clear(_characterWizardSelectedFewShotExamples);
        _characterWizardFewShotQuestionIndex = 0;
        CharacterWizardScreen = CharacterWizardScreen.FewShotCalibration;
        // The fallback prompt, greeting and examples are built locally with the placeholder name;
        // they are expanded only when the real name is known at completion.
        var fallbackFewShotExamples = BuildCharacterWizardFewShotExamples();
        var fallback = new CharacterPromptBuilderResult(
            BuildCharacterWizardPrompt(CharacterWizardNamePlaceholder),
            fallbackFewShotExamples,
            BuildCharacterWizardGreeting(CharacterWizardNamePlaceholder));
        var promptBuilderInput = BuildCharacterWizardPromptBuilderInput(
            CharacterWizardNamePlaceholder);
        // Both generation tasks start here without being awaited, so they run concurrently while
        // the user answers the calibration questions.
        var systemPromptTask = GenerateCharacterWizardSystemPromptWithTimeoutAsync(
            CharacterWizardNamePlaceholder,
            promptBuilderInput,
            fallback.SystemPrompt,
            fallback.Greeting,
            fallback.FewShotExamples,
            completion.CancellationToken);
        var fewShotQuestionTask = GenerateCharacterWizardFewShotQuestionsWithTimeoutAsync(
            CharacterWizardNamePlaceholder,
            promptBuilderInput,
            completion.CancellationToken);
        _characterWizardPendingFallback = fallback;
        // This wrapper turns timeouts, quota errors and failures into a fallback outcome, so the
        // completion step only sees a stale-run cancellation from it.
        _characterWizardPendingSystemPromptTask = CompleteCharacterWizardSystemPromptGenerationAsync(
            systemPromptTask,
            fallback,
            completion);
        // Discarded task: it drives the calibration questions and then switches to the Naming
        // screen on its own.
        _ = CompleteCharacterWizardFewShotCalibrationAndMoveToNamingAsync(
            fewShotQuestionTask,
            completion);
    }

    /// <summary>
    /// Once calibration ends, normally or through a fallback path, it pre-fills the name from the
    /// draft when that is non-empty and opens the Naming screen. Cancellation of a stale or
    /// cancelled run is swallowed.
    /// </summary>
    private async Task CompleteCharacterWizardFewShotCalibrationAndMoveToNamingAsync(
        Task<IReadOnlyList<CharacterFewShotCalibrationQuestion>> fewShotQuestionTask,
        CharacterWizardCompletionContext completion)
    {
        try
        {
            // Awaited without ConfigureAwait(false), so the property updates below resume on the
            // captured synchronization context.
            await CompleteCharacterWizardFewShotCalibrationAsync(fewShotQuestionTask, completion);
            ThrowIfCharacterWizardCompletionIsStale(completion);
            var draftName = CharacterEditorDraft?.DisplayName;
            CharacterWizardName = !string.IsNullOrEmpty(draftName)
                ? draftName
                : CharacterWizardName;
            IsCharacterWizardFewShotFinishing = false;
            CharacterWizardScreen = CharacterWizardScreen.Naming;
        }
        catch (OperationCanceledException)
            when (!IsCurrentCharacterWizardCompletion(completion))
        {
        }
    }

    /// <summary>
    /// Computes mouth shapes at 60 frames per second. Any exception yields null, so a bad WAV only
    /// costs the lip sync and not the preview.
    /// </summary>
    private static LipSyncTrack? CreateCharacterWizardLipSyncTrack(byte[] normalizedWav)
    {
        try
        {
            return LipSyncTrackComputer.ComputeFromWavBytes(
                normalizedWav,
                new LipSyncComputeOptions { Fps = 60 });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The guard repeats the CanExecute check because the method can also be reached without the
    /// command's own gate.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateCharacterWizard))]
    private async Task CompleteCharacterWizardAsync()
    {
        if (!CanCreateCharacterWizard)
        {
            return;
        }

        var draft = CharacterEditorDraft;
        if (draft is null)
        {
            return;
        }

        var completion = _characterWizardCompletion;
        var promptCompletionTask = _characterWizardPendingSystemPromptTask;
        var fallback = _characterWizardPendingFallback;
        // If preparation never ran or was already consumed, this restarts it instead of
        // completing; the user has to trigger completion again afterwards.
        if (completion is null || promptCompletionTask is null || fallback is null)
        {
            StartCharacterWizardFinalPreparation();
            return;
        }

        TriggerCharacterWizardNameEngravingGlow();
        IsCharacterWizardGenerated = false;
        IsCharacterWizardTransitioningToDetails = false;
        IsCharacterEditorDetailsEntering = false;
        IsCharacterWizardCompleting = true;
        var generationAnalyticsRecorded = false;

        try
        {
            // Returns control to the caller before the heavier work, so the completing state set
            // above is seen first.
            await Task.Yield();
            ThrowIfCharacterWizardCompletionIsStale(completion);
            // The trimmed name is written back to the input and to the draft, so both show the
            // same value.
            var name = CharacterWizardName.Trim();
            CharacterWizardName = name;
            draft.DisplayName = name;
            draft.Description = BuildCharacterWizardDescription();
            var hasPreviewImage = !string.IsNullOrWhiteSpace(draft.PreviewImagePath);
            // Card image startup begins before the prompt task is awaited, so the two overlap. The
            // startup yields an inner task that may be null when no image is to be generated.
            var cardImageStartupTask = StartCharacterWizardCardImageGenerationAsync(
                name,
                hasPreviewImage,
                completion.CancellationToken);
            // The wrapper task resolves to a fallback outcome on timeout or failure; only
            // stale-run cancellation escapes it.
            var systemPromptOutcome = await promptCompletionTask;
            ThrowIfCharacterWizardCompletionIsStale(completion);
            // Throws InvalidOperationException if a placeholder survives expansion; the catch
            // below then records Failed analytics and rethrows.
            var generated = FinalizeCharacterWizardGeneratedContent(
                systemPromptOutcome.Generated,
                fallback,
                name);
            var generationResult = systemPromptOutcome.GenerationResult;
            // WaitAsync lets cancellation end the wait even if the image startup itself ignores
            // the token.
            var cardImageTask = await cardImageStartupTask.WaitAsync(completion.CancellationToken);
            ThrowIfCharacterWizardCompletionIsStale(completion);

            draft.PromptText = generated.SystemPrompt;
            // Finalized again because fallback examples and the user's chosen examples still carry
            // the raw placeholder; only the generated ones were expanded above.
            draft.SetFewShotExamples(FinalizeCharacterWizardFewShotExamples(
                MergeCharacterWizardFewShotExamples(generated.FewShotExamples, fallback.FewShotExamples),
                name));
            CharacterWizardBirthGreeting = generated.Greeting;
            RaiseCharacterCreationGenerationCompleted(new CharacterCreationGenerationAnalytics(
                CurrentCharacterCreationRoute,
                generationResult,
                DateTimeOffset.UtcNow - _characterWizardGenerationStartedAt));
            // Marks analytics as sent so the failure handler below does not report a second result
            // for the same run.
            generationAnalyticsRecorded = true;
            if (cardImageTask is not null)
            {
                if (!cardImageTask.IsCompleted)
                {
                    // The status appears only when the image is still pending, signalling that the
                    // wait below may take a while.
                    SetStatus("カード画像を生成しています。", NotificationType.Information);
                }

                await ApplyCharacterWizardCardImageIfAvailableAsync(
                    draft,
                    cardImageTask,
                    completion.CancellationToken);
                ThrowIfCharacterWizardCompletionIsStale(completion);
            }
            IsCharacterWizardGenerated = true;
            IsCharacterWizardCompleting = false;
            CharacterWizardScreen = CharacterWizardScreen.Birth;
            SetStatus(name + " をライブラリへ保存しています。", NotificationType.Information);
            // Saving is fire-and-forget; the Birth screen is already showing when it starts.
            _ = SaveCharacterWizardBirthAsync();
        }
        catch (OperationCanceledException)
            when (!IsCurrentCharacterWizardCompletion(completion))
        {
            // Stale or cancelled runs end silently, without analytics or UI changes.
            return;
        }
        catch (Exception exception)
            when (exception is not OperationCanceledException)
        {
            // A failure after analytics were sent is not reported again; in either case the
            // exception is rethrown to the command.
            if (!generationAnalyticsRecorded)
            {
                RaiseCharacterCreationGenerationCompleted(new CharacterCreationGenerationAnalytics(
                    CurrentCharacterCreationRoute,
                    CharacterCreationGenerationResult.Failed,
                    DateTimeOffset.UtcNow - _characterWizardGenerationStartedAt));
            }
            throw;
        }
        finally
        {
            // Shared fields are cleared only if this run is still the current one, so a newer
            // preparation started meanwhile keeps its pending task and fallback.
            if (ReferenceEquals(_characterWizardCompletion, completion))
            {
                _characterWizardCompletion = null;
                _characterWizardPendingSystemPromptTask = null;
                _characterWizardPendingFallback = null;
                IsCharacterWizardCompleting = false;
            }
            // The context's token source is disposed on every exit path once this point is
            // reached.
            completion.Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Expands the fallback first, then uses each fallback text wherever a generated text still
    /// contains a placeholder after replacement. If anything still matches after that (for example,
    /// when characterName itself matches the pattern), it throws rather than keep a raw
    /// placeholder.
    /// </summary>
    private static CharacterPromptBuilderResult FinalizeCharacterWizardGeneratedContent(
        CharacterPromptBuilderResult generated,
        CharacterPromptBuilderResult fallback,
        string characterName)
    {
        var fallbackPrompt = ReplaceCharacterWizardNamePlaceholder(
            fallback.SystemPrompt,
            characterName);
        var fallbackGreeting = ReplaceCharacterWizardNamePlaceholder(
            fallback.Greeting,
            characterName);
        var finalized = new CharacterPromptBuilderResult(
            FinalizeCharacterWizardText(generated.SystemPrompt, fallbackPrompt, characterName),
            FinalizeCharacterWizardFewShotExamples(generated.FewShotExamples, characterName),
            FinalizeCharacterWizardText(generated.Greeting, fallbackGreeting, characterName));
        if (ContainsCharacterWizardNamePlaceholder(finalized))
        {
            throw new InvalidOperationException(
                "キャラクター名の予約済みplaceholderを展開できませんでした。");
        }

        return finalized;
    }

    /// <summary>
    /// Examples that still contain a placeholder after replacement are dropped rather than
    /// replaced, so the result can be shorter than the input.
    /// </summary>
    private static IReadOnlyList<CharacterFewShotExample> FinalizeCharacterWizardFewShotExamples(
        IReadOnlyList<CharacterFewShotExample> examples,
        string characterName)
    {
        return examples
            .Select(example => new CharacterFewShotExample(
                ReplaceCharacterWizardNamePlaceholder(example.UserText, characterName),
                ReplaceCharacterWizardNamePlaceholder(example.AssistantText, characterName)))
            .Where(example =>
                !ContainsCharacterWizardNamePlaceholder(example.UserText)
                && !ContainsCharacterWizardNamePlaceholder(example.AssistantText))
            .ToArray();
    }

    private static string FinalizeCharacterWizardText(
        string value,
        string fallback,
        string characterName)
    {
        // Example: a generated greeting whose placeholder expands cleanly is kept; if a match
        // remains after expansion, the already-expanded fallback is returned instead.
        var replaced = ReplaceCharacterWizardNamePlaceholder(value, characterName);
        return ContainsCharacterWizardNamePlaceholder(replaced) ? fallback : replaced;
    }

    private static string ReplaceCharacterWizardNamePlaceholder(string value, string characterName)
    {
        // A match evaluator inserts the name literally, so characters such as "$" in a name are
        // not treated as substitution tokens.
        return CharacterWizardNamePlaceholderPattern.Replace(
            value,
            _ => characterName);
    }

    private static bool ContainsCharacterWizardNamePlaceholder(string value)
    {
        return CharacterWizardNamePlaceholderPattern.IsMatch(value);
    }

    private static bool ContainsCharacterWizardNamePlaceholder(CharacterPromptBuilderResult result)
    {
        return ContainsCharacterWizardNamePlaceholder(result.SystemPrompt)
            || ContainsCharacterWizardNamePlaceholder(result.Greeting)
            || result.FewShotExamples.Any(example =>
                ContainsCharacterWizardNamePlaceholder(example.UserText)
                || ContainsCharacterWizardNamePlaceholder(example.AssistantText));
    }

    /// <summary>
    /// Maps the prompt task's result to an outcome and an analytics category: Success, Timeout for
    /// the timeout, and Fallback for quota, interruption or any other error. Each fallback path
    /// shows a warning. A stale run rethrows cancellation instead of returning.
    /// </summary>
    private async Task<CharacterWizardSystemPromptGenerationOutcome> CompleteCharacterWizardSystemPromptGenerationAsync(
        Task<CharacterPromptBuilderResult> systemPromptTask,
        CharacterPromptBuilderResult fallback,
        CharacterWizardCompletionContext completion)
    {
        try
        {
            var generated = await systemPromptTask;
            ThrowIfCharacterWizardCompletionIsStale(completion);
            return new CharacterWizardSystemPromptGenerationOutcome(
                generated,
                CharacterCreationGenerationResult.Success);
        }
        catch (TimeoutException)
        {
            ThrowIfCharacterWizardCompletionIsStale(completion);
            var outcome = new CharacterWizardSystemPromptGenerationOutcome(
                fallback,
                CharacterCreationGenerationResult.Timeout);
            SetStatus(
                "System Prompt生成は時間切れのためローカル案を使用しました。",
                NotificationType.Warning);
            return outcome;
        }
        catch (DesktopCharacterAiQuotaException quotaException)
        {
            ThrowIfCharacterWizardCompletionIsStale(completion);
            var outcome = new CharacterWizardSystemPromptGenerationOutcome(
                fallback,
                CharacterCreationGenerationResult.Fallback);
            SetStatus(
                quotaException.Message + " ローカル案でキャラクターを作成します。",
                NotificationType.Warning);
            return outcome;
        }
        catch (OperationCanceledException)
            when (IsCurrentCharacterWizardCompletion(completion))
        {
            var outcome = new CharacterWizardSystemPromptGenerationOutcome(
                fallback,
                CharacterCreationGenerationResult.Fallback);
            SetStatus(
                "System Prompt生成が中断されたためローカル案を使用しました。",
                NotificationType.Warning);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
            when (exception is not OperationCanceledException)
        {
            ThrowIfCharacterWizardCompletionIsStale(completion);
            var outcome = new CharacterWizardSystemPromptGenerationOutcome(
                fallback,
                CharacterCreationGenerationResult.Fallback);
            SetStatus(
                "System Prompt生成はローカル案にフォールバックしました。",
                NotificationType.Warning);
            return outcome;
        }
        finally
        {
            if (IsCurrentCharacterWizardCompletion(completion))
            {
                // Ready is set on every outcome of the current run, success or fallback, so the UI
                // stops waiting for the prompt.
                IsCharacterWizardSystemPromptReady = true;
            }
        }
    }

    /// <summary>
    /// Shows the generated questions and waits until other code completes the selection source
    /// stored in _characterWizardFewShotSelectionCompletion. Timeout, quota or failure end
    /// calibration through the finishing state instead, so the caller still moves on to naming.
    /// </summary>
    private async Task CompleteCharacterWizardFewShotCalibrationAsync(
        Task<IReadOnlyList<CharacterFewShotCalibrationQuestion>> fewShotQuestionTask,
        CharacterWizardCompletionContext completion)
    {
        TaskCompletionSource<bool>? selectionCompletion = null;
        try
        {
            var questions = await fewShotQuestionTask;
            ThrowIfCharacterWizardCompletionIsStale(completion);
            foreach (var question in questions)
            {
                CharacterWizardFewShotQuestions.Add(question);
            }

            selectionCompletion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _characterWizardFewShotSelectionCompletion = selectionCompletion;
            // An empty question list makes this indexer throw; the general catch below turns that
            // into the failure warning.
            SelectedCharacterWizardFewShotQuestion = CharacterWizardFewShotQuestions[0];
            CharacterWizardFewShotCustomReply = string.Empty;
            IsCharacterWizardFewShotLoading = false;
            OnPropertyChanged(nameof(CharacterWizardFewShotProgressText));

            // WaitAsync with the run's token ends the wait on cancellation even if the selection
            // source is never completed.
            await selectionCompletion.Task.WaitAsync(completion.CancellationToken);
            ThrowIfCharacterWizardCompletionIsStale(completion);
        }
        catch (TimeoutException)
        {
            ThrowIfCharacterWizardCompletionIsStale(completion);
            IsCharacterWizardFewShotLoading = false;
            IsCharacterWizardFewShotFinishing = true;
            SetStatus(
                "話し方の候補生成は時間切れのため、生成済みの会話例を使用します。",
                NotificationType.Warning);
        }
        catch (DesktopCharacterAiQuotaException)
        {
            ThrowIfCharacterWizardCompletionIsStale(completion);
            IsCharacterWizardFewShotLoading = false;
            IsCharacterWizardFewShotFinishing = true;
        }
        catch (OperationCanceledException)
            when (IsCurrentCharacterWizardCompletion(completion))
        {
            IsCharacterWizardFewShotLoading = false;
            IsCharacterWizardFewShotFinishing = true;
            SetStatus(
                "話し方の候補生成が中断されたため、生成済みの会話例を使用します。",
                NotificationType.Warning);
        }
        catch (Exception exception)
            when (exception is not OperationCanceledException)
        {
            ThrowIfCharacterWizardCompletionIsStale(completion);
            IsCharacterWizardFewShotLoading = false;
            IsCharacterWizardFewShotFinishing = true;
            SetStatus(
                "話し方の候補生成に失敗したため、生成済みの会話例を使用します。",
                NotificationType.Warning);
        }
        finally
        {
            // The field is cleared only if it still holds this run's source, so a newer run's
            // source is left alone.
            if (selectionCompletion is not null
                && ReferenceEquals(_characterWizardFewShotSelectionCompletion, selectionCompletion))
            {
                _characterWizardFewShotSelectionCompletion = null;
            }
        }
    }

    private bool IsCurrentCharacterWizardCompletion(CharacterWizardCompletionContext completion)
    {
        // A run counts as current only if it is still the stored context and its token has not
        // been cancelled; either condition alone marks it stale.
        return ReferenceEquals(_characterWizardCompletion, completion) && !completion.CancellationToken.IsCancellationRequested;
    }

    private void ThrowIfCharacterWizardCompletionIsStale(CharacterWizardCompletionContext completion)
    {
        if (!IsCurrentCharacterWizardCompletion(completion))
        {
            // The exception carries the run's token, and the catch filters elsewhere recognise it
            // as a stale-run abort through IsCurrentCharacterWizardCompletion.
            throw new OperationCanceledException(
                "以前のキャラクター生成処理は破棄されました。",
                completion.CancellationToken);
        }
    }

    private async Task<CharacterPromptBuilderResult> GenerateCharacterWizardSystemPromptWithTimeoutAsync(
        string name,
        string promptBuilderInput,
        string fallbackPrompt,
        string fallbackGreeting,
        IReadOnlyList<CharacterFewShotExample> fallbackFewShotExamples,
        CancellationToken cancellationToken)
    {
        // The linked source adds a timer on top of the caller's token. WaitAsync ends the wait at
        // the deadline even if the agent call ignores the token.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(CharacterWizardSystemPromptGenerationTimeout);
        try
        {
            return await _agent.GenerateCharacterSystemPromptWithSimulationPolishAsync(
                    name,
                    promptBuilderInput,
                    fallbackPrompt,
                    fallbackGreeting,
                    fallbackFewShotExamples,
                    timeoutCancellation.Token)
                .WaitAsync(timeoutCancellation.Token);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested && timeoutCancellation.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"System Prompt生成が{CharacterWizardSystemPromptGenerationTimeout.TotalSeconds:0}秒以内に完了しませんでした。");
        }
    }

    private async Task<IReadOnlyList<CharacterFewShotCalibrationQuestion>>
        GenerateCharacterWizardFewShotQuestionsWithTimeoutAsync(
            string name,
            string promptBuilderInput,
            CancellationToken cancellationToken)
    {
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(CharacterWizardFewShotQuestionGenerationTimeout);
        try
        {
            // Two attempts share one timeout budget. A validation failure on the first attempt
            // retries, while one on the second attempt propagates to the caller.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    return await _agent.GenerateCharacterFewShotQuestionChoicesAsync(
                            name,
                            promptBuilderInput,
                            timeoutCancellation.Token)
                        .WaitAsync(timeoutCancellation.Token);
                }
                catch (CharacterFewShotCalibrationValidationException)
                    when (attempt == 1 && !timeoutCancellation.IsCancellationRequested)
                {
                }
            }
            throw new InvalidOperationException("話し方の候補生成を完了できませんでした。");
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested && timeoutCancellation.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"話し方の候補生成が{CharacterWizardFewShotQuestionGenerationTimeout.TotalSeconds:0}秒以内に完了しませんでした。");
        }
    }

    private IReadOnlyList<CharacterFewShotExample> MergeCharacterWizardFewShotExamples(
        IReadOnlyList<CharacterFewShotExample> generatedExamples,
        IReadOnlyList<CharacterFewShotExample> fallbackExamples)
    {
        // Fills up to five slots; for each slot the user's chosen example wins, then the generated
        // one, then the fallback, and a slot with none is skipped. Example: chosen [A, null, null,
        // null, null], generated [g0, g1], fallback [f0..f4] gives A, g1, f2, f3, f4.
        var examples = new List<CharacterFewShotExample>(5);
        for (var index = 0; index < 5; index++)
        {
            var example = _characterWizardSelectedFewShotExamples[index]
                ?? (index < generatedExamples.Count ? generatedExamples[index] : null)
                ?? (index < fallbackExamples.Count ? fallbackExamples[index] : null);
            if (example is not null)
            {
                examples.Add(example);
            }
        }
        return examples;
    }

    [RelayCommand]
    private void SelectCharacterWizardFewShotChoice(CharacterFewShotQuestionChoice? choice)
    {
        var question = SelectedCharacterWizardFewShotQuestion;
        if (question is null || choice is null)
        {
            return;
        }

        // Stores the answer in the slot for the current question, pairing the question's user text
        // with the chosen reply, before moving to the next question.
        _characterWizardSelectedFewShotExamples[_characterWizardFewShotQuestionIndex] =
            new CharacterFewShotExample(question.UserText, choice.AssistantText);
        AdvanceCharacterWizardFewShotQuestion();
    }
}
