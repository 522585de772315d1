using System.Text.Json;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    /// <summary>
    /// Loads the selected character's normal chat. While a context reset runs, the refresh is
    /// only marked pending; the reset runs it when it ends. A result whose request generation is
    /// no longer current is dropped.
    /// </summary>
    private async Task RefreshNormalChatSnapshotAsync(CancellationToken cancellationToken)
    {
        CharacterProfile character;
        long requestGeneration;
        lock (_normalChatContextGate)
        {
            if (_normalChatContextResetInProgress)
            {
                _normalChatRefreshPending = true;
                return;
            }

            character = _selectedCharacter;
            // Each refresh takes a new generation. If request 4 finishes after request 5 has
            // started, 4 no longer matches 5 and its snapshot is dropped.
            requestGeneration = ++_normalChatRefreshRequestGeneration;
        }

        // The load runs outside the gate because C# does not allow await inside a lock. The reset
        // flag and the generation are therefore checked again once the load returns.
        var snapshot = await _chatHistoryStore
            .LoadNormalChatAsync(character.Id, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_normalChatContextGate)
        {
            if (_normalChatContextResetInProgress)
            {
                _normalChatRefreshPending = true;
                return;
            }

            // A result is applied only if it is the newest request and the same character,
            // compared case-insensitively, is still selected.
            if (requestGeneration != _normalChatRefreshRequestGeneration
                || !string.Equals(_selectedCharacter.Id, character.Id, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ApplyNormalChatSnapshot(snapshot);
        }
    }

    /// <summary>
    /// Publishes the loaded normal chat and rebuilds the transcript from its display messages,
    /// keeping the last TranscriptLimit entries and any pending assistant entry.
    /// </summary>
    private void ApplyNormalChatSnapshot(NormalChatSnapshot snapshot)
    {
        // Refresh calls this while already holding the gate. Monitor locks are reentrant, so
        // entering it again here does not deadlock.
        lock (_normalChatContextGate)
        {
            _normalChatSnapshot = snapshot;
            // The pending entry is looked up before Clear so it survives the rebuild and stays
            // last, after the loaded messages.
            var pending = _pendingAssistantTranscriptId is { } pendingId
                ? _transcript.FirstOrDefault(entry => string.Equals(entry.Id, pendingId, StringComparison.Ordinal))
                : null;
            _transcript.Clear();
            TranscriptRole? previousRole = null;
            // With the pending entry appended, the transcript can hold up to TranscriptLimit + 1
            // entries.
            foreach (var message in snapshot.DisplayMessages.TakeLast(TranscriptLimit))
            {
                _transcript.Add(new TranscriptEntry(
                    message.Id,
                    message.Role,
                    message.Text,
                    message.CreatedAt,
                    ReadTranscriptMetrics(message.MetricsJson),
                    ErrorAfterUser: message.Role == TranscriptRole.Error && previousRole == TranscriptRole.User));
                previousRole = message.Role;
            }

            if (pending is not null)
            {
                _transcript.Add(pending);
            }
        }
    }

    /// <summary>
    /// Returns null for blank or malformed JSON, so one bad stored record does not stop the
    /// transcript rebuild.
    /// </summary>
    private static TranscriptMetrics? ReadTranscriptMetrics(string? metricsJson)
    {
        if (string.IsNullOrWhiteSpace(metricsJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<TranscriptMetrics>(metricsJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Work chat turns show a pending response bubble; normal chat turns show a pending assistant
    /// entry in the transcript holding the text so far.
    /// </summary>
    private void SetPendingAssistantTranscriptForContext(string text, ChatTurnContext? context)
    {
        if (context is null)
        {
            return;
        }

        if (context.Target.SourceKind == ChatSourceKind.WorkChat)
        {
            Interlocked.Exchange(
                ref _pendingWorkChatAssistantResponse,
                new AssistantResponsePendingMessage(context.MessageId, context.Target, DateTimeOffset.UtcNow));
            EmitSnapshot(context.UserSessionGeneration);
            return;
        }

        if (IsCurrentNormalChatCharacter(context.Target))
        {
            SetPendingAssistantTranscriptText(text);
        }
    }

    private void UpdatePendingAssistantTranscriptForContext(string text, ChatTurnContext? context)
    {
        if (context is null || context.Target.SourceKind == ChatSourceKind.WorkChat)
        {
            return;
        }

        lock (_normalChatContextGate)
        {
            // Text that arrives after the pending entry was completed or removed is ignored, so it
            // does not create a new entry.
            if (_pendingAssistantTranscriptId is null)
            {
                return;
            }
        }

        SetPendingAssistantTranscriptText(text);
    }

    /// <summary>
    /// Sets the text of the pending assistant entry, adding the entry when none is pending yet.
    /// </summary>
    private void SetPendingAssistantTranscriptText(string text)
    {
        lock (_normalChatContextGate)
        {
            var index = FindPendingAssistantTranscriptIndex();
            if (index >= 0)
            {
                _transcript[index] = _transcript[index] with { Text = text };
            }
            else
            {
                _pendingAssistantTranscriptId = CreateId("assistant-pending");
                _transcript.Add(new TranscriptEntry(
                    _pendingAssistantTranscriptId,
                    TranscriptRole.Assistant,
                    text,
                    DateTimeOffset.UtcNow,
                    IsPending: true));
                // Trimming drops the oldest entries first. The pending entry was just appended, so
                // it always survives.
                if (_transcript.Count > TranscriptLimit)
                {
                    _transcript.RemoveRange(0, _transcript.Count - TranscriptLimit);
                }
            }
        }

        EmitSnapshot();
    }

    private void CompletePendingAssistantTranscriptForContext(
        string text,
        TranscriptMetrics? metrics,
        ChatTurnContext? context)
    {
        // A null context falls through to the normal chat path.
        if (context?.Target.SourceKind == ChatSourceKind.WorkChat)
        {
            RemovePendingWorkChatAssistantResponse(context, updateView: true);
            return;
        }

        lock (_normalChatContextGate)
        {
            var index = FindPendingAssistantTranscriptIndex();
            if (index >= 0)
            {
                _transcript[index] = _transcript[index] with
                {
                    Text = text,
                    Metrics = metrics,
                    IsPending = false
                };
            }

            // The pending id is cleared even when the entry is gone, so the next turn starts a
            // fresh entry.
            _pendingAssistantTranscriptId = null;
        }

        EmitSnapshot();
    }

    private void RemovePendingAssistantTranscriptForContext(ChatTurnContext? context)
    {
        if (context?.Target.SourceKind == ChatSourceKind.WorkChat)
        {
            RemovePendingWorkChatAssistantResponse(context, updateView: true);
            return;
        }

        RemovePendingAssistantTranscriptEntry();
        EmitSnapshot();
    }

    /// <summary>
    /// Drops every pending reply, both the transcript entry and the work chat bubble.
    /// </summary>
    private void RemovePendingAssistantTranscript()
    {
        RemovePendingAssistantTranscriptEntry();
        Interlocked.Exchange(ref _pendingWorkChatAssistantResponse, null);
        EmitSnapshot();
    }

    private void RemovePendingAssistantTranscriptEntry()
    {
        lock (_normalChatContextGate)
        {
            var index = FindPendingAssistantTranscriptIndex();
            if (index >= 0)
            {
                _transcript.RemoveAt(index);
            }

            _pendingAssistantTranscriptId = null;
        }
    }

    /// <summary>
    /// Removes the work chat bubble only when it belongs to this context's message, so a newer
    /// turn's bubble stays.
    /// </summary>
    private void RemovePendingWorkChatAssistantResponse(ChatTurnContext context, bool updateView)
    {
        var current = Volatile.Read(ref _pendingWorkChatAssistantResponse);
        // The compare-exchange clears the bubble only if it is still the one just read. A bubble
        // swapped in by another turn in between is left in place.
        if (current is null
            || !string.Equals(current.MessageId, context.MessageId, StringComparison.Ordinal)
            || Interlocked.CompareExchange(ref _pendingWorkChatAssistantResponse, null, current) != current)
        {
            return;
        }

        if (updateView)
        {
            EmitSnapshot(context.UserSessionGeneration);
        }
    }

    /// <summary>
    /// The caller must hold _normalChatContextGate. Returns -1 when nothing is pending or the
    /// pending entry is no longer in the transcript.
    /// </summary>
    private int FindPendingAssistantTranscriptIndex()
    {
        var pendingId = _pendingAssistantTranscriptId;
        return pendingId is null
            ? -1
            : _transcript.FindIndex(entry => string.Equals(entry.Id, pendingId, StringComparison.Ordinal));
    }

    /// <summary>
    /// A copy of the transcript, oldest first, taken under the normal chat gate.
    /// </summary>
    private IReadOnlyList<TranscriptEntry> BuildRecentConversationHistory()
    {
        lock (_normalChatContextGate)
        {
            // Returns a copy so callers can enumerate it without holding the gate.
            return _transcript.ToArray();
        }
    }
}
