using System.Diagnostics;
using Taldevan.Shared.BackendDesktop.Memory;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    /// <summary>
    /// The span of one character turn, from its queueing to now, carrying the turn's input and the
    /// raw reply; extra metadata is added to the turn's own.
    /// </summary>
    private static LlmObservabilitySpanRequest BuildTurnSpan(
        CodexTurnObservation observation,
        string output,
        string status,
        string? errorType,
        string? errorMessage,
        Dictionary<string, string>? metadata = null)
    {
        // Optional observation fields become empty strings, so every turn span carries the same
        // five keys.
        var spanMetadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["thread_id"] = observation.ThreadId,
            ["turn_id"] = observation.TurnId,
            ["trigger"] = observation.Trigger ?? string.Empty,
            ["effort"] = observation.Effort ?? string.Empty,
            ["service_tier"] = observation.ServiceTier ?? string.Empty
        };
        // Caller metadata is written after the base keys and replaces any of them with the same
        // name. Null metadata adds nothing.
        foreach (var (key, value) in metadata ?? [])
        {
            spanMetadata[key] = value;
        }

        // The parent is the trace's root span, which CompleteTraceAsync publishes later, so every
        // turn span nests under that one root.
        return CodexLlmObservationFactory.CreateSpan(new CodexLlmObservationSpan
        {
            Trace = observation.Trace,
            SpanId = observation.SpanId,
            ParentSpanId = observation.Trace.RootSpanId,
            Kind = observation.Kind,
            Name = observation.Name,
            Resource = observation.Resource,
            Provider = observation.Provider,
            Model = observation.Model,
            Operation = observation.Operation,
            StartTime = observation.StartedAt,
            Duration = DateTimeOffset.UtcNow - observation.StartedAt,
            Status = status,
            Input = observation.Input,
            InputMessages = observation.InputMessages,
            Output = output,
            Usage = observation.Usage,
            SessionId = observation.Trace.ConversationId,
            ErrorType = errorType,
            ErrorMessage = errorMessage,
            Metadata = spanMetadata
        });
    }

    /// <summary>
    /// Closes the trace once with its root span, from the user's input to the final output.
    /// </summary>
    private async Task CompleteTraceAsync(
        ChatTurnContext context,
        CodexLlmObservationTrace trace,
        string output,
        string status,
        string? errorType,
        string? errorMessage,
        CancellationToken cancellationToken)
    {
        // A trace gets at most one root span, even if several paths try to close it.
        if (trace.IsCompleted)
        {
            return;
        }

        // The flag is set before publishing. A failed or cancelled upload still leaves the trace
        // completed, and it is not sent again.
        trace.IsCompleted = true;
        await PublishObservationAsync(
                CodexLlmObservationFactory.CreateSpan(new CodexLlmObservationSpan
                {
                    Trace = trace,
                    SpanId = trace.RootSpanId,
                    Kind = "trace",
                    Name = "desktop.character_turn",
                    Resource = "desktop.character_turn",
                    Model = context.Character.Llm.Character.Model ?? string.Empty,
                    StartTime = trace.StartedAt,
                    Duration = DateTimeOffset.UtcNow - trace.StartedAt,
                    Status = status,
                    Input = trace.UserInput,
                    Output = output,
                    SessionId = trace.ConversationId,
                    ErrorType = errorType,
                    ErrorMessage = errorMessage,
                    Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["character_id"] = context.Character.Id,
                        ["conversation_turn_index"] = trace.ConversationTurnIndex.ToString()
                    }
                }),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Observability never fails a turn: without a token nothing is sent, and a failed upload is
    /// only traced.
    /// </summary>
    private async Task PublishObservationAsync(LlmObservabilitySpanRequest span, CancellationToken cancellationToken)
    {
        // Cancellation still reaches the caller. Any other failure, including one while getting
        // the token, is only traced.
        try
        {
            var accessToken = await _backendAccessTokenProvider(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return;
            }

            await _llmObservabilityClient.TrackAsync(accessToken, span, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Trace.TraceWarning("[llm-observability] Span upload failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Sends the user input and the character's reply of a user-triggered turn to memory in the
    /// background; a turn without a pending ingest has nothing to remember.
    /// </summary>
    private void EnqueueMemoryTurnIngest(string turnId, string assistantText)
    {
        // Remove makes the ingest run at most once per turn id. A second call for the same turn
        // finds nothing.
        if (!_characterMemoryIngestByTurn.Remove(turnId, out var ingest))
        {
            return;
        }

        // The request is built before the background task starts, so the assistant timestamp is
        // the time of enqueueing, not of upload.
        var request = new MemoryTurnsRequest(
            ingest.ConversationId,
            [
                new MemoryTurnMessageDto("user", ingest.UserInput, ingest.UserTimestamp),
                new MemoryTurnMessageDto("assistant", assistantText, DateTimeOffset.UtcNow)
            ]);
        // This is not awaited and uses the shutdown token rather than a turn token. It outlives
        // the turn but stops at shutdown, and cancellation there is swallowed by the task.
        _ = Task.Run(async () =>
        {
            try
            {
                var accessToken = await _backendAccessTokenProvider(_shutdown.Token).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    await _memoryClient.EnqueueTurnsAsync(accessToken, ingest.CharacterId, request, _shutdown.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Trace.TraceWarning("[memory] Turn ingest failed: " + exception.Message);
            }
        });
    }
}
