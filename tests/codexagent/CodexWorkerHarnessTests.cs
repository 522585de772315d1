/*
 * Runs CodexWorkerHarness and CodexAppServerClient against a server scripted inside each test,
 * over two anonymous pipes carrying line-delimited JSON-RPC. A test starts a harness call without
 * awaiting it, reads the request the client wrote, and replies with the matching id. Only then
 * does it await the call; without the reply the call would not complete. The pipes and client are
 * created per test instance and released in DisposeAsync.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.CodexAgent;

/// <summary>
/// Drives the Codex app-server client over stdio pipes against a scripted server.
/// </summary>
public sealed class CodexWorkerHarnessTests : IAsyncDisposable
{
    /// <summary>
    /// _toServer carries client-to-server lines and _toClient carries server-to-client lines; the
    /// constructor opens the opposite end of each on its client handle.
    /// </summary>
    private readonly AnonymousPipeServerStream _toServer = new(PipeDirection.Out);
    private readonly AnonymousPipeServerStream _toClient = new(PipeDirection.Out);
    private readonly StreamReader _serverReader;
    private readonly StreamWriter _serverWriter;
    private readonly CodexAppServerClient _client = new();

    public CodexWorkerHarnessTests()
    {
        _serverReader = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, _toServer.ClientSafePipeHandle));
        _serverWriter = new StreamWriter(_toClient) { AutoFlush = true };
        var clientReader = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, _toClient.ClientSafePipeHandle));
        var clientWriter = new StreamWriter(_toServer) { AutoFlush = true };
        // A constructor cannot await, so the connection is completed synchronously before any test
        // runs.
        _client.ConnectAsync(new CodexAppServerConnection("stdio://", clientReader, clientWriter), CancellationToken.None)
            .GetAwaiter()
            .GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        await _client.DisposeAsync();
        _serverWriter.Dispose();
        _serverReader.Dispose();
    }

    private async Task<JsonObject> ReadRequestAsync()
        => JsonNode.Parse((await _serverReader.ReadLineAsync())!)!.AsObject();

    /// <summary>
    /// The request id is copied as raw JSON so a numeric or string id is echoed back with the same
    /// type and the reply matches its pending request.
    /// </summary>
    private Task ReplyAsync(JsonObject request, string payload)
        => _serverWriter.WriteLineAsync($"{{\"jsonrpc\":\"2.0\",\"id\":{request["id"]!.ToJsonString()},{payload}}}");

    private static WorkerSessionStartRequest StartRequest(string? sourceThreadId, CodexPermissionMode mode)
        => new("/work", new WorkModelSettings("gpt-5", "medium", WorkModelServiceTiers.Standard), "daldalix", "be brief", sourceThreadId, mode);

    [Fact]
    public async Task StartSession_StartsAThreadWithTheModesSandboxAndUserReviewer()
    {
        var harness = new CodexWorkerHarness(_client);

        var start = harness.StartSessionAsync(StartRequest(null, CodexPermissionMode.FullAccess), CancellationToken.None);
        var request = await ReadRequestAsync();
        await ReplyAsync(request, "\"result\":{\"thread\":{\"id\":\"thread-1\"}}");

        Assert.Equal("thread-1", (await start).ThreadId);
        Assert.Equal("thread/start", (string?)request["method"]);
        // FullAccess maps to the danger-full-access sandbox with the never approval policy, and
        // approvals are reviewed by the user; no request is left pending once the reply arrives.
        Assert.Equal("danger-full-access", (string?)request["params"]!["sandbox"]);
        Assert.Equal("never", (string?)request["params"]!["approvalPolicy"]);
        Assert.Equal("user", (string?)request["params"]!["approvalsReviewer"]);
        Assert.Equal(0, _client.PendingRequestCount);
    }

    [Fact]
    public async Task StartSession_FallsBackToANewThreadWhenTheForkFails()
    {
        var harness = new CodexWorkerHarness(_client);
        var events = new List<string?>();
        harness.EventReceived += harnessEvent => events.Add(harnessEvent.Kind);

        var start = harness.StartSessionAsync(StartRequest("source-thread", CodexPermissionMode.Standard), CancellationToken.None);
        var fork = await ReadRequestAsync();
        // The fork of source-thread is answered with a JSON-RPC error; the harness then raises a
        // thread-fork-failed event and sends a fresh thread/start, whose Standard mode maps to the
        // workspace-write sandbox.
        await ReplyAsync(fork, "\"error\":{\"code\":-32000,\"message\":\"no such thread\"}");
        var fresh = await ReadRequestAsync();
        await ReplyAsync(fresh, "\"result\":{\"thread\":{\"id\":\"thread-2\"}}");

        Assert.Equal("thread-2", (await start).ThreadId);
        Assert.Equal("thread/fork", (string?)fork["method"]);
        Assert.Equal("workspace-write", (string?)fresh["params"]!["sandbox"]);
        Assert.Equal(["thread-fork-failed"], events);
    }

    [Fact]
    public async Task ResumeSession_LeavesTheDefaultModelAndTierToTheServer()
    {
        var harness = new CodexWorkerHarness(_client);

        var resume = harness.ResumeSessionAsync(
            new WorkerSessionResumeRequest("thread-3", "/work", LocalAgentDefaults.DefaultWorkModel, "be brief"),
            CancellationToken.None);
        var request = await ReadRequestAsync();
        await ReplyAsync(request, "\"result\":{\"thread\":{\"id\":\"thread-3\"}}");

        Assert.Equal("thread-3", (await resume).ThreadId);
        Assert.Equal("thread/resume", (string?)request["method"]);
        // With the default work model the resume request carries no model or service tier, so the
        // choice is left to the server.
        Assert.Null(request["params"]!["model"]);
        Assert.Null(request["params"]!["serviceTier"]);
    }

    [Fact]
    public async Task Client_FailsPendingRequestsWhenTheServerCloses()
    {
        var pending = _client.ThreadReadAsync(new { threadId = "t" }, CancellationToken.None);
        await ReadRequestAsync();
        // Closing the server's writer ends the client's input stream, which must fail the
        // outstanding thread read and mark the client disconnected.
        _serverWriter.Dispose();

        await Assert.ThrowsAsync<InvalidOperationException>(() => pending);
        Assert.True(_client.IsDisconnected);
    }
}
