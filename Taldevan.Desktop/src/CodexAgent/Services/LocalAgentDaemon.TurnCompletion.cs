/*
 * Finishes the turns the daemon runs on its character and worker AI sessions and keeps the shared
 * per-turn dictionaries and status fields consistent afterwards. A character turn resolves a route
 * from the raw reply and speaks it. It reveals and saves the transcript once playback starts or
 * speech ends, may dispatch or steer worker work, then closes the trace and queues memory ingest,
 * with cleanup running in a finally block. Starting a worker turn follows a begin,
 * register-candidate, confirm-or-abandon sequence under _workerCompletionGate, so turn ids
 * reported before the start response arrives can be kept or discarded. A finished worker turn is
 * completed under _turnLock and then _workerControlGate, and its result may be handed back to the
 * character as a new "work_relay" turn.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
    {
        /// <summary>
        /// Called when a worker run could not be recorded. The shared worker fields are reset only
        /// when turnId is blank or equals the current _workTurnId, so a failure reported for an
        /// older turn does not clear a newer running one.
        /// </summary>
        private void HandleWorkerRunRegistrationFailure(string turnId, Exception exception)
        {
            var message = "WorkerAIの実行記録を開始できませんでした: " + exception.Message;
            if (string.IsNullOrWhiteSpace(turnId) || string.Equals(_workTurnId, turnId, StringComparison.Ordinal))
            {
                _workTurnId = null;
                _isWorkRunning = false;
                _activeWorkerRunId = null;
                _workerStatus = "失敗";
                _workerDetailText = message;
                _lastWorkSummary = message;
            }
            // Per-turn buffers are dropped for any non-blank id, even when it is not the current
            // turn.
            if (!string.IsNullOrWhiteSpace(turnId))
            {
                _workTextByTurn.Remove(turnId);
                _workTitleByTurn.Remove(turnId);
                _workObservationByTurn.Remove(turnId);
                // The pending operation is cleared only when it matches both the current work
                // thread and this turn.
                if (_pendingWorkOperation?.Matches(_workThreadId, turnId) == true)
                {
                    _pendingWorkOperation = null;
                }
            }
            // Progress aggregation is reset and a snapshot is emitted on every path, including a
            // blank turnId.
            ResetWorkerProgressAggregation();
            EmitSnapshot();
        }

        /// <summary>
        /// Ends a character turn. The context comes from _characterContextByTurn and falls back to
        /// the observation's context. A failed turn publishes an error span, completes the trace
        /// and saves a chat error. A successful turn goes through
        /// CompleteCharacterTurnAfterRouteAsync. The finally block removes per-turn state on both
        /// paths and passes the dispatch result so the status text reflects it.
        /// </summary>
        private async Task CompleteCharacterTurnAsync(string turnId, string status, string? errorMessage, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var workDispatch = WorkDispatchResult.None;
            _characterObservationByTurn.TryGetValue(turnId, out var observation);
            _characterContextByTurn.TryGetValue(turnId, out var context);
            context ??= observation?.Context;
            // Without any context the reply has no fixed destination, so it is discarded and the
            // status override makes _lastStatus show the discard message.
            if (context is null)
            {
                _lastError = "固定送信先のない遅延応答を破棄しました。";
                RemovePendingAssistantTranscript();
                CleanupCharacterTurnState(turnId, status, workDispatch, cancellationToken, _lastError);
                return;
            }
            _characterImageAttachmentsByTurn.TryGetValue(turnId, out var imageAttachments);
            _workChatSourceMessageIdByCharacterTurn.TryGetValue(turnId, out var sourceMessageId);
            // A missing attachment entry becomes an empty array so later code can read Count
            // without a null check.
            imageAttachments ??= Array.Empty<AgentImageAttachment>();
            try
            {
                var rawText = _characterTextByTurn.GetValueOrDefault(turnId) ?? string.Empty;
                // Only the exact status "failed" takes the error path; any other status is treated
                // as a completed reply.
                if (status == "failed")
                {
                    if (observation is not null)
                    {
                        await PublishObservationAsync(BuildTurnSpan(observation, rawText, "error", "CodexTurnFailed", errorMessage), cancellationToken).ConfigureAwait(false);
                        await CompleteTraceAsync(observation.Context, observation.Trace, errorMessage ?? rawText, "error", "CodexTurnFailed", errorMessage, cancellationToken).ConfigureAwait(false);
                    }
                    if (context is not null)
                    {
                        RemovePendingAssistantTranscriptForContext(context);
                        await SaveChatErrorAsync(context, errorMessage ?? "キャラクター応答が失敗しました。", cancellationToken).ConfigureAwait(false);
                    }
                    return;
                }

                // The route is parsed from the raw text with a fallback; work fields are blanked
                // when the context cannot use the worker AI.
                var route = ResolveCharacterRouteForTurn(turnId, rawText, context);
                // A turn triggered by "work_relay" reports worker results. It may neither dispatch
                // new work nor enqueue memory ingest.
                var canGenerateApproval = !string.Equals(observation?.Trigger, "work_relay", StringComparison.Ordinal);
                // RunContinuationsAsynchronously keeps the reveal task's continuation from running
                // inline inside the playback-started callback.
                var revealSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The callback runs when playback begins. It marks the turn as playing and
                // releases the reveal, so the text appears as the voice starts.
                var speakTask = SpeakAsync(route.SpokenText, context, () =>
                {
                    MarkCharacterTurnPlaybackStarted();
                    revealSignal.TrySetResult();
                }, cancellationToken);
                workDispatch = await CompleteCharacterTurnAfterRouteAsync(
                    turnId,
                    context,
                    rawText,
                    route,
                    observation,
                    imageAttachments,
                    speakTask,
                    revealSignal,
                    async metrics =>
                    {
                        CompletePendingAssistantTranscriptForContext(route.SpokenText, metrics, context);
                        await SaveAssistantMessageAsync(context, route.SpokenText, metrics, cancellationToken, sourceMessageId).ConfigureAwait(false);
                    },
                    observationStatus: "ok",
                    errorType: null,
                    errorMessage: null,
                    allowWorkDispatch: canGenerateApproval,
                    enqueueMemory: canGenerateApproval,
                    cancellationToken,
                    sourceMessageId).ConfigureAwait(false);
            }
            finally
            {
                CleanupCharacterTurnState(turnId, status, workDispatch, cancellationToken);
            }
        }

        /// <summary>
        /// Removes every per-turn entry for turnId, even when cancellation was requested. Status
        /// text, the responding flag, the thread id and the snapshot are updated only when not
        /// cancelled. Status precedence is override, then "failed", then a finished reply with no
        /// dispatch. When work was dispatched, _lastStatus is left as the dispatch path set it.
        /// </summary>
        private void CleanupCharacterTurnState(string turnId, string status, WorkDispatchResult workDispatch, CancellationToken cancellationToken, string? statusOverride = null)
        {
            _characterTextByTurn.Remove(turnId);
            _characterMemoryIngestByTurn.Remove(turnId);
            _characterQueuedAt.Remove(turnId);
            _characterObservationByTurn.Remove(turnId);
            // This map is removed with TryRemove while the others use Remove, which matches its
            // concurrent-dictionary API.
            _characterContextByTurn.TryRemove(turnId, out _);
            _characterImageAttachmentsByTurn.Remove(turnId);
            _workChatSourceMessageIdByCharacterTurn.Remove(turnId);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(statusOverride))
            {
                _lastStatus = statusOverride;
            }
            else if (status == "failed")
            {
                _lastStatus = "キャラクター応答が失敗しました。";
            }
            else if (workDispatch == WorkDispatchResult.None)
            {
                _lastStatus = "キャラクター応答完了";
            }
            _isCharacterResponding = false;
            _characterThreadId = null;
            EmitSnapshot();
        }

        /// <summary>
        /// Returns the parsed route unchanged when the context may use the worker AI. Otherwise it
        /// returns a copy with ShouldStartWork false, empty prompt and title, and no image
        /// hand-off. A reply can then still be spoken but can never start work.
        /// </summary>
        private CharacterRoute ResolveCharacterRouteForTurn(string turnId, string rawText, ChatTurnContext context, string fallbackText = "了解しました。")
        {
            var route = ParseCharacterRoute(rawText, fallbackText);
            return context.CanUseWorkerAi
                ? route
                : route with
                {
                    ShouldStartWork = false,
                    WorkPrompt = string.Empty,
                    Title = string.Empty,
                    ShouldPassImagesToWork = false
                };
        }

        /// <summary>
        /// Publishes the turn span and runs the transcript reveal alongside speech, waiting for
        /// both. It then optionally starts or steers work, closes the trace unless a new work run
        /// started, and queues memory ingest. It returns the dispatch result so the caller can
        /// choose the final status text.
        /// </summary>
        private async Task<WorkDispatchResult> CompleteCharacterTurnAfterRouteAsync(
            string turnId,
            ChatTurnContext context,
            string rawText,
            CharacterRoute route,
            CodexTurnObservation? observation,
            IReadOnlyList<AgentImageAttachment> imageAttachments,
            Task speakTask,
            TaskCompletionSource revealSignal,
            Func<TranscriptMetrics, Task> revealAsync,
            string observationStatus,
            string? errorType,
            string? errorMessage,
            bool allowWorkDispatch,
            bool enqueueMemory,
            CancellationToken cancellationToken,
            string? sourceMessageId = null)
        {
            if (observation is not null)
            {
                // Route fields are attached as string attributes: booleans as "true"/"false" and
                // the image count formatted with the invariant culture, e.g. two images give "2".
                await PublishObservationAsync(BuildTurnSpan(
                        observation,
                        rawText,
                        observationStatus,
                        errorType,
                        errorMessage,
                        new(StringComparer.Ordinal)
                        {
                            ["spoken_text"] = route.SpokenText,
                            ["should_start_work"] = route.ShouldStartWork ? "true" : "false",
                            ["should_pass_images_to_work"] = route.ShouldPassImagesToWork ? "true" : "false",
                            ["image_count"] = imageAttachments.Count.ToString(CultureInfo.InvariantCulture),
                            ["work_prompt"] = route.WorkPrompt,
                            ["title"] = route.Title
                        })
                    , cancellationToken).ConfigureAwait(false);
            }

            // Metrics are taken before speech completes, so ResponseMs measures from queueing to
            // this point, not to the end of playback.
            var metrics = CreateCharacterTranscriptMetrics(turnId, context);
            // The running user session generation is captured now so a session switch during
            // speech can suppress the reveal.
            var revealTracksUserSession = TryCaptureRunningUserSession(out var revealUserSessionGeneration, out var revealCancellation);
            // The task is started with CancellationToken.None so it always exists and can be
            // awaited in the finally block below.
            var revealTask = Task.Run(async () =>
            {
                // Whichever comes first releases the reveal: playback starting or the speech task
                // ending. Speech that finishes or faults without ever starting playback still
                // reveals the text.
                await Task.WhenAny(revealSignal.Task, speakTask).ConfigureAwait(false);
                // If cancellation arrived before playback began, nothing is shown. Once playback
                // has started, this check no longer stops the reveal.
                if (cancellationToken.IsCancellationRequested && !revealSignal.Task.IsCompleted)
                {
                    return;
                }
                // With a captured session, only a generation change suppresses the reveal. Without
                // one, cancellation does.
                if ((revealTracksUserSession && !IsRunningUserSessionGeneration(revealUserSessionGeneration))
                    || (!revealTracksUserSession && cancellationToken.IsCancellationRequested))
                {
                    return;
                }
                await revealAsync(metrics).ConfigureAwait(false);
            }, CancellationToken.None);
            try
            {
                // Speech is awaited first. The finally block then waits for the reveal, so the
                // reveal finishes even when speech throws.
                await speakTask.ConfigureAwait(false);
            }
            finally
            {
                await revealTask.ConfigureAwait(false);
            }
            // Thrown after speech and reveal so that no worker work is dispatched for a cancelled
            // turn.
            cancellationToken.ThrowIfCancellationRequested();
            var workDispatch = WorkDispatchResult.None;
            // Work starts only when the caller allows it, the context permits the worker AI and
            // the route asks for it.
            if (allowWorkDispatch && context.CanUseWorkerAi && route.ShouldStartWork)
            {
                try
                {
                    workDispatch = await StartOrSteerWorkWithContextAsync(route, route.WorkPrompt, imageAttachments, observation, context, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await RecordWorkDispatchFailureAsync(route, observation, context, exception, cancellationToken).ConfigureAwait(false);
                    workDispatch = WorkDispatchResult.None;
                }
            }

            // The trace is left open only when the status is "ok" and a new work run was started.
            // Every other combination completes it here, using the spoken text for "ok" and
            // otherwise the error message, falling back to the spoken text.
            if (observation is not null && (workDispatch != WorkDispatchResult.StartedNewWork || !string.Equals(observationStatus, "ok", StringComparison.Ordinal)))
            {
                await CompleteTraceAsync(context, observation.Trace, string.Equals(observationStatus, "ok", StringComparison.Ordinal) ? route.SpokenText : errorMessage ?? route.SpokenText, observationStatus, errorType, errorMessage, cancellationToken).ConfigureAwait(false);
            }

            if (enqueueMemory)
            {
                EnqueueMemoryTurnIngest(turnId, route.SpokenText);
            }
            return workDispatch;
        }

        /// <summary>
        /// ResponseMs is the elapsed time since the turn was queued, or null when no queue time was
        /// recorded. For example, 1500.7 ms elapsed becomes 1500 after the cast to long.
        /// </summary>
        private TranscriptMetrics CreateCharacterTranscriptMetrics(string turnId, ChatTurnContext context) =>
            new(
                FirstTokenMs: null,
                ResponseMs: _characterQueuedAt.TryGetValue(turnId, out var queuedAt) ? (long?)(DateTimeOffset.UtcNow - queuedAt).TotalMilliseconds : null,
                Model: context.Character.Llm.Character.Model,
                Effort: context.Character.Llm.Character.Effort,
                ServiceTier: context.Character.Llm.Character.ServiceTier);

        /// <summary>
        /// Validates the target and writes a normal-chat message without attachments. It refreshes
        /// the normal-chat snapshot only when that character's chat is the one currently loaded.
        /// The emitted snapshot is tagged with the context's session generation.
        /// </summary>
        private async Task<CharacterChatMessage> SaveNormalChatMessageAsync(ChatTurnContext context, string messageId, TranscriptRole role, string text, TranscriptMetrics? metrics, DateTimeOffset createdAt, CancellationToken cancellationToken)
        {
            ValidateNormalChatTarget(context.Target);
            var message = await _chatHistoryStore.SaveNormalChatMessageAsync(new NormalChatSendEnvelope(messageId, context.Target, text, Array.Empty<AgentImageAttachment>(), createdAt), role, metrics, cancellationToken).ConfigureAwait(false);
            if (IsCurrentNormalChatCharacter(context.Target))
            {
                await RefreshNormalChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
            }
            EmitSnapshot(context.UserSessionGeneration);
            return message;
        }

        private async Task SaveAssistantMessageAsync(ChatTurnContext context, string spokenText, TranscriptMetrics metrics, CancellationToken cancellationToken, string? sourceMessageId = null)
        {
            // A blank reply is stored as the fallback acknowledgement so no empty assistant
            // message is saved.
            var assistantText = string.IsNullOrWhiteSpace(spokenText) ? "了解しました。" : spokenText;
            if (context.Target.SourceKind == ChatSourceKind.NormalChat)
            {
                await SaveNormalChatMessageAsync(context, "normal-chat-assistant-" + context.MessageId, TranscriptRole.Assistant, assistantText, metrics, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
                return;
            }

            // For work chats the target must still exist, be active and not be a normal chat, or
            // an InvalidOperationException propagates to the caller.
            var work = await ResolveWritableWorkChatTargetAsync(context.Target, cancellationToken).ConfigureAwait(false);
            // The message id uses sourceMessageId when given, otherwise the context's message id.
            // Both are prefixed with "work-chat-assistant-".
            var correlatedMessageId = string.IsNullOrWhiteSpace(sourceMessageId) ? context.MessageId : sourceMessageId;
            await _chatHistoryStore.AddMessageOnceAsync("work-chat-assistant-" + correlatedMessageId, work.Id, TranscriptRole.Assistant, assistantText, metrics, cancellationToken).ConfigureAwait(false);
            // The pending placeholder is removed without a view update because the refresh and
            // snapshot below redraw the chat.
            RemovePendingWorkChatAssistantResponse(context, updateView: false);
            if (CanApplyWorkChatCompletion(context))
            {
                await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
            }
            EmitSnapshot(context.UserSessionGeneration);
        }

        /// <summary>
        /// Saves an error entry into the turn's fixed chat. A non-blank errorKey is normalized and
        /// prepended to the message id. For message "m1", the "worker-dispatch" key gives a
        /// separate id from a plain error for "m1". An InvalidOperationException, such as a deleted
        /// or inactive work chat, is only traced as a warning and never rethrown.
        /// </summary>
        private async Task SaveChatErrorAsync(ChatTurnContext context, string errorMessage, CancellationToken cancellationToken, string? errorKey = null)
        {
            try
            {
                var messageIdSuffix = string.IsNullOrWhiteSpace(errorKey)
                    ? context.MessageId
                    : NormalizeDeterministicIdPart(errorKey) + "-" + context.MessageId;
                if (context.Target.SourceKind == ChatSourceKind.NormalChat)
                {
                    await SaveNormalChatMessageAsync(context, "normal-chat-error-" + messageIdSuffix, TranscriptRole.Error, errorMessage, null, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
                    return;
                }

                var work = await ResolveWritableWorkChatTargetAsync(context.Target, cancellationToken).ConfigureAwait(false);
                await _chatHistoryStore.AddMessageOnceAsync("work-chat-error-" + messageIdSuffix, work.Id, TranscriptRole.Error, errorMessage, null, cancellationToken).ConfigureAwait(false);
                if (CanApplyWorkChatCompletion(context))
                {
                    await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (InvalidOperationException exception)
            {
                Trace.TraceWarning("[chat-history] Fixed error target is unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Looks up the work-chat conversation for a fixed target. It throws
        /// InvalidOperationException when the conversation is gone, inactive (with a
        /// lifecycle-specific message) or is a normal chat.
        /// </summary>
        private async Task<CharacterChatConversation> ResolveWritableWorkChatTargetAsync(ChatConversationTarget target, CancellationToken cancellationToken)
        {
            ValidateWorkChatTarget(target, false);
            var location = await _chatHistoryStore.FindConversationAsync(target.ConversationId, target.CharacterId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("WorkChatの固定送信先が削除されています。");
            if (!location.Conversation.IsActive)
            {
                throw new InvalidOperationException(ResolveConversationLifecycleError(location.Conversation));
            }
            if (location.Conversation.Kind == CharacterConversationKind.NormalChat)
            {
                throw new InvalidOperationException("通常チャットをWorkChatの保存先にはできません。");
            }
            return location.Conversation;
        }

        /// <summary>
        /// True only for a normal-chat target whose character (case-insensitive) and conversation
        /// id (ordinal) match the loaded normal-chat snapshot.
        /// </summary>
        private bool IsCurrentNormalChatTarget(ChatConversationTarget target)
        {
            return target.SourceKind == ChatSourceKind.NormalChat
                && _normalChatSnapshot is { } snapshot
                && string.Equals(snapshot.CharacterId, target.CharacterId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(snapshot.ActiveConversation.Id, target.ConversationId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Like IsCurrentNormalChatTarget but matches only the character, so any conversation of
        /// the displayed character counts.
        /// </summary>
        private bool IsCurrentNormalChatCharacter(ChatConversationTarget target)
        {
            return target.SourceKind == ChatSourceKind.NormalChat
                && _normalChatSnapshot is { } snapshot
                && string.Equals(snapshot.CharacterId, target.CharacterId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Marks the worker as failed, adds a "failed" activity and saves the error to the chat
        /// under the "worker-dispatch" key. When an observation exists, it completes its trace as
        /// an error typed by the exception's class name.
        /// </summary>
        private async Task RecordWorkDispatchFailureAsync(CharacterRoute route, CodexTurnObservation? observation, ChatTurnContext context, Exception exception, CancellationToken cancellationToken)
        {
            _lastError = "WorkerAIの開始に失敗しました: " + exception.Message;
            _workerStatus = "失敗";
            _workerDetailText = _lastError;
            AddWorkerActivity("failed", _lastError);
            await SaveChatErrorAsync(context, _lastError, cancellationToken, "worker-dispatch").ConfigureAwait(false);
            if (observation is not null)
            {
                await CompleteTraceAsync(observation.Context, observation.Trace, route.SpokenText, "error", exception.GetType().Name, exception.Message, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Opens the start window for a worker turn. Only one start may be pending, and the
        /// disconnect message and candidate list are reset for it.
        /// </summary>
        private void BeginStartingWorkerTurn(string threadId)
        {
            if (string.IsNullOrWhiteSpace(threadId))
            {
                throw new InvalidOperationException("WorkerAI thread id is required before starting a turn.");
            }

            lock (_workerCompletionGate)
            {
                if (!string.IsNullOrWhiteSpace(_startingWorkerTurnThreadId))
                {
                    throw new InvalidOperationException("Another WorkerAI turn is already starting.");
                }
                _startingWorkerTurnThreadId = threadId;
                _startingWorkerDisconnectMessage = null;
                _startingWorkerTurnCandidates.Clear();
            }
        }

        /// <summary>
        /// Records a session/turn id pair seen while a start is pending, so it can be kept or
        /// discarded when the start resolves. It returns false for blank ids or when no start is
        /// pending.
        /// </summary>
        private bool TryRegisterStartingWorkerTurnCandidate(string sessionId, string turnId)
        {
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(turnId))
            {
                return false;
            }

            lock (_workerCompletionGate)
            {
                if (string.IsNullOrWhiteSpace(_startingWorkerTurnThreadId))
                {
                    return false;
                }
                _startingWorkerTurnCandidates.Add(new(sessionId, turnId));
                return true;
            }
        }

        /// <summary>
        /// A disconnect during a pending start is stored rather than acted on.
        /// ConfirmStartingWorkerTurn later throws it as the failure.
        /// </summary>
        private bool TryRecordStartingWorkerDisconnect(string message)
        {
            lock (_workerCompletionGate)
            {
                if (string.IsNullOrWhiteSpace(_startingWorkerTurnThreadId))
                {
                    return false;
                }
                _startingWorkerDisconnectMessage = message;
                return true;
            }
        }

        /// <summary>
        /// Resolves a pending start with the ids the response returned. It throws if the start
        /// state changed meanwhile. Without a disconnect, the turn becomes the running work turn
        /// and every other candidate is rejected. For example, with candidates (t1,a) and (t1,b)
        /// and confirmed (t1,b), only a's buffers are removed. With a disconnect, every candidate
        /// is rejected and the stored message is thrown. The pending state is cleared in both
        /// cases.
        /// </summary>
        private void ConfirmStartingWorkerTurn(string startingThreadId, string resumedThreadId, string turnId)
        {
            if (string.IsNullOrWhiteSpace(resumedThreadId))
            {
                throw new InvalidOperationException("WorkerAI turn response did not contain a thread id.");
            }
            if (string.IsNullOrWhiteSpace(turnId))
            {
                throw new InvalidOperationException("WorkerAI turn response did not contain a turn id.");
            }

            StartingWorkerTurnKey[] rejectedTurns;
            string? disconnectMessage;
            lock (_workerCompletionGate)
            {
                if (!string.Equals(_startingWorkerTurnThreadId, startingThreadId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The WorkerAI turn start state changed before the response arrived.");
                }

                var confirmedTurn = new StartingWorkerTurnKey(resumedThreadId, turnId);
                disconnectMessage = _startingWorkerDisconnectMessage;
                rejectedTurns = disconnectMessage is null
                    ? _startingWorkerTurnCandidates.Where(candidate => candidate != confirmedTurn).ToArray()
                    : _startingWorkerTurnCandidates.ToArray();
                if (disconnectMessage is null)
                {
                    _workThreadId = resumedThreadId;
                    _workTurnId = turnId;
                    _isWorkRunning = true;
                }
                _startingWorkerTurnThreadId = null;
                _startingWorkerDisconnectMessage = null;
                _startingWorkerTurnCandidates.Clear();
            }

            // Buffer cleanup runs outside the lock after the pending state is cleared.
            CleanupRejectedStartingWorkerTurns(rejectedTurns);
            if (disconnectMessage is not null)
            {
                throw new InvalidOperationException(disconnectMessage);
            }
        }

        /// <summary>
        /// Cancels a pending start and discards all its candidate turns. It does nothing if the
        /// pending start belongs to another thread id or was already resolved.
        /// </summary>
        private void AbandonStartingWorkerTurn(string startingThreadId)
        {
            StartingWorkerTurnKey[] rejectedTurns;
            lock (_workerCompletionGate)
            {
                if (!string.Equals(_startingWorkerTurnThreadId, startingThreadId, StringComparison.Ordinal))
                {
                    return;
                }
                rejectedTurns = _startingWorkerTurnCandidates.ToArray();
                _startingWorkerTurnThreadId = null;
                _startingWorkerDisconnectMessage = null;
                _startingWorkerTurnCandidates.Clear();
            }

            CleanupRejectedStartingWorkerTurns(rejectedTurns);
        }

        private void CleanupRejectedStartingWorkerTurns(IEnumerable<StartingWorkerTurnKey> turns)
        {
            var cleanedRawTurn = false;
            // Candidates are reduced to distinct turn ids, so two sessions reporting the same id
            // are cleaned once.
            foreach (var turnId in turns.Select(turn => turn.TurnId).Distinct(StringComparer.Ordinal))
            {
                // The non-short-circuit |= makes all three removals run. The flag is set if any
                // buffer actually held data.
                cleanedRawTurn |= _workTextByTurn.Remove(turnId);
                cleanedRawTurn |= _workTitleByTurn.Remove(turnId);
                cleanedRawTurn |= _workObservationByTurn.Remove(turnId);
            }
            if (cleanedRawTurn)
            {
                ResetWorkerProgressAggregation();
            }
        }

        /// <summary>
        /// Completes a work turn without a user session generation check and relays the result to
        /// the character.
        /// </summary>
        private Task CompleteWorkTurnAsync(string turnId, string status, string? errorMessage, CancellationToken cancellationToken)
            => CompleteWorkTurnWithGateAsync(turnId, status, errorMessage, cancellationToken, expectedUserSessionGeneration: null);

        /// <summary>
        /// Completes a worker turn and, when the core step returns a relay, starts a "work_relay"
        /// character turn. The relay turn gets message id "worker-relay-&lt;runId&gt;" and does not
        /// persist a user message. If that relay fails under a restricted update context, the
        /// worker's final text is saved directly as the assistant reply. Otherwise the failure is
        /// saved as an error and rethrown.
        /// </summary>
        private async Task CompleteWorkTurnWithGateAsync(
            string turnId,
            string status,
            string? errorMessage,
            CancellationToken cancellationToken,
            long? expectedUserSessionGeneration,
            bool relayCompletionToCharacter = true)
        {
            // A quick check before waiting on _turnLock, repeated after acquiring it because the
            // state may change while waiting.
            if (!CouldOwnWorkTurnCompletion(turnId))
            {
                return;
            }

            await _turnLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!CouldOwnWorkTurnCompletion(turnId))
                {
                    return;
                }

                // Locks are taken in the order _turnLock then _workerControlGate. The strict
                // current-turn check is made only once both are held.
                await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                WorkCompletionRelay? relay;
                try
                {
                    if (!IsCurrentWorkTurnCompletion(turnId))
                    {
                        return;
                    }
                    relay = await CompleteWorkTurnCoreAsync(turnId, status, errorMessage, cancellationToken, expectedUserSessionGeneration, relayCompletionToCharacter).ConfigureAwait(false);
                }
                finally
                {
                    _workerControlGate.Release();
                }

                if (relay is null)
                {
                    return;
                }

                var relayContext = relay.Context with
                {
                    MessageId = "worker-relay-" + relay.WorkerRunId,
                    PersistUserMessage = false
                };
                try
                {
                    try
                    {
                        using (AllowRuntimeEventSnapshotsForCharacterPresentation())
                        {
                            await StartCharacterTurnAsync(
                                relay.Prompt,
                                relay.Title,
                                relayContext,
                                cancellationToken,
                                relay.Trace,
                                "work_relay",
                                sourceMessageId: null).ConfigureAwait(false);
                        }
                        EnsureExpectedUserSessionGeneration(expectedUserSessionGeneration, cancellationToken);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // When the update context is restricted, the worker's final text is saved
                        // directly as the assistant reply instead of reporting a relay failure.
                        if (_updateContext?.IsRestricted ?? false)
                        {
                            await SaveAssistantMessageAsync(
                                relay.Context,
                                relay.FinalText,
                                new TranscriptMetrics(),
                                cancellationToken,
                                "worker-relay-" + relay.WorkerRunId).ConfigureAwait(false);
                            EmitSnapshot(expectedUserSessionGeneration);
                            return;
                        }

                        var message = "Worker完了通知の生成に失敗しました: " + exception.Message;
                        _lastError = message;
                        // The error is saved without the caller's token, which was checked just
                        // above and is not cancelled here.
                        await SaveChatErrorAsync(relayContext, message, CancellationToken.None, "worker-relay").ConfigureAwait(false);
                        throw;
                    }
                }
                finally
                {
                    // Cleared in every outcome, including success, the restricted fallback and
                    // rethrown failures, so the character never stays marked as responding after a
                    // relay.
                    _isCharacterResponding = false;
                }
            }
            finally
            {
                _turnLock.Release();
            }
        }

        /// <summary>
        /// While any worker turn start is in progress, a turn id may still become current, so every
        /// completion passes this quick check.
        /// </summary>
        private bool CouldOwnWorkTurnCompletion(string turnId)
        {
            return Volatile.Read(ref _workerTurnStartInProgress) > 0 || IsCurrentWorkTurnCompletion(turnId);
        }

        /// <summary>
        /// True only while work is running and _workTurnId is non-blank and matches turnId exactly
        /// (ordinal).
        /// </summary>
        private bool IsCurrentWorkTurnCompletion(string turnId)
        {
            return _isWorkRunning
                && !string.IsNullOrWhiteSpace(_workTurnId)
                && string.Equals(_workTurnId, turnId, StringComparison.Ordinal);
        }
    }
