/*
 * Carries out the user's operations on the daemon: saving the character's system prompt, building
 * prompts and synthesizing speech, managing work chats, controlling the worker runtime, answering
 * approvals, routing audio devices, and retrying work-chat submissions. Nearly every public
 * operation opens a user-session operation scope first and uses that scope's token instead of the
 * caller's for the rest of the call. The operations read and change shared daemon state, such as
 * the selected character, the active work conversation, the worker thread and turn ids, and the
 * pending approvals. Most of them end by refreshing the work-chat snapshot, setting a status, or
 * emitting a snapshot. Runtime start and disable run one at a time under _workerControlGate. Audio
 * routing takes four gates in a fixed order.
 */
using LipSyncSharp;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    public Task SetSelectedCharacterAsync(string characterId, CancellationToken cancellationToken)
        => SelectCharacterAsync(characterId, cancellationToken);

    public async Task SetCharacterSystemPromptAsync(string prompt, CancellationToken cancellationToken)
    {
        // The scope is disposed when the method returns, and every later call here uses its token
        // rather than the caller's token.
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        var library = await _characterLibraryStore
            .SavePromptAsync(_selectedCharacter.Id, prompt, operationCancellation.Token)
            .ConfigureAwait(false);
        // Checked after the save returns. A cancellation requested during the save leaves
        // _characterLibrary and the selected profile unchanged, even though the store has already
        // written the prompt.
        operationCancellation.Token.ThrowIfCancellationRequested();
        // The returned library replaces the cached one before the selected profile is read from
        // it, so the two stay consistent.
        _characterLibrary = library;
        SetSelectedCharacterProfile(library.SelectedCharacter);
        SetStatus("キャラクターのSystem Promptを保存しました。");
    }

    public Task<CharacterPromptBuilderResult> GenerateCharacterSystemPromptWithSimulationPolishAsync(
        string characterName,
        string wizardInput,
        string fallbackPrompt,
        string fallbackGreeting,
        IReadOnlyList<CharacterFewShotExample> fallbackFewShotExamples,
        CancellationToken cancellationToken)
        => _promptBuilderService.GenerateSystemPromptWithSimulationPolishAsync(
            characterName,
            wizardInput,
            fallbackPrompt,
            fallbackGreeting,
            fallbackFewShotExamples,
            cancellationToken);

    public Task<IReadOnlyList<CharacterFewShotCalibrationQuestion>> GenerateCharacterFewShotQuestionChoicesAsync(
        string characterName,
        string wizardInput,
        CancellationToken cancellationToken)
        => _promptBuilderService.GenerateFewShotQuestionChoicesAsync(characterName, wizardInput, cancellationToken);

    /// <summary>
    /// Two SynthesizeAsync overloads pick the voice: this one by voicepacket id, the next by a
    /// marketplace voice reference.
    /// </summary>
    public Task<byte[]> SynthesizeVoicepacketSpeechAsync(string text, Guid voicepacketId, CancellationToken cancellationToken)
        => _speechClient.SynthesizeAsync(text, voicepacketId, cancellationToken);

    public Task<byte[]> SynthesizeMarketplaceVoiceSpeechAsync(
        string text,
        MarketplaceCharacterVoiceReferenceDto marketplaceVoice,
        CancellationToken cancellationToken)
        => _speechClient.SynthesizeAsync(text, marketplaceVoice, cancellationToken);

    /// <summary>
    /// Speaks the text with the selected voice on the desktop character, for TTS checks.
    /// </summary>
    public async Task PlayDebugTtsAsync(string text, CancellationToken cancellationToken)
    {
        // This overload takes no voice argument, so the speech client chooses the voice itself.
        var wavBytes = await _speechClient.SynthesizeAsync(text, cancellationToken).ConfigureAwait(false);
        // The same normalized bytes feed both playback and the lip-sync track, so mouth movement
        // is computed from the audio that actually plays.
        var normalized = SpeechPlaybackCoordinator.NormalizeWavForPlayback(wavBytes);
        await _speechPlaybackCoordinator
            .PlayAsync(CreateId("speech"), normalized, CreateLipSyncTrack(normalized), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A WAV that lip sync cannot read plays without mouth movement.
    /// </summary>
    private static LipSyncTrack? CreateLipSyncTrack(byte[] wavBytes)
    {
        // Only LipSyncException is caught here; any other exception from the computation
        // propagates to PlayDebugTtsAsync.
        try
        {
            return LipSyncTrackComputer.ComputeFromWavBytes(wavBytes);
        }
        catch (LipSyncException)
        {
            return null;
        }
    }

    public async Task StartNewWorkChatAsync(CharacterConversationKind kind, CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        // Reassigning the parameter makes every later call in this method observe the operation
        // scope's token.
        cancellationToken = operationCancellation.Token;
        // Passes the resolved runtime's provider id, the same value that a retry later passes to
        // ResolveConversationProviderMismatchErrorAsync.
        var conversation = await _chatHistoryStore.CreateConversationAsync(
                _settings.Workspace,
                _selectedCharacter.Id,
                kind,
                string.Empty,
                _settings.ResolvedRuntime.ProviderId,
                cancellationToken)
            .ConfigureAwait(false);
        // The new id never equals the previous active id, so selecting it also clears
        // _workThreadId before the snapshot is refreshed.
        SelectActiveWorkConversation(conversation.Id);
        await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
        SetStatus("新しいWorkChatを開始しました。");
    }

    public async Task SelectWorkConversationAsync(string conversationId, CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        // Selection comes first, so both the snapshot and the worker content are read for the
        // newly selected conversation.
        SelectActiveWorkConversation(conversationId);
        await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
        await RefreshWorkerContentAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A new selection drops the worker thread of the previous conversation; the worker content is
    /// read again from the selected one.
    /// </summary>
    private void SelectActiveWorkConversation(string conversationId)
    {
        lock (_workChatSelectionLock)
        {
            // Uses an ordinal comparison. Re-selecting the conversation that is already active
            // keeps its worker thread id.
            if (!string.Equals(_activeWorkConversationId, conversationId, StringComparison.Ordinal))
            {
                _workThreadId = null;
            }

            // Called while _workChatSelectionLock is held, so the thread reset and the id change
            // happen together.
            SetActiveWorkConversationIdLocked(conversationId);
        }
    }

    /// <summary>
    /// Archives a work chat after any worker turn running in it has stopped. The archived chat
    /// stays selected and shows read-only.
    /// </summary>
    public async Task<WorkChatArchiveResult> ArchiveWorkConversationAsync(string conversationId, CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        // Defers only when a turn is running and the conversation being archived is the active
        // one. Archiving any other conversation goes ahead at once. The pending operation captures
        // the current thread and turn ids. Only a Failed deferral result throws; any other result
        // falls through to the archive call.
        if (HasActiveWorkTurn() &&
            string.Equals(_activeWorkConversationId, conversationId, StringComparison.Ordinal) &&
            await DeferUntilWorkerStoppedAsync(
                    PendingWorkOperation.ArchiveConversation(conversationId, _workThreadId, _workTurnId),
                    "WorkerAIを停止してから会話をアーカイブします。",
                    cancellationToken)
                .ConfigureAwait(false) == WorkerStopDeferralResult.Failed)
        {
            throw new InvalidOperationException("WorkerAIを停止できなかったため、会話をアーカイブできませんでした。");
        }

        var result = await _chatHistoryStore
            .ArchiveConversationAsync(conversationId, _selectedCharacter.Id, cancellationToken)
            .ConfigureAwait(false);
        await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // A result that is not Archived shows the store's error message, or a fallback that says
        // image deletion is still pending.
        SetStatus(result.LifecycleState == CharacterConversationLifecycleState.Archived
            ? "会話をアーカイブしました。"
            : result.ErrorMessage ?? "画像削除の完了を待っています。");
        // The result is returned even when the state is not Archived, so callers must check
        // LifecycleState themselves.
        return result;
    }

    /// <summary>
    /// The delete callback receives the character id from DeleteWorkChatItemAsync. Only the pending
    /// operation, the messages and the store call differ between conversation and project deletion.
    /// </summary>
    public Task DeleteWorkConversationAsync(string conversationId, CancellationToken cancellationToken)
        => DeleteWorkChatItemAsync(
            PendingWorkOperation.DeleteConversation(conversationId, _workThreadId, _workTurnId),
            "WorkerAIを停止してから会話を削除します。",
            characterId => _chatHistoryStore.DeleteConversationAsync(conversationId, characterId, cancellationToken),
            "会話を削除しました。",
            cancellationToken);

    public Task DeleteWorkProjectAsync(string projectId, CancellationToken cancellationToken)
        => DeleteWorkChatItemAsync(
            PendingWorkOperation.DeleteProject(projectId, _workThreadId, _workTurnId),
            "WorkerAIを停止してからプロジェクトを削除します。",
            characterId => _chatHistoryStore.DeleteProjectAsync(projectId, characterId, cancellationToken),
            "プロジェクトを削除しました。",
            cancellationToken);

    /// <summary>
    /// A running worker turn is stopped first, because it may be writing into what is deleted.
    /// </summary>
    private async Task DeleteWorkChatItemAsync(
        PendingWorkOperation operation,
        string stopMessage,
        Func<string, Task> delete,
        string doneMessage,
        CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        // Unlike archiving, deletion defers for any running turn, whichever conversation it
        // belongs to. A Failed deferral returns without deleting and without an exception.
        if (HasActiveWorkTurn() &&
            await DeferUntilWorkerStoppedAsync(operation, stopMessage, cancellationToken).ConfigureAwait(false)
                == WorkerStopDeferralResult.Failed)
        {
            return;
        }

        // The selected character id is read here, after any deferral has finished.
        await delete(_selectedCharacter.Id).ConfigureAwait(false);
        // The active conversation is reset after every deletion, including a project or a
        // conversation that was not the active one.
        ResetActiveWorkConversation();
        await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
        SetStatus(doneMessage);
    }

    public async Task StopWorkerAsync(CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        // The runtime and ids are copied into locals once, so the check and the interrupt request
        // use the same values even if the turn changes concurrently.
        var runtime = _runtime;
        var threadId = _workThreadId;
        var turnId = _workTurnId;
        // A missing runtime, or a blank thread or turn id, means there is nothing to interrupt,
        // and only a status message is set.
        if (runtime is null || string.IsNullOrWhiteSpace(threadId) || string.IsNullOrWhiteSpace(turnId))
        {
            SetStatus("停止するWorkerAIの作業はありません。");
            return;
        }

        await runtime.InterruptTurnAsync(new AgentTurnInterruptRequest(threadId, turnId), operationCancellation.Token)
            .ConfigureAwait(false);
        // The status changes to the stop-requested text only if the interrupted turn is still the
        // current one. If another turn started meanwhile, its status is kept.
        _workerStatus = _workTurnId == turnId ? "停止要求中" : _workerStatus;
        SetStatus("WorkerAIに停止を要求しました。");
    }

    public async Task RetryRuntimeAsync(CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        // The session generation is captured before waiting on the gate, so StartInternalAsync
        // runs for the session that was running when the retry was requested.
        var userSessionGeneration = CaptureRunningUserSessionGeneration(cancellationToken);
        await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StartInternalAsync(userSessionGeneration, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The gate is released and a snapshot is emitted in finally, so a failed start still
            // publishes the resulting state.
            _workerControlGate.Release();
            EmitSnapshot();
        }
    }

    public async Task RefreshWorkModelCatalogAsync(CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        // Throws when no runtime exists, so refreshing the model catalog requires a connected
        // worker.
        var runtime = _runtime ?? throw new InvalidOperationException("WorkerAIに接続していません。");
        await RefreshWorkModelCatalogOptionsAsync(runtime, operationCancellation.Token).ConfigureAwait(false);
        EmitSnapshot();
    }

    /// <summary>
    /// Answers one pending approval. An id that is no longer pending was already answered and is
    /// ignored.
    /// </summary>
    public async Task ApproveAsync(string approvalId, ApprovalDecision decision, CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        // The id is removed before responding, so a second call with the same id finds nothing and
        // cannot answer twice.
        if (!_pendingApprovalRequests.Remove(approvalId, out var request))
        {
            return;
        }

        // The visible approval entry is dropped together with the pending request.
        _approvals.RemoveAll(approval => string.Equals(approval.Id, approvalId, StringComparison.Ordinal));
        var runtime = _runtime ?? throw new InvalidOperationException("WorkerAIに接続していません。");
        await runtime.RespondApprovalAsync(request, decision, operationCancellation.Token).ConfigureAwait(false);
        // Accept and AcceptForSession report the operation as approved; any other decision reports
        // it as not approved.
        SetStatus(decision is ApprovalDecision.Accept or ApprovalDecision.AcceptForSession
            ? "WorkerAIの操作を承認しました。"
            : "WorkerAIの操作を承認しませんでした。");
    }

    /// <summary>
    /// The guide's "no WorkerAI" choice: the provider is no longer confirmed and the runtime is
    /// closed, so the character chats without a worker.
    /// </summary>
    public async Task<bool> DisableRuntimeProviderAsync(CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        // Holding _workerControlGate keeps this from interleaving with the runtime start in
        // RetryRuntimeAsync.
        await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The settings change is committed before the runtime is disposed.
            await CommitSettingsMutationAsync(
                    current => current with { RuntimeProviderConfirmed = false },
                    cancellationToken)
                .ConfigureAwait(false);
            await DisposeRuntimeAsync().ConfigureAwait(false);
            _providerInstallationState = AgentInstallationState.Unknown;
            MarkProviderUnavailable(
                "WorkerAI連携は無効です。設定の「はじめてガイド」から有効にできます。",
                isConnectionFailure: false);
            // Sets the status without its own snapshot, because the finally block emits one
            // snapshot for the whole change.
            SetStatusWithoutSnapshot("WorkerAI連携は無効です。");
            return true;
        }
        finally
        {
            _workerControlGate.Release();
            EmitSnapshot();
        }
    }

    /// <summary>
    /// Microphone changes require a capture device; speaker changes pass false.
    /// </summary>
    public Task SetMicrophoneSelectionAsync(
        AudioDeviceSelectionMode selectionMode,
        string? deviceId,
        CancellationToken cancellationToken)
        => ApplyManualAudioRoutingAsync(
            preference => preference with
            {
                MicrophoneSelectionMode = selectionMode,
                SelectedMicrophoneDeviceId = NormalizeMicrophoneSelection(selectionMode, deviceId)
            },
            requireCaptureDevice: true,
            cancellationToken);

    public Task SetSpeakerSelectionAsync(
        AudioDeviceSelectionMode selectionMode,
        string? deviceName,
        int? deviceNameOrdinal,
        CancellationToken cancellationToken)
    {
        // NormalizeSpeakerSelection can rewrite deviceNameOrdinal through ref. The lambda captures
        // the variable, so it stores the normalized ordinal.
        var normalizedName = NormalizeSpeakerSelection(selectionMode, deviceName, ref deviceNameOrdinal);
        return ApplyManualAudioRoutingAsync(
            preference => preference with
            {
                SpeakerSelectionMode = selectionMode,
                SelectedSpeakerDeviceName = normalizedName,
                SelectedSpeakerDeviceNameOrdinal = deviceNameOrdinal
            },
            requireCaptureDevice: false,
            cancellationToken);
    }

    /// <summary>
    /// Applies a device choice made by the user: the continuous capture is suspended, the routing
    /// is reconciled with the new preference and saved, and the capture resumes on the new route.
    /// While another owner holds the microphone the preference is only staged. A failure keeps a
    /// preference that was already saved, or puts the previous one back.
    /// </summary>
    private async Task ApplyManualAudioRoutingAsync(
        Func<AudioDeviceRoutingPreference, AudioDeviceRoutingPreference> change,
        bool requireCaptureDevice,
        CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        // The generation is captured before the waits. It is checked again once all four gates are
        // held, so a session that ended while the call was waiting stops at that check.
        var userSessionGeneration = CaptureRunningUserSessionGeneration(cancellationToken);
        // The gates are always taken in this order: audio routing, push-to-talk, microphone,
        // speaker. They are released in reverse. Any other code that holds more than one of these
        // gates needs the same order to avoid deadlock.
        await _audioRoutingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _pushToTalkTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _microphoneDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await _speakerDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
                        // In stage-only mode capture is not suspended, so suspendedCapture stays
                        // null.
                        var stageOnly = IsExternalMicrophoneCaptureActive();
                        var suspendedCapture = stageOnly
                            ? null
                            : await SuspendContinuousCaptureForAudioRoutingAsync(userSessionGeneration)
                                .ConfigureAwait(false);
                        // Set before the try block so the catch has a preference to restore even
                        // if ReconcileManualAudioRouting throws before writing its out parameter.
                        var previousPreference = CreateAudioRoutingPreference();
                        AudioDeviceRoutingState? attemptedState = null;
                        try
                        {
                            attemptedState = ReconcileManualAudioRouting(
                                change,
                                requireCaptureDevice,
                                stageOnly,
                                out previousPreference);
                            if (stageOnly)
                            {
                                MarkAudioRoutingDeferredUntilMicrophoneAvailable();
                            }

                            // The in-memory state is applied before the commit. If the commit or
                            // the resume fails, the catch sees a non-null attemptedState.
                            ApplyAudioRoutingStateInMemory(attemptedState);
                            await CommitAudioRoutingPreferenceAsync(attemptedState.Preference, cancellationToken)
                                .ConfigureAwait(false);
                            await ResumeContinuousCaptureAfterAudioRoutingAsync(suspendedCapture, attemptedState)
                                .ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            // A failure inside reconciliation leaves attemptedState null, so the
                            // service's current routing state is used instead.
                            var resolution = HandleFailedManualAudioRouting(
                                previousPreference,
                                attemptedState ?? _audioDeviceService.CurrentRoutingState,
                                requireCaptureDevice);
                            // When CompleteFailedManualAudioRoutingAsync returns false, the
                            // original exception is rethrown with its stack. When it returns true,
                            // the failure is absorbed and the operation returns normally.
                            if (!await CompleteFailedManualAudioRoutingAsync(resolution, suspendedCapture, exception)
                                    .ConfigureAwait(false))
                            {
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        _speakerDeviceGate.Release();
                    }
                }
                finally
                {
                    _microphoneDeviceGate.Release();
                }
            }
            finally
            {
                _pushToTalkTransitionGate.Release();
            }
        }
        finally
        {
            _audioRoutingGate.Release();
            // The snapshot is emitted after every gate is released, on success and on failure.
            EmitSnapshot();
        }
    }

    /// <summary>
    /// Sends a stored submission again. One the store never accepted runs from the start; one that
    /// was already accepted reports its stored outcome instead of running twice.
    /// </summary>
    private async Task<WorkChatSubmissionResult> RetryWorkChatSubmissionCoreAsync(
        WorkChatSendEnvelope envelope,
        ChatTurnContext context,
        CancellationToken cancellationToken)
    {
        // The stored submission is found by the envelope's message id. A missing record is
        // reported as NotAccepted.
        var submission = await _chatHistoryStore.LoadSubmissionAsync(envelope.MessageId, cancellationToken).ConfigureAwait(false);
        if (submission is null)
        {
            return new WorkChatSubmissionResult(
                WorkChatSubmissionState.NotAccepted,
                envelope.MessageId,
                envelope.Target.ConversationId,
                "再送対象のメッセージが見つかりません。");
        }

        // Three checks run in order: envelope, conversation lifecycle, provider mismatch. The ??
        // operator awaits a later check only when every earlier one returned null, and the first
        // error found becomes the result.
        if ((ResolveWorkChatRetryEnvelopeError(submission, envelope)
                ?? await ResolveConversationLifecycleErrorAsync(
                        submission.ConversationId!,
                        context.Character.Id,
                        cancellationToken)
                    .ConfigureAwait(false)
                ?? await ResolveConversationProviderMismatchErrorAsync(
                        submission.ConversationId!,
                        context.Character.Id,
                        context.Settings.ResolvedRuntime.ProviderId,
                        cancellationToken)
                    .ConfigureAwait(false)) is { } envelopeError)
        {
            return new WorkChatSubmissionResult(
                WorkChatSubmissionState.NotAccepted,
                envelope.MessageId,
                submission.ConversationId,
                envelopeError);
        }

        // Sending and NotAccepted submissions continue processing. Any other stored state is
        // returned as it is, marked as persisted.
        return submission.State is WorkChatSubmissionState.Sending or WorkChatSubmissionState.NotAccepted
            ? await ContinueWorkChatSubmissionAsync(submission, context, cancellationToken).ConfigureAwait(false)
            : ToSubmissionResult(submission, isPersisted: true);
    }

    /// <summary>
    /// Generates the reply again for an accepted message whose reply failed; the user message is
    /// already in history, so it is not appended again.
    /// </summary>
    public async Task<WorkChatSubmissionResult> RetryWorkChatResponseAsync(
        WorkChatSendEnvelope envelope,
        CancellationToken cancellationToken)
    {
        // The update restriction is checked before the envelope is validated or any state is
        // captured.
        _updateContext?.ThrowIfRestricted();
        ArgumentNullException.ThrowIfNull(envelope);
        WorkChatSendEnvelope capturedEnvelope;
        ChatTurnContext context;
        // A capture failure becomes a ProcessingFailed result marked as persisted instead of an
        // exception, so the message stays in its failed state.
        try
        {
            (capturedEnvelope, context) = CaptureWorkChatRetryContext(envelope);
        }
        catch (InvalidOperationException exception)
        {
            return new WorkChatSubmissionResult(
                WorkChatSubmissionState.ProcessingFailed,
                envelope.MessageId,
                envelope.Target.ConversationId,
                exception.Message,
                IsPersisted: true);
        }

        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        var token = operationCancellation.Token;
        // Runs under the per-message lock for this message id, and the submission is reloaded
        // inside the lock. Two retries of the same message therefore run one after the other, and
        // the second sees the first one's outcome.
        return await ExecuteWorkChatSubmissionLockedAsync(
                capturedEnvelope.MessageId,
                token,
                async () =>
                {
                    var submission = await _chatHistoryStore.LoadSubmissionAsync(capturedEnvelope.MessageId, token)
                        .ConfigureAwait(false);
                    // Only ProcessingFailed is retried. If a retry has already succeeded, a repeat
                    // call returns the stored Accepted state without generating the reply again.
                    if (submission is null || submission.State != WorkChatSubmissionState.ProcessingFailed)
                    {
                        return submission is null
                            ? new WorkChatSubmissionResult(
                                WorkChatSubmissionState.NotAccepted,
                                capturedEnvelope.MessageId,
                                capturedEnvelope.Target.ConversationId,
                                "再試行対象のメッセージが見つかりません。")
                            : ToSubmissionResult(submission, isPersisted: true);
                    }

                    var failure = await ProcessAcceptedWorkChatSubmissionAsync(
                            submission,
                            context,
                            appendUserTranscript: false,
                            token)
                        .ConfigureAwait(false);
                    // A null failure completes the submission as Accepted; otherwise it becomes
                    // ProcessingFailed again with the failure's message.
                    return await CompleteWorkChatSubmissionStateAsync(
                            submission.MessageId,
                            context,
                            failure is null ? WorkChatSubmissionState.Accepted : WorkChatSubmissionState.ProcessingFailed,
                            failure?.Message,
                            token)
                        .ConfigureAwait(false);
                })
            .ConfigureAwait(false);
    }

    private void RecordWorkChatTurnFailure(ChatTurnContext context, string? sourceMessageId, string failureMessage)
    {
        // A blank source message id falls back to the context's message id. A later failure for
        // the same key overwrites the earlier message.
        var key = string.IsNullOrWhiteSpace(sourceMessageId) ? context.MessageId : sourceMessageId;
        _workChatTurnFailuresBySourceMessageId[key] = failureMessage;
    }
}
