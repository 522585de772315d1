using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.CodexAgent.Models;
using LiveMarkdown.Avalonia;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    private sealed partial record PushToTalkSubmissionTargetKey
    {
    }

    private sealed class PushToTalkSubmissionQueueState
    {
        /// <summary>
        /// Number of submissions for this key that are queued and not yet completed.
        /// </summary>
        public int PendingCount { get; set; }
        /// <summary>
        /// A target resolved once can be reused by later submissions queued for the same key.
        /// </summary>
        public ChatConversationTarget? ResolvedTarget { get; set; }
        /// <summary>
        /// The last queued entry's completion; a new entry takes this as its predecessor and then
        /// becomes the tail.
        /// </summary>
        public Task Tail { get; set; } = Task.CompletedTask;
    }

    private sealed class PushToTalkSubmissionQueueEntry
    {
        private int _completionClaimed;
        /// <summary>
        /// Continuations run asynchronously, so signalling completion does not run the next queued
        /// submission inline on the signalling thread.
        /// </summary>
        private readonly TaskCompletionSource _completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public PushToTalkSubmissionQueueEntry(
            PushToTalkSubmissionTargetKey key,
            PushToTalkSubmissionQueueState state,
            Task predecessor)
        {
            Key = key;
            State = state;
            Predecessor = predecessor;
        }

        public PushToTalkSubmissionTargetKey Key { get; }
        public PushToTalkSubmissionQueueState State { get; }
        /// <summary>
        /// The entry's work waits for this task, which keeps submissions for the same key in
        /// arrival order.
        /// </summary>
        public Task Predecessor { get; }
        public Task CompletionTask => _completion.Task;

        /// <summary>
        /// Only the first caller gets true, so exactly one path owns signalling this entry's
        /// completion and advancing the queue.
        /// </summary>
        public bool TryClaimCompletion() =>
            Interlocked.CompareExchange(ref _completionClaimed, 1, 0) == 0;

        public void SignalCompletion() =>
            _completion.TrySetResult();
    }

    private sealed record VoiceInputSubmission(
        ChatTurnContext Context,
        DateTimeOffset CreatedAt,
        long UserSessionGeneration,
        CancellationToken CancellationToken,
        long? ContinuousCaptureGeneration,
        long CharacterDisplayVoiceInputGeneration,
        bool RefreshTargetHistoryBeforeSend = false,
        PushToTalkSubmissionQueueEntry? PushToTalkSubmissionQueueEntry = null);

    private sealed record VoiceSpeechPendingCapture(
        ChatTurnContext Context,
        DateTimeOffset CreatedAt,
        VoiceCaptureSessionId SessionId,
        long VoiceCaptureGeneration,
        long CharacterDisplayVoiceInputGeneration,
        long UserSessionGeneration);

    // One character display voice input lifecycle, identified by its generation
    // and cancelled through its token when the lifecycle ends.
    private sealed record CharacterDisplayVoiceInputLifecycle(
        long Generation,
        CancellationToken CancellationToken);

    // Continuous voice remembers the exact lifecycle of a suspended capture.
    // Resume uses that captured identity instead of the current lifecycle,
    // preventing a stale worker from replaying old microphone input.
    private sealed class SuspendedContinuousCapture(
        VoiceCaptureSessionId sessionId,
        long captureLeaseId,
        long userSessionGeneration,
        long voiceInputModeGeneration,
        CharacterDisplayVoiceInputLifecycle lifecycle)
    {
        internal VoiceCaptureSessionId SessionId { get; } = sessionId;
        internal long CaptureLeaseId { get; } = captureLeaseId;
        internal long UserSessionGeneration { get; } = userSessionGeneration;
        internal long VoiceInputModeGeneration { get; } = voiceInputModeGeneration;
        internal CharacterDisplayVoiceInputLifecycle Lifecycle { get; } = lifecycle;
        /// <summary>
        /// Set once the suspended capture has been handled, so the same suspension is not resumed
        /// twice.
        /// </summary>
        internal bool IsCompleted { get; set; }
    }

    /// <summary>
    /// Owns one Push-to-talk utterance from the hold gesture until final dispatch or
    /// failure. Keeping its cancellation source and native capture activity together prevents an
    /// obsolete release from racing a newer utterance after a login or logoff transition.
    /// </summary>
    private sealed class PushToTalkVoiceTurn : IDisposable
    {
        private readonly CancellationTokenSource _cancellation;
        // Capture completion waits for final transcription. Ending a capture must,
        // however, stop its cue immediately rather than waiting for the transcript.
        // Manual-stop completion cancels only this derived cue lifetime; timeout,
        // a new hold, logoff, and shutdown cancel the complete capture/transcription lifetime.
        private readonly CancellationTokenSource _captureLifetimeCancellation;
        private bool _disposed;
        // The voice input animation must end while the rest of the
        // turn is still running, so completion waits on this task rather
        // than on dispatch. One-way, exactly once per turn.
        private readonly TaskCompletionSource _captureFinalized = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Exactly one outcome claims completion; a stale worker fails its
        // own claim and winds down.
        private int _completionClaimed;
        // The pending balloon belongs to the whole outcome, not to each
        // transcription attempt. Otherwise a first-attempt cancellation or
        // recoverable failure would expose a silent gap before the second attempt.
        private int _voiceTranscriptionPendingBubbleStarted;
        /// <summary>
        /// Every cancellation and disposal step holds this gate, so a cancel never runs against a
        /// source another thread is disposing.
        /// </summary>
        private readonly object _gate = new();

        public PushToTalkVoiceTurn(
            ChatTurnContext context,
            DateTimeOffset createdAt,
            long userSessionGeneration,
            long characterDisplayVoiceInputGeneration,
            long holdGeneration,
            CancellationToken userSessionCancellationToken,
            CancellationToken characterDisplayVoiceInputCancellationToken,
            CancellationToken shutdownToken)
        {
            Context = context;
            CreatedAt = createdAt;
            UserSessionGeneration = userSessionGeneration;
            CharacterDisplayVoiceInputGeneration = characterDisplayVoiceInputGeneration;
            // Logoff, the end of the voice input lifecycle and shutdown each cancel this turn;
            // whichever fires first wins.
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                userSessionCancellationToken,
                characterDisplayVoiceInputCancellationToken,
                shutdownToken);
            CancellationToken = _cancellation.Token;
            // The capture lifetime is derived from the turn token, so ending the whole turn always
            // ends the cue, while EndCaptureLifetime can stop the cue without cancelling
            // transcription.
            _captureLifetimeCancellation = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken);
            CaptureLifetimeCancellationToken = _captureLifetimeCancellation.Token;
            HoldGeneration = holdGeneration;
        }

        public ChatTurnContext Context { get; }
        public DateTimeOffset CreatedAt { get; }
        public long UserSessionGeneration { get; }
        public long CharacterDisplayVoiceInputGeneration { get; }
        public long HoldGeneration { get; }
        public CancellationToken CancellationToken { get; }
        public CancellationToken CaptureLifetimeCancellationToken { get; }
        public long CaptureGeneration { get; set; }
        public VoiceCaptureSessionId? CaptureSessionId { get; set; }
        // Lets a transition observe whether this turn's outcome has already been claimed.
        public bool IsCompletionClaimed => Volatile.Read(ref _completionClaimed) != 0;
        /// <summary>
        /// Returns true only for the first caller in the turn, so the pending balloon is started
        /// once even across retried transcription attempts.
        /// </summary>
        public bool TryBeginVoiceTranscriptionPendingBubble()
        {
            return Interlocked.CompareExchange(ref _voiceTranscriptionPendingBubbleStarted, 1, 0) == 0;
        }

        public Task CaptureFinalizedTask => _captureFinalized.Task;

        /// <summary>
        /// Only the first caller gets true; the losing worker must not dispatch or dispose the
        /// turn.
        /// </summary>
        public bool TryBeginCompletion() =>
            Interlocked.CompareExchange(ref _completionClaimed, 1, 0) == 0;

        public void EndCaptureLifetime()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                try
                {
                    _captureLifetimeCancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // The complete Push-to-talk turn already owns Dispose.
                }
            }
        }

        /// <summary>
        /// TrySetResult keeps repeated finalization calls harmless; only the first one completes
        /// the task.
        /// </summary>
        public void MarkCaptureFinalized()
        {
            _captureFinalized.TrySetResult();
        }

        public void CancelAndDispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                try
                {
                    // Cancelling the outer source also cancels the capture lifetime, because that
                    // source is linked to this token.
                    _cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // A completion race owns Dispose after claiming this turn.
                }

                // Marking disposed before disposing the sources makes a later EndCaptureLifetime,
                // Dispose or CancelAndDispose return early instead of touching disposed sources.
                _disposed = true;
                _captureLifetimeCancellation.Dispose();
                _cancellation.Dispose();
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                try
                {
                    // Dispose cancels only the capture lifetime, not the whole turn token, so
                    // outside work linked to the user session or shutdown is not signalled by a
                    // normal dispose.
                    _captureLifetimeCancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // CancelAndDispose already owns its own terminal teardown.
                }
                _disposed = true;
                _captureLifetimeCancellation.Dispose();
                _cancellation.Dispose();
            }
        }
    }

    private sealed partial class SpeechTurnFailureCollector(ChatTurnContext context)
    {
        /// <summary>
        /// Running index of lip-sync failures recorded for this turn.
        /// </summary>
        private int _lipSyncFailureIndex;

        public ChatTurnContext Context => context;

        /// <summary>
        /// Concurrent queue because playback failures can be reported from several threads during
        /// one turn.
        /// </summary>
        public ConcurrentQueue<PersistedSpeechFailure> Failures { get; } = [];
    }
}
