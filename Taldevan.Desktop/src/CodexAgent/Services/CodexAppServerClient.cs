/*
 * Implements a JSON-RPC 2.0 client for the Codex App Server over either a WebSocket or a pair of
 * line-delimited standard input/output streams, and ConnectAsync must run before any request. Each
 * request gets an incrementing numeric id and a pending completion in _pending; a background read
 * loop parses every incoming message and routes it. Responses complete the matching pending
 * request, messages with both id and method go to ServerRequestReceived, and method-only messages
 * go to NotificationReceived. Writes are serialized by a semaphore, and the first transport
 * failure latches the disconnected flag, fails all pending requests and raises Disconnected once.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Taldevan.Desktop.Features.Diagnostics.Services;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class CodexAppServerClient : IAsyncDisposable {
    /// <summary>
    /// Bounds the close handshake in DisposeAsync; after two seconds the close is abandoned and the
    /// socket is disposed anyway.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Web defaults write camelCase names, and WhenWritingNull drops null members, so
    /// ModelListAsync with a null cursor sends no cursor key at all.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Keyed by the request id as an invariant-culture decimal string, the same form IdToString
    /// produces for a numeric response id, so id 7 is stored and looked up as "7".
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingRequest> _pending = new();
    /// <summary>
    /// Allows one write at a time so concurrent requests never interleave WebSocket frames or stdio
    /// lines.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Incremented before use, so the first request id is 1.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Holds 0 or 1; it is set to 1 only in MarkDisconnected and never reset, so an instance cannot
    /// send again after a disconnection.
    /// </summary>
    private int _isDisconnected;
    private ClientWebSocket? _socket;
    private TextReader? _stdioReader;
    private TextWriter? _stdioWriter;
    /// <summary>
    /// Linked to the token given to ConnectAsync, so cancelling that token also stops the read
    /// loop; DisposeAsync cancels it as well.
    /// </summary>
    private CancellationTokenSource? _readLoopCancellation;

    /// <summary>
    /// Raised synchronously from the read loop, so a slow handler delays the reading of every later
    /// message.
    /// </summary>
    public event Action<JsonElement>? NotificationReceived;
    public event Action<JsonElement>? ServerRequestReceived;
    public event Action<Exception>? Disconnected;
    internal int PendingRequestCount => _pending.Count;
    internal bool IsDisconnected => Volatile.Read(ref _isDisconnected) != 0;

    /// <summary>
    /// A WebSocket connection takes priority; otherwise the reader is the server's standard output
    /// and the writer its standard input, and the read loop starts without being awaited so the
    /// method returns at once.
    /// </summary>
    public Task ConnectAsync(CodexAppServerConnection connection, CancellationToken cancellationToken) {
        if (connection.IsWebSocket) {
            return ConnectAsync(connection.Endpoint, cancellationToken);
        }

        if (!connection.IsStdio || connection.StandardInput is null || connection.StandardOutput is null) {
            throw new NotSupportedException($"Unsupported Codex App Server endpoint: {connection.Endpoint}");
        }

        _stdioReader = connection.StandardOutput;
        _stdioWriter = connection.StandardInput;
        _readLoopCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The discarded loop task handles its own failures through MarkDisconnected or
        // FailPending.
        _ = ReadLineLoopAsync(_readLoopCancellation.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The read loop starts only after the WebSocket handshake completes.
    /// </summary>
    public async Task ConnectAsync(string endpoint, CancellationToken cancellationToken) {
        _socket = new ClientWebSocket();
        await _socket.ConnectAsync(new Uri(endpoint), cancellationToken).ConfigureAwait(false);
        _readLoopCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _ = ReadWebSocketLoopAsync(_readLoopCancellation.Token);
    }

    /// <summary>
    /// Sends the initialize request with client info and the experimentalApi capability, waits for
    /// its result, then sends the initialized notification, which has no id and so expects no
    /// reply.
    /// </summary>
    public async Task<JsonElement> InitializeAsync(CancellationToken cancellationToken) {
        var result = await RequestAsync("initialize", new {
            clientInfo = new {
                name = "daldalix-desktop",
                title = "Daldalix Desktop",
                version = DesktopApplicationVersionResolver.Resolve(typeof(CodexAppServerClient).Assembly)
            },
            capabilities = new {
                experimentalApi = true
            }
        }, cancellationToken).ConfigureAwait(false);
        await NotifyAsync("initialized", cancellationToken).ConfigureAwait(false);
        return result;
    }

    public Task<JsonElement> GetAuthStatusAsync(CancellationToken cancellationToken) {
        // Asks the server to refresh the token without returning it.
        return RequestAsync("getAuthStatus", new {
            includeToken = false,
            refreshToken = true
        }, cancellationToken);
    }

    /// <summary>
    /// Pages through models with limit and cursor; a null cursor is omitted from the request.
    /// </summary>
    public Task<JsonElement> ModelListAsync(int limit, string? cursor, CancellationToken cancellationToken) {
        return RequestAsync("model/list", new {
            includeHidden = false,
            limit,
            cursor
        }, cancellationToken);
    }

    /// <summary>
    /// A null cwd is omitted from the request.
    /// </summary>
    public Task<JsonElement> ConfigReadAsync(string? cwd, CancellationToken cancellationToken) {
        return RequestAsync("config/read", new {
            includeLayers = false,
            cwd
        }, cancellationToken);
    }

    /// <summary>
    /// The thread and turn wrappers pass their parameters through unchanged, serialized with
    /// JsonOptions.
    /// </summary>
    public Task<JsonElement> ThreadStartAsync(object parameters, CancellationToken cancellationToken) {
        return RequestAsync("thread/start", parameters, cancellationToken);
    }

    public Task<JsonElement> ThreadResumeAsync(object parameters, CancellationToken cancellationToken) {
        return RequestAsync("thread/resume", parameters, cancellationToken);
    }

    public Task<JsonElement> ThreadForkAsync(object parameters, CancellationToken cancellationToken) {
        return RequestAsync("thread/fork", parameters, cancellationToken);
    }

    public Task<JsonElement> ThreadReadAsync(object parameters, CancellationToken cancellationToken) {
        return RequestAsync("thread/read", parameters, cancellationToken);
    }

    public Task<JsonElement> TurnStartAsync(object parameters, CancellationToken cancellationToken) {
        return RequestAsync("turn/start", parameters, cancellationToken);
    }

    public Task<JsonElement> TurnSteerAsync(object parameters, CancellationToken cancellationToken) {
        return RequestAsync("turn/steer", parameters, cancellationToken);
    }

    public Task<JsonElement> TurnInterruptAsync(object parameters, CancellationToken cancellationToken) {
        return RequestAsync("turn/interrupt", parameters, cancellationToken);
    }

    /// <summary>
    /// Replies to a message delivered through ServerRequestReceived; without an id there is nothing
    /// to answer, so nothing is sent.
    /// </summary>
    public Task RespondAsync(JsonElement request, object result, CancellationToken cancellationToken) {
        if (!request.TryGetProperty("id", out var id)) {
            return Task.CompletedTask;
        }

        // The id is copied from its raw text, so a string id stays a string and a numeric id stays
        // a number.
        var payload = new JsonObject {
            ["jsonrpc"] = "2.0",
            ["id"] = JsonNode.Parse(id.GetRawText()),
            ["result"] = JsonSerializer.SerializeToNode(result, JsonOptions)
        };
        return SendAsync(payload, cancellationToken);
    }

    private async Task<JsonElement> RequestAsync(string method, object? parameters, CancellationToken cancellationToken) {
        // The pending entry is added before sending so that a fast response cannot arrive before
        // its entry exists.
        var id = Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);
        // RunContinuationsAsynchronously keeps the caller's continuation off the read-loop thread
        // when HandleMessage completes the request.
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = new PendingRequest(method, completion);
        var payload = new JsonObject {
            ["jsonrpc"] = "2.0",
            ["id"] = int.Parse(id, CultureInfo.InvariantCulture),
            ["method"] = method,
            ["params"] = JsonSerializer.SerializeToNode(parameters, JsonOptions)
        };

        try {
            await SendAsync(payload, cancellationToken).ConfigureAwait(false);
            // Cancellation is observed both through this registration and through WaitAsync, and
            // either one ends the wait with a cancellation.
            using var registration = cancellationToken.Register(() => completion.TrySetCanceled(
                cancellationToken));
            return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        } finally {
            // Runs on success, error, cancellation and send failure; HandleMessage may already
            // have removed the entry, which TryRemove tolerates.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Sends a notification with neither id nor params.
    /// </summary>
    private Task NotifyAsync(string method, CancellationToken cancellationToken) {
        return SendAsync(new JsonObject {
            ["jsonrpc"] = "2.0",
            ["method"] = method
        }, cancellationToken);
    }

    /// <summary>
    /// Serialization and encoding happen outside the lock, and a disconnected client fails before
    /// taking it.
    /// </summary>
    private async Task SendAsync(JsonNode payload, CancellationToken cancellationToken) {
        ThrowIfDisconnected();
        var text = payload.ToJsonString(JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(text);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // An open socket is preferred; otherwise each message is written as one line and
            // flushed. This relies on compact JSON output containing no newline characters.
            if (_socket is { State: WebSocketState.Open }) {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            if (_stdioWriter is not null) {
                await _stdioWriter.WriteLineAsync(text.AsMemory(), cancellationToken).ConfigureAwait(false);
                await _stdioWriter.FlushAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            throw new InvalidOperationException("Codex App Server is not connected.");
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        } catch (Exception exception) {
            MarkDisconnected(exception);
            throw;
        } finally {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Collects the frames of one message until EndOfMessage and then dispatches the whole text; a
    /// Close frame ends the connection.
    /// </summary>
    private async Task ReadWebSocketLoopAsync(CancellationToken cancellationToken) {
        if (_socket is null) {
            return;
        }

        // Decoding each 64 KiB frame on its own can split a multi-byte UTF-8 character across
        // reads, so a stateful decoder carries partial characters over to the next read.
        var buffer = new byte[64 * 1024];
        // Sized to the maximum character count for a full buffer, so a single GetChars call can
        // never overflow it.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        var decoder = Encoding.UTF8.GetDecoder();
        var builder = new StringBuilder();

        try {
            while (_socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested) {
                builder.Clear();
                WebSocketReceiveResult result;
                do {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) {
                        MarkDisconnected(new InvalidOperationException("Codex App Serverとの接続が切断されました。"));
                        return;
                    }

                    // Passing EndOfMessage as flush empties the decoder's carried-over state at
                    // each message boundary.
                    var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                    builder.Append(chars, 0, charCount);
                } while (!result.EndOfMessage);

                // Invalid JSON makes HandleMessage throw; the outer catch then treats it as a
                // disconnection.
                HandleMessage(builder.ToString());
            }

            // The loop also ends when the socket leaves the Open state; unless that was caused by
            // cancellation, it counts as a disconnection.
            if (!cancellationToken.IsCancellationRequested) {
                MarkDisconnected(new InvalidOperationException("Codex App Serverとの接続が切断されました。"));
            }
        } catch (OperationCanceledException) {
            FailPending(new OperationCanceledException("Codex App Serverの読み取りをキャンセルしました。",
                cancellationToken));
        } catch (Exception exception) {
            MarkDisconnected(exception);
        }
    }

    /// <summary>
    /// Expects one JSON message per line: end of stream (null) is a disconnection, blank lines are
    /// skipped, and unparsable lines end the connection through the catch.
    /// </summary>
    private async Task ReadLineLoopAsync(CancellationToken cancellationToken) {
        if (_stdioReader is null) {
            return;
        }

        try {
            while (!cancellationToken.IsCancellationRequested) {
                var line = await _stdioReader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line is null) {
                    MarkDisconnected(new InvalidOperationException("Codex App Serverとの接続が切断されました。"));
                    return;
                }

                if (!string.IsNullOrWhiteSpace(line)) {
                    HandleMessage(line);
                }
            }
        } catch (OperationCanceledException) {
            FailPending(new OperationCanceledException("Codex App Serverの読み取りをキャンセルしました。",
                cancellationToken));
        } catch (Exception exception) {
            MarkDisconnected(exception);
        }
    }

    public async ValueTask DisposeAsync() {
        // Stops the read loop first, then closes the socket within CloseTimeout; requests still
        // pending fail as cancelled.
        _readLoopCancellation?.Cancel();
        if (_socket is { State: WebSocketState.Open }) {
            using var closeCancellation = new CancellationTokenSource(CloseTimeout);
            try {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", closeCancellation.Token)
                    .ConfigureAwait(false);
            } catch (Exception exception) when (exception is OperationCanceledException or WebSocketException) {
            }
        }

        // Only the socket is disposed here; the stdio reader and writer are left open.
        _socket?.Dispose();
        _readLoopCancellation?.Dispose();
        FailPending(new OperationCanceledException("Codex App Serverとの接続を閉じました。"));
        // Disposed last, after the pending requests have been failed.
        _sendLock.Dispose();
    }

    private void ThrowIfDisconnected() {
        if (Volatile.Read(ref _isDisconnected) == 1) {
            throw new InvalidOperationException("Codex App Serverとの接続が切断されています。");
        }
    }

    /// <summary>
    /// Only the first caller flips the flag, so pending requests are failed and Disconnected is
    /// raised at most once per instance.
    /// </summary>
    private void MarkDisconnected(Exception exception) {
        if (Interlocked.Exchange(ref _isDisconnected, 1) == 1) {
            return;
        }

        FailPending(exception);
        Disconnected?.Invoke(exception);
    }

    /// <summary>
    /// TryRemove ensures each request is completed only once, even while HandleMessage or
    /// RequestAsync's finally removes entries at the same time.
    /// </summary>
    private void FailPending(Exception exception) {
        foreach (var pair in _pending) {
            if (_pending.TryRemove(pair.Key, out var pending)) {
                pending.Completion.TrySetException(exception);
            }
        }
    }

    /// <summary>
    /// Clone copies the root so the element outlives the disposed document when it is handed to
    /// subscribers or returned as a result.
    /// </summary>
    private void HandleMessage(string text) {
        using var document = JsonDocument.Parse(text);
        var message = document.RootElement.Clone();
        if (message.ValueKind != JsonValueKind.Object) {
            Trace.TraceWarning("[codex-app-server] Ignored a valid JSON message whose root was not an object.");
            return;
        }

        var hasId = message.TryGetProperty("id", out var id);
        var hasMethod = message.TryGetProperty("method", out var method);
        // Both id and method mark a request from the server, which is answered later through
        // RespondAsync.
        if (hasId && hasMethod) {
            InvokeSubscribersSafely(ServerRequestReceived, message, "server request");
            return;
        }

        if (hasId) {
            var key = IdToString(id);
            // Ids with no entry, for example those of requests already cancelled, are dropped
            // without notice.
            if (!_pending.TryRemove(key, out var pending)) {
                return;
            }

            try {
                // An error member takes precedence over any result member.
                if (message.TryGetProperty("error", out var error)) {
                    pending.Completion.TrySetException(new CodexAppServerRequestException(
                        pending.Method,
                        GetErrorCode(error),
                        GetErrorMessage(error, "Codex request failed.")));
                    return;
                }

                // A response with no result member completes with a default JsonElement whose
                // ValueKind is Undefined.
                pending.Completion.TrySetResult(message.TryGetProperty("result", out var result)
                    ? result.Clone()
                    : default);
            } catch (Exception exception) {
                pending.Completion.TrySetException(new CodexAppServerRequestException(
                    pending.Method,
                    code: null,
                    message: "Codex returned an unsupported response payload.",
                    innerException: exception));
            }

            return;
        }

        // A message with neither id nor method is ignored.
        if (hasMethod) {
            InvokeSubscribersSafely(NotificationReceived, message, "notification");
        }
    }

    /// <summary>
    /// Accepts a bare string error or an object with a string message;
    /// {"code":-32601,"message":"x"} yields "x", and any other shape yields the fallback.
    /// </summary>
    private static string GetErrorMessage(JsonElement error, string fallback) {
        if (error.ValueKind == JsonValueKind.String) {
            return error.GetString() ?? fallback;
        }

        if (error.ValueKind == JsonValueKind.Object &&
            error.TryGetProperty("message", out var message) &&
            message.ValueKind == JsonValueKind.String) {
            return message.GetString() ?? fallback;
        }

        return fallback;
    }

    /// <summary>
    /// Returns a code only when it is a number that fits in an Int32; 1.5 or 3000000000 give null.
    /// </summary>
    private static int? GetErrorCode(JsonElement error) {
        if (error.ValueKind != JsonValueKind.Object ||
            !error.TryGetProperty("code", out var code) ||
            code.ValueKind != JsonValueKind.Number ||
            !code.TryGetInt32(out var value)) {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Calls each handler separately and logs any exception, so one failing subscriber neither
    /// skips the others nor stops the read loop.
    /// </summary>
    private static void InvokeSubscribersSafely(
        Action<JsonElement>? subscribers,
        JsonElement message,
        string messageKind) {
        if (subscribers is null) {
            return;
        }

        foreach (var subscriber in subscribers.GetInvocationList()) {
            try {
                ((Action<JsonElement>)subscriber)(message);
            } catch (Exception exception) {
                Trace.TraceError($"[codex-app-server] {messageKind} subscriber failed: {exception}");
            }
        }
    }

    /// <summary>
    /// String ids are used as they are and other kinds by their raw text, so the number 7 maps to
    /// "7", while 7.0 maps to "7.0" and matches no pending key.
    /// </summary>
    private static string IdToString(JsonElement id) =>
        id.ValueKind switch {
            JsonValueKind.String => id.GetString() ?? string.Empty,
            JsonValueKind.Number => id.GetRawText(),
            _ => id.GetRawText()
        };

    /// <summary>
    /// The method name is kept so that a failed response can report which call it answered.
    /// </summary>
    private sealed record PendingRequest(string Method, TaskCompletionSource<JsonElement> Completion);
}

/// <summary>
/// Carries the failed method and the JSON-RPC error code, which is null when the code is absent or
/// not an Int32; as an InvalidOperationException, it is also caught by handlers for that type.
/// </summary>
internal sealed class CodexAppServerRequestException : InvalidOperationException {
    public CodexAppServerRequestException(
        string method,
        int? code,
        string message,
        Exception? innerException = null) : base(message, innerException) {
        Method = method;
        Code = code;
    }

    public string Method { get; }

    public int? Code { get; }
}
