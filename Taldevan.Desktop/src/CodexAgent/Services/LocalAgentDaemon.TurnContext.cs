/*
 * Prepares and checks everything a single chat turn needs before it is sent. Image attachments are
 * checked either from stored metadata or from a parsed base64 data URI, and they are loaded
 * through the chat history store when they are not already in memory or on disk. A conversation
 * target is captured from the current normal-chat or work-chat snapshot, then turned into an
 * immutable ChatTurnContext under the lock that matches its source kind. Work-chat turns record
 * the active conversation id and a selection generation counter, so later compare-and-set checks
 * can detect a selection change since capture. SubmitInstructionAsync hands work-chat text to the
 * locked work-chat submission path. Normal-chat text is saved as a user message and then run as a
 * character turn under _turnLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Checks a stored attachment by its metadata without reading image bytes, in this order:
    /// supported media type, positive size, not purged, and a storage key or local path present.
    /// The UTF-8 count is derived from the canonical data URI size for the normalized type and byte
    /// count, not from an actual URI string.
    /// </summary>
    private static (string MediaType, long RawByteCount, long Utf8ByteCount) ValidateStoredImageAttachment(
        AgentImageAttachment attachment)
    {
        if (!LlmImageInputPolicy.IsSupportedMediaType(attachment.MediaType))
        {
            throw new InvalidOperationException("画像添付はPNGまたはJPEGのみ対応しています。");
        }

        if (attachment.ByteCount <= 0)
        {
            throw new InvalidOperationException("画像添付のサイズが不正です。");
        }

        if (attachment.IsPurged)
        {
            throw new InvalidOperationException("この画像は会話のアーカイブ時に削除済みです。");
        }

        if (string.IsNullOrWhiteSpace(attachment.StorageKey) &&
            string.IsNullOrWhiteSpace(attachment.LocalPath))
        {
            throw new InvalidOperationException("画像添付の保存先が見つかりません。");
        }

        // The type is normalized so that any supported type other than a case-insensitive
        // "image/png" is reported as "image/jpeg". For example, "IMAGE/PNG" yields "image/png".
        string mediaType = string.Equals(attachment.MediaType, "image/png", StringComparison.OrdinalIgnoreCase)
            ? "image/png"
            : "image/jpeg";
        return (mediaType, attachment.ByteCount, LlmImageInputPolicy.GetCanonicalDataUriUtf8ByteCount(
            mediaType,
            attachment.ByteCount));
    }

    /// <summary>
    /// Returns one entry per input, in input order. Loads run one at a time. An exception from the
    /// store propagates and discards any entries already loaded.
    /// </summary>
    private async Task<IReadOnlyList<AgentImageAttachment>> MaterializeImageAttachmentsAsync(
        IReadOnlyList<AgentImageAttachment> attachments,
        bool includeDataUri,
        CancellationToken cancellationToken)
    {
        // An empty input returns the shared empty array without touching the store.
        if (attachments.Count == 0)
        {
            return Array.Empty<AgentImageAttachment>();
        }

        AgentImageAttachment[] materialized = new AgentImageAttachment[attachments.Count];
        for (var index = 0; index < attachments.Count; index++)
        {
            AgentImageAttachment attachment = attachments[index];
            // An attachment counts as ready only if it has a data URI, or a local path that still
            // exists on disk. A stale path falls through to the store, with includeDataUri
            // forwarded.
            bool alreadyMaterialized = !string.IsNullOrWhiteSpace(attachment.DataUri) ||
                (!string.IsNullOrWhiteSpace(attachment.LocalPath) && File.Exists(attachment.LocalPath));
            materialized[index] = alreadyMaterialized
                ? attachment
                : await _chatHistoryStore.MaterializeAttachmentAsync(
                    attachment,
                    includeDataUri,
                    cancellationToken).ConfigureAwait(false);
        }

        return materialized;
    }

    /// <summary>
    /// Checks an in-memory attachment by its data URI rather than its stored metadata. The raw
    /// count is the decoded payload length, while the UTF-8 count is measured from the URI string
    /// itself.
    /// </summary>
    private static (string MediaType, long RawByteCount, long Utf8ByteCount) ValidateImageAttachment(
        AgentImageAttachment attachment)
    {
        string dataUri = attachment.DataUri;
        if (string.IsNullOrWhiteSpace(dataUri))
        {
            throw new InvalidOperationException("画像添付のdata URIが空です。");
        }

        (string mediaType, string base64) = ParseImageDataUri(dataUri);
        if (!LlmImageInputPolicy.IsSupportedMediaType(mediaType))
        {
            throw new InvalidOperationException("画像添付はPNGまたはJPEGのみ対応しています。");
        }

        try
        {
            // The whole payload is decoded just to count bytes. A FormatException raised inside
            // this block is rewrapped, so callers see the same exception type as for the other
            // validation failures.
            long rawByteCount = Convert.FromBase64String(base64).Length;
            long utf8ByteCount = LlmImageInputPolicy.GetDataUriUtf8ByteCount(dataUri);
            return (mediaType, rawByteCount, utf8ByteCount);
        }
        catch (FormatException error)
        {
            throw new InvalidOperationException("画像添付のbase64が不正です。", error);
        }
    }

    /// <summary>
    /// Splits "data:&lt;metadata&gt;,&lt;payload&gt;" at the first comma. The first metadata
    /// segment becomes the lowercased media type, and a "base64" segment may appear at any
    /// position. For example, "data:image/PNG;base64,AAAA" yields ("image/png", "AAAA").
    /// </summary>
    private static (string MediaType, string Base64) ParseImageDataUri(string dataUri)
    {
        var value = dataUri.Trim();
        if (!value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("画像添付はbase64 data URIのみ対応しています。");
        }

        int commaIndex = value.IndexOf(',', StringComparison.Ordinal);
        if (commaIndex < 0)
        {
            throw new InvalidOperationException("画像添付のdata URI形式が不正です。");
        }

        // 5 skips the "data:" prefix. The metadata segments are split on ';', trimmed, and empty
        // ones are dropped before the base64 check.
        var metadata = value.Substring(5, commaIndex - 5);
        var base64 = value.Substring(commaIndex + 1);
        var metadataParts = metadata
            .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (metadataParts.Length == 0 ||
            !metadataParts.Any(segment => string.Equals(segment, "base64", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("画像添付はbase64 data URIのみ対応しています。");
        }

        return (metadataParts[0].ToLowerInvariant(), base64);
    }

    /// <summary>
    /// Normal chat pins the snapshot's character and active conversation, and throws when no
    /// snapshot exists yet. Work chat pins the selected character and the selected conversation id,
    /// which may be null to mean a new conversation. Its workspace comes from the snapshot project,
    /// or falls back to the settings workspace when there is no snapshot.
    /// </summary>
    private ChatConversationTarget CaptureCurrentChatTarget(ChatSourceKind sourceKind)
    {
        if (sourceKind == ChatSourceKind.NormalChat)
        {
            NormalChatSnapshot normalChat = _normalChatSnapshot
                ?? throw new InvalidOperationException("通常チャット履歴が準備できていません。");
            return new ChatConversationTarget(
                ChatSourceKind.NormalChat,
                normalChat.CharacterId,
                normalChat.ActiveConversation.Id);
        }

        CharacterChatWorkspaceSnapshot? workChat = _workChatSnapshot;
        return new ChatConversationTarget(
            ChatSourceKind.WorkChat,
            _selectedCharacter.Id,
            workChat?.SelectedConversation?.Id,
            workChat?.Project.WorkspacePath ?? _settings.Workspace);
    }

    private ChatTurnContext CaptureChatTurnContext(
        ChatConversationTarget target,
        string messageId,
        bool persistUserMessage)
        => CaptureChatTurnContextWithProviderPolicy(target, messageId, persistUserMessage, false);

    /// <summary>
    /// Only the first capture of a work-chat turn may replace a conversation whose provider
    /// differs. Later captures, made through CaptureChatTurnContext, always keep the pinned target.
    /// </summary>
    private ChatTurnContext CaptureInitialChatTurnContext(
        ChatConversationTarget target,
        string messageId,
        bool persistUserMessage)
        => CaptureChatTurnContextWithProviderPolicy(
            target,
            messageId,
            persistUserMessage,
            target.SourceKind == ChatSourceKind.WorkChat);

    /// <summary>
    /// The lock is chosen by source kind. Work chat takes _workChatSelectionLock, the same lock
    /// that guards _activeWorkConversationId and the generation counter, so both are captured as a
    /// consistent pair.
    /// </summary>
    private ChatTurnContext CaptureChatTurnContextWithProviderPolicy(
        ChatConversationTarget target,
        string messageId,
        bool persistUserMessage,
        bool createNewWorkConversationForProviderMismatch)
    {
        if (target.SourceKind == ChatSourceKind.WorkChat)
        {
            lock (_workChatSelectionLock)
            {
                return CaptureChatTurnContextCore(
                    target,
                    messageId,
                    persistUserMessage,
                    createNewWorkConversationForProviderMismatch);
            }
        }

        // Normal chat uses a separate gate so a capture cannot straddle an in-flight context reset.
        lock (_normalChatContextGate)
        {
            if (_normalChatContextResetInProgress)
            {
                throw new InvalidOperationException("通常チャットの文脈をリセット中です。完了後に送信してください。");
            }

            return CaptureChatTurnContextCore(target, messageId, persistUserMessage, createNewWorkConversationForProviderMismatch);
        }
    }

    /// <summary>
    /// Runs only while one of the two locks in CaptureChatTurnContextWithProviderPolicy is held. It
    /// rechecks the target against the live snapshots and throws rather than building a context
    /// from another conversation's history.
    /// </summary>
    private ChatTurnContext CaptureChatTurnContextCore(
        ChatConversationTarget target,
        string messageId,
        bool persistUserMessage,
        bool createNewWorkConversationForProviderMismatch)
    {
        if (target.SourceKind == ChatSourceKind.NormalChat)
        {
            ValidateNormalChatTarget(target);
        }
        else
        {
            ValidateWorkChatTarget(target, allowMissingConversation: true);
        }

        // A non-blank target workspace overrides the settings workspace after trimming. Otherwise
        // the shared settings record is used unchanged.
        AgentSettings settings = string.IsNullOrWhiteSpace(target.WorkspacePath)
            ? _settings
            : _settings with { Workspace = target.WorkspacePath.Trim() };
        CharacterProfile character = ResolveCharacterForTarget(target.CharacterId);
        IReadOnlyList<LlmObservabilityMessage> recentMessages;
        string? currentNormalContextMaxMessageId;
        if (target.SourceKind == ChatSourceKind.NormalChat)
        {
            // A character or conversation switch made after the target was captured makes this
            // capture fail.
            NormalChatSnapshot? normalChat = _normalChatSnapshot;
            if (normalChat is null ||
                !string.Equals(normalChat.CharacterId, target.CharacterId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(normalChat.ActiveConversation.Id, target.ConversationId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("通常チャットの送信先が現在のcontext segmentと一致しません。");
            }

            currentNormalContextMaxMessageId = normalChat.CurrentContextMaxMessageId;
            // History is first cut to RoutingHistoryLimit entries. Only the partition that
            // PartitionByContextWindow returns second is kept, based on the snapshot's context
            // boundary id.
            recentMessages = ToRecentMessages(normalChat.ContextMessages);
            (_, recentMessages) = StableProviderRequestHistory.PartitionByContextWindow(
                recentMessages,
                currentNormalContextMaxMessageId);
        }
        else if (!string.IsNullOrWhiteSpace(target.ConversationId))
        {
            CharacterChatWorkspaceSnapshot? snapshot = _workChatSnapshot;
            CharacterChatConversation? selectedWorkChat = snapshot?.SelectedConversation;
            // All checks must pass. The workspace comparison applies only when the target carries
            // a workspace. The snapshot is non-null here because a selected conversation was read
            // from it.
            if (selectedWorkChat is null ||
                !string.Equals(selectedWorkChat.Id, target.ConversationId, StringComparison.Ordinal) ||
                !string.Equals(selectedWorkChat.CharacterId, target.CharacterId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_activeWorkConversationId, target.ConversationId, StringComparison.Ordinal) ||
                (!string.IsNullOrWhiteSpace(target.WorkspacePath) &&
                 !string.Equals(snapshot!.Project.WorkspacePath, target.WorkspacePath, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("WorkChatの固定送信先が現在の選択会話と一致しません。");
            }

            // The conversation is swapped for a new one only when this capture allows it, the
            // conversation's provider differs from the runtime provider, the conversation is still
            // active, and it is not blocked. Clearing ConversationId makes
            // ResolveWorkChatConversationAsync create a new conversation, and that conversation
            // starts with no history.
            if (createNewWorkConversationForProviderMismatch &&
                IsWorkerProviderMismatch(selectedWorkChat, settings.ResolvedRuntime.ProviderId) &&
                selectedWorkChat.IsActive &&
                !_blockedWorkConversationIds.ContainsKey(selectedWorkChat.Id))
            {
                target = target with { ConversationId = null };
                recentMessages = Array.Empty<LlmObservabilityMessage>();
                currentNormalContextMaxMessageId = null;
            }
            else
            {
                // The boundary is the id of the last user or assistant message with text other
                // than blank or "...", excluding the message being sent. Messages are cut to
                // RecentMessageLimit, partitioned at that boundary, and then cut again to
                // RoutingHistoryLimit by ToRecentMessages.
                currentNormalContextMaxMessageId = ResolveHistoryBoundaryMessageId(snapshot!.Messages, messageId);
                IReadOnlyList<CharacterChatMessage> boundedMessages = snapshot.Messages
                    .TakeLast(AgentDebugDtos.RecentMessageLimit)
                    .ToArray();
                (_, boundedMessages) = StableProviderRequestHistory.PartitionByContextWindow(
                    boundedMessages,
                    currentNormalContextMaxMessageId);
                recentMessages = ToRecentMessages(boundedMessages);
            }
        }
        else
        {
            // A work chat with no conversation yet has no history and no boundary.
            recentMessages = Array.Empty<LlmObservabilityMessage>();
            currentNormalContextMaxMessageId = null;
        }

        // Work progress fields are filled only for a work-assistant character in work chat. All
        // other turns get false and empty strings.
        var isAssistant = target.SourceKind == ChatSourceKind.WorkChat &&
            character.Purpose == CharacterPurpose.WorkAssistant;
        // The captured selection id and generation let IsWorkChatSelectionUnchangedLocked detect
        // later selection changes. The generation is read with Volatile.Read.
        return new ChatTurnContext(
            target,
            character,
            settings,
            recentMessages,
            currentNormalContextMaxMessageId,
            null,
            messageId,
            persistUserMessage,
            isAssistant,
            isAssistant && _isWorkRunning,
            isAssistant ? _lastWorkTitle : string.Empty,
            isAssistant ? _lastWorkSummary : string.Empty,
            ResolveCurrentWorkModel(),
            ResolveCurrentProviderConfiguration(),
            ResolvePublishedWorkModel(),
            _activeWorkConversationId,
            Volatile.Read(ref _workChatSelectionGeneration),
            UserSessionGeneration);
    }

    /// <summary>
    /// Turns the captured target into a concrete conversation. An existing id is looked up and
    /// rejected if it is missing, a normal chat, read-only, in another workspace, or bound to
    /// another provider. A missing id creates a ProjectChat bound to the runtime provider. The
    /// returned context pins the conversation id and the actual workspace in both the target and
    /// the settings.
    /// </summary>
    private async Task<(CharacterChatConversation Conversation, ChatTurnContext Context)> ResolveWorkChatConversationAsync(
        ChatTurnContext context,
        string title,
        CancellationToken cancellationToken)
    {
        ChatConversationTarget target = context.Target;
        string workspace;
        CharacterChatConversation conversation;
        if (!string.IsNullOrWhiteSpace(target.ConversationId))
        {
            CharacterChatConversationLocation? location = await _chatHistoryStore
                .FindConversationAsync(target.ConversationId!, target.CharacterId!, cancellationToken)
                .ConfigureAwait(false);
            if (location is null)
            {
                throw new InvalidOperationException("WorkChatの固定送信先が見つかりません。");
            }

            conversation = location.Conversation;
            workspace = location.Project.WorkspacePath;
            if (conversation.Kind == CharacterConversationKind.NormalChat)
            {
                throw new InvalidOperationException("通常チャットをWorkChatの送信先にはできません。");
            }

            ThrowIfWorkConversationReadOnly(conversation);
            if (!string.IsNullOrWhiteSpace(target.WorkspacePath) &&
                !string.Equals(target.WorkspacePath.Trim(), workspace, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("WorkChatの送信先Workspaceが会話と一致しません。");
            }

            // This provider check has no swap option. Only the initial capture can replace a
            // mismatched conversation, so a mismatch reaching this point fails the turn.
            if (IsWorkerProviderMismatch(conversation, context.Settings.ResolvedRuntime.ProviderId))
            {
                throw new InvalidOperationException("WorkChatの固定送信先Providerが送信開始時のProviderと一致しません。");
            }
        }
        else
        {
            // A null workspace still throws here, even though ValidateWorkChatTarget already
            // requires one for new work chats.
            workspace = target.WorkspacePath
                ?? throw new InvalidOperationException("新規WorkChatにはWorkspaceが必要です。");
            conversation = await _chatHistoryStore.CreateConversationAsync(
                workspace,
                target.CharacterId,
                CharacterConversationKind.ProjectChat,
                title,
                context.Settings.ResolvedRuntime.ProviderId,
                cancellationToken).ConfigureAwait(false);
        }

        ChatConversationTarget updatedTarget = target with
        {
            ConversationId = conversation.Id,
            WorkspacePath = workspace
        };
        return (
            conversation,
            context with
            {
                Target = updatedTarget,
                Settings = context.Settings with { Workspace = workspace }
            });
    }

    /// <summary>
    /// The selected character is checked first. Any other id is looked up case-insensitively in the
    /// library, and the method throws when the library is null or has no match.
    /// </summary>
    private CharacterProfile ResolveCharacterForTarget(string? characterId)
    {
        if (string.Equals(_selectedCharacter.Id, characterId, StringComparison.OrdinalIgnoreCase))
        {
            return _selectedCharacter;
        }

        CharacterProfile? character = _characterLibrary?.Characters
            .FirstOrDefault(character => string.Equals(character.Id, characterId, StringComparison.OrdinalIgnoreCase));
        return character ?? throw new InvalidOperationException("送信先キャラクターが見つかりません: " + characterId);
    }

    /// <summary>
    /// Appends the user and assistant pair, drops blank entries, and keeps the last
    /// RoutingHistoryLimit entries. With history already at the limit and both texts non-blank, the
    /// two oldest entries drop out.
    /// </summary>
    private static ChatTurnContext AppendCapturedTurnHistory(
        ChatTurnContext context,
        string userText,
        string assistantText)
    {
        LlmObservabilityMessage[] nextHistory = context.RecentMessages
            .Concat(new[]
            {
                new LlmObservabilityMessage("user", userText),
                new LlmObservabilityMessage("assistant", assistantText)
            })
            .Where(message => !string.IsNullOrWhiteSpace(message.Content))
            .TakeLast(RoutingHistoryLimit)
            .ToArray();
        return context with { RecentMessages = nextHistory };
    }

    /// <summary>
    /// Returns null when no worker run is active or when the run has no recorded origin context.
    /// </summary>
    private ChatTurnContext? ResolveActiveWorkerOriginContext()
    {
        var runId = Volatile.Read(ref _activeWorkerRunId);
        return string.IsNullOrWhiteSpace(runId)
            ? null
            : _workerOriginContextByRun.GetValueOrDefault(runId);
    }

    /// <summary>
    /// Workspace paths are compared only for work chat. Normal-chat targets match without regard to
    /// workspace.
    /// </summary>
    private static bool HasSameChatTarget(ChatConversationTarget left, ChatConversationTarget right)
        => left.SourceKind == right.SourceKind &&
           string.Equals(left.CharacterId, right.CharacterId, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(left.ConversationId, right.ConversationId, StringComparison.Ordinal) &&
           (left.SourceKind == ChatSourceKind.NormalChat ||
            string.Equals(left.WorkspacePath, right.WorkspacePath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Filters by role and drops blank or "..." placeholder texts before cutting to the last
    /// RoutingHistoryLimit entries. Texts are trimmed only afterwards.
    /// </summary>
    private static IReadOnlyList<LlmObservabilityMessage> ToRecentMessages(
        IEnumerable<CharacterChatMessage> messages)
        => messages
            .Where(message => message.Role is TranscriptRole.User or TranscriptRole.Assistant)
            .Where(message => !string.IsNullOrWhiteSpace(message.Text) && message.Text.Trim() != "...")
            .TakeLast(RoutingHistoryLimit)
            .Select(message => new LlmObservabilityMessage(
                FormatRoutingHistoryRole(message.Role),
                message.Text.Trim()))
            .ToArray();

    /// <summary>
    /// Applies the same role and placeholder filters as ToRecentMessages and skips the current
    /// message. It returns null when nothing qualifies.
    /// </summary>
    private static string? ResolveHistoryBoundaryMessageId(
        IEnumerable<CharacterChatMessage> messages,
        string currentMessageId)
        => messages
            .Where(message => message.Role is TranscriptRole.User or TranscriptRole.Assistant)
            .Where(message => !string.IsNullOrWhiteSpace(message.Text) && message.Text.Trim() != "...")
            .Where(message => !string.Equals(message.Id, currentMessageId, StringComparison.Ordinal))
            .LastOrDefault()
            ?.Id;

    private static void ValidateNormalChatTarget(ChatConversationTarget target)
    {
        if (target.SourceKind != ChatSourceKind.NormalChat ||
            string.IsNullOrWhiteSpace(target.CharacterId) ||
            string.IsNullOrWhiteSpace(target.ConversationId))
        {
            throw new InvalidOperationException("通常チャットにはCharacterIdとConversationIdを固定した送信先が必要です。");
        }
    }

    /// <summary>
    /// A target without a conversation id must always carry a workspace, since it will create a new
    /// conversation.
    /// </summary>
    private static void ValidateWorkChatTarget(ChatConversationTarget target, bool allowMissingConversation)
    {
        if (target.SourceKind != ChatSourceKind.WorkChat ||
            string.IsNullOrWhiteSpace(target.CharacterId))
        {
            throw new InvalidOperationException("WorkChatには固定したCharacterIdが必要です。");
        }

        if (!allowMissingConversation && string.IsNullOrWhiteSpace(target.ConversationId))
        {
            throw new InvalidOperationException("WorkChatには固定したConversationIdが必要です。");
        }

        if (string.IsNullOrWhiteSpace(target.ConversationId) &&
            string.IsNullOrWhiteSpace(target.WorkspacePath))
        {
            throw new InvalidOperationException("新規WorkChatには固定したWorkspaceが必要です。");
        }
    }

    private void SetActiveWorkConversationId(string? conversationId)
    {
        lock (_workChatSelectionLock)
        {
            SetActiveWorkConversationIdLocked(conversationId);
        }
    }

    /// <summary>
    /// The caller must hold _workChatSelectionLock. The generation advances only on a real change,
    /// so setting the same id leaves previously captured contexts valid.
    /// </summary>
    private void SetActiveWorkConversationIdLocked(string? conversationId)
    {
        if (string.Equals(_activeWorkConversationId, conversationId, StringComparison.Ordinal))
        {
            return;
        }

        _activeWorkConversationId = conversationId;
        _workChatSelectionGeneration++;
    }

    /// <summary>
    /// Compare-and-set: the active id is updated only if the selection is unchanged since the
    /// context was captured. The resulting generation is reported on both paths, so the caller can
    /// record it.
    /// </summary>
    private bool TrySetActiveWorkConversationIfSelectionUnchanged(
        ChatTurnContext context,
        string conversationId,
        out long selectionGeneration)
    {
        lock (_workChatSelectionLock)
        {
            if (!IsWorkChatSelectionUnchangedLocked(context))
            {
                selectionGeneration = _workChatSelectionGeneration;
                return false;
            }

            SetActiveWorkConversationIdLocked(conversationId);
            selectionGeneration = _workChatSelectionGeneration;
            return true;
        }
    }

    /// <summary>
    /// Requires work chat, the same selected character, a target workspace equal to the current
    /// settings workspace, the same active id as captured, and the same generation. Any selection
    /// change since capture bumps the generation and fails this check.
    /// </summary>
    private bool IsWorkChatSelectionUnchangedLocked(ChatTurnContext context)
    {
        ChatConversationTarget target = context.Target;
        return target.SourceKind == ChatSourceKind.WorkChat &&
               string.Equals(_selectedCharacter.Id, target.CharacterId, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(_settings.Workspace, target.WorkspacePath, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(_activeWorkConversationId, context.WorkChatSelectionId, StringComparison.Ordinal) &&
               _workChatSelectionGeneration == context.WorkChatSelectionGeneration;
    }

    /// <summary>
    /// Also requires the active conversation to be the target's own conversation, as set by
    /// TrySetActiveWorkConversationIfSelectionUnchanged.
    /// </summary>
    private bool CanApplyWorkChatCompletion(ChatTurnContext context)
    {
        lock (_workChatSelectionLock)
        {
            return IsWorkChatSelectionUnchangedLocked(context) &&
                   string.Equals(_activeWorkConversationId, context.Target.ConversationId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Blank text returns silently without saving anything. Images are refused up front when the
    /// character cannot accept them. Work chat returns after delegation, throwing only on
    /// NotAccepted. Normal chat records failures as chat errors instead of rethrowing them.
    /// </summary>
    private async Task SubmitInstructionAsync(
        string rawText,
        IReadOnlyList<AgentImageAttachment>? imageAttachments,
        ChatTurnContext context,
        DateTimeOffset createdAt,
        CancellationToken cancellationToken)
    {
        _updateContext?.ThrowIfRestricted();
        var text = rawText.Trim();
        if (text.Length == 0)
        {
            return;
        }

        IReadOnlyList<AgentImageAttachment> attachments = imageAttachments ?? Array.Empty<AgentImageAttachment>();
        if (attachments.Count > 0 && !CanCharacterAcceptImages(context.Character))
        {
            throw new InvalidOperationException(ResolveImageAttachmentStatusForContext(context));
        }

        WorkChatSubmissionResult assistantSubmission;

        if (context.Target.SourceKind == ChatSourceKind.WorkChat)
        {
            assistantSubmission = await ExecuteWorkChatSubmissionLockedAsync(
                context.MessageId,
                cancellationToken,
                () => SendWorkChatSubmissionCoreAsync(
                    new WorkChatSendEnvelope(context.MessageId, text, attachments, createdAt, context.Target),
                    context,
                    cancellationToken)).ConfigureAwait(false);

            if (assistantSubmission.State == WorkChatSubmissionState.NotAccepted)
            {
                throw new InvalidOperationException(assistantSubmission.ErrorMessage ?? "WorkChatの送信に失敗しました。");
            }

            return;
        }

        var userMessage = text;
        // The turn number is taken before the user message is saved, so a failed save still
        // consumes it.
        var conversationTurnIndex = ++_conversationTurnIndex;
        var traceInput = FormatTextWithImageSummary(text, attachments);

        // The user message is saved before waiting on _turnLock, so it is stored while another
        // turn is still running. Images are stored as a text summary.
        await SaveNormalChatMessageAsync(
            context,
            context.MessageId,
            TranscriptRole.User,
            traceInput,
            null,
            createdAt,
            cancellationToken).ConfigureAwait(false);
        SetStatus("キャラクターが依頼内容を整理しています。");

        // _turnLock serializes character turns. If WaitAsync is canceled it throws before the try
        // block, so no Release runs.
        await _turnLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var observationTrace = CodexLlmObservationFactory.StartTrace(
                traceInput,
                DateTimeOffset.UtcNow,
                context.Target.ConversationId,
                conversationTurnIndex);
            await StartCharacterTurnAsync(
                BuildUserRoutingPromptWithImages(text, attachments, context),
                userMessage,
                context,
                cancellationToken,
                observationTrace,
                "user",
                attachments).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A failure caused by cancellation is rethrown as OperationCanceledException rather
            // than saved as a chat error. Any other failure removes the pending assistant
            // transcript and is saved without being rethrown.
            cancellationToken.ThrowIfCancellationRequested();
            _lastError = error.Message;
            RemovePendingAssistantTranscriptForContext(context);
            await SaveChatErrorAsync(context, error.Message, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _turnLock.Release();
        }
    }
}
