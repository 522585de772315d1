using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// WorkerAI runtime over the Codex app server: the process manager starts the CLI, the client
/// speaks its JSON-RPC, and the worker harness runs threads and turns. App server notifications
/// and harness events become runtime events; approval requests become approvals.
/// </summary>
public sealed class CodexAgentRuntime : IAgentRuntime
{
    private const int ModelListPageSize = 100;

    private readonly CodexProcessManager _processManager;
    private readonly Func<CodexAppServerClient, IWorkerHarness> _workerHarnessFactory;
    private readonly CodexAppServerProtocolAdapter _protocolAdapter = new();
    private readonly SemaphoreSlim _startGate = new(1, 1);
    private CodexAppServerClient? _client;
    private IWorkerHarness? _harness;
    private int _disposed;

    public CodexAgentRuntime(
        CodexProcessManager? processManager = null,
        Func<CodexAppServerClient, IWorkerHarness>? workerHarnessFactory = null)
    {
        _processManager = processManager ?? new CodexProcessManager();
        _workerHarnessFactory = workerHarnessFactory ?? (static client => new CodexWorkerHarness(client));
        _processManager.StatusChanged += OnProcessStatusChanged;
    }

    public string ProviderId => WorkerAgentProviderIds.Codex;

    /// <summary>
    /// The app server accepts turn/steer, so a running turn can take more instructions.
    /// </summary>
    public AgentRuntimeCapabilities Capabilities { get; } = new(SupportsInFlightSteering: true);

    public event Action<string>? StatusChanged;
    public event Action<AgentRuntimeEvent>? EventReceived;
    public event Action<AgentRuntimeApprovalRequest>? ApprovalRequested;

    public async Task<AgentRuntimeStatus> StartAsync(CancellationToken cancellationToken)
    {
        await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<AgentRuntimeStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _client) is not { } client)
        {
            return new AgentRuntimeStatus(ProviderId, false, "unknown", "Codexに接続していません。");
        }

        // A server that cannot report its auth state is still connected; the state stays unknown.
        string authStatus;
        try
        {
            authStatus = ReadAuthStatus(await client.GetAuthStatusAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (CodexAppServerRequestException)
        {
            authStatus = "unknown";
        }

        return new AgentRuntimeStatus(ProviderId, true, authStatus, "Codex app server");
    }

    /// <summary>
    /// The configuration is built from the app server's model list, read page by page.
    /// </summary>
    public async Task<AgentConfigurationSnapshot> GetConfigurationAsync(string workspace, CancellationToken cancellationToken)
    {
        var (client, _) = await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        var models = new List<AgentModelDescriptor>();
        string? cursor = null;
        do
        {
            var page = await client.ModelListAsync(ModelListPageSize, cursor, cancellationToken).ConfigureAwait(false);
            if (page.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                models.AddRange(data.EnumerateArray().Select(ReadModel).Where(model => model is not null)!);
            }

            cursor = ReadString(page, "nextCursor");
        }
        while (!string.IsNullOrWhiteSpace(cursor));

        return AgentConfigurationCatalog.FromModels(models);
    }

    public async Task<AgentSessionStartResult> StartWorkSessionAsync(
        AgentSessionStartRequest request,
        CancellationToken cancellationToken)
    {
        var (_, harness) = await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        var result = await harness.StartSessionAsync(
                new WorkerSessionStartRequest(
                    request.Workspace,
                    request.Model,
                    request.ServiceName,
                    request.DeveloperInstructions,
                    string.IsNullOrWhiteSpace(request.SourceSessionId) ? null : request.SourceSessionId,
                    ResolvePermissionMode(request.Configuration)),
                cancellationToken)
            .ConfigureAwait(false);
        return new AgentSessionStartResult(result.ThreadId, request.Configuration);
    }

    public async Task<AgentSessionResumeResult> ResumeWorkSessionAsync(
        AgentSessionResumeRequest request,
        CancellationToken cancellationToken)
    {
        var (_, harness) = await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        var result = await harness.ResumeSessionAsync(
                new WorkerSessionResumeRequest(
                    request.SessionId,
                    request.Workspace ?? string.Empty,
                    request.Model,
                    request.DeveloperInstructions,
                    ResolvePermissionMode(request.Configuration)),
                cancellationToken)
            .ConfigureAwait(false);
        return new AgentSessionResumeResult(result.ThreadId);
    }

    /// <summary>
    /// A turn without a session starts a thread in the request's workspace first.
    /// </summary>
    public async Task<AgentTurnStartResult> StartWorkTurnAsync(
        AgentTurnStartRequest request,
        CancellationToken cancellationToken)
    {
        var (_, harness) = await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        var threadId = request.SessionId;
        if (string.IsNullOrWhiteSpace(threadId))
        {
            threadId = (await StartWorkSessionAsync(
                    new AgentSessionStartRequest(
                        request.Workspace,
                        request.Model,
                        request.ServiceName ?? string.Empty,
                        request.DeveloperInstructions ?? string.Empty,
                        string.Empty,
                        request.Configuration),
                    cancellationToken)
                .ConfigureAwait(false)).SessionId;
        }

        var turn = await harness.StartTurnAsync(
                new WorkerTurnStartRequest(
                    threadId,
                    request.Workspace,
                    request.Prompt,
                    request.Model,
                    request.ImageAttachments,
                    ResolvePermissionMode(request.Configuration)),
                cancellationToken)
            .ConfigureAwait(false);
        return new AgentTurnStartResult(threadId, turn.TurnId, request.Configuration);
    }

    public async Task SteerWorkTurnAsync(AgentTurnSteerRequest request, CancellationToken cancellationToken)
    {
        var (_, harness) = await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        await harness.SteerTurnAsync(
                new WorkerTurnSteerRequest(request.SessionId, request.TurnId, request.Prompt, request.ImageAttachments),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task InterruptTurnAsync(AgentTurnInterruptRequest request, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _harness) is not { } harness)
        {
            return;
        }

        await harness.InterruptTurnAsync(
                new WorkerTurnInterruptRequest(request.SessionId, request.TurnId),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the raw thread; DisplayText stays empty so the caller renders the raw session.
    /// </summary>
    public async Task<AgentSessionReadResult> ReadSessionAsync(AgentSessionReadRequest request, CancellationToken cancellationToken)
    {
        var (_, harness) = await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        var result = await harness.ReadSessionAsync(
                new WorkerSessionReadRequest(request.SessionId, request.IncludeTurns),
                cancellationToken)
            .ConfigureAwait(false);
        return new AgentSessionReadResult(result.ThreadId, string.Empty, result.RawThread);
    }

    public async Task RespondApprovalAsync(
        AgentRuntimeApprovalRequest request,
        ApprovalDecision decision,
        CancellationToken cancellationToken)
    {
        var client = Volatile.Read(ref _client)
            ?? throw new InvalidOperationException("Codexに接続していません。");
        var raw = (JsonElement)request.RawRequest;
        await client.RespondAsync(raw, AgentApprovalProtocol.BuildResponse(raw, decision), cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _processManager.StatusChanged -= OnProcessStatusChanged;
        if (Interlocked.Exchange(ref _harness, null) is { } harness)
        {
            harness.EventReceived -= OnHarnessEvent;
        }

        if (Interlocked.Exchange(ref _client, null) is { } client)
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }

        await _processManager.DisposeAsync().ConfigureAwait(false);
        _startGate.Dispose();
    }

    private async Task<(CodexAppServerClient Client, IWorkerHarness Harness)> EnsureStartedAsync(
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (Volatile.Read(ref _client) is { } existingClient && Volatile.Read(ref _harness) is { } existingHarness)
        {
            return (existingClient, existingHarness);
        }

        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _client) is { } startedClient && Volatile.Read(ref _harness) is { } startedHarness)
            {
                return (startedClient, startedHarness);
            }

            var connection = await _processManager.StartAsync(cancellationToken).ConfigureAwait(false);
            var client = new CodexAppServerClient();
            client.NotificationReceived += OnNotification;
            client.ServerRequestReceived += OnServerRequest;
            client.Disconnected += OnDisconnected;
            await client.ConnectAsync(connection, cancellationToken).ConfigureAwait(false);
            await client.InitializeAsync(cancellationToken).ConfigureAwait(false);
            var harness = _workerHarnessFactory(client);
            harness.EventReceived += OnHarnessEvent;
            Volatile.Write(ref _harness, harness);
            Volatile.Write(ref _client, client);
            StatusChanged?.Invoke("Codexに接続しました。");
            return (client, harness);
        }
        finally
        {
            _startGate.Release();
        }
    }

    private void OnNotification(JsonElement message)
    {
        if (!_protocolAdapter.TryNormalizeNotification(message, out var notification))
        {
            return;
        }

        var threadId = notification.ThreadId ?? string.Empty;
        var createdAt = DateTimeOffset.UtcNow;
        AgentRuntimeEvent? runtimeEvent = notification.Kind switch
        {
            CodexAppServerNotificationKind.TurnStarted =>
                new(threadId, notification.TurnId, AgentRuntimeEventKind.TurnStarted, "started", CreatedAt: createdAt),
            CodexAppServerNotificationKind.AgentMessageDelta =>
                new(threadId, notification.TurnId, AgentRuntimeEventKind.MessageDelta, notification.Text ?? string.Empty, Text: notification.Text, CreatedAt: createdAt),
            CodexAppServerNotificationKind.ItemCompleted =>
                new(threadId, notification.TurnId, AgentRuntimeEventKind.MessageCompleted, notification.Text ?? string.Empty, Text: notification.Text, CreatedAt: createdAt),
            CodexAppServerNotificationKind.TurnCompleted =>
                new(threadId, notification.TurnId, AgentRuntimeEventKind.TurnCompleted, notification.Status ?? "completed", notification.Text, notification.Status ?? "completed", notification.ErrorMessage, createdAt),
            CodexAppServerNotificationKind.PlanUpdated =>
                new(threadId, notification.TurnId, AgentRuntimeEventKind.Progress, "作業計画を更新しました。", CreatedAt: createdAt),
            CodexAppServerNotificationKind.DiffUpdated =>
                new(threadId, notification.TurnId, AgentRuntimeEventKind.Progress, "ファイルの変更を更新しました。", CreatedAt: createdAt),
            CodexAppServerNotificationKind.CommandOutputDelta =>
                new(threadId, notification.TurnId, AgentRuntimeEventKind.Progress, "コマンドを実行しています。", CreatedAt: createdAt),
            CodexAppServerNotificationKind.Error =>
                new(threadId, notification.TurnId, AgentRuntimeEventKind.Error, notification.ErrorMessage ?? "Codexでエラーが発生しました。", ErrorMessage: notification.ErrorMessage, CreatedAt: createdAt),
            _ => null
        };
        if (runtimeEvent is not null)
        {
            EventReceived?.Invoke(runtimeEvent);
        }
    }

    private void OnHarnessEvent(WorkerHarnessEvent harnessEvent)
    {
        EventReceived?.Invoke(new AgentRuntimeEvent(
            harnessEvent.ThreadId ?? string.Empty,
            harnessEvent.TurnId,
            AgentRuntimeEventKind.Progress,
            harnessEvent.Message ?? harnessEvent.Kind ?? string.Empty,
            CreatedAt: harnessEvent.CreatedAt));
    }

    /// <summary>
    /// Approval requests the protocol knows become approvals; any other request is declined so the
    /// app server does not wait for an answer that never comes.
    /// </summary>
    private void OnServerRequest(JsonElement request)
    {
        if (AgentApprovalProtocol.CreateView(request) is { } view)
        {
            ApprovalRequested?.Invoke(new AgentRuntimeApprovalRequest(view, request.Clone()));
            return;
        }

        if (Volatile.Read(ref _client) is { } client)
        {
            _ = client.RespondAsync(
                request,
                AgentApprovalProtocol.BuildResponse(request, ApprovalDecision.Decline),
                CancellationToken.None);
        }
    }

    private void OnDisconnected(Exception exception)
    {
        Volatile.Write(ref _client, null);
        if (Interlocked.Exchange(ref _harness, null) is { } harness)
        {
            harness.EventReceived -= OnHarnessEvent;
        }

        EventReceived?.Invoke(new AgentRuntimeEvent(
            string.Empty,
            null,
            AgentRuntimeEventKind.Disconnected,
            "Codexとの接続が切れました。",
            ErrorMessage: exception.Message,
            CreatedAt: DateTimeOffset.UtcNow));
    }

    private void OnProcessStatusChanged(string status) => StatusChanged?.Invoke(status);

    private static CodexPermissionMode ResolvePermissionMode(AgentProviderConfiguration? configuration)
    {
        return configuration is not null &&
               configuration.TryGetString(AgentConfigurationIds.PermissionMode, out var value) &&
               string.Equals(CodexPermissionModes.Normalize(value), "full-access", StringComparison.Ordinal)
            ? CodexPermissionMode.FullAccess
            : CodexPermissionMode.Standard;
    }

    /// <summary>
    /// A reported auth method means signed in; an account that needs OpenAI auth without one means
    /// sign-in is required; anything else stays unknown.
    /// </summary>
    private static string ReadAuthStatus(JsonElement auth)
    {
        if (!string.IsNullOrWhiteSpace(ReadString(auth, "authMethod")))
        {
            return "authenticated";
        }

        return auth.ValueKind == JsonValueKind.Object &&
               auth.TryGetProperty("requiresOpenaiAuth", out var requires) &&
               requires.ValueKind == JsonValueKind.True
            ? "required"
            : "unknown";
    }

    private static AgentModelDescriptor? ReadModel(JsonElement model)
    {
        var id = ReadString(model, "model") ?? ReadString(model, "id");
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var efforts = model.TryGetProperty("supportedReasoningEfforts", out var supported) &&
                      supported.ValueKind == JsonValueKind.Array
            ? supported.EnumerateArray()
                .Select(effort => effort.ValueKind == JsonValueKind.String
                    ? new AgentReasoningEffortDescriptor(effort.GetString()!)
                    : ReadString(effort, "reasoningEffort") is { } effortId
                        ? new AgentReasoningEffortDescriptor(effortId, ReadString(effort, "description"))
                        : null)
                .Where(effort => effort is not null)
                .Select(effort => effort!)
                .ToArray()
            : Array.Empty<AgentReasoningEffortDescriptor>();
        return new AgentModelDescriptor(
            id,
            ReadString(model, "displayName") ?? id,
            ReadString(model, "defaultReasoningEffort") ?? efforts.FirstOrDefault()?.Id ?? string.Empty,
            efforts,
            IsDefault: model.TryGetProperty("isDefault", out var isDefault) && isDefault.ValueKind == JsonValueKind.True,
            Description: ReadString(model, "description"));
    }

    private static string? ReadString(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
