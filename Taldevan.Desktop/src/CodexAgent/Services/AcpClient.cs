/*
 * Speaks newline-delimited JSON-RPC 2.0 over a pair of text streams: each outgoing message is
 * serialized to one line and written under a single-writer lock, while one background loop reads
 * lines and routes them. Requests get an incrementing numeric id and a pending completion keyed by
 * that id as a string, and the read loop resolves the matching completion when the response
 * arrives. Incoming messages with both id and method are raised as server requests, which callers
 * answer through RespondAsync; messages with only a method are raised as notifications.
 * ConnectAsync must run before any send, and a closed stream, read failure, cancellation or
 * disposal fails the requests still pending.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class AcpClient : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names, so the anonymous parameter objects keep their
    /// lowercase names; null-valued members are left out of the JSON instead of being written as
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Keyed by the invariant-culture string of the request id so it matches IdToString of the
    /// response id; the reader, the requester's finally and FailPending all remove entries, and
    /// only the one whose TryRemove succeeds completes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<AcpRpcResponse>> _pending = new();
    /// <summary>
    /// One permit, so two concurrent sends cannot interleave their text inside one line.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Last id handed out; Interlocked.Increment makes the first request 1 and keeps ids unique
    /// across threads.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// 0 while connected, 1 once disconnected or disposed; MarkDisconnected uses
    /// Interlocked.Exchange on it so its disconnect work runs only for the first caller.
    /// </summary>
    private int _isDisconnected;
    /// <summary>
    /// Counts object messages in arrival order; the number stamped on responses and notifications
    /// lets callers place a response relative to notifications received around it.
    /// </summary>
    private long _receiveSequence;
    private TextReader? _reader;
    private TextWriter? _writer;
    private CancellationTokenSource? _readLoopCancellation;

    public event Action<JsonElement>? NotificationReceived;
    /// <summary>
    /// Raised before NotificationReceived for the same message, carrying its receive sequence.
    /// </summary>
    internal event Action<AcpNotification>? SequencedNotificationReceived;
    public event Action<JsonElement>? ServerRequestReceived;
    public event Action<Exception>? Disconnected;

    internal int PendingRequestCount => _pending.Count;

    public Task ConnectAsync(AcpStdioConnection connection, CancellationToken cancellationToken)
    {
        _reader = connection.StandardOutput;
        _writer = connection.StandardInput;
        _readLoopCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Not awaited: the loop reports its end through MarkDisconnected or FailPending rather
        // than through this task.
        _ = ReadLineLoopAsync(_readLoopCancellation.Token);
        return Task.CompletedTask;
    }

    public async Task<JsonElement> InitializeAsync(CancellationToken cancellationToken)
    {
        // Returns the server's result element; a response without result gives a default element
        // whose ValueKind is Undefined.
        return await RequestAsync("initialize", new
        {
            protocolVersion = 1,
            clientCapabilities = new
            {
                experimental = new { features = new { defaults = new { } } }
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task<JsonElement> NewSessionAsync(string cwd, CancellationToken cancellationToken)
    {
        return RequestAsync("session/new", new { cwd, mcpServers = Array.Empty<object>() }, cancellationToken);
    }

    internal Task<AcpRpcResponse> NewSessionSequencedAsync(string cwd, CancellationToken cancellationToken)
    {
        // Same request as NewSessionAsync but keeps the receive sequence of the response.
        return RequestSequencedAsync("session/new", new { cwd, mcpServers = Array.Empty<object>() }, cancellationToken);
    }

    public Task<JsonElement> PromptAsync(string sessionId, string prompt, CancellationToken cancellationToken)
    {
        return RequestAsync("session/prompt", new
        {
            sessionId,
            prompt = new[] { new { type = "text", text = prompt } }
        }, cancellationToken);
    }

    public Task CancelAsync(string sessionId, CancellationToken cancellationToken)
    {
        // Sent as a notification, so no reply is awaited and the task completes once the line is
        // written.
        return NotifyAsync("session/cancel", new { sessionId }, cancellationToken);
    }

    /// <summary>
    /// The value's C# type selects the type tag: this overload sends "id", the bool overload sends
    /// "boolean".
    /// </summary>
    public Task<JsonElement> SetConfigOptionAsync(
        string sessionId,
        string configId,
        string value,
        CancellationToken cancellationToken)
    {
        return RequestAsync("session/set_config_option", new
        {
            sessionId,
            configId,
            type = "id",
            value
        }, cancellationToken);
    }

    internal Task<AcpRpcResponse> SetConfigOptionSequencedAsync(
        string sessionId,
        string configId,
        string value,
        CancellationToken cancellationToken)
    {
        return RequestSequencedAsync("session/set_config_option", new
        {
            sessionId,
            configId,
            type = "id",
            value
        }, cancellationToken);
    }

    public Task<JsonElement> SetConfigOptionAsync(
        string sessionId,
        string configId,
        bool value,
        CancellationToken cancellationToken)
    {
        return RequestAsync("session/set_config_option", new
        {
            sessionId,
            configId,
            type = "boolean",
            value
        }, cancellationToken);
    }

    internal Task<AcpRpcResponse> SetConfigOptionSequencedAsync(
        string sessionId,
        string configId,
        bool value,
        CancellationToken cancellationToken)
    {
        return RequestSequencedAsync("session/set_config_option", new
        {
            sessionId,
            configId,
            type = "boolean",
            value
        }, cancellationToken);
    }

    public Task RespondAsync(JsonElement request, object result, CancellationToken cancellationToken)
    {
        // A request without an id expects no reply, so nothing is written.
        if (!request.TryGetProperty("id", out var id))
        {
            return Task.CompletedTask;
        }

        // The id is re-parsed from its raw text so a string id is echoed as a string and a numeric
        // id as a number.
        var payload = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = JsonNode.Parse(id.GetRawText()),
            ["result"] = JsonSerializer.SerializeToNode(result, JsonOptions)
        };

        return SendAsync(payload, cancellationToken);
    }

    private async Task<JsonElement> RequestAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        var response = await RequestSequencedAsync(method, parameters, cancellationToken).ConfigureAwait(false);
        return response.Result;
    }

    private async Task<AcpRpcResponse> RequestSequencedAsync(
        string method,
        object? parameters,
        CancellationToken cancellationToken)
    {
        // Registering the completion before the write means a response that arrives right after
        // the line is sent still finds its entry.
        ThrowIfDisconnected();

        // Example: the third request gets id "3", stored under key "3" and sent as the number 3;
        // the response's raw id text 3 maps back to "3".
        var id = Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);
        // Asynchronous continuations keep the awaiting caller from running on the read loop when
        // HandleMessage completes it.
        var completion = new TaskCompletionSource<AcpRpcResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = completion;

        var payload = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = int.Parse(id, CultureInfo.InvariantCulture),
            ["method"] = method,
            ["params"] = JsonSerializer.SerializeToNode(parameters, JsonOptions)
        };

        try
        {
            await SendAsync(payload, cancellationToken).ConfigureAwait(false);
            // Cancelling after the write ends the wait as cancelled; a late reply for that id is
            // then ignored because the finally has removed it.
            using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            return await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure and cancellation, so PendingRequestCount counts only
            // requests still waiting.
            _pending.TryRemove(id, out _);
        }
    }

    private Task NotifyAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        var payload = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = method,
            ["params"] = JsonSerializer.SerializeToNode(parameters, JsonOptions)
        };

        return SendAsync(payload, cancellationToken);
    }

    private async Task SendAsync(JsonNode payload, CancellationToken cancellationToken)
    {
        ThrowIfDisconnected();

        if (_writer is null)
        {
            throw new InvalidOperationException("ACP server is not connected.");
        }

        // Serializing before taking the lock keeps the locked section to the write and flush.
        var text = payload.ToJsonString(JsonOptions);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _writer.WriteLineAsync(text.AsMemory(), cancellationToken).ConfigureAwait(false);
            // Flushing each message makes the server see every line at once instead of when a
            // buffer fills.
            await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReadLineLoopAsync(CancellationToken cancellationToken)
    {
        if (_reader is null)
        {
            return;
        }

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await _reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                // A null line is end of stream, taken as the server closing the connection.
                if (line is null)
                {
                    MarkDisconnected(new InvalidOperationException("ACP Serverとの接続が切断されました。"));
                    return;
                }

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Text that is not valid JSON throws out of HandleMessage, ending the loop and
                // disconnecting the client through the general catch.
                HandleMessage(line);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation only fails pending requests; it neither sets the disconnected flag nor
            // raises Disconnected.
            FailPending(new OperationCanceledException("ACP Serverの読み取りをキャンセルしました。", cancellationToken));
        }
        catch (Exception exception)
        {
            MarkDisconnected(exception);
        }
    }

    private void ThrowIfDisconnected()
    {
        if (Volatile.Read(ref _isDisconnected) == 1)
        {
            throw new InvalidOperationException("ACP Serverとの接続が切断されています。");
        }
    }

    private void MarkDisconnected(Exception exception)
    {
        // The first caller wins, so pending requests are failed and Disconnected is raised once.
        if (Interlocked.Exchange(ref _isDisconnected, 1) == 1)
        {
            return;
        }

        FailPending(exception);
        Disconnected?.Invoke(exception);
    }

    private void FailPending(Exception exception)
    {
        foreach (var pair in _pending)
        {
            // Entries are removed before being completed, so a response racing with this loop
            // cannot settle the same request twice; ConcurrentDictionary allows removal while
            // enumerating.
            if (_pending.TryRemove(pair.Key, out var completion))
            {
                completion.TrySetException(exception);
            }
        }
    }

    private void HandleMessage(string text)
    {
        using var document = JsonDocument.Parse(text);
        // Clone detaches the root from the document, which the using releases when the method
        // returns.
        var message = document.RootElement.Clone();
        if (message.ValueKind != JsonValueKind.Object)
        {
            Trace.TraceWarning("[acp] Ignored a valid JSON message whose root was not an object.");
            return;
        }

        // Taken before classification, so responses and notifications share one counter.
        var receiveSequence = Interlocked.Increment(ref _receiveSequence);
        var hasId = message.TryGetProperty("id", out var id);
        var hasMethod = message.TryGetProperty("method", out _);

        // Id plus method is a request from the server; the whole message, id included, is passed
        // on so a handler can reply with RespondAsync.
        if (hasId && hasMethod)
        {
            InvokeSubscribersSafely(ServerRequestReceived, message, "server request");
            return;
        }

        if (hasId)
        {
            var key = IdToString(id);
            // Unknown or already settled ids, such as the reply to a cancelled request, are
            // dropped.
            if (!_pending.TryRemove(key, out var completion))
            {
                return;
            }

            try
            {
                // An error property wins even when a result is also present.
                if (message.TryGetProperty("error", out var error))
                {
                    completion.TrySetException(new InvalidOperationException(GetErrorMessage(error, "ACP request failed.")));
                    return;
                }

                var result = message.TryGetProperty("result", out var value)
                    ? value.Clone()
                    : default;
                completion.TrySetResult(new AcpRpcResponse(result, receiveSequence));
            }
            catch (Exception exception)
            {
                // Payload problems fail only the waiting request instead of escaping into the read
                // loop.
                completion.TrySetException(new InvalidOperationException(
                    "ACP returned an unsupported response payload.",
                    exception));
            }

            return;
        }

        // Messages with neither id nor method are dropped, though they still used a sequence
        // number.
        if (hasMethod)
        {
            var notification = new AcpNotification(message, receiveSequence);
            InvokeSubscribersSafely(SequencedNotificationReceived, notification, "sequenced notification");
            InvokeSubscribersSafely(NotificationReceived, message, "notification");
        }
    }

    /// <summary>
    /// Example: {"code":-32603,"message":"boom"} yields "boom", a bare "boom" string yields "boom",
    /// and {"code":1} yields the fallback.
    /// </summary>
    private static string GetErrorMessage(JsonElement error, string fallback)
    {
        if (error.ValueKind == JsonValueKind.String)
        {
            return error.GetString() ?? fallback;
        }

        if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var message) &&
            message.ValueKind == JsonValueKind.String)
        {
            return message.GetString() ?? fallback;
        }

        return fallback;
    }

    /// <summary>
    /// Each handler is called on its own, so a throwing subscriber is traced and the later
    /// subscribers and the read loop keep running.
    /// </summary>
    private static void InvokeSubscribersSafely<T>(Action<T>? subscribers, T message, string messageKind)
    {
        if (subscribers is null)
        {
            return;
        }

        foreach (Action<T> subscriber in subscribers.GetInvocationList())
        {
            try
            {
                subscriber(message);
            }
            catch (Exception exception)
            {
                Trace.TraceError($"[copilot-acp] {messageKind} subscriber failed: {exception}");
            }
        }
    }

    private static string IdToString(JsonElement id)
    {
        // String ids keep their text and other kinds use raw JSON, so the number 7 becomes "7",
        // matching the keys stored by RequestSequencedAsync.
        return id.ValueKind switch
        {
            JsonValueKind.String => id.GetString() ?? string.Empty,
            JsonValueKind.Number => id.GetRawText(),
            _ => id.GetRawText()
        };
    }

    public ValueTask DisposeAsync()
    {
        // Sets the flag directly, so later sends throw but Disconnected is not raised; the writer
        // is disposed here, the reader is not.
        Interlocked.Exchange(ref _isDisconnected, 1);
        _readLoopCancellation?.Cancel();
        FailPending(new ObjectDisposedException(nameof(AcpClient)));
        _writer?.Dispose();
        _readLoopCancellation?.Dispose();
        return ValueTask.CompletedTask;
    }
}
