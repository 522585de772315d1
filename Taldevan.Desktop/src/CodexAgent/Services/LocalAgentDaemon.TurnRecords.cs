/*
 * Declares private nested records used by LocalAgentDaemon: lookup keys, a memory lookup result,
 * and the gathered context of one chat turn. PushToTalkSubmissionTargetKey.Create reduces a
 * ChatTurnContext to a normalized record, so targets compare by value.
 */
using System.Net.WebSockets;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Shared.BackendDesktop;
using Taldevan.Shared.BackendDesktop.Observability;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    private sealed partial record PendingWorkOperation;

    /// <summary>
    /// Record value equality makes two keys with the same session and turn IDs compare equal.
    /// </summary>
    private sealed record StartingWorkerTurnKey(string SessionId, string TurnId);

    private sealed record MemoryContextResult(Guid CharacterId, string MemoryBlock);

    /// <summary>
    /// 已经完成入口搜集/过滤的一条 Chat 运行上下文。
    /// </summary>
    private sealed record ChatTurnContext(
        ChatConversationTarget Target,
        CharacterProfile Character,
        AgentSettings Settings,
        IReadOnlyList<LlmObservabilityMessage> RecentMessages,
        string? HistoryBoundaryMessageId,
        string? ConversationContinuationStateJson,
        string MessageId,
        bool PersistUserMessage,
        bool CanUseWorkerAi,
        bool IsWorkRunning,
        string? LastWorkTitle,
        string? LastWorkSummary,
        WorkModelSettings WorkModel,
        AgentProviderConfiguration WorkProviderConfiguration,
        WorkModelSettings PublishedWorkModel,
        string? WorkChatSelectionId,
        long WorkChatSelectionGeneration,
        long UserSessionGeneration);

    private sealed partial record PushToTalkSubmissionTargetKey(
        ChatSourceKind SourceKind,
        string CharacterId,
        string ConversationId,
        string WorkspacePath,
        string WorkerProviderId)
    {
        /// <summary>
        /// Character ID and workspace path are trimmed and uppercased, so " ab " and "AB" match.
        /// Conversation ID is only trimmed, so its case still matters, and null becomes empty.
        /// Workspace path and provider are filled only for WorkChat and are empty for other
        /// sources, so two non-work targets with the same character and conversation give equal
        /// keys.
        /// </summary>
        public static PushToTalkSubmissionTargetKey Create(ChatTurnContext context)
        {
            var target = context.Target;
            return new(
                target.SourceKind,
                target.CharacterId.Trim().ToUpperInvariant(),
                target.ConversationId?.Trim() ?? string.Empty,
                target.SourceKind == ChatSourceKind.WorkChat
                    ? target.WorkspacePath?.Trim().ToUpperInvariant() ?? string.Empty
                    : string.Empty,
                target.SourceKind == ChatSourceKind.WorkChat
                    ? WorkerAgentProviderIds.Normalize(context.Settings.ResolvedRuntime.ProviderId)
                    : string.Empty);
        }
    }
}
