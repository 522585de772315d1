using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.WorkChat.ViewModels;
using Taldevan.Tests.Characters;
using Taldevan.Tests.Clients;

namespace Taldevan.Tests.Agent;

public sealed partial class WorkTurnTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own root, so the settings, library, chat database and workspace
    /// never mix between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "agent-work-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _backend = new();
    private LocalAgentDaemon _daemon = null!;
    private AgentSnapshot? _snapshot;
    private string _characterId = null!;

    private string Workspace => Path.Combine(_root, "workspace");

    public async Task InitializeAsync()
    {
        // Four levels up from the test output folder. These variables are set before the daemon is
        // created.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "CodingAgent"));
        Environment.SetEnvironmentVariable("CODEX_BIN", Path.Combine(stubs, "codex"));
        Environment.SetEnvironmentVariable("COPILOT_BIN", Path.Combine(stubs, "copilot"));
        Directory.CreateDirectory(Workspace);
        var port = LocalBackend.FreePort();
        _backend.Prefixes.Add($"http://127.0.0.1:{port}/");
        _backend.Start();
        // Runs for the listener's lifetime. It returns once Close makes GetContextAsync throw.
        _ = ServeRoutingAsync();
        // Points the program's backend at this listener. It is set before the daemon and its chat
        // client are built.
        Environment.SetEnvironmentVariable("DALDALIX_DESKTOP_BACKEND_URL", $"http://127.0.0.1:{port}/");

        var library = new CharacterLibraryStore(Path.Combine(_root, "library"));
        var created = await library.CreateCharacterAsync(
            new CharacterProfileSaveRequest(string.Empty, "作業アシスタント", string.Empty, null, null, null, CharacterLlmSettings.Default, [], Purpose: CharacterPurpose.WorkAssistant),
            CancellationToken.None);
        _characterId = created.SelectedCharacter.Id;
        var settings = new AgentSettingsStore(Path.Combine(_root, "Settings", "agent-settings.json"));
        await settings.SaveAsync(
            AgentSettings.Default(Workspace) with { SelectedCharacterId = _characterId, Runtime = new AgentRuntimeSettings(WorkerAgentProviderIds.Codex), RuntimeProviderConfirmed = true },
            CancellationToken.None);
        _daemon = new LocalAgentDaemon(
            new CharacterRendererSession(),
            settings,
            library,
            chatHistoryStore: new CharacterChatHistoryStore(Path.Combine(_root, "chat.sqlite3")),
            audioDeviceService: new UnavailableDesktopAudioDeviceService(),
            voiceCaptureService: new UnavailableDesktopVoiceCaptureService(),
            speechPlaybackService: new UnavailableDesktopSpeechPlaybackService(),
            llmChatClient: new DesktopLlmChatClient(new Uri($"http://127.0.0.1:{port}/")),
            backendAccessTokenProvider: static _ => Task.FromResult<string?>("token"));
        // Snapshots arrive on other threads. Volatile keeps WaitForAsync from reading a stale
        // reference.
        _daemon.SnapshotChanged += snapshot => Volatile.Write(ref _snapshot, snapshot);
        await _daemon.StartUserSessionAsync(CancellationToken.None);
        // Tests begin only after the agent reports itself connected.
        await WaitForAsync(snapshot => snapshot.AgentConnected);
    }

    public async Task DisposeAsync()
    {
        await _daemon.DisposeAsync();
        _backend.Close();
        // Pooled SQLite connections keep the chat database open. Clearing them lets the folder be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task WorkTurn_AsksApprovalWritesTheNoteAndRepliesInTheSameThreadTwice()
    {
        var first = await SendAsync("メモを残して");
        Assert.Equal(WorkChatSubmissionState.Accepted, first.State);
        await AnswerApprovalAsync(ApprovalDecision.Accept);
        await WaitForAsync(snapshot => snapshot.WorkChat.Workspace.Messages.Any(message => message.Text.Contains("work-note-1.md に書き込みました")));
        Assert.Contains("メモを残して", await File.ReadAllTextAsync(Path.Combine(Workspace, "work-note-1.md")));

        await SendAsync("もう一つ残して");
        await AnswerApprovalAsync(ApprovalDecision.Accept);
        await WaitForAsync(snapshot => snapshot.WorkChat.Workspace.Messages.Any(message => message.Text.Contains("work-note-2.md に書き込みました")));
        Assert.Contains("もう一つ残して", await File.ReadAllTextAsync(Path.Combine(Workspace, "work-note-2.md")));
        // Both turns must land in one chat, because SendAsync reuses the selected conversation.
        Assert.Single(_snapshot!.WorkChat.Workspace.ProjectChats.Concat(_snapshot.WorkChat.Workspace.InstantChats));
    }

    [Fact]
    public async Task DeclinedApproval_WritesNothingAndSaysSo()
    {
        await SendAsync("書かないで");
        await AnswerApprovalAsync(ApprovalDecision.Decline);
        await WaitForAsync(snapshot => snapshot.WorkChat.Workspace.Messages.Any(message => message.Text.Contains("承認されなかった")));
        Assert.False(File.Exists(Path.Combine(Workspace, "work-note-1.md")));
    }

    [Fact]
    public async Task StopDuringTheTurn_EndsItAsInterrupted_AndTheAcpProviderTakesTheNextTurn()
    {
        var workChat = new WorkChatViewModel(_daemon, new CharacterDialogTests.InlineDispatcher(), new CharacterDialogTests.Notifications(), CancellationToken.None, static _ => Task.FromResult(true));
        var stopEnabled = false;
        // Records the enabled state each time CanExecuteChanged fires.
        workChat.StopWorkerCommand.CanExecuteChanged += (_, _) => stopEnabled = workChat.StopWorkerCommand.CanExecute(null);
        await SendAsync("止めてみて");
        // Waits for the pending approval, so that Stop interrupts a turn that is still open.
        workChat.ApplyAgentSnapshot(await WaitForAsync(snapshot => snapshot.Approvals.Count > 0 && snapshot.WorkChat.CanStopWorker), "workspace");
        Assert.True(stopEnabled);
        await workChat.StopWorkerCommand.ExecuteAsync(null);
        await WaitForAsync(snapshot => !snapshot.IsWorkRunning && snapshot.WorkChat.WorkerStatus == "停止" && snapshot.Approvals.Count == 0);
        // Stopping while the approval is pending must leave no file behind.
        Assert.False(File.Exists(Path.Combine(Workspace, "work-note-1.md")));

        await _daemon.SetRuntimeProviderAsync(WorkerAgentProviderIds.Copilot, CancellationToken.None);
        await WaitForAsync(snapshot => snapshot.ProviderId == WorkerAgentProviderIds.Copilot && snapshot.AgentConnected);
        await SendAsync("ACPで残して");
        var snapshot = await WaitForAsync(snapshot => snapshot.Approvals.Count > 0);
        // The Copilot run asks for a Tool approval, not the FileChange one that
        // AnswerApprovalAsync expects, so it is answered directly here.
        Assert.Equal(ApprovalKind.Tool, snapshot.Approvals[0].Kind);
        await _daemon.ApproveAsync(snapshot.Approvals[0].Id, ApprovalDecision.Accept, CancellationToken.None);
        // work-note-1.md again, because the interrupted turn wrote nothing.
        await WaitForAsync(snapshot => snapshot.WorkChat.Workspace.Messages.Any(message => message.Text.Contains("work-note-1.md に書き込みました")));
        Assert.Contains("ACPで残して", await File.ReadAllTextAsync(Path.Combine(Workspace, "work-note-1.md")));
    }

    private Task<WorkChatSubmissionResult> SendAsync(string text)
    {
        // This is null before the first reply, so the first send starts a conversation and later
        // sends continue it.
        var conversationId = _snapshot?.WorkChat.Workspace.SelectedConversation?.Id;
        return _daemon.SendWorkChatSubmissionAsync(
            new WorkChatSendEnvelope(
                "work-chat-message-" + Guid.NewGuid().ToString("N"),
                text,
                [],
                DateTimeOffset.UtcNow,
                new ChatConversationTarget(ChatSourceKind.WorkChat, _characterId, conversationId, Workspace)),
            CancellationToken.None);
    }

    private async Task AnswerApprovalAsync(ApprovalDecision decision)
    {
        var snapshot = await WaitForAsync(snapshot => snapshot.Approvals.Count > 0);
        // Only the Codex runs here ask for file-change approvals. Tool approvals are answered by
        // the caller.
        Assert.Equal(ApprovalKind.FileChange, snapshot.Approvals[0].Kind);
        await _daemon.ApproveAsync(snapshot.Approvals[0].Id, decision, CancellationToken.None);
    }

    private async Task<AgentSnapshot> WaitForAsync(Func<AgentSnapshot, bool> condition)
    {
        // 300 tries, 50 ms apart: about 15 s before timing out.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            if (Volatile.Read(ref _snapshot) is { } snapshot && condition(snapshot))
            {
                return snapshot;
            }

            await Task.Delay(50);
        }

        // The status and error of the last snapshot show why the wait failed.
        throw new TimeoutException($"Snapshot never matched: {_snapshot?.LastStatus} / {_snapshot?.LastError}");
    }

    /// <summary>The character's answer: the routing JSON whose work is the user's last message.</summary>
    private async Task ServeRoutingAsync()
    {
        while (_backend.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _backend.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            var path = context.Request.Url!.AbsolutePath;
            // Any other backend call gets a 404.
            if (!path.StartsWith("/api/llm/chat/completions", StringComparison.Ordinal))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            var request = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())!;
            // The last user message becomes both the spoken reply and the work prompt.
            var user = (string?)request["messages"]!.AsArray().Last(message => (string?)message!["role"] == "user")!["content"] ?? string.Empty;
            // Only user-triggered requests start work. Other calls to the same route get a reply
            // that starts nothing.
            var work = (string?)request["metadata"]?["trigger"] == "user";
            var route = new JsonObject { ["spokenText"] = user, ["shouldStartWork"] = work, ["shouldPassImagesToWork"] = false, ["workPrompt"] = work ? user : string.Empty, ["title"] = "メモ" };
            var reply = new JsonObject { ["type"] = "completed", ["content"] = route.ToJsonString() };
            // Streaming requests get the same reply as one server-sent event, followed by the
            // [DONE] marker.
            var body = path.EndsWith("/stream", StringComparison.Ordinal) ? $"data: {reply.ToJsonString()}\n\ndata: [DONE]\n\n" : reply.ToJsonString();
            context.Response.ContentType = path.EndsWith("/stream", StringComparison.Ordinal) ? "text/event-stream" : "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        }
    }
}
