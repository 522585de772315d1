/*
 * Takes a work-chat submission through acceptance, one character turn and a final stored state,
 * then streams and dispatches that turn's reply. ContinueWorkChatSubmissionAsync checks that the
 * conversation is writable and records the submission in the chat history store. It then runs the
 * turn behind _turnLock and stores Accepted, ProcessingFailed, Interrupted or NotAccepted,
 * returning that as a result instead of throwing for ordinary failures. StartCharacterTurnAsync
 * gives each turn a linked cancellation source that voice input can cancel; the core method
 * compacts history, loads images and hands off to the backend turn runner. The streaming helpers
 * build reply text in per-turn dictionaries keyed by turn id, and the work-dispatch methods take
 * _workerControlGate before recording the source text and dispatching a worker turn.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.BackendDesktop.Observability;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Shared.BackendDesktop.Memory;
using DesktopCharacterChatHistoryStore = Taldevan.Desktop.Features.CodexAgent.Services.CharacterChatHistoryStore;
using DesktopCharacterChatConversation = Taldevan.Desktop.Features.CodexAgent.Models.CharacterChatConversation;
using DesktopCharacterChatMessage = Taldevan.Desktop.Features.CodexAgent.Models.CharacterChatMessage;
using DesktopCharacterChatWorkspaceSnapshot = Taldevan.Desktop.Features.CodexAgent.Models.CharacterChatWorkspaceSnapshot;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Whether a failure counts as NotAccepted or ProcessingFailed depends only on whether the
    /// history store accepted the submission before the failure. For example, a read-only
    /// conversation throws at the first check and is stored as NotAccepted, while a failed model
    /// reply is stored as ProcessingFailed.
    /// </summary>
    private async Task<WorkChatSubmissionResult> ContinueWorkChatSubmissionAsync(
        WorkChatSubmission submission,
        ChatTurnContext context,
        CancellationToken cancellationToken)
    {
        // Set to true only after AcceptSubmissionAsync returns, and read by the general catch to
        // pick the failure state.
        var accepted = false;
        try
        {
            // Runs before anything is stored, so an archived or blocked conversation ends in the
            // catch below as NotAccepted with the lifecycle message as its error.
            ThrowIfWorkConversationReadOnly(submission.ConversationId);
            await StartAsync(cancellationToken).ConfigureAwait(false);
            // The normalized list is used for the image check, the stored text and the turn, which
            // gets it through the with-copy of the submission below.
            var imageAttachments = NormalizeImageAttachments(submission.ImageAttachments);
            // A character that cannot take images rejects the whole submission before acceptance,
            // and the status text for the context becomes the stored error message.
            if (imageAttachments.Count > 0 && !CanCharacterAcceptImages(context.Character))
                throw new InvalidOperationException(ResolveImageAttachmentStatusForContext(context));

            // The text stored at acceptance goes through the same formatting as the trace input in
            // ProcessAcceptedWorkChatSubmissionAsync, so history and trace agree on how
            // attachments are summarized.
            var acceptedTurnText = FormatTextWithImageSummary(submission.Text, imageAttachments);
            await _chatHistoryStore.AcceptSubmissionAsync(
                    submission.MessageId,
                    context.Target.CharacterId,
                    context.Target.ConversationId,
                    acceptedTurnText,
                    cancellationToken)
                .ConfigureAwait(false);
            // From here on, any exception except voice interruption or cancellation is recorded as
            // ProcessingFailed, because the message is already in history.
            accepted = true;
            // The snapshot is refreshed only when CanApplyWorkChatCompletion allows it for this
            // context, so it shows the newly accepted submission before the turn starts.
            if (CanApplyWorkChatCompletion(context))
                await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);

            var failure = await ProcessAcceptedWorkChatSubmissionAsync(
                    submission with { ImageAttachments = imageAttachments },
                    context,
                    appendUserTranscript: true,
                    cancellationToken)
                .ConfigureAwait(false);

            // ProcessAcceptedWorkChatSubmissionAsync reports turn failures as a returned exception
            // rather than throwing, so a failed model reply still reaches a persisted ProcessingFailed state
            // here.
            var completedState = failure is null
                ? WorkChatSubmissionState.Accepted
                : WorkChatSubmissionState.ProcessingFailed;
            // IsPersisted in the result depends on whether the store returned a submission record
            // for this message id.
            return await CompleteWorkChatSubmissionStateAsync(
                    submission.MessageId,
                    context,
                    completedState,
                    failure?.Message,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (WorkChatVoiceInputInterruptedException)
        {
            // This catch comes before the general one, so a voice barge-in is stored as
            // Interrupted with no error text, whether or not the submission was accepted.
            return await CompleteWorkChatSubmissionStateAsync(
                    submission.MessageId,
                    context,
                    WorkChatSubmissionState.Interrupted,
                    errorMessage: null,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Cancellation propagates instead of being recorded as a failure; any other exception
            // becomes a stored ProcessingFailed or NotAccepted state.
            cancellationToken.ThrowIfCancellationRequested();
            // Example: the store call throws, so accepted is still false and the state is
            // NotAccepted; if StartCharacterTurnAsync throws after acceptance, the state is
            // ProcessingFailed.
            var failedState = accepted
                ? WorkChatSubmissionState.ProcessingFailed
                : WorkChatSubmissionState.NotAccepted;
            // The exception message is kept as the stored error.
            return await CompleteWorkChatSubmissionStateAsync(
                    submission.MessageId,
                    context,
                    failedState,
                    exception.Message,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs one character turn for an already accepted submission under _turnLock. It returns the
    /// failure instead of throwing, so the caller can always store a final state; only cancellation
    /// propagates.
    /// </summary>
    private async Task<Exception?> ProcessAcceptedWorkChatSubmissionAsync(
        WorkChatSubmission submission,
        ChatTurnContext context,
        bool appendUserTranscript,
        CancellationToken cancellationToken)
    {
        // The turn index goes up before the lock is awaited, so it follows call order rather than
        // the order in which calls get the lock.
        var conversationTurnIndex = ++_conversationTurnIndex;
        var traceInput = FormatTextWithImageSummary(submission.Text, submission.ImageAttachments);
        // The status is set before waiting on the lock, so it also shows while this turn is queued
        // behind another one.
        SetStatus("キャラクターが作業指示を整理しています。");
        // WaitAsync sits outside the try, so a cancelled wait throws without reaching the finally
        // and never releases a lock it did not take.
        await _turnLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the lock, because the conversation may have been blocked or
            // archived while this turn waited.
            ThrowIfWorkConversationReadOnly(submission.ConversationId);
            // Clears any failure left for this message id by an earlier run, such as a retry, so
            // only a failure from this turn is reported below.
            _workChatTurnFailuresBySourceMessageId.Remove(submission.MessageId);
            // The trace is tagged with the target conversation id and the turn index taken above.
            var trace = CodexLlmObservationFactory.StartTrace(
                traceInput,
                DateTimeOffset.UtcNow,
                context.Target.ConversationId,
                conversationTurnIndex);
            // The routing prompt carries the images, while the raw submission text is passed as
            // the fallback title.
            await StartCharacterTurnAsync(
                    BuildUserRoutingPromptWithImages(submission.Text, submission.ImageAttachments, context),
                    submission.Text,
                    context,
                    cancellationToken,
                    trace,
                    trigger: "user",
                    submission.ImageAttachments,
                    sourceMessageId: submission.MessageId)
                .ConfigureAwait(false);
            // A failure recorded for this message during the turn becomes the returned exception,
            // and Remove also clears the entry in the same step.
            if (_workChatTurnFailuresBySourceMessageId.Remove(submission.MessageId, out var failure))
                return new DesktopLlmChatException(failure);

            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter lets other exceptions in even after cancellation; in that case
            // cancellation is rethrown here instead of being stored as a failure.
            cancellationToken.ThrowIfCancellationRequested();
            _lastError = exception.Message;
            // Drops any partial assistant reply still pending for this context, so it is not shown
            // after the failure.
            RemovePendingAssistantTranscriptForContext(context);
            // The error message is saved into the chat for this context before the worker status
            // fields are set to the error.
            await SaveChatErrorAsync(context, exception.Message, cancellationToken).ConfigureAwait(false);
            _workerStatus = "エラー";
            _workerDetailText = exception.Message;
            SetStatus("キャラクター応答に失敗しました。");
            return exception;
        }
        finally
        {
            // Released on both success and failure, so the next queued turn can run.
            _turnLock.Release();
        }
    }

    /// <summary>
    /// Stores the new state and refreshes the snapshot when allowed. Cancellation is checked only
    /// after the store write, so a state already written stays stored even if the caller is
    /// cancelled.
    /// </summary>
    private async Task<WorkChatSubmission> MarkWorkChatSubmissionStateAsync(
        string messageId,
        ChatTurnContext context,
        WorkChatSubmissionState state,
        string? errorMessage,
        CancellationToken cancellationToken)
    {
        var submission = await _chatHistoryStore.MarkSubmissionStateAsync(
                messageId,
                context.Target.CharacterId,
                context.Target.ConversationId,
                state,
                errorMessage,
                cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (CanApplyWorkChatCompletion(context))
        {
            await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }

        return submission;
    }

    /// <summary>
    /// When the store returns no submission record, the result is built from the inputs, with a
    /// null conversation id and IsPersisted false.
    /// </summary>
    private async Task<WorkChatSubmissionResult> CompleteWorkChatSubmissionStateAsync(
        string messageId,
        ChatTurnContext context,
        WorkChatSubmissionState state,
        string? errorMessage,
        CancellationToken cancellationToken)
    {
        var submission = await MarkWorkChatSubmissionStateAsync(
                messageId,
                context,
                state,
                errorMessage,
                cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Example: the store has no record for the message id, so the caller still gets the
        // requested state and error text, but with IsPersisted false.
        return submission is null
            ? new WorkChatSubmissionResult(state, messageId, ConversationId: null, errorMessage, IsPersisted: false)
            : ToSubmissionResult(submission, isPersisted: true);
    }

    /// <summary>
    /// Copies the stored state, ids and error into a result, with the persisted flag supplied by
    /// the caller.
    /// </summary>
    private static WorkChatSubmissionResult ToSubmissionResult(
        WorkChatSubmission submission,
        bool isPersisted)
    {
        return new WorkChatSubmissionResult(
            submission.State,
            submission.MessageId,
            submission.ConversationId,
            submission.ErrorMessage,
            isPersisted);
    }

    /// <summary>
    /// Results for read-only conversations are always NotAccepted and carry the conversation's
    /// lifecycle error text.
    /// </summary>
    private static WorkChatSubmissionResult CreateReadOnlyConversationSubmissionResult(
        string messageId,
        DesktopCharacterChatConversation conversation,
        bool isPersisted)
    {
        return new WorkChatSubmissionResult(
            WorkChatSubmissionState.NotAccepted,
            messageId,
            conversation.Id,
            ResolveConversationLifecycleError(conversation),
            isPersisted);
    }

    /// <summary>
    /// A conversation that is still archiving gets the message about retrying image deletion; any
    /// other inactive conversation gets the archived message.
    /// </summary>
    private static string ResolveConversationLifecycleError(DesktopCharacterChatConversation conversation)
    {
        return conversation.IsArchiving
            ? "この作業チャットは画像削除を再試行中のため、送信や再試行はできません。"
            : "この作業チャットはアーカイブ済みのため、送信や再試行はできません。";
    }

    /// <summary>
    /// The blocked-id map is checked first, so a conversation being archived gets the
    /// archiving-in-progress message even if it is still active.
    /// </summary>
    private void ThrowIfWorkConversationReadOnly(DesktopCharacterChatConversation conversation)
    {
        if (_blockedWorkConversationIds.ContainsKey(conversation.Id))
            throw new InvalidOperationException("この作業チャットはアーカイブ処理中のため、送信や再試行はできません。");

        if (!conversation.IsActive)
            throw new InvalidOperationException(ResolveConversationLifecycleError(conversation));
    }

    /// <summary>
    /// Without a conversation object, only the blocked map and the snapshot's selected conversation
    /// can be checked. An inactive conversation that is not selected and not in the map passes this
    /// check.
    /// </summary>
    private void ThrowIfWorkConversationReadOnly(string conversationId)
    {
        if (_blockedWorkConversationIds.ContainsKey(conversationId))
            throw new InvalidOperationException("この作業チャットはアーカイブ処理中のため、送信や再試行はできません。");

        // The snapshot may be null before the first refresh; then only the blocked map applies.
        var snapshotConversation = _workChatSnapshot?.SelectedConversation;
        if (snapshotConversation is not null &&
            string.Equals(snapshotConversation.Id, conversationId, StringComparison.Ordinal) &&
            !snapshotConversation.IsActive)
        {
            throw new InvalidOperationException(ResolveConversationLifecycleError(snapshotConversation));
        }
    }

    /// <summary>
    /// Only the selected character's id is normalized here, so submission.CharacterId must already
    /// be in normalized form to match. Case is ignored.
    /// </summary>
    private bool IsSubmissionCharacterSelected(WorkChatSubmission submission)
    {
        return string.Equals(
            submission.CharacterId,
            CharacterChatHistoryStore.NormalizeCharacterId(_selectedCharacter.Id),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims the recent message history to fit the model's context window and adds continuation
    /// state from the compaction service. The context comes back unchanged when compaction cannot
    /// apply or fails for reasons other than cancellation.
    /// </summary>
    private async Task<ChatTurnContext> PrepareConversationCompactionAsync(
        ChatTurnContext context,
        string currentUserInput,
        string memoryBlock,
        int imageCount,
        CancellationToken cancellationToken)
    {
        // Without a conversation id or a history boundary message there is nothing to compact
        // against, so the context is used as it is.
        if (string.IsNullOrWhiteSpace(context.Target.ConversationId) ||
            string.IsNullOrWhiteSpace(context.HistoryBoundaryMessageId))
        {
            return context;
        }

        try
        {
            var providerKind = ResolveBackendCharacterProviderKind(context.Character.Llm.CharacterProvider);
            var provider = ResolveBackendCharacterProvider(providerKind);
            var configuredModel = ResolveBackendCharacterModel(providerKind);
            // A model set on the character itself overrides the model configured for the provider.
            var model = string.IsNullOrWhiteSpace(context.Character.Llm.Character.Model)
                ? configuredModel
                : context.Character.Llm.Character.Model;
            var requestModel = NormalizeBackendCharacterRequestModel(providerKind, model);
            // Worker-capable contexts are charged for the work-routing instructions; other
            // contexts are charged for the normal chat instructions.
            var routingInstructions = context.CanUseWorkerAi
                ? CharacterRoutingService.Instructions
                : CharacterRoutingService.NormalChatInstructions;
            // Tokens the compaction must leave room for: a fixed 4,096, 2,048 per image, estimates
            // for prompt, memory, instructions and input, and up to five few-shot pairs at 16
            // extra each. Example: 2 images and 3 examples give 4,096 + 4,096 + 48 plus the text
            // estimates.
            var additionalContextTokens =
                4_096 +
                imageCount * 2_048 +
                ConversationCompactionService.EstimateTextTokens(context.Character.PromptText) +
                ConversationCompactionService.EstimateTextTokens(memoryBlock) +
                ConversationCompactionService.EstimateTextTokens(routingInstructions) +
                ConversationCompactionService.EstimateTextTokens(currentUserInput) +
                (context.Character.FewShotExamples ?? Array.Empty<CharacterFewShotExample>())
                    .Take(5)
                    .Sum(example =>
                        ConversationCompactionService.EstimateTextTokens(example.UserText) +
                        ConversationCompactionService.EstimateTextTokens(example.AssistantText) +
                        16);
            var preparation = await _conversationCompactionService.PrepareAsync(
                    new ConversationCompactionPreparationRequest(
                        context.Target.ConversationId,
                        context.Target.CharacterId,
                        context.HistoryBoundaryMessageId,
                        provider,
                        requestModel,
                        additionalContextTokens,
                        context.RecentMessages),
                    cancellationToken)
                .ConfigureAwait(false);
            // Only the recent messages and the continuation state are replaced; the rest of the
            // context is kept.
            return context with
            {
                RecentMessages = preparation.RecentMessages,
                ConversationContinuationStateJson = preparation.ContinuationStateJson
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Any non-cancellation failure is logged as a warning, and the turn goes on with
            // uncompacted recent messages.
            Trace.TraceWarning("[conversation-compaction] Falling back to recent raw messages: " + exception.Message);
            return context;
        }
    }

    /// <summary>
    /// Serializes work on the same message id, so duplicate or repeated submissions for one message
    /// run one after another. Different message ids get separate semaphores and can run at the same
    /// time.
    /// </summary>
    private async Task<WorkChatSubmissionResult> ExecuteWorkChatSubmissionLockedAsync(
        string messageId,
        CancellationToken cancellationToken,
        Func<Task<WorkChatSubmissionResult>> action)
    {
        var submissionLock = _workChatSubmissionLocks.GetOrAdd(
            messageId,
            _ => new SemaphoreSlim(1, 1));
        // Awaited outside the try, so a cancelled wait never releases the semaphore.
        await submissionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            submissionLock.Release();
        }
    }

    /// <summary>
    /// The turn runs under its own cancellation, so voice input can talk over the character
    /// (barge-in) and end the reply and its speech without cancelling the caller. An interrupted
    /// turn ends quietly with the interruption notice. The character counts as responding from
    /// here until the turn ends, however it ends, unless a newer turn has taken over.
    /// </summary>
    private async Task StartCharacterTurnAsync(
        string prompt,
        string fallbackTitle,
        ChatTurnContext context,
        CancellationToken cancellationToken,
        CodexLlmObservationTrace? trace = null,
        string trigger = "user",
        IReadOnlyList<AgentImageAttachment>? imageAttachments = null,
        string? sourceMessageId = null)
    {
        // Linked to the caller's token, so cancelling the caller also cancels the turn, while the
        // turn's own source can be cancelled alone. It is disposed when the method returns.
        using var turnCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Registers this turn as the current one and resets every interruption flag, so state from
        // an earlier turn cannot mark this one as interrupted.
        lock (_characterTurnCancellationLock)
        {
            _characterTurnCancellation = turnCancellation;
            _characterTurnInterrupted = false;
            _characterTurnInterruptedByVoiceInput = false;
            _characterTurnPlaybackStarted = false;
            _characterTurnInterruptionMessage = null;
        }

        // Set and emitted before the turn runs, so the snapshot shows the character as responding
        // for the whole turn.
        _isCharacterResponding = true;
        EmitSnapshot();
        try
        {
            await StartCharacterTurnCoreAsync(prompt, fallbackTitle, context, turnCancellation.Token, trace, trigger, imageAttachments, sourceMessageId)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && _characterTurnInterruptedByVoiceInput)
        {
            // Reached only when the caller's token is not cancelled and voice input set the
            // interruption flag. Any other cancellation propagates to the caller.
            RemovePendingAssistantTranscriptForContext(context);
            SetStatus(_characterTurnInterruptionMessage ?? "キャラクターの応答を中断しました。");
        }
        finally
        {
            lock (_characterTurnCancellationLock)
            {
                // Example: turn A starts, then turn B replaces the field. When A ends, the
                // references differ, so B stays registered and the character still counts as
                // responding.
                if (ReferenceEquals(_characterTurnCancellation, turnCancellation))
                {
                    _characterTurnCancellation = null;
                    _isCharacterResponding = false;
                }
            }

            // Emitted on every exit path, so the snapshot always reflects the final responding
            // state.
            EmitSnapshot();
        }
    }

    /// <summary>
    /// A caller without a trace gets one here, using the current turn index without incrementing
    /// it.
    /// </summary>
    private async Task StartCharacterTurnCoreAsync(
        string prompt,
        string fallbackTitle,
        ChatTurnContext context,
        CancellationToken cancellationToken,
        CodexLlmObservationTrace? trace,
        string trigger,
        IReadOnlyList<AgentImageAttachment>? imageAttachments,
        string? sourceMessageId)
    {
        trace ??= CodexLlmObservationFactory.StartTrace(
            fallbackTitle,
            DateTimeOffset.UtcNow,
            context.Target.ConversationId,
            _conversationTurnIndex);
        try
        {
            // The routing prompt, not the raw user text, is what the compaction step counts as
            // current input.
            context = await PrepareConversationCompactionAsync(
                    context,
                    currentUserInput: prompt,
                    memoryBlock: null!,
                    imageAttachments?.Count ?? 0,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("[conversation-compaction] Falling back to recent raw messages after preflight failure: " + exception.Message);
        }

        // The backend reads images only as data URIs, so stored attachments are loaded first.
        imageAttachments = await MaterializeImageAttachmentsAsync(
                imageAttachments ?? Array.Empty<AgentImageAttachment>(),
                includeDataUri: true,
                cancellationToken)
            .ConfigureAwait(false);
        // Queue time is taken after compaction and image loading, so the observation does not
        // count that preparation time.
        var queuedAt = DateTimeOffset.UtcNow;
        // The observed input is a single user message holding the routing prompt.
        var inputMessages = new[] { new LlmObservabilityMessage("user", prompt) };
        // Each backend turn gets a fresh span id under the trace.
        await RunBackendCharacterTurnAsync(
                context,
                trigger,
                prompt,
                fallbackTitle,
                memoryBlock: null,
                sourceMessageId,
                cancellationToken,
                trace,
                imageAttachments,
                CodexLlmObservationFactory.CreateSpanId(),
                queuedAt,
                inputMessages,
                memoryCharacterId: null)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Streams the reply, showing the spoken part as it arrives, then completes the turn like a
    /// blocking reply. An empty stream marks the model as not streaming-capable and returns false,
    /// so the caller makes one blocking call instead.
    /// </summary>
    private async Task<bool> TryRunStreamingBackendLlmCharacterTurnAsync(
        string accessToken,
        LlmChatCompletionRequest chatRequest,
        ChatTurnContext context,
        CharacterLlmProviderKind providerKind,
        string provider,
        string requestModel,
        string backendPrompt,
        CancellationToken cancellationToken,
        CodexLlmObservationTrace trace,
        string spanId,
        DateTimeOffset queuedAt,
        IReadOnlyList<LlmObservabilityMessage> inputMessages,
        string trigger,
        IReadOnlyList<AgentImageAttachment>? imageAttachments,
        Guid? memoryCharacterId,
        string? sourceMessageId)
    {
        // Turn ids are prefixed with the provider name.
        var turnId = CreateId($"{provider}-turn");
        // Per-turn state is set up before the first chunk arrives, so the text accumulation and
        // observation updates below find their entries.
        RegisterStreamingBackendCharacterTurn(
            turnId,
            context,
            providerKind,
            provider,
            requestModel,
            backendPrompt,
            trace,
            spanId,
            queuedAt,
            inputMessages,
            trigger,
            imageAttachments ?? Array.Empty<AgentImageAttachment>(),
            memoryCharacterId);
        // Links the turn to the originating work-chat message only when one was given;
        // ClearCharacterTurnState removes this link together with the rest of the turn's state.
        if (!string.IsNullOrWhiteSpace(sourceMessageId))
        {
            _workChatSourceMessageIdByCharacterTurn[turnId] = sourceMessageId;
        }

        // The parser pulls the spoken part out of the reply text as it grows.
        var parser = new CharacterRouteStreamParser();
        await foreach (var chunk in _llmChatClient.StreamAsync(accessToken, chatRequest, cancellationToken)
                           .ConfigureAwait(false))
        {
            // A stream without deltas carries the whole reply in its completed chunk.
            var delta = chunk.Delta
                ?? (string.IsNullOrEmpty(_characterTextByTurn.GetValueOrDefault(turnId)) ? chunk.Content : null)
                ?? string.Empty;
            // Content is used only while no text has built up yet. Example: deltas "He" and "llo",
            // then a final chunk with Content "Hello" and no Delta, give an empty delta, so the
            // text stays "Hello" instead of doubling.
            if (delta.Length > 0)
            {
                _characterTextByTurn[turnId] = (_characterTextByTurn.GetValueOrDefault(turnId) ?? string.Empty) + delta;
                // The pending transcript changes only when a delta adds to the spoken text, not
                // for parts of the reply that are not spoken.
                if (parser.Feed(delta).Length > 0)
                {
                    SetPendingAssistantTranscriptForContext(parser.SpokenTextSoFar, context);
                }
            }

            // Every chunk refreshes the observed model, falling back to the requested model when
            // the chunk names none.
            UpdateStreamingObservationFromCompletedChunk(turnId, chunk, requestModel);
        }

        // A reply that is empty or only whitespace marks the model as unable to stream, so
        // IsBackendLlmStreamingDisabled skips streaming for it later. The turn's state is cleared
        // so the blocking retry starts fresh.
        if (string.IsNullOrWhiteSpace(_characterTextByTurn.GetValueOrDefault(turnId)))
        {
            MarkBackendLlmStreamingUnsupported(requestModel);
            ClearCharacterTurnState(turnId);
            return false;
        }

        await CompleteCharacterTurnAsync(turnId, "completed", errorMessage: null, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Sets up every per-turn dictionary entry that streaming and completion read. Text starts
    /// empty so appends build from nothing, and images are stored only when there are any.
    /// </summary>
    private void RegisterStreamingBackendCharacterTurn(
        string turnId,
        ChatTurnContext context,
        CharacterLlmProviderKind providerKind,
        string provider,
        string requestModel,
        string backendPrompt,
        CodexLlmObservationTrace trace,
        string spanId,
        DateTimeOffset queuedAt,
        IReadOnlyList<LlmObservabilityMessage> inputMessages,
        string trigger,
        IReadOnlyList<AgentImageAttachment>? imageAttachments,
        Guid? memoryCharacterId)
    {
        // The shared thread id is overwritten with this turn's trace conversation id.
        _characterThreadId = trace.ConversationId;
        _characterQueuedAt[turnId] = queuedAt;
        _characterTextByTurn[turnId] = string.Empty;
        if (imageAttachments.Count > 0)
            _characterImageAttachmentsByTurn[turnId] = imageAttachments;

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
            provider,
            requestModel,
            context.Character.Llm.Character.Effort,
            context.Character.Llm.Character.ServiceTier,
            ResolveCharacterObservationOperation(providerKind),
            ResolveCharacterObservationSpanName(providerKind),
            ResolveCharacterObservationResource(providerKind),
            ResolveCharacterObservationKind(providerKind),
            null,
            null);
        // Kept per turn, so deltas can later find the context to update the pending transcript.
        _characterContextByTurn[turnId] = context;

        // A pending memory ingest is queued only for user-triggered turns that name a memory
        // character.
        if (string.Equals(trigger, "user", StringComparison.Ordinal) && memoryCharacterId.HasValue)
        {
            _characterMemoryIngestByTurn[turnId] = new PendingMemoryTurnIngest(
                memoryCharacterId.Value,
                trace.ConversationId,
                trace.UserInput,
                trace.StartedAt);
        }
    }

    /// <summary>
    /// Appends the delta to the turn's text and feeds the parser. Each speech segment is written to
    /// the channel first, and the transcript is updated only once isRevealed reports true, so
    /// hidden speech does not show up early.
    /// </summary>
    private async Task ConsumeBackendLlmDeltaAsync(
        string turnId,
        string delta,
        CharacterRouteStreamParser parser,
        StreamingSpeechSegmenter segmenter,
        System.Threading.Channels.ChannelWriter<string> writer,
        Func<bool> isRevealed,
        CancellationToken cancellationToken)
    {
        if (delta.Length == 0)
            return;

        _characterTextByTurn[turnId] = (_characterTextByTurn.GetValueOrDefault(turnId) ?? string.Empty) + delta;
        var speechDelta = parser.Feed(delta);
        if (speechDelta.Length == 0)
            return;

        foreach (var segment in segmenter.Feed(speechDelta))
        {
            await writer.WriteAsync(segment, cancellationToken).ConfigureAwait(false);
            if (isRevealed())
            {
                UpdatePendingAssistantTranscriptForContext(
                    parser.SpokenTextSoFar,
                    _characterContextByTurn.GetValueOrDefault(turnId));
            }
        }
    }

    /// <summary>
    /// Feeds the spoken text the stream has not yet passed to the segmenter, then flushes the
    /// segmenter's buffered tail. Example: spokenTextSoFar "Hello" and final text "Hello world"
    /// leave " world"; a final text that does not start with the earlier part is fed in full.
    /// </summary>
    private async Task FlushRemainingStreamingSpeechAsync(
        string finalSpokenText,
        ChatTurnContext? context,
        string spokenTextSoFar,
        bool spokenTextCompleted,
        StreamingSpeechSegmenter segmenter,
        System.Threading.Channels.ChannelWriter<string> writer,
        Func<bool> isRevealed,
        CancellationToken cancellationToken)
    {
        var remainingText = string.Empty;
        if (!spokenTextCompleted)
        {
            remainingText = finalSpokenText.StartsWith(spokenTextSoFar, StringComparison.Ordinal)
                ? finalSpokenText[spokenTextSoFar.Length..]
                : finalSpokenText;
        }

        // When nothing was spoken during streaming, the leftover text is normalized for speech and
        // trimmed before it reaches the segmenter.
        if (remainingText.Length > 0 && string.IsNullOrEmpty(spokenTextSoFar))
            remainingText = TtsStreamAudioAssembler.NormalizeTextForSpeech(remainingText).Trim();

        if (remainingText.Length > 0)
        {
            foreach (var segment in segmenter.Feed(remainingText))
            {
                await writer.WriteAsync(segment, cancellationToken).ConfigureAwait(false);
                if (isRevealed())
                    UpdatePendingAssistantTranscriptForContext(finalSpokenText, context);
            }
        }

        // Flush emits whatever the segmenter still holds, even when there was no remaining text.
        foreach (var segment in segmenter.Flush())
        {
            await writer.WriteAsync(segment, cancellationToken).ConfigureAwait(false);
            if (isRevealed())
                UpdatePendingAssistantTranscriptForContext(finalSpokenText, context);
        }
    }

    /// <summary>
    /// Builds a route from whatever spoken text has been parsed so far. It never starts work and
    /// uses an empty prompt and title; text that is only whitespace becomes empty.
    /// </summary>
    private static CharacterRoute ResolvePartialStreamingRoute(CharacterRouteStreamParser parser)
    {
        var spokenText = string.IsNullOrWhiteSpace(parser.SpokenTextSoFar)
            ? string.Empty
            : parser.SpokenTextSoFar;
        return new CharacterRoute(
            SpokenText: spokenText,
            ShouldStartWork: false,
            WorkPrompt: string.Empty,
            Title: string.Empty);
    }

    /// <summary>
    /// Only the model field of an existing observation is updated; a turn with no observation is
    /// ignored.
    /// </summary>
    private void UpdateStreamingObservationFromCompletedChunk(
        string turnId,
        LlmChatCompletionStreamChunk chunk,
        string fallbackModel)
    {
        if (!_characterObservationByTurn.TryGetValue(turnId, out var observation))
            return;

        _characterObservationByTurn[turnId] = observation with
        {
            Model = string.IsNullOrWhiteSpace(chunk.Model) ? fallbackModel : chunk.Model
        };
    }

    /// <summary>
    /// Setting the environment variable to "0" disables streaming for every model; otherwise only
    /// models already marked as unable to stream are skipped.
    /// </summary>
    private bool IsBackendLlmStreamingDisabled(string requestModel)
    {
        var envOverride = Environment.GetEnvironmentVariable("TALDEVAN_DESKTOP_LLM_STREAM");
        if (string.Equals(envOverride, "0", StringComparison.Ordinal))
            return true;

        return _backendLlmStreamingUnsupportedModels.Contains(requestModel);
    }

    /// <summary>
    /// Blank model names are not recorded, so they are never blocked from streaming.
    /// </summary>
    private void MarkBackendLlmStreamingUnsupported(string requestModel)
    {
        if (string.IsNullOrWhiteSpace(requestModel))
            return;

        _backendLlmStreamingUnsupportedModels.Add(requestModel);
    }

    /// <summary>
    /// Removes the turn from every per-turn map that RegisterStreamingBackendCharacterTurn fills,
    /// and also its source-message link.
    /// </summary>
    private void ClearCharacterTurnState(string turnId)
    {
        _characterTextByTurn.Remove(turnId);
        _characterMemoryIngestByTurn.Remove(turnId);
        _characterQueuedAt.Remove(turnId);
        _characterObservationByTurn.Remove(turnId);
        _characterContextByTurn.TryRemove(turnId, out _);
        _characterImageAttachmentsByTurn.Remove(turnId);
        _workChatSourceMessageIdByCharacterTurn.Remove(turnId);
    }

    /// <summary>
    /// Uses the parent observation's context when there is one. Otherwise it takes the current chat
    /// target, as work chat for a work-assistant character and normal chat for others, and a fresh
    /// context that does not persist the user message.
    /// </summary>
    private async Task<WorkDispatchResult> StartOrSteerWorkAsync(
        CharacterRoute route,
        string sourceText,
        IReadOnlyList<AgentImageAttachment>? sourceImageAttachments,
        CodexTurnObservation? parentObservation,
        CancellationToken cancellationToken)
    {
        // _workerControlGate makes work starts and steers run one at a time.
        await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var observationContext = parentObservation?.Context;
            var chatTarget = observationContext?.Target ?? CaptureCurrentChatTarget(
                _selectedCharacter.Purpose == CharacterPurpose.WorkAssistant
                    ? ChatSourceKind.WorkChat
                    : ChatSourceKind.NormalChat);
            var context = observationContext ?? CaptureInitialChatTurnContext(chatTarget, CreateId("work-dispatch"), persistUserMessage: false);
            return await StartOrSteerWorkCoreAsync(
                    route,
                    sourceText,
                    sourceImageAttachments,
                    parentObservation,
                    context,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _workerControlGate.Release();
        }
    }

    /// <summary>
    /// Same gate as StartOrSteerWorkAsync, but the caller supplies the context directly.
    /// </summary>
    private async Task<WorkDispatchResult> StartOrSteerWorkWithContextAsync(
        CharacterRoute route,
        string sourceText,
        IReadOnlyList<AgentImageAttachment>? sourceImageAttachments,
        CodexTurnObservation? parentObservation,
        ChatTurnContext context,
        CancellationToken cancellationToken)
    {
        await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await StartOrSteerWorkCoreAsync(
                    route,
                    sourceText,
                    sourceImageAttachments,
                    parentObservation,
                    context,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _workerControlGate.Release();
        }
    }

    /// <summary>
    /// Records the source text as a new user message, then dispatches the worker turn. The target
    /// conversation id must be non-null here.
    /// </summary>
    private async Task<WorkDispatchResult> StartOrSteerWorkCoreAsync(
        CharacterRoute route,
        string sourceText,
        IReadOnlyList<AgentImageAttachment>? sourceImageAttachments,
        CodexTurnObservation? parentObservation,
        ChatTurnContext context,
        CancellationToken cancellationToken)
    {
        var sessionChatTarget = context.Target;
        var sourceMessageId = CreateId("work-source");
        
        // The history write is not awaited, so the dispatch below does not wait for the message to
        // be stored.
        _ = _chatHistoryStore.AddMessageOnceAsync(
                sourceMessageId,
                sessionChatTarget.ConversationId!,
                TranscriptRole.User,
                sourceText,
                null,
                cancellationToken);
        
        return await DispatchWorkerTurnAsync(
                route,
                sourceImageAttachments,
                parentObservation,
                context,
                cancellationToken)
            .ConfigureAwait(false);
    }
}
