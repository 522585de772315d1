/*
 * Drives CopilotAgentRuntime through one full ACP work turn against a fake agent that speaks
 * JSON-RPC over in-memory pipes. The runtime starts the agent, exchanges initialize and
 * session/new, then sends the prompt. It turns the agent's streamed chunk into a MessageDelta
 * event and its permission request into an ApprovalRequested event. The test answers that approval
 * from inside the event handler. Only after the agent receives the answer does it end the prompt,
 * which the runtime reports as TurnCompleted.
 */
using System.IO.Pipelines;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.Daemon;

public sealed class AcpRuntimeTests
{
    /// <summary>
    /// An ACP agent on in-memory pipes: it answers initialize and session/new, and for a prompt
    /// streams one chunk, asks for permission, and ends the turn once the permission is answered.
    /// </summary>
    private sealed class FakeAgent : IAcpProcessManager
    {
        /// <summary>
        /// _toAgent carries lines from the runtime to the agent loop and _toClient carries lines
        /// back; StartAsync hands the runtime the opposite ends.
        /// </summary>
        private readonly Pipe _toAgent = new();
        private readonly Pipe _toClient = new();

        public JsonNode? PermissionAnswer { get; private set; }

        /// <summary>
        /// Empty accessors: the fake never reports status, so handlers are discarded.
        /// </summary>
        public event Action<string>? StatusChanged { add { } remove { } }

        public Task<AcpStdioConnection> StartAsync(CancellationToken cancellationToken)
        {
            // The agent loop runs in the background until its input pipe is completed, as
            // DisposeAsync does.
            _ = Task.Run(RunAsync);
            return Task.FromResult(new AcpStdioConnection(
                new StreamReader(_toClient.Reader.AsStream()),
                new StreamWriter(_toAgent.Writer.AsStream()) { AutoFlush = true }));
        }

        private async Task RunAsync()
        {
            using var reader = new StreamReader(_toAgent.Reader.AsStream());
            await using var writer = new StreamWriter(_toClient.Writer.AsStream()) { AutoFlush = true };
            // The prompt request is held here because its reply must wait until the permission
            // answer arrives.
            JsonNode? pendingPrompt = null;
            while (await reader.ReadLineAsync() is { } line)
            {
                var message = JsonNode.Parse(line)!;
                switch ((string?)message["method"])
                {
                    case "initialize":
                        await Reply(message, new JsonObject { ["protocolVersion"] = 1 });
                        break;
                    case "session/new":
                        await Reply(message, new JsonObject { ["sessionId"] = "s1", ["configOptions"] = new JsonArray() });
                        break;
                    case "session/prompt":
                        pendingPrompt = message;
                        await Send(new JsonObject
                        {
                            ["method"] = "session/update",
                            ["params"] = new JsonObject
                            {
                                ["sessionId"] = "s1",
                                ["update"] = new JsonObject
                                {
                                    ["sessionUpdate"] = "agent_message_chunk",
                                    ["content"] = new JsonObject { ["type"] = "text", ["text"] = "調べました" }
                                }
                            }
                        });
                        // The permission request carries its own id, p1, so the runtime's answer
                        // comes back as a response with that id and no method.
                        await Send(new JsonObject
                        {
                            ["id"] = "p1",
                            ["method"] = "session/request_permission",
                            ["params"] = new JsonObject
                            {
                                ["sessionId"] = "s1",
                                ["toolCall"] = new JsonObject { ["title"] = "ls を実行", ["kind"] = "execute" },
                                ["options"] = new JsonArray(
                                    new JsonObject { ["optionId"] = "yes", ["kind"] = "allow_once" },
                                    new JsonObject { ["optionId"] = "no", ["kind"] = "reject_once" })
                            }
                        });
                        break;
                    // A message with no method is a response; only the one to p1 is handled, and
                    // it records the chosen option before replying to the held prompt with
                    // end_turn.
                    case null when (string?)message["id"] == "p1":
                        PermissionAnswer = message["result"];
                        await Reply(pendingPrompt!, new JsonObject { ["stopReason"] = "end_turn" });
                        break;
                }
            }

            async Task Reply(JsonNode request, JsonNode result)
                => await Send(new JsonObject { ["id"] = request["id"]!.DeepClone(), ["result"] = result });

            async Task Send(JsonObject payload)
            {
                payload["jsonrpc"] = "2.0";
                await writer.WriteLineAsync(payload.ToJsonString());
            }
        }

        public void Stop()
        {
        }

        public AgentChildProcessHealthSnapshot CaptureHealthSnapshot(DateTimeOffset timestamp) => throw new NotSupportedException();

        public ValueTask DisposeAsync()
        {
            // Completing both writers ends the streams, so the agent loop's ReadLineAsync returns
            // null and the loop exits.
            _toAgent.Writer.Complete();
            _toClient.Writer.Complete();
            return ValueTask.CompletedTask;
        }
    }

    [Fact]
    public async Task Turn_StreamsTheReplyAsksForPermissionAndCompletesOnceApproved()
    {
        var agent = new FakeAgent();
        await using var runtime = new CopilotAgentRuntime(AcpAgentRuntimeProfile.Copilot, agent, () => new AcpClient());
        var events = new List<AgentRuntimeEvent>();
        // Continuations run asynchronously so the awaiting test does not resume on the thread that
        // raised the event.
        var completed = new TaskCompletionSource<AgentRuntimeEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        runtime.EventReceived += runtimeEvent =>
        {
            // Events can arrive on a thread other than the test's, so the list is locked both here
            // and where it is read below.
            lock (events)
            {
                events.Add(runtimeEvent);
            }

            if (runtimeEvent.Kind == AgentRuntimeEventKind.TurnCompleted)
            {
                completed.TrySetResult(runtimeEvent);
            }
        };
        runtime.ApprovalRequested += request =>
        {
            Assert.Equal("ls を実行", request.View.Title);
            // The agent's two options, allow_once and reject_once, become Accept and Decline, and
            // Cancel is offered as well.
            Assert.Equal([ApprovalDecision.Accept, ApprovalDecision.Decline, ApprovalDecision.Cancel], request.View.AvailableDecisions);
            // The response is started without awaiting, so the event handler returns at once.
            _ = runtime.RespondApprovalAsync(request, ApprovalDecision.Accept, CancellationToken.None);
        };

        var status = await runtime.StartAsync(CancellationToken.None);
        var turn = await runtime.StartWorkTurnAsync(
            new AgentTurnStartRequest(null, "/work", "調べて", LocalAgentDefaults.CopilotWorkModel),
            CancellationToken.None);
        var done = await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(status.IsConnected);
        Assert.Equal("s1", turn.SessionId);
        Assert.Equal(turn.TurnId, done.TurnId);
        Assert.Equal("completed", done.Status);
        // Accept reached the agent as the option id of its allow_once choice.
        Assert.Equal("yes", (string?)agent.PermissionAnswer!["outcome"]!["optionId"]);
        lock (events)
        {
            Assert.Contains(events, runtimeEvent => runtimeEvent.Kind == AgentRuntimeEventKind.MessageDelta && runtimeEvent.Text == "調べました");
        }

        // Reading the session back returns the text streamed during the turn.
        var session = await runtime.ReadSessionAsync(new AgentSessionReadRequest("s1", true), CancellationToken.None);
        Assert.Equal("調べました", session.DisplayText);
    }
}
