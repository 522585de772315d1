/*
 * Helpers for the local agent daemon: streaming speech segments with cancellation checks, refusing
 * sends or retries for conversations that are being archived, inactive or bound to another
 * provider, and resuming a suspended continuous voice capture after an audio routing change. The
 * conversation checks consult the in-memory blocked set and then the chat history store, returning
 * a message string or null when sending may proceed. Capture resumption adopts the new capture
 * session under _userSessionLock only while the same user session is still active, and abandons
 * the suspended capture on every other path.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Yields segments lazily, checking cancellation before each and yielding the thread after
    /// each, so consumers interleave with other work; cancellation ends the enumeration with
    /// OperationCanceledException.
    /// </summary>
    private static async IAsyncEnumerable<string> StreamSpeechSegmentsAsync(
        IEnumerable<string> speechSegments,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var segment in speechSegments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return segment;
            await Task.Yield();
        }
    }

    private async ValueTask<string?> ResolveConversationLifecycleErrorAsync(
        string conversationId,
        string characterId,
        CancellationToken cancellationToken)
    {
        // The blocked set is checked first, so chats being archived are refused without a store
        // lookup.
        if (_blockedWorkConversationIds.ContainsKey(conversationId))
        {
            return "この作業チャットはアーカイブ処理中のため、送信や再試行はできません。";
        }

        var location = await _chatHistoryStore
            .FindConversationAsync(conversationId, characterId, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var conversation = location?.Conversation;
        // Only a found, inactive conversation produces an error; a conversation the store cannot
        // find returns null.
        return conversation is { IsActive: false }
            ? ResolveConversationLifecycleError(conversation)
            : null;
    }

    private async ValueTask<string?> ResolveConversationProviderMismatchErrorAsync(
        string conversationId,
        string characterId,
        string providerId,
        CancellationToken cancellationToken)
    {
        var location = await _chatHistoryStore
            .FindConversationAsync(conversationId, characterId, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var conversation = location?.Conversation;
        // A missing conversation or a matching provider returns null; a mismatch returns the
        // formatted message plus a fixed instruction to send it as a new request instead of
        // retrying.
        return conversation is not null && IsWorkerProviderMismatch(conversation, providerId)
            ? $"{FormatWorkerProviderMismatchMessage(conversation)} このメッセージは再試行できません。新しい依頼として送信してください。"
            : null;
    }

    private async ValueTask ApplyAudioRoutingStateAsync(
        SuspendedContinuousCapture? suspended,
        AudioDeviceRoutingState routingState,
        string? legacyMicrophoneDeviceId)
    {
        // Nothing to resume when no capture is suspended or it was already finished.
        if (suspended is null || suspended.IsCompleted)
        {
            return;
        }

        if (!CanResumeSuspendedContinuousCapture(suspended))
        {
            await AbandonSuspendedContinuousCaptureAsync(suspended).ConfigureAwait(false);
            return;
        }

        var microphoneDeviceId = routingState.EffectiveMicrophone?.DeviceId;
        if (string.IsNullOrWhiteSpace(microphoneDeviceId))
        {
            microphoneDeviceId = legacyMicrophoneDeviceId;
        }
        // && binds tighter than ||, so this abandons when the route is still pending and no legacy
        // id was given, or when no device id resolved at all; a pending route with a legacy id
        // still proceeds.
        if (routingState.IsMicrophoneRoutePending
            && string.IsNullOrWhiteSpace(legacyMicrophoneDeviceId)
            || string.IsNullOrWhiteSpace(microphoneDeviceId))
        {
            await AbandonSuspendedContinuousCaptureAsync(suspended).ConfigureAwait(false);
            throw new InvalidOperationException("切り替え後の録音デバイスを確定できませんでした。");
        }

        VoiceCaptureSessionId? startedSessionId = null;
        var completed = false;
        try
        {
            Interlocked.Increment(ref _voiceCaptureGeneration);
            // CancellationToken.None keeps the start from being cut off midway; startedSessionId
            // records what abandonment must tear down.
            var captureSessionId = await _voiceCaptureService.StartAsync(
                CreateConversationCaptureRequest(microphoneDeviceId),
                CancellationToken.None).ConfigureAwait(false);
            startedSessionId = captureSessionId;
            // Session state may change during the await, so resumability is rechecked and the new
            // session is handed over for cleanup.
            if (!CanResumeSuspendedContinuousCapture(suspended))
            {
                await AbandonSuspendedContinuousCaptureAsync(suspended, startedSessionId).ConfigureAwait(false);
                return;
            }

            lock (_userSessionLock)
            {
                // The session is adopted only if the same user session generation is still active
                // and uncancelled.
                if (_userSessionState == UserSessionState.Active
                    && _userSessionGeneration == suspended.UserSessionGeneration
                    && _userSessionCancellation is not null
                    && !_userSessionCancellation.IsCancellationRequested)
                {
                    _conversationCaptureSessionId = startedSessionId;
                    completed = true;
                }
            }

            if (!completed)
            {
                await AbandonSuspendedContinuousCaptureAsync(suspended, startedSessionId).ConfigureAwait(false);
                return;
            }

            ApplyVoiceInputSuppressionToCaptureIfNeeded();
            _isVoiceListening = !IsActiveVoiceCaptureSuppressed();
            _voiceInputLevel = 0;
            _voiceStatus = "待機中";
            // Marking it completed makes later calls return at the first check.
            suspended.IsCompleted = true;
        }
        catch (Exception)
        {
            // Any failure abandons with whatever session was started, then rethrows.
            await AbandonSuspendedContinuousCaptureAsync(suspended, startedSessionId).ConfigureAwait(false);
            throw;
        }
    }
}
