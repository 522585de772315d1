// Stand-in for `codex app-server`: answers the JSON-RPC methods the desktop program sends
// (initialize, getAuthStatus, model/list, thread/start|resume|fork|read, config/read,
// turn/start|steer|interrupt) and runs each turn as a WorkspaceNote: it asks
// item/fileChange/requestApproval, writes the note only when accepted, streams the reply as
// item/agentMessage/delta, then item/completed and turn/completed. Not a real agent.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Taldevan.Stubs.CodingAgent;

internal sealed class CodexAppServer
{
    /// <summary>
    /// These two fixed entries stand in for the models the real server lists for the signed-in
    /// account.
    /// </summary>
    private static readonly (string Id, string Name, string Description)[] Models =
    [
        ("stub-swift", "Stub Swift", "短い依頼向けの速いモデル（スタンドイン）"),
        ("stub-careful", "Stub Careful", "丁寧に進めるモデル（スタンドイン）"),
    ];

    private readonly JsonRpcPeer _peer;
    private readonly ConcurrentDictionary<string, StubThread> _threads = new();

    public CodexAppServer(Func<string, Task> write) => _peer = new JsonRpcPeer(write);

    public async Task HandleAsync(string line)
    {
        if (JsonNode.Parse(line) is not JsonObject message || _peer.TryCompleteAnswer(message))
        {
            return;
        }

        var method = (string?)message["method"];
        var parameters = message["params"] as JsonObject ?? new JsonObject();
        if (message["id"] is not { } id)
        {
            return; // "initialized" and other notifications need no answer.
        }

        try
        {
            await _peer.ReplyAsync(id, Answer(method, parameters, out var turn));
            if (turn is not null)
            {
                _ = RunTurnAsync(turn);
            }
        }
        catch (StubRequestException exception)
        {
            await _peer.ErrorAsync(id, exception.Code, exception.Message);
        }
    }

    private JsonNode? Answer(string? method, JsonObject parameters, out StubTurn? startedTurn)
    {
        startedTurn = null;
        switch (method)
        {
            case "initialize":
                return new JsonObject { ["userAgent"] = "coding-agent-stub/1.0 (" + (string?)parameters["clientInfo"]?["name"] + ")" };
            case "getAuthStatus":
                // Sign-in is always reported as an API key with no OpenAI login needed; the real
                // server reports how the user is actually signed in.
                return new JsonObject { ["authMethod"] = "apikey", ["requiresOpenaiAuth"] = false };
            case "model/list":
                var start = int.TryParse((string?)parameters["cursor"], out var cursor) ? cursor : 0;
                var limit = (int?)parameters["limit"] is > 0 and int l ? l : Models.Length;
                var page = Models.Skip(start).Take(limit).ToArray();
                return new JsonObject
                {
                    ["data"] = new JsonArray(page.Select(model => (JsonNode)new JsonObject
                    {
                        ["id"] = model.Id,
                        ["model"] = model.Id,
                        ["displayName"] = model.Name,
                        ["description"] = model.Description,
                        ["supportedReasoningEfforts"] = new JsonArray(
                            new JsonObject { ["reasoningEffort"] = "low", ["description"] = "速さ優先" },
                            new JsonObject { ["reasoningEffort"] = "medium", ["description"] = "標準" }),
                        ["defaultReasoningEffort"] = "low",
                        ["isDefault"] = model.Id == Models[0].Id,
                    }).ToArray()),
                    ["nextCursor"] = start + limit < Models.Length ? (start + limit).ToString() : null,
                };
            case "config/read":
                // The config is built from the request's cwd alone, with no sandbox setting; the
                // real server reads the user's Codex configuration.
                return new JsonObject { ["config"] = new JsonObject { ["sandbox_workspace_write"] = null, ["cwd"] = (string?)parameters["cwd"] } };
            case "thread/start":
                return ThreadResult(NewThread(parameters, []));
            case "thread/fork":
                return ThreadResult(NewThread(parameters, RequireThread(parameters).Turns));
            case "thread/resume":
                // Codex keeps its threads on disk; this stand-in keeps them while it runs and
                // takes a resumed id it does not know as a fresh thread under that id.
                var resumed = _threads.GetOrAdd((string?)parameters["threadId"] ?? throw new StubRequestException(-32602, "threadId is required"), threadId => new StubThread(threadId));
                resumed.Cwd = (string?)parameters["cwd"] ?? resumed.Cwd;
                return ThreadResult(resumed);
            case "thread/read":
                var read = RequireThread(parameters);
                var result = ThreadResult(read);
                result["thread"]!["turns"] = new JsonArray(read.Turns.Select(turn => turn.ToJson()).ToArray());
                return result;
            case "turn/start":
                var thread = RequireThread(parameters);
                var turn = new StubTurn(thread, "turn-" + Guid.NewGuid().ToString("N")[..12], ReadText(parameters["input"]), (string?)parameters["model"], (string?)parameters["approvalPolicy"] != "never");
                lock (thread)
                {
                    if (thread.Active is not null)
                    {
                        throw new StubRequestException(-32600, "a turn is already running on this thread");
                    }

                    thread.Active = turn;
                }

                startedTurn = turn;
                return new JsonObject { ["turn"] = new JsonObject { ["id"] = turn.Id, ["status"] = "inProgress", ["items"] = new JsonArray() } };
            case "turn/steer":
                var steered = RequireThread(parameters).Active;
                if (steered is null || steered.Id != (string?)parameters["expectedTurnId"])
                {
                    throw new StubRequestException(-32600, "no active turn to steer");
                }

                steered.Steers.Enqueue(ReadText(parameters["input"]));
                return new JsonObject { ["turnId"] = steered.Id };
            case "turn/interrupt":
                var interrupted = RequireThread(parameters).Active;
                if (interrupted is not null && interrupted.Id == (string?)parameters["turnId"])
                {
                    interrupted.Cancellation.Cancel();
                }

                return new JsonObject();
            default:
                throw new StubRequestException(-32601, "method not found: " + method);
        }
    }

    private async Task RunTurnAsync(StubTurn turn)
    {
        var threadId = turn.Thread.Id;
        var token = turn.Cancellation.Token;
        var status = "completed";
        var reply = string.Empty;
        try
        {
            await _peer.NotifyAsync("turn/started", new JsonObject { ["threadId"] = threadId, ["turn"] = new JsonObject { ["id"] = turn.Id, ["status"] = "inProgress" } });
            var note = WorkspaceNote.Plan(turn.Thread.Cwd, turn.Prompt);
            var approved = true;
            if (turn.AsksApproval)
            {
                var answer = await _peer.RequestAsync("item/fileChange/requestApproval", new JsonObject
                {
                    ["threadId"] = threadId,
                    ["turnId"] = turn.Id,
                    ["itemId"] = "file-" + turn.Id,
                    ["reason"] = note.Reason,
                }, token);
                var decision = (string?)answer?["decision"];
                if (decision == "cancel")
                {
                    turn.Cancellation.Cancel();
                }

                approved = decision is "accept" or "acceptForSession";
            }

            token.ThrowIfCancellationRequested();
            var extra = string.Concat(turn.Steers.Select(steer => "\n" + steer));
            if (extra.Length > 0)
            {
                note = WorkspaceNote.Plan(turn.Thread.Cwd, turn.Prompt + extra);
            }

            reply = note.Carry(approved, turn.Model);
            foreach (var chunk in WorkspaceNote.Chunks(reply))
            {
                await Task.Delay(60, token);
                await _peer.NotifyAsync("item/agentMessage/delta", new JsonObject { ["threadId"] = threadId, ["turnId"] = turn.Id, ["itemId"] = "msg-" + turn.Id, ["delta"] = chunk });
            }

            await _peer.NotifyAsync("item/completed", new JsonObject
            {
                ["threadId"] = threadId,
                ["turnId"] = turn.Id,
                ["item"] = new JsonObject { ["type"] = "agentMessage", ["id"] = "msg-" + turn.Id, ["text"] = reply },
            });
        }
        catch (OperationCanceledException)
        {
            status = "interrupted";
        }
        finally
        {
            lock (turn.Thread)
            {
                turn.Thread.Active = null;
                turn.Thread.Turns.Add(new StubTurnRecord(turn.Id, status, turn.Prompt, reply));
            }
        }

        await _peer.NotifyAsync("turn/completed", new JsonObject
        {
            ["threadId"] = threadId,
            ["turn"] = new JsonObject { ["id"] = turn.Id, ["status"] = status, ["items"] = new JsonArray(), ["error"] = null },
        });
    }

    private StubThread NewThread(JsonObject parameters, IEnumerable<StubTurnRecord> history)
    {
        var thread = new StubThread("thread-" + Guid.NewGuid().ToString("N")[..12]) { Cwd = (string?)parameters["cwd"] ?? Environment.CurrentDirectory };
        thread.Turns.AddRange(history);
        _threads[thread.Id] = thread;
        return thread;
    }

    private StubThread RequireThread(JsonObject parameters) =>
        _threads.TryGetValue((string?)parameters["threadId"] ?? string.Empty, out var thread)
            ? thread
            : throw new StubRequestException(-32600, "thread not found: " + (string?)parameters["threadId"]);

    private static JsonObject ThreadResult(StubThread thread) =>
        new() { ["thread"] = new JsonObject { ["id"] = thread.Id, ["cwd"] = thread.Cwd } };

    /// <summary>The text parts of a turn input; image parts are counted.</summary>
    private static string ReadText(JsonNode? input)
    {
        var parts = input as JsonArray ?? [];
        var text = string.Join("\n", parts.Where(part => (string?)part?["type"] == "text").Select(part => (string?)part!["text"]));
        var images = parts.Count(part => (string?)part?["type"] is "image" or "localImage");
        return images == 0 ? text : $"{text}\n（画像 {images} 枚）";
    }

    private sealed class StubThread(string id)
    {
        public string Id { get; } = id;

        public string Cwd { get; set; } = Environment.CurrentDirectory;

        public StubTurn? Active { get; set; }

        public List<StubTurnRecord> Turns { get; } = [];
    }

    private sealed class StubTurn(StubThread thread, string id, string prompt, string? model, bool asksApproval)
    {
        public StubThread Thread { get; } = thread;

        public string Id { get; } = id;

        public string Prompt { get; } = prompt;

        public string? Model { get; } = model;

        public bool AsksApproval { get; } = asksApproval;

        public ConcurrentQueue<string> Steers { get; } = new();

        public CancellationTokenSource Cancellation { get; } = new();
    }

    private sealed record StubTurnRecord(string Id, string Status, string Prompt, string Reply)
    {
        public JsonNode ToJson() => new JsonObject
        {
            ["id"] = Id,
            ["status"] = Status,
            ["items"] = new JsonArray(
                new JsonObject { ["type"] = "userMessage", ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Prompt }) },
                new JsonObject { ["type"] = "agentMessage", ["text"] = Reply }),
        };
    }
}

internal sealed class StubRequestException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
