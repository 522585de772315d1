// Stand-in for the coding-agent CLIs: one JSON-RPC 2.0 link (one JSON object a message) shared by
// the Codex app-server and the ACP sides; it also sends requests of its own (approvals) and matches
// the client's answers to them.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Taldevan.Stubs.CodingAgent;

internal sealed class JsonRpcPeer(Func<string, Task> write)
{
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode?>> _pending = new();
    private int _nextId;

    public Task ReplyAsync(JsonNode id, JsonNode? result) =>
        SendAsync(new JsonObject { ["id"] = id.DeepClone(), ["result"] = result ?? new JsonObject() });

    public Task ErrorAsync(JsonNode id, int code, string message) =>
        SendAsync(new JsonObject { ["id"] = id.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    public Task NotifyAsync(string method, JsonObject parameters) =>
        SendAsync(new JsonObject { ["method"] = method, ["params"] = parameters });

    /// <summary>Sends a request to the client and waits for its answer (or the token).</summary>
    public async Task<JsonNode?> RequestAsync(string method, JsonObject parameters, CancellationToken cancellationToken)
    {
        var id = "agent-" + Interlocked.Increment(ref _nextId);
        var answer = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        try
        {
            await SendAsync(new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters });
            return await answer.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>True when the message was the client's answer to one of this peer's requests.</summary>
    public bool TryCompleteAnswer(JsonObject message)
    {
        if (message["method"] is not null || message["id"] is not { } id)
        {
            return false;
        }

        if (_pending.TryRemove(id.ToString(), out var answer))
        {
            answer.TrySetResult(message["result"]?.DeepClone());
        }

        return true;
    }

    private async Task SendAsync(JsonObject payload)
    {
        payload["jsonrpc"] = "2.0";
        var text = payload.ToJsonString();
        await _writeLock.WaitAsync();
        try
        {
            await write(text);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
