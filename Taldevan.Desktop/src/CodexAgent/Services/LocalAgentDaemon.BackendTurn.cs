/*
 * Runs one character turn against a backend LLM service, and starts a user session guarded by a
 * generation number and a cancellation source. A character turn resolves the provider and model,
 * builds one request, and tries streaming first. If streaming does not handle the turn, it makes a
 * single completion call, stores per-turn state under a turn id, and completes the turn. Session
 * start runs startup, then promotes the session to Active under `_userSessionLock` only if no stop
 * or newer start has replaced it. On any failure it starts a stop or joins one already running,
 * then rethrows.
 */
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : System.IAsyncDisposable
{
    private enum AudioDeviceEventKind
    {
        DevicesChanged = 0,
        RoutingStateChanged = 1,
        DebounceElapsed = 2,
        Stop = 3
    }

    private enum ManualAudioRoutingFailureResolution
    {
        Committed = 0,
        Restored = 1,
        Unrecoverable = 2
    }

    private enum PendingWorkOperationKind
    {
        ArchiveConversation = 0,
        DeleteConversation = 1,
        DeleteProject = 2,
        SwitchWorkspace = 3,
        SwitchCharacter = 4
    }

    private enum RuntimeEventSnapshotEmission
    {
        None = 0,
        FlushIfDirty = 1,
        Immediate = 2
    }

    private enum WorkDispatchResult
    {
        None = 0,
        StartedNewWork = 1,
        SteeredExistingWork = 2
    }

    private enum WorkerStopDeferralResult
    {
        NotRequired = 0,
        Deferred = 1,
        Failed = 2,
        Stopped = 3
    }

    private async Task RunBackendCharacterTurnAsync(
        ChatTurnContext context,
        string trigger,
        string prompt,
        string fallbackTitle,
        string? memoryBlock,
        string? sourceMessageId,
        CancellationToken cancellationToken,
        CodexLlmObservationTrace trace,
        IReadOnlyList<AgentImageAttachment> imageAttachments,
        string spanId,
        DateTimeOffset queuedAt,
        IReadOnlyList<LlmObservabilityMessage> inputMessages,
        Guid? memoryCharacterId)
    {
        // Checks cancellation before any status change, so a turn already cancelled publishes no
        // "responding" snapshot.
        cancellationToken.ThrowIfCancellationRequested();
        var providerKind = ResolveBackendCharacterProviderKind(context.Character.Llm.CharacterProvider);
        var backendProvider = ResolveBackendCharacterProvider(providerKind);
        var providerModel = ResolveBackendCharacterModel(providerKind);
        // A non-blank model on the character wins over the provider default, and either one is
        // then normalized for the provider kind.
        var requestModel = NormalizeBackendCharacterRequestModel(
            providerKind,
            string.IsNullOrWhiteSpace(context.Character.Llm.Character.Model)
                ? providerModel
                : context.Character.Llm.Character.Model!);
        // User-triggered turns ignore `prompt` and send a routing prompt built from the trace's
        // user input, attachments and context. Other triggers send `prompt` unchanged.
        var backendPrompt = string.Equals(trigger, "user", StringComparison.Ordinal)
            ? BuildBackendUserRoutingPrompt(trace.UserInput, imageAttachments, context)
            : prompt;
        // Publishes the status before the token fetch and network call, so the UI shows the
        // provider as busy while waiting.
        _lastStatus = $"{ResolveBackendCharacterProviderDisplayName(providerKind)}応答中: {fallbackTitle}";
        EmitSnapshot();
        // This one request object is shared by the streaming attempt and the non-streaming
        // fallback below.
        var chatRequest = new LlmChatCompletionRequest
        {
            Provider = backendProvider,
            Model = requestModel,
            Messages = BuildBackendCharacterMessages(
                context.Character.PromptText,
                memoryBlock,
                context.Character.FewShotExamples,
                context.RecentMessages,
                backendPrompt,
                imageAttachments,
                context.CanUseWorkerAi,
                context.ConversationContinuationStateJson),
            ResponseSchema = ToJsonElement(CharacterResponseSchema()),
            ReasoningEffort = NormalizeBackendCharacterReasoningEffort(
                providerKind,
                requestModel,
                context.Character.Llm.Character.Effort),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["session_id"] = trace.ConversationId,
                ["conversation_id"] = trace.ConversationId,
                ["conversation_turn_index"] = trace.ConversationTurnIndex.ToString(),
                ["desktop_session_id"] = _rendererSession.SessionId,
                ["trigger"] = trigger,
                ["workspace"] = context.Settings.Workspace,
                ["character_id"] = context.Character.Id,
                ["fallback_title"] = fallbackTitle,
                ["image_count"] = imageAttachments.Count.ToString(),
                ["work_chat_message_id"] = sourceMessageId!
            }
        };
        // The token is fetched once and used by whichever path runs.
        var accessToken = await _backendAccessTokenProvider(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The `&&` short-circuits, so when streaming is disabled for the model the streaming
        // attempt is never called. A false result from that attempt also falls back to
        // `CompleteAsync`.
        var streamed = !IsBackendLlmStreamingDisabled(requestModel) &&
            await TryRunStreamingBackendLlmCharacterTurnAsync(
                accessToken,
                chatRequest,
                context,
                providerKind,
                backendProvider,
                requestModel,
                backendPrompt,
                cancellationToken,
                trace,
                spanId,
                queuedAt,
                inputMessages,
                trigger,
                imageAttachments,
                memoryCharacterId,
                sourceMessageId).ConfigureAwait(false);
        // Rechecks after streaming, so a cancellation raised during the attempt does not fall
        // through to a second, non-streaming request.
        cancellationToken.ThrowIfCancellationRequested();
        if (streamed)
        {
            // The streaming path has finished the turn, so the completion call and the bookkeeping
            // below are skipped.
            return;
        }

        var response = await _llmChatClient.CompleteAsync(accessToken, chatRequest, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // An empty `HistoryId` gets a generated id with a "{provider}-turn" prefix. Otherwise the
        // id is the provider, a hyphen, and the history id as 32 hex digits without hyphens.
        var turnId = response.HistoryId == Guid.Empty
            ? CreateId($"{backendProvider}-turn")
            : $"{backendProvider}-{response.HistoryId:N}";
        // The per-turn dictionaries below are all filled before `CompleteCharacterTurnAsync` is
        // awaited with the same `turnId`.
        _characterThreadId = trace.ConversationId;
        _characterQueuedAt[turnId] = queuedAt;
        _characterTextByTurn[turnId] = response.Content;
        // Attachments are stored only when at least one was sent, so text-only turns add no entry.
        if (imageAttachments.Count > 0)
        {
            _characterImageAttachmentsByTurn[turnId] = imageAttachments;
        }
        // The recorded model is the one the response reports, or the requested model when the
        // response leaves it blank.
        _characterObservationByTurn[turnId] = new CodexTurnObservation(
            context,
            trace,
            spanId,
            queuedAt,
            backendPrompt,
            inputMessages,
            trigger,
            _characterThreadId,
            turnId,
            backendProvider,
            string.IsNullOrWhiteSpace(response.Model) ? requestModel : response.Model,
            context.Character.Llm.Character.Effort,
            context.Character.Llm.Character.ServiceTier,
            ResolveCharacterObservationOperation(providerKind),
            ResolveCharacterObservationSpanName(providerKind),
            ResolveCharacterObservationResource(providerKind),
            ResolveCharacterObservationKind(providerKind),
            null,
            null);
        _characterContextByTurn[turnId] = context;
        // A blank or null source message id leaves no entry in the work-chat map.
        if (!string.IsNullOrWhiteSpace(sourceMessageId))
        {
            _workChatSourceMessageIdByCharacterTurn[turnId] = sourceMessageId;
        }
        // Memory ingest is queued only for user-triggered turns that also supply a memory
        // character id.
        if (string.Equals(trigger, "user", StringComparison.Ordinal) && memoryCharacterId is { } ingestCharacterId)
        {
            _characterMemoryIngestByTurn[turnId] = new PendingMemoryTurnIngest(
                ingestCharacterId, trace.ConversationId, trace.UserInput, trace.StartedAt);
        }
        // The non-streaming path always reports "completed" with no error, since any failure above
        // throws before reaching this call.
        await CompleteCharacterTurnAsync(turnId, "completed", errorMessage: null, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private async Task RunUserSessionStartAsync(
        long generation,
        CancellationTokenSource sessionCancellation,
        CancellationToken cancellationToken)
    {
        // The linked token cancels when either the session's own source or the caller's token is
        // cancelled.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionCancellation.Token, cancellationToken);
        try
        {
            await StartInternalAsync(generation, linkedCancellation.Token).ConfigureAwait(false);
            var activated = false;
            Task? stopTask;
            // A stop or a newer start changes the cancellation source, the generation or the
            // state. Checking all three under the lock means only the start that still owns the
            // session can move it from Starting to Active.
            lock (_userSessionLock)
            {
                activated = ReferenceEquals(_userSessionCancellation, sessionCancellation) &&
                            _userSessionGeneration == generation &&
                            _userSessionState == UserSessionState.Starting;
                if (activated)
                {
                    _userSessionState = UserSessionState.Active;
                }
                // Read under the lock but awaited outside it, so the lock is never held across an
                // await.
                stopTask = _userSessionStopTask;
            }

            if (!activated)
            {
                if (stopTask is not null)
                {
                    await stopTask.ConfigureAwait(false);
                }
                // A superseded start waits for the stop to finish, then throws cancellation. That
                // lands in the catch below like any other failure.
                throw new OperationCanceledException("User session start was superseded by a stop request.");
            }

            // Emitted only after the state is Active, outside the lock.
            EmitSnapshot();
        }
        catch (Exception)
        {
            Task? pendingStopTask = null;
            var emitStoppingSnapshot = false;
            lock (_userSessionLock)
            {
                // A start that no longer owns the session leaves its state alone and only
                // rethrows.
                if (ReferenceEquals(_userSessionCancellation, sessionCancellation) &&
                    _userSessionGeneration == generation)
                {
                    // A failed start still in Starting begins its own stop with reason
                    // StartFailed. If a stop is already under way the caller joins that task
                    // instead, and any other state needs no stop.
                    pendingStopTask = _userSessionState switch
                    {
                        UserSessionState.Starting => BeginFailedStartStop(),
                        UserSessionState.Stopping => _userSessionStopTask,
                        _ => null
                    };
                }
            }

            // The snapshot is emitted outside the lock, and only when this call began the stop.
            if (emitStoppingSnapshot)
            {
                EmitSnapshot();
            }

            if (pendingStopTask is not null)
            {
                await pendingStopTask.ConfigureAwait(false);
            }

            // Rethrows the original exception after any stop has finished, so callers see the real
            // cause.
            throw;

            // Runs inside the lock above; it sets the captured flag so the stopping snapshot is
            // emitted after the lock is released.
            Task BeginFailedStartStop()
            {
                emitStoppingSnapshot = true;
                return BeginUserSessionStopLocked(UserSessionStopReason.StartFailed);
            }
        }
    }
}
