// Stand-in for an ACP agent (`copilot --acp --stdio`, `opencode acp`): answers initialize,
// session/new (with a "model" select of two models), session/set_config_option and
// session/prompt, and takes session/cancel. A prompt runs as a WorkspaceNote: a tool_call update,
// session/request_permission, the note written only when allowed, agent_message_chunk updates,
// then the prompt's answer {stopReason}. Not a real agent.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Taldevan.Stubs.CodingAgent;

internal sealed class AcpAgent
{
    private static readonly (string Id, string Name)[] Models =
    [
        ("stub-swift", "Stub Swift"),
        ("stub-careful", "Stub Careful"),
    ];

    private readonly JsonRpcPeer _peer;
    private readonly string _name;
    private readonly ConcurrentDictionary<string, AcpSession> _sessions = new();

    public AcpAgent(string name, Func<string, Task> write)
    {
        _name = name;
        _peer = new JsonRpcPeer(write);
    }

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
            if (method == "session/cancel" && _sessions.TryGetValue((string?)parameters["sessionId"] ?? string.Empty, out var cancelled))
            {
                cancelled.Cancellation?.Cancel();
            }

            return;
        }

        try
        {
            switch (method)
            {
                case "initialize":
                    // The protocol version is always answered as 1, whatever the client asks for;
                    // an ACP agent answers with the client's requested version when it supports it
                    // and otherwise with its own latest.
                    await _peer.ReplyAsync(id, new JsonObject
                    {
                        ["protocolVersion"] = 1,
                        ["agentCapabilities"] = new JsonObject { ["loadSession"] = false, ["promptCapabilities"] = new JsonObject { ["image"] = false } },
                        ["agentInfo"] = new JsonObject { ["name"] = _name + "-stub", ["version"] = "1.0" },
                        ["authMethods"] = new JsonArray(),
                    });
                    break;
                case "session/new":
                    var session = new AcpSession("sess-" + Guid.NewGuid().ToString("N")[..12], (string?)parameters["cwd"] ?? Environment.CurrentDirectory);
                    _sessions[session.Id] = session;
                    await _peer.ReplyAsync(id, new JsonObject { ["sessionId"] = session.Id, ["configOptions"] = ConfigOptions(session) });
                    break;
                case "session/set_config_option":
                    var configured = RequireSession(parameters);
                    var value = (string?)parameters["value"];
                    if ((string?)parameters["configId"] != "model" || Models.All(model => model.Id != value))
                    {
                        throw new StubRequestException(-32602, $"unknown config option {parameters["configId"]}={value}");
                    }

                    configured.Model = value!;
                    await _peer.ReplyAsync(id, new JsonObject { ["configOptions"] = ConfigOptions(configured) });
                    break;
                case "session/prompt":
                    var prompted = RequireSession(parameters);
                    // Only the text blocks of the prompt are kept and joined; ACP also lets a
                    // client send resource_link blocks, which every ACP agent must accept, and
                    // this stub drops them.
                    var text = string.Join("\n", (parameters["prompt"] as JsonArray ?? []).Where(part => (string?)part?["type"] == "text").Select(part => (string?)part!["text"]));
                    _ = RunPromptAsync(id.DeepClone(), prompted, text);
                    break;
                default:
                    throw new StubRequestException(-32601, "method not found: " + method);
            }
        }
        catch (StubRequestException exception)
        {
            await _peer.ErrorAsync(id, exception.Code, exception.Message);
        }
    }

    private async Task RunPromptAsync(JsonNode id, AcpSession session, string prompt)
    {
        using var cancellation = new CancellationTokenSource();
        session.Cancellation = cancellation;
        var stopReason = "end_turn";
        try
        {
            var note = WorkspaceNote.Plan(session.Cwd, prompt);
            var toolCallId = "call-" + Guid.NewGuid().ToString("N")[..8];
            var toolCall = new JsonObject { ["toolCallId"] = toolCallId, ["title"] = note.Reason, ["kind"] = "edit", ["status"] = "pending", ["locations"] = new JsonArray(new JsonObject { ["path"] = note.Path }) };
            var started = (JsonObject)toolCall.DeepClone();
            started["sessionUpdate"] = "tool_call";
            await UpdateAsync(session, started);
            var answer = await _peer.RequestAsync("session/request_permission", new JsonObject
            {
                ["sessionId"] = session.Id,
                ["toolCall"] = toolCall.DeepClone(),
                ["options"] = new JsonArray(
                    new JsonObject { ["optionId"] = "allow-once", ["name"] = "許可", ["kind"] = "allow_once" },
                    new JsonObject { ["optionId"] = "allow-always", ["name"] = "常に許可", ["kind"] = "allow_always" },
                    new JsonObject { ["optionId"] = "reject-once", ["name"] = "拒否", ["kind"] = "reject_once" }),
            }, cancellation.Token);
            if ((string?)answer?["outcome"]?["outcome"] != "selected")
            {
                cancellation.Cancel();
            }

            cancellation.Token.ThrowIfCancellationRequested();
            var approved = ((string?)answer?["outcome"]?["optionId"])?.StartsWith("allow", StringComparison.Ordinal) == true;
            var reply = note.Carry(approved, session.Model);
            await UpdateAsync(session, new JsonObject { ["sessionUpdate"] = "tool_call_update", ["toolCallId"] = toolCallId, ["status"] = approved ? "completed" : "failed" });
            foreach (var chunk in WorkspaceNote.Chunks(reply))
            {
                await Task.Delay(60, cancellation.Token);
                await UpdateAsync(session, new JsonObject { ["sessionUpdate"] = "agent_message_chunk", ["content"] = new JsonObject { ["type"] = "text", ["text"] = chunk } });
            }
        }
        catch (OperationCanceledException)
        {
            stopReason = "cancelled";
        }
        finally
        {
            session.Cancellation = null;
        }

        await _peer.ReplyAsync(id, new JsonObject { ["stopReason"] = stopReason });
    }

    private Task UpdateAsync(AcpSession session, JsonObject update) =>
        _peer.NotifyAsync("session/update", new JsonObject { ["sessionId"] = session.Id, ["update"] = update });

    private AcpSession RequireSession(JsonObject parameters) =>
        _sessions.TryGetValue((string?)parameters["sessionId"] ?? string.Empty, out var session)
            ? session
            : throw new StubRequestException(-32602, "session not found: " + (string?)parameters["sessionId"]);

    private static JsonArray ConfigOptions(AcpSession session) =>
    [
        new JsonObject
        {
            ["id"] = "model",
            ["name"] = "Model",
            ["category"] = "model",
            ["type"] = "select",
            ["currentValue"] = session.Model,
            ["options"] = new JsonArray(Models.Select(model => (JsonNode)new JsonObject { ["value"] = model.Id, ["name"] = model.Name }).ToArray()),
        },
    ];

    private sealed class AcpSession(string id, string cwd)
    {
        public string Id { get; } = id;

        public string Cwd { get; } = cwd;

        public string Model { get; set; } = Models[0].Id;

        public CancellationTokenSource? Cancellation { get; set; }
    }
}
