/*
 * Nested helper types for the daemon: a cancellation exception for interrupted voice input, two
 * disposable scope tokens for runtime snapshot suppression and allowance, and immutable records
 * that carry scope chains, flush expectations, runtime handler registrations, work completion data
 * and pending work operations. Each scope token holds its owner, the previous scope context and a
 * generation, and passes the context and generation back to the owner when disposed. Scope
 * contexts link to their predecessors through Previous, forming a chain. Pending work operations
 * are built through per-kind factory methods and matched by thread and turn id.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Derives from OperationCanceledException, so any handler that catches cancellation also
    /// catches this interruption.
    /// </summary>
    private sealed class WorkChatVoiceInputInterruptedException : OperationCanceledException
    {
        public WorkChatVoiceInputInterruptedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Returned to callers as an IDisposable; disposing it hands the saved previous context and
    /// generation back to the owner's suppression-ending method.
    /// </summary>
    private sealed class RuntimeSnapshotSuppressionScope : IDisposable
    {
        private RuntimeSnapshotScopeContext previous;
        private long generation;
        private LocalAgentDaemon? _owner;

        public RuntimeSnapshotSuppressionScope(
            LocalAgentDaemon owner,
            RuntimeSnapshotScopeContext previous,
            long generation)
        {
            this.previous = previous;
            this.generation = generation;
            this._owner = owner;
        }

        public void Dispose()
        {
            // Interlocked.Exchange clears the owner atomically, so only the first Dispose, even
            // across threads, reaches the owner; repeated calls see null and do nothing.
            Interlocked.Exchange(ref _owner, null)?.EndRuntimeEventSnapshotSuppression(previous, generation);
        }
    }

    private sealed class RuntimeSnapshotAllowanceScope : IDisposable
    {
        private RuntimeSnapshotScopeContext previous;
        private long generation;
        private LocalAgentDaemon? _owner;

        public RuntimeSnapshotAllowanceScope(
            LocalAgentDaemon owner,
            RuntimeSnapshotScopeContext previous,
            long generation)
        {
            this.previous = previous;
            this.generation = generation;
            this._owner = owner;
        }

        public void Dispose()
        {
            // Same one-shot guard as the suppression scope, but ending an allowance instead.
            Interlocked.Exchange(ref _owner, null)?.EndRuntimeEventSnapshotAllowance(previous, generation);
        }
    }

    /// <summary>
    /// Each context points to the one it replaced, and Previous is null at the bottom of the chain.
    /// </summary>
    private sealed record RuntimeSnapshotScopeContext(
        long Generation,
        RuntimeSnapshotScopeContext? Previous);

    private sealed record RuntimeSnapshotFlushContext(
        RuntimeSnapshotThrottleTicket Ticket,
        IAgentRuntime ExpectedRuntime,
        int RuntimeEventGeneration,
        string ExpectedProviderId,
        long UserSessionGeneration,
        CancellationToken UserSessionCancellationToken);

    /// <summary>
    /// Keeps a runtime together with the three handlers registered for its events, status text and
    /// approval requests.
    /// </summary>
    private sealed record RuntimeRegistration(
        IAgentRuntime Runtime,
        Action<AgentRuntimeEvent> EventHandler,
        Action<string> StatusHandler,
        Action<AgentRuntimeApprovalRequest> ApprovalHandler);

    private sealed record WorkCompletionRelay(
        string Prompt,
        string Title,
        CodexLlmObservationTrace Trace,
        ChatTurnContext Context,
        string? WorkerRunId,
        string FinalText);

    private sealed partial record PendingWorkOperation(
        PendingWorkOperationKind Kind,
        string? TargetId,
        string? ThreadId,
        string? TurnId)
    {
        /// <summary>
        /// Each factory fixes Kind and stores its id argument in TargetId.
        /// </summary>
        public static PendingWorkOperation ArchiveConversation(string conversationId, string? threadId, string? turnId)
            => new(PendingWorkOperationKind.ArchiveConversation, conversationId, threadId, turnId);

        public static PendingWorkOperation DeleteConversation(string conversationId, string? threadId, string? turnId)
            => new(PendingWorkOperationKind.DeleteConversation, conversationId, threadId, turnId);

        public static PendingWorkOperation DeleteProject(string projectId, string? threadId, string? turnId)
            => new(PendingWorkOperationKind.DeleteProject, projectId, threadId, turnId);

        public static PendingWorkOperation SwitchWorkspace(string workspace, string? threadId, string? turnId)
            => new(PendingWorkOperationKind.SwitchWorkspace, workspace, threadId, turnId);

        public static PendingWorkOperation SwitchCharacter(string characterId, string? threadId, string? turnId)
            => new(PendingWorkOperationKind.SwitchCharacter, characterId, threadId, turnId);

        /// <summary>
        /// Both ids must match exactly with ordinal, case-sensitive comparison; two nulls count as
        /// equal, so an operation created with null thread and turn matches Matches(null, null).
        /// </summary>
        public bool Matches(string? threadId, string? turnId)
        {
            return string.Equals(ThreadId, threadId, StringComparison.Ordinal)
                && string.Equals(TurnId, turnId, StringComparison.Ordinal);
        }
    }
}
