/*
 * Handles user input submission for the agent daemon: the ordering of push-to-talk submissions,
 * entering and cancelling push-to-talk, starting continuous voice capture, and sending normal and
 * work chat messages. Push-to-talk entries finish in FIFO order, because each entry waits for its
 * predecessor before it updates the shared per-key queue state under
 * _pushToTalkSubmissionQueueLock. Voice paths take _pushToTalkTransitionGate before
 * _microphoneDeviceGate and check mode and lifecycle generations again after every await, so a
 * stale request gives up instead of changing capture state. Chat sends capture their target and
 * context before the first await, so later selection changes do not retarget them, and they run
 * under a user-session-linked cancellation token.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Updates.Services;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Pins a work chat push-to-talk submission to a concrete conversation and returns the context
    /// retargeted to it, so later entries in the same queue can reuse the resolved target.
    /// </summary>
    ChatTurnContext RecordPushToTalkSubmissionQueueTarget(
        PushToTalkSubmissionQueueEntry entry,
        ChatTurnContext context,
        string conversationId)
    {
        // Normal chat targets and blank conversation ids leave both the context and the shared
        // queue state unchanged.
        if (context.Target.SourceKind != ChatSourceKind.WorkChat ||
            string.IsNullOrWhiteSpace(conversationId))
        {
            return context;
        }

        var resolvedTarget = context.Target with { ConversationId = conversationId };
        lock (_pushToTalkSubmissionQueueLock)
        {
            // The ??= means the first resolved target recorded for this queue state wins, and
            // later entries never overwrite it. The lock is needed because entries sharing the
            // state may complete on other threads.
            entry.State.ResolvedTarget ??= resolvedTarget;
        }

        return context with { Target = resolvedTarget };
    }

    void CompletePushToTalkSubmission(PushToTalkSubmissionQueueEntry entry)
    {
        // TryClaimCompletion lets an entry complete once, so a repeated call cannot decrement
        // PendingCount twice.
        if (!entry.TryClaimCompletion())
        {
            return;
        }

        // Completes inline when the predecessor has already finished. Otherwise completion is
        // deferred so entries still signal in submission order.
        if (entry.Predecessor.IsCompleted)
        {
            CompletePushToTalkSubmissionNow(entry);
            return;
        }

        // The returned task is discarded; the finally in the helper still completes the entry if
        // the predecessor faulted or was cancelled.
        _ = CompletePushToTalkSubmissionAfterPredecessorAsync(entry);
    }

    async Task CompletePushToTalkSubmissionAfterPredecessorAsync(
        PushToTalkSubmissionQueueEntry entry)
    {
        try
        {
            // Waiting for the predecessor first is what keeps completion order FIFO across entries
            // sharing a key.
            await entry.Predecessor.ConfigureAwait(false);
        }
        finally
        {
            CompletePushToTalkSubmissionNow(entry);
        }
    }

    void CompletePushToTalkSubmissionNow(PushToTalkSubmissionQueueEntry entry)
    {
        lock (_pushToTalkSubmissionQueueLock)
        {
            // For example, with entries A and B queued: when A completes, PendingCount goes from 2
            // to 1 and nothing is removed; when B completes, it goes from 1 to 0 and B's task is
            // the tail, so the key is removed.
            entry.State.PendingCount--;
            // The Tail check keeps the queue registered if a newer entry was appended after this
            // one, even when the count reaches zero here.
            if (entry.State.PendingCount == 0 &&
                ReferenceEquals(entry.State.Tail, entry.CompletionTask))
            {
                _pushToTalkSubmissionQueues.Remove(entry.Key);
            }
        }

        // Signalled after the lock is released, so anything waiting on this entry resumes only
        // after the queue bookkeeping is done.
        entry.SignalCompletion();
    }

    /// <summary>
    /// Stops any continuous voice capture when switching into push-to-talk mode. It does nothing if
    /// the mode was not captured, a push-to-talk turn is already active, or the transition is no
    /// longer current by the time a gate is acquired.
    /// </summary>
    public async Task EnterPushToTalkModeAsync(Func<bool> isCurrentModeTransition)
    {
        ArgumentNullException.ThrowIfNull(isCurrentModeTransition);
        if (!TryCapturePushToTalkMode(out var modeGeneration))
        {
            return;
        }

        await _pushToTalkTransitionGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // An active push-to-talk turn owns the capture, so stopping it here would cut off the
            // user's hold.
            if (HasActivePushToTalkTurn() ||
                !IsCurrentPushToTalkMode(modeGeneration) ||
                !isCurrentModeTransition())
            {
                return;
            }

            await _microphoneDeviceGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // Checked again after the microphone gate is acquired, because the mode may have
                // changed while waiting for it.
                if (!IsCurrentPushToTalkMode(modeGeneration) ||
                    !isCurrentModeTransition())
                {
                    return;
                }

                // acquireMicrophoneDeviceGate is false because this method already holds the gate.
                // emitSnapshot is false so the one snapshot is emitted after both gates are
                // released.
                await StopVoiceCaptureCoreAsync(
                        CancellationToken.None,
                        acquireMicrophoneDeviceGate: false,
                        emitSnapshot: false,
                        captureSessionId: null)
                    .ConfigureAwait(false);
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

        // The snapshot is only emitted when a running user session exists to supply its
        // generation.
        if (TryCaptureRunningUserSession(out var generation, out _))
        {
            EmitSnapshot(generation);
        }
    }

    /// <summary>
    /// Public cancel path: expectedTurn is null, so whichever active turn matches holdGeneration is
    /// cancelled.
    /// </summary>
    public Task CancelPushToTalkAsync(long holdGeneration = 0L)
        => CancelPushToTalkCoreAsync(
            holdGeneration,
            expectedTurn: null,
            maximumHoldExpired: false);

    void StartPushToTalkWatchdog(PushToTalkVoiceTurn turn)
    {
        // Fire-and-forget watchdog. The continuation runs only when the watchdog faults and logs
        // the base exception message.
        _ = RunPushToTalkWatchdogAsync(turn).ContinueWith(
            static task => System.Diagnostics.Trace.TraceWarning(
                $"[voice-input] Push-to-Talk watchdog failed: {task.Exception?.GetBaseException().Message}"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted |
            TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Waits out the maximum hold duration on the daemon's runtime event time provider, then
    /// force-cancels this turn. Ending the capture lifetime token cancels the wait and skips the
    /// forced cancel.
    /// </summary>
    async Task RunPushToTalkWatchdogAsync(PushToTalkVoiceTurn turn)
    {
        try
        {
            // Task.Delay with a TimeProvider lets the timeout follow the daemon's configured clock
            // rather than wall time directly.
            await Task.Delay(
                    PushToTalkCaptureLimits.MaximumHoldDuration,
                    _runtimeEventTimeProvider,
                    turn.CaptureLifetimeCancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (turn.CaptureLifetimeCancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Passing the turn as expectedTurn means a late watchdog cannot cancel a newer turn that
        // reuses the same hold generation.
        await CancelPushToTalkCoreAsync(
                turn.HoldGeneration,
                turn,
                maximumHoldExpired: true)
            .ConfigureAwait(false);
    }

    async Task CancelPushToTalkCoreAsync(
        long holdGeneration,
        PushToTalkVoiceTurn? expectedTurn,
        bool maximumHoldExpired)
    {
        // Pending turns for the hold are cancelled before waiting on the transition gate, so they
        // are cancelled even while another transition holds the gate.
        CancelPendingPushToTalkTurns(holdGeneration);
        await _pushToTalkTransitionGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            var turn = GetActivePushToTalkTurn(holdGeneration);
            // Returns without stopping when there is no matching active turn, when a different
            // turn than expected is active, or when another path has already claimed completion
            // through TryBeginCompletion.
            if (turn is null ||
                (expectedTurn is not null &&
                 !ReferenceEquals(turn, expectedTurn)) ||
                !turn.TryBeginCompletion())
            {
                return;
            }

            // The session id is read before the turn is cancelled, and passing it to the stop call
            // limits the stop to this turn's native capture session.
            var captureSessionId = turn.CaptureSessionId;
            CancelPushToTalkTurn(turn);
            await StopVoiceCaptureCoreAsync(
                    CancellationToken.None,
                    emitSnapshot: true,
                    captureSessionId: captureSessionId)
                .ConfigureAwait(false);
            // Only the watchdog path passes true, so this user-facing error is set only for an
            // automatic stop at the maximum hold.
            if (maximumHoldExpired)
            {
                _lastError = "Push-to-Talkは2分で自動停止しました。もう一度押して続けてください。";
            }
        }
        finally
        {
            _pushToTalkTransitionGate.Release();
        }

        if (TryCaptureRunningUserSession(out var generation, out _))
        {
            EmitSnapshot(generation);
        }
    }

    public async Task StopVoiceCaptureForCharacterDisplayStopAsync()
    {
        // Invalidated first, so a concurrent EnsureVoiceCaptureStartedAsync sees a changed
        // lifecycle generation and discards its capture instead of publishing it.
        InvalidateCharacterDisplayVoiceInputLifecycle();
        long generation;
        lock (_userSessionLock)
        {
            // Nothing to stop unless the user session is active and its cancellation source is
            // present and not yet cancelled; the generation is read under the same lock.
            if (_userSessionState != UserSessionState.Active ||
                _userSessionCancellation is null ||
                _userSessionCancellation.IsCancellationRequested)
            {
                return;
            }

            generation = _userSessionGeneration;
        }

        try
        {
            await StopVoiceCaptureCoreAsync(
                    CancellationToken.None,
                    emitSnapshot: true)
                .ConfigureAwait(false);
        }
        finally
        {
            // Emitted in finally so the UI is refreshed even if the stop throws.
            EmitSnapshot(generation);
        }
    }

    /// <summary>
    /// Returns true when click-toggle capture is running for the given mode generation, starting it
    /// if needed. The whole method holds the microphone device gate, and a stale mode or lifecycle
    /// makes it return false. Cancellation stops any native session it started and is then
    /// rethrown.
    /// </summary>
    async Task<bool> EnsureVoiceCaptureStartedAsync(
        long modeGeneration,
        CancellationToken cancellationToken)
    {
        await _microphoneDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsCurrentClickToggleMode(modeGeneration))
            {
                return false;
            }

            // Capture already running counts as success without restarting it.
            if (_voiceCaptureEnabled)
            {
                return true;
            }

            // Returns false instead of starting while a stop is in progress, so a start and a stop
            // never run together.
            if (Volatile.Read(ref _voiceCaptureStopInProgress) != 0)
            {
                return false;
            }

            // The microphone gate is already held here; taking it again would wait forever.
            var refreshFailure = await RefreshMicrophonesCoreAsync(
                    cancellationToken,
                    emitSnapshot: true,
                    acquireMicrophoneDeviceGate: false)
                .ConfigureAwait(false);
            // A failed device refresh aborts the start with the refresh error as the inner
            // exception.
            if (refreshFailure is not null)
            {
                throw new InvalidOperationException(
                    "マイク一覧の再読み込みに失敗しました。",
                    refreshFailure);
            }
            // Checked again because the mode may have changed during the refresh await.
            if (!IsCurrentClickToggleMode(modeGeneration))
            {
                return false;
            }

            // The lifecycle captured here is compared again after the native start, to detect a
            // character-display stop that happened during startup.
            var voiceCaptureLifecycle = CaptureCharacterDisplayVoiceInputLifecycle();
            Volatile.Write(ref _continuousVoiceInputLifecycle, voiceCaptureLifecycle);
            var lease = _microphoneCaptureCoordinator.TryAcquire(
                MicrophoneCaptureOwnerKind.Conversation,
                "会話の音声入力");
            // A null lease means the microphone coordinator refused the conversation owner, so
            // capture is not started.
            if (lease is null)
            {
                return false;
            }

            VoiceCaptureSessionId? startedSessionId = null;
            try
            {
                // Publish only the selected device's token. A superseded startup may still
                // be stopping its own native instance, but must not cancel the new capture.
                Interlocked.Increment(ref _voiceCaptureGeneration);
                startedSessionId = await _voiceCaptureService.StartAsync(
                        CreateConversationCaptureRequest(_settings.SelectedMicrophoneDeviceId),
                        cancellationToken)
                    .ConfigureAwait(false);
                // First staleness check: the session is not yet stored in any field, so it is
                // discarded directly and the state is reset.
                if (!IsCurrentClickToggleMode(modeGeneration) ||
                    !IsCurrentCharacterDisplayVoiceInputGeneration(
                        voiceCaptureLifecycle.Generation) ||
                    voiceCaptureLifecycle.CancellationToken.IsCancellationRequested)
                {
                    await _voiceCaptureService.StopAsync(
                            startedSessionId.Value,
                            VoiceCaptureStopMode.Discard,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                    SetVoiceCaptureStoppedState();
                    return false;
                }

                // Publishes the lease and session id under the user session lock. A cancelled
                // token or an ended session throws OperationCanceledException, which the catch
                // below turns into stopping the native session.
                lock (_userSessionLock)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_userSessionState != UserSessionState.Active ||
                        _userSessionCancellation is null ||
                        _userSessionCancellation.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(
                            "The authenticated user session is no longer current.");
                    }

                    _microphoneCaptureLease = lease;
                    _conversationCaptureSessionId = startedSessionId;
                    _voiceCaptureEnabled = true;
                }
                // Ownership of the lease has moved to _microphoneCaptureLease, so clearing the
                // local keeps the finally from disposing it.
                lease = null;

                // Second staleness check after publishing: the state is now visible, so the full
                // StopVoiceCaptureCoreAsync path is used rather than a direct discard.
                if (!IsCurrentClickToggleMode(modeGeneration) ||
                    !IsCurrentCharacterDisplayVoiceInputGeneration(
                        voiceCaptureLifecycle.Generation) ||
                    voiceCaptureLifecycle.CancellationToken.IsCancellationRequested)
                {
                    await StopVoiceCaptureCoreAsync(
                            CancellationToken.None,
                            emitSnapshot: false)
                        .ConfigureAwait(false);
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // The start token is the native instance's authority. A teardown that
                    // installs its token during startup must not orphan this instance.
                    var sessionId = _conversationCaptureSessionId ?? startedSessionId;
                    _conversationCaptureSessionId = null;
                    if (sessionId is { } id)
                    {
                        await _voiceCaptureService.StopAsync(
                                id,
                                VoiceCaptureStopMode.Discard,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                }
                catch (Exception stopException)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[user-session] Failed to stop stale voice capture startup: {stopException.Message}");
                }
                finally
                {
                    // Runs even if the native stop throws, so the lease is released and the state
                    // reset before the cancellation is rethrown.
                    ReleaseMicrophoneCaptureLease();
                    SetVoiceCaptureStoppedState();
                }

                throw;
            }
            finally
            {
                // Disposes the lease only when it was never transferred to the field.
                lease?.Dispose();
            }
        }
        finally
        {
            _microphoneDeviceGate.Release();
        }
    }

    /// <summary>
    /// The VAD profile provider is called for each request, so every start uses the current
    /// conversation profile.
    /// </summary>
    VoiceCaptureStartRequest CreateConversationCaptureRequest(string deviceId)
        => new(
            deviceId,
            VoiceCapturePurpose.ConversationMessage,
            _conversationVadProfileProvider());

    public async Task SendTextInstructionAsync(string text, CancellationToken cancellationToken)
        => await SendInstructionAsync(text, [], cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The source kind follows the selected character's purpose: a work assistant gives WorkChat,
    /// any other purpose gives NormalChat. Target and context are captured before the first await,
    /// and the message id prefix and UTC timestamp are generated here.
    /// </summary>
    public async Task SendInstructionAsync(
        string text,
        IReadOnlyList<AgentImageAttachment> imageAttachments,
        CancellationToken cancellationToken)
    {
        _updateContext?.ThrowIfRestricted();
        var attachments = NormalizeImageAttachments(imageAttachments);
        var sourceKind = _selectedCharacter.Purpose == CharacterPurpose.WorkAssistant
            ? ChatSourceKind.WorkChat
            : ChatSourceKind.NormalChat;
        var capturedTarget = CaptureCurrentChatTarget(sourceKind);
        var context = CaptureInitialChatTurnContext(
            capturedTarget,
            CreateId(sourceKind == ChatSourceKind.NormalChat
                ? "normal-chat-message"
                : "work-chat-message"),
            persistUserMessage: true);
        // The linked token also ends when the user session ends, and it is disposed when the send
        // returns.
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(
                cancellationToken)
            .ConfigureAwait(false);
        await SubmitInstructionAsync(
                text,
                attachments,
                context,
                DateTimeOffset.UtcNow,
                operationCancellation.Token)
            .ConfigureAwait(false);
    }

    public async Task SendNormalChatInstructionAsync(
        NormalChatSendEnvelope envelope,
        CancellationToken cancellationToken)
    {
        _updateContext?.ThrowIfRestricted();
        ArgumentNullException.ThrowIfNull(envelope);
        // Unlike SendInstructionAsync, this path uses the caller's target, message id and
        // CreatedAt as given.
        ValidateNormalChatTarget(envelope.Target);

        var context = CaptureChatTurnContext(
            envelope.Target,
            envelope.MessageId,
            persistUserMessage: true);
        // Attachments are normalized after the context is captured, and both happen before the
        // first await.
        var attachments = NormalizeImageAttachments(envelope.Attachments);
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(
                cancellationToken)
            .ConfigureAwait(false);
        await SubmitInstructionAsync(
                envelope.Text,
                attachments,
                context,
                envelope.CreatedAt,
                operationCancellation.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A missing conversation is allowed because the core creates or resolves one. The core runs
    /// inside ExecuteWorkChatSubmissionLockedAsync, keyed by the envelope's message id.
    /// </summary>
    public async Task<WorkChatSubmissionResult> SendWorkChatSubmissionAsync(
        WorkChatSendEnvelope envelope,
        CancellationToken cancellationToken)
    {
        _updateContext?.ThrowIfRestricted();
        ArgumentNullException.ThrowIfNull(envelope);
        var target = envelope.Target
            ?? throw new InvalidOperationException("WorkChatの送信先が指定されていません。");
        ValidateWorkChatTarget(target, allowMissingConversation: true);

        // Capture the locked pet and outgoing runtime at send start. A subsequent
        // user selection changes mutable state but must not retarget this request.
        var context = CaptureInitialChatTurnContext(
            target,
            envelope.MessageId,
            persistUserMessage: true);
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(
                cancellationToken)
            .ConfigureAwait(false);
        return await ExecuteWorkChatSubmissionLockedAsync(
                envelope.MessageId,
                operationCancellation.Token,
                () => SendWorkChatSubmissionCoreAsync(
                    envelope,
                    context,
                    operationCancellation.Token))
            .ConfigureAwait(false);
    }

    public async Task<AgentImageAttachment> MaterializeWorkChatImageAsync(
        AgentImageAttachment attachment,
        CancellationToken cancellationToken)
    {
        // The materialization call is bound to the user session token, and includeDataUri is
        // false.
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(
                cancellationToken)
            .ConfigureAwait(false);
        return await _chatHistoryStore.MaterializeAttachmentAsync(
                attachment,
                includeDataUri: false,
                operationCancellation.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Validates the character and runtime, resolves or creates the conversation, updates the
    /// active selection only if the user has not changed it, and saves the submission before
    /// continuing it. Failures before the save return NotAccepted without a stored submission;
    /// failures after the save are recorded on the stored submission.
    /// </summary>
    async Task<WorkChatSubmissionResult> SendWorkChatSubmissionCoreAsync(
        WorkChatSendEnvelope envelope,
        ChatTurnContext context,
        CancellationToken cancellationToken)
    {
        _updateContext?.ThrowIfRestricted();
        // Checked against the captured character, not the current selection, so a change of
        // selection after send start does not affect this test.
        if (context.Character.Purpose != CharacterPurpose.WorkAssistant)
        {
            return new WorkChatSubmissionResult(
                WorkChatSubmissionState.NotAccepted,
                envelope.MessageId,
                ErrorMessage: "現在のキャラクターはWork Chatの送信に対応していません。作業アシスタントのキャラクターを選択してから再送してください。");
        }

        // Runtime problems are returned as a NotAccepted result rather than thrown.
        var preflightError = ResolveWorkSubmissionPreflightError(context);
        if (preflightError is not null)
        {
            return new WorkChatSubmissionResult(
                WorkChatSubmissionState.NotAccepted,
                envelope.MessageId,
                ErrorMessage: preflightError);
        }

        CharacterChatConversation? conversation = null;
        WorkChatSubmission? submission = null;
        try
        {
            // Preserve the pet captured when the send started. Send does not change
            // the owner-global selection or runtime assignment snapshot.
            var resolved = await ResolveWorkChatConversationAsync(
                    context,
                    CreateTitleFromText(envelope.Text),
                    cancellationToken)
                .ConfigureAwait(false);
            conversation = resolved.Conversation;
            context = resolved.Context;

            // A durable create/update and an already-submitted submission are
            // returned exactly. A pre-commit failure keeps the editable draft.
            var shouldRefreshSelection = TrySetActiveWorkConversationIfSelectionUnchanged(
                context,
                conversation.Id,
                out var generation);
            // When the selection is refreshed, the new selection id and generation are written
            // into the context for later snapshot and state work.
            if (shouldRefreshSelection)
            {
                context = context with
                {
                    WorkChatSelectionId = conversation.Id,
                    WorkChatSelectionGeneration = generation,
                };
            }
            // The envelope is saved with the resolved target, so the stored record holds the
            // concrete conversation even when the caller sent none.
            submission = await _chatHistoryStore
                .SaveSubmissionAsync(
                    conversation,
                    context.Character.Id,
                    envelope with { Target = context.Target },
                    cancellationToken)
                .ConfigureAwait(false);
            if (shouldRefreshSelection)
            {
                await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
                EmitSnapshot(context.UserSessionGeneration);
            }

            // These states mean the stored submission already has an outcome, so it is returned as
            // persisted and not continued again.
            if (submission.State is
                WorkChatSubmissionState.Accepted or
                WorkChatSubmissionState.ProcessingFailed or
                WorkChatSubmissionState.Interrupted)
            {
                return ToSubmissionResult(submission, isPersisted: true);
            }

            return await ContinueWorkChatSubmissionAsync(
                    submission,
                    context,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Cancellation is rethrown as an exception rather than turned into a result.
            cancellationToken.ThrowIfCancellationRequested();
            if (submission is null)
            {
                // The conversation may have been created or selected before the failure, so the
                // snapshot is refreshed to show it.
                if (conversation is not null)
                {
                    // A selection update is followed by SaveSubmission; a refresh
                    // failure may precede any durable conversation mutation.
                    await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
                    EmitSnapshot(context.UserSessionGeneration);
                }
                return new WorkChatSubmissionResult(
                    WorkChatSubmissionState.NotAccepted,
                    envelope.MessageId,
                    conversation?.Id,
                    exception.Message);
            }

            // After the save, the failure is written to the stored submission as NotAccepted, so
            // the persisted state matches what is returned.
            return await CompleteWorkChatSubmissionStateAsync(
                    submission.MessageId,
                    context,
                    WorkChatSubmissionState.NotAccepted,
                    exception.Message,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    string? ResolveWorkSubmissionPreflightError(ChatTurnContext context)
    {
        // The runtime reference is read once into a local, so every check below sees the same
        // instance.
        var runtime = _runtime;
        var readiness = BuildRuntimeReadinessSnapshot();
        if (runtime is null || !readiness.IsRunnable)
        {
            return readiness.Detail ?? FormatAgentUnavailableActionMessage();
        }
        // For example, if the normalized provider id of the running runtime differs from the one
        // in the captured settings, a provider switch has not finished and the send is refused.
        if (!string.Equals(
                WorkerAgentProviderIds.Normalize(runtime.ProviderId),
                WorkerAgentProviderIds.Normalize(context.Settings.ResolvedRuntime.ProviderId),
                StringComparison.Ordinal))
        {
            return "WorkerAI Providerの切り替えが完了していません。再確認してから送信してください。";
        }
        // Sending while work is running is allowed only when the runtime supports in-flight
        // steering. A null result means the preflight passed.
        return context.IsWorkRunning && !runtime.Capabilities.SupportsInFlightSteering
            ? "このWorkerAI Providerは実行中の追加入力に対応していません。現在の作業が完了してから再送してください。"
            : null;
    }

    (WorkChatSendEnvelope Envelope, ChatTurnContext Context) CaptureWorkChatRetryContext(
        WorkChatSendEnvelope envelope)
    {
        // Retries need a message id, a valid work chat target and a non-blank workspace. The
        // workspace path is trimmed, and the attachment list is copied into a read-only array so
        // later changes to the caller's list cannot alter the retry payload.
        if (string.IsNullOrWhiteSpace(envelope.MessageId))
        {
            throw new InvalidOperationException("再送対象のMessageIdが指定されていません。");
        }
        ValidateWorkChatTarget(envelope.Target, allowMissingConversation: true);
        var workspacePath = envelope.Target.WorkspacePath?.Trim();
        if (string.IsNullOrWhiteSpace(workspacePath))
        {
            throw new InvalidOperationException("再送には固定したWorkspaceが必要です。");
        }

        var capturedEnvelope = envelope with
        {
            ImageAttachments = Array.AsReadOnly(envelope.ImageAttachments.ToArray()),
            Target = envelope.Target with { WorkspacePath = workspacePath },
        };
        var context = CaptureChatTurnContext(
            capturedEnvelope.Target,
            capturedEnvelope.MessageId,
            persistUserMessage: true);
        return (capturedEnvelope, context);
    }

    /// <summary>
    /// Returns an error when the retry envelope differs from the stored submission in message id,
    /// source kind, character, conversation, text, creation time or attachment identity. The
    /// character id is compared case-insensitively; the other strings are compared ordinally.
    /// </summary>
    static string? ResolveWorkChatRetryEnvelopeError(
        WorkChatSubmission submission,
        WorkChatSendEnvelope envelope)
    {
        if (!string.Equals(
                submission.MessageId,
                envelope.MessageId,
                StringComparison.Ordinal) ||
            envelope.Target.SourceKind != ChatSourceKind.WorkChat ||
            !string.Equals(
                submission.CharacterId,
                envelope.Target.CharacterId,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                submission.ConversationId,
                envelope.Target.ConversationId,
                StringComparison.Ordinal) ||
            !string.Equals(submission.Text, envelope.Text, StringComparison.Ordinal) ||
            submission.CreatedAt != envelope.CreatedAt ||
            !HasSameAttachmentIdentity(submission.ImageAttachments, envelope.ImageAttachments))
        {
            return "再送対象の固定targetまたはpayloadが永続化済みメッセージと一致しません。";
        }
        return null;
    }

    /// <summary>
    /// Compares attachments position by position by id, file name, media type and byte count only,
    /// not by content. The same attachments in a different order count as different, and media type
    /// is the only field compared case-insensitively.
    /// </summary>
    static bool HasSameAttachmentIdentity(
        IReadOnlyList<AgentImageAttachment> stored,
        IReadOnlyList<AgentImageAttachment> captured)
    {
        if (stored.Count != captured.Count)
        {
            return false;
        }
        for (var index = 0; index < stored.Count; index++)
        {
            var storedAttachment = stored[index];
            var capturedAttachment = captured[index];
            if (!string.Equals(storedAttachment.Id, capturedAttachment.Id, StringComparison.Ordinal) ||
                !string.Equals(
                    storedAttachment.FileName,
                    capturedAttachment.FileName,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    storedAttachment.MediaType,
                    capturedAttachment.MediaType,
                    StringComparison.OrdinalIgnoreCase) ||
                storedAttachment.ByteCount != capturedAttachment.ByteCount)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Capture errors are returned as a NotAccepted result carrying the exception message instead
    /// of being thrown. The retry then runs under the same message-keyed execution as a first send,
    /// using the captured envelope rather than the caller's.
    /// </summary>
    public async Task<WorkChatSubmissionResult> RetryWorkChatSubmissionAsync(
        WorkChatSendEnvelope envelope,
        CancellationToken cancellationToken)
    {
        _updateContext?.ThrowIfRestricted();
        ArgumentNullException.ThrowIfNull(envelope);
        WorkChatSendEnvelope capturedEnvelope;
        ChatTurnContext context;
        try
        {
            (capturedEnvelope, context) = CaptureWorkChatRetryContext(envelope);
        }
        catch (InvalidOperationException exception)
        {
            return new WorkChatSubmissionResult(
                WorkChatSubmissionState.NotAccepted,
                envelope.MessageId,
                envelope.Target.ConversationId,
                exception.Message);
        }

        // The linked token is created only after the retry envelope validates.
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(
                cancellationToken)
            .ConfigureAwait(false);
        return await ExecuteWorkChatSubmissionLockedAsync(
                capturedEnvelope.MessageId,
                operationCancellation.Token,
                () => RetryWorkChatSubmissionCoreAsync(
                    capturedEnvelope,
                    context,
                    operationCancellation.Token))
            .ConfigureAwait(false);
    }
}
