/*
 * Holds one AcpClient that every call shares; it is created on first use behind a start gate and
 * dropped on disconnect, so the next call reconnects. Client callbacks feed the runtime's events:
 * session/update notifications become deltas, progress and configuration changes tagged with the
 * session's active turn. Permission requests become approvals, whose answers RespondApprovalAsync
 * maps back to the agent's option ids. A turn is registered as active before its prompt starts and
 * removed before TurnCompleted is raised, which allows one turn per session at a time. The turn
 * table, the per-session transcripts and the per-workspace configuration cache are guarded by
 * _sync.
 */
using System.Text;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// WorkerAI runtime over the Agent Client Protocol: one agent process per runtime, spoken to over
/// stdio JSON-RPC. A work session is an ACP session in the workspace; a turn is one
/// session/prompt, whose streamed session/update notifications become runtime events.
/// </summary>
public class CopilotAgentRuntime : IAgentRuntime
{
    private readonly AcpAgentRuntimeProfile _profile;
    private readonly IAcpProcessManager _processManager;
    private readonly Func<AcpClient> _clientFactory;
    /// <summary>
    /// Serialises process start and client setup, so concurrent first calls end up sharing one
    /// client.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// Guards the three dictionaries below, and also the client and the disposed flag during
    /// disposal and disconnect.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Maps a session id to the id of its turn in flight; an entry blocks a second turn and lets
    /// notifications tag their events with the turn.
    /// </summary>
    private readonly Dictionary<string, string> _activeTurnBySession = new(StringComparer.Ordinal);
    /// <summary>
    /// Every agent message chunk seen per session, across all its turns; ReadSessionAsync returns
    /// it.
    /// </summary>
    private readonly Dictionary<string, StringBuilder> _transcriptBySession = new(StringComparer.Ordinal);
    /// <summary>
    /// Options read per workspace path, compared ordinally; a config_option_update from any session
    /// clears all entries.
    /// </summary>
    private readonly Dictionary<string, AgentConfigurationSnapshot> _configurationByWorkspace = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only after InitializeAsync succeeds and read with Volatile outside locks; null means not
    /// connected.
    /// </summary>
    private AcpClient? _client;
    private bool _disposed;

    /// <summary>
    /// The public entry uses the Copilot profile and adapts the given process manager, or a new
    /// one.
    /// </summary>
    public CopilotAgentRuntime(CopilotProcessManager? processManager = null)
        : this(
            AcpAgentRuntimeProfile.Copilot,
            AcpProcessManagerAdapter.From(processManager ?? new CopilotProcessManager()),
            () => new AcpClient())
    {
    }

    internal CopilotAgentRuntime(
        AcpAgentRuntimeProfile profile,
        IAcpProcessManager processManager,
        Func<AcpClient> clientFactory)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _processManager = processManager ?? throw new ArgumentNullException(nameof(processManager));
        _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        // Forwarded to StatusChanged; DisposeAsync removes this handler.
        _processManager.StatusChanged += OnProcessStatusChanged;
    }

    public string ProviderId => _profile.ProviderId;

    public event Action<string>? StatusChanged;
    public event Action<AgentRuntimeEvent>? EventReceived;
    public event Action<AgentRuntimeApprovalRequest>? ApprovalRequested;

    public async Task<AgentRuntimeStatus> StartAsync(CancellationToken cancellationToken)
    {
        await EnsureClientAsync(cancellationToken).ConfigureAwait(false);
        // Reports connected with an unknown version once EnsureClientAsync returns, whether it
        // connected now or earlier.
        return new AgentRuntimeStatus(ProviderId, true, "unknown", _profile.ServerDisplayName);
    }

    public Task<AgentRuntimeStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // Connected means only that a client object exists; no request is sent.
        var connected = Volatile.Read(ref _client) is not null;
        return Task.FromResult(new AgentRuntimeStatus(
            ProviderId,
            connected,
            "unknown",
            connected ? _profile.ServerDisplayName : _profile.DisplayName + "に接続していません。"));
    }

    /// <summary>
    /// ACP publishes configuration options with a session, so the first read for a workspace opens
    /// one session there and keeps its options; RefreshConfigurationAsync reads them again.
    /// </summary>
    public async Task<AgentConfigurationSnapshot> GetConfigurationAsync(string workspace, CancellationToken cancellationToken)
    {
        // Two concurrent misses for one workspace both refresh, each opening a session, and the
        // later write stays in the cache.
        lock (_sync)
        {
            if (_configurationByWorkspace.TryGetValue(workspace, out var cached))
            {
                return cached;
            }
        }

        return await RefreshConfigurationAsync(workspace, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AgentConfigurationSnapshot> RefreshConfigurationAsync(string workspace, CancellationToken cancellationToken)
    {
        var client = await EnsureClientAsync(cancellationToken).ConfigureAwait(false);
        // Each refresh opens a fresh ACP session only to read its options; that session's id is
        // not kept.
        var session = await client.NewSessionAsync(workspace, cancellationToken).ConfigureAwait(false);
        var configuration = ResolveAcpConfiguration(
            ReadConfigOptions(session),
            _profile.DisplayName,
            _profile.DefaultWorkModel);
        lock (_sync)
        {
            _configurationByWorkspace[workspace] = configuration;
        }

        return configuration;
    }

    public async Task<AgentSessionStartResult> StartWorkSessionAsync(
        AgentSessionStartRequest request,
        CancellationToken cancellationToken)
    {
        var client = await EnsureClientAsync(cancellationToken).ConfigureAwait(false);
        var session = await client.NewSessionAsync(request.Workspace, cancellationToken).ConfigureAwait(false);
        // A response without a string sessionId throws.
        var sessionId = ReadString(session, "sessionId")
            ?? throw new InvalidOperationException(_profile.DisplayName + "がセッションIDを返しませんでした。");
        // The requested configuration is applied to the new session against the options that
        // session published, before the id is returned.
        await ApplyConfigurationAsync(client, sessionId, ReadConfigOptions(session), request.Configuration, cancellationToken)
            .ConfigureAwait(false);
        return new AgentSessionStartResult(sessionId, request.Configuration);
    }

    /// <summary>
    /// Starts the prompt without waiting for it: deltas and the end of the turn arrive as events.
    /// A turn without a session opens one in the request's workspace first.
    /// </summary>
    public async Task<AgentTurnStartResult> StartWorkTurnAsync(
        AgentTurnStartRequest request,
        CancellationToken cancellationToken)
    {
        var sessionId = request.SessionId;
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            // A null service name or null instructions become empty strings; only the session id
            // of the result is used.
            sessionId = (await StartWorkSessionAsync(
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

        // Needed here because a caller-supplied session id skips StartWorkSessionAsync, which
        // would otherwise have connected.
        var client = await EnsureClientAsync(cancellationToken).ConfigureAwait(false);
        // The profile's prefix plus a GUID in the 32-hex-digit N format, unique per turn.
        var turnId = $"{_profile.TurnIdPrefix}-{Guid.NewGuid():N}";
        lock (_sync)
        {
            // The check and the insert happen under one lock, so when two turns start on one
            // session only the first passes and the second throws.
            if (_activeTurnBySession.ContainsKey(sessionId))
            {
                throw new InvalidOperationException(_profile.DisplayName + "は実行中のターンがあります。");
            }

            _activeTurnBySession[sessionId] = turnId;
        }

        // Developer instructions are prepended to the prompt of every turn, separated by a blank
        // line.
        var prompt = string.IsNullOrWhiteSpace(request.DeveloperInstructions)
            ? request.Prompt
            : request.DeveloperInstructions + "\n\n" + request.Prompt;
        // Raised before the prompt task starts, so TurnStarted precedes any delta for this turn.
        Raise(new AgentRuntimeEvent(sessionId, turnId, AgentRuntimeEventKind.TurnStarted, "started", CreatedAt: DateTimeOffset.UtcNow));
        // Not awaited. The prompt runs with CancellationToken.None, so the caller's token does not
        // stop it; its end arrives as TurnCompleted, and InterruptTurnAsync is the way to stop it.
        _ = RunPromptAsync(client, sessionId, turnId, prompt);
        return new AgentTurnStartResult(sessionId, turnId, request.Configuration);
    }

    public Task SteerWorkTurnAsync(AgentTurnSteerRequest request, CancellationToken cancellationToken)
    {
        // Always throws; the NotSupportedException carries the profile's display name.
        throw new NotSupportedException(_profile.DisplayName + "は実行中のターンへの追加指示に対応していません。");
    }

    public async Task InterruptTurnAsync(AgentTurnInterruptRequest request, CancellationToken cancellationToken)
    {
        // Without a client there is nothing to cancel. Otherwise the agent is asked to cancel the
        // session's prompt; the turn ends when PromptAsync returns, and a cancelled stop reason is
        // reported as interrupted.
        var client = Volatile.Read(ref _client);
        if (client is null)
        {
            return;
        }

        await client.CancelAsync(request.SessionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// ACP has no session read, so the text this runtime saw in the session is returned.
    /// </summary>
    public Task<AgentSessionReadResult> ReadSessionAsync(AgentSessionReadRequest request, CancellationToken cancellationToken)
    {
        string text;
        lock (_sync)
        {
            // Returns every chunk this runtime received for the session, across turns, or an empty
            // string if none arrived.
            text = _transcriptBySession.TryGetValue(request.SessionId, out var transcript)
                ? transcript.ToString()
                : string.Empty;
        }

        return Task.FromResult(new AgentSessionReadResult(request.SessionId, text, default));
    }

    public async Task RespondApprovalAsync(
        AgentRuntimeApprovalRequest request,
        ApprovalDecision decision,
        CancellationToken cancellationToken)
    {
        var client = Volatile.Read(ref _client)
            ?? throw new InvalidOperationException(_profile.DisplayName + "に接続していません。");
        // RawRequest must be the JsonElement stored by OnServerRequest, or the cast throws.
        // Example: Accept, with an option of kind allow_once and optionId a1, sends selected a1.
        // Cancel, or a decision whose kind the agent did not offer, sends cancelled.
        var raw = (JsonElement)request.RawRequest;
        var optionId = SelectPermissionOption(raw, decision);
        object outcome = optionId is null
            ? new { outcome = new { outcome = "cancelled" } }
            : new { outcome = new { outcome = "selected", optionId } };
        await client.RespondAsync(raw, outcome, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        AcpClient? client;
        lock (_sync)
        {
            // The flag and the client are taken under the lock, so a later call returns at once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            client = _client;
            _client = null;
        }

        // Unsubscribed before the client and the process manager are disposed; the start gate is
        // disposed last.
        _processManager.StatusChanged -= OnProcessStatusChanged;
        if (client is not null)
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }

        await _processManager.DisposeAsync().ConfigureAwait(false);
        _startGate.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Maps the agent's published config options onto configuration descriptors. An agent that
    /// publishes none runs with its own defaults, which the snapshot reports as NotPublished.
    /// </summary>
    internal static AgentConfigurationSnapshot ResolveAcpConfiguration(
        IReadOnlyList<JsonElement> configOptions,
        string providerName,
        WorkModelSettings defaultWorkModel)
    {
        // Options without an id are dropped. Options of unsupported types still count, so an agent
        // that publishes only those yields Available.
        var options = configOptions
            .Select(ToOptionDescriptor)
            .Where(option => option is not null)
            .Select(option => option!)
            .ToArray();
        return options.Length == 0
            ? new AgentConfigurationSnapshot(
                AgentConfigurationPublicationState.NotPublished,
                options,
                $"{providerName}は設定項目を公開していません。既定のモデル({defaultWorkModel.Model})で実行します。")
            : new AgentConfigurationSnapshot(AgentConfigurationPublicationState.Available, options);
    }

    /// <summary>
    /// Name and category fall back to the id. A boolean's current value is read only from JSON true
    /// or false. A type other than boolean or select, compared case-insensitively and including a
    /// missing type, gives Unsupported with no value. Select choices without a value are skipped,
    /// and a choice's name falls back to its value.
    /// </summary>
    private static AgentConfigurationOptionDescriptor? ToOptionDescriptor(JsonElement option)
    {
        var id = ReadString(option, "id");
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var label = ReadString(option, "name") ?? id;
        var category = ReadString(option, "category") ?? id;
        var description = ReadString(option, "description");
        var type = ReadString(option, "type");
        if (string.Equals(type, "boolean", StringComparison.OrdinalIgnoreCase))
        {
            return new AgentConfigurationOptionDescriptor(
                id,
                label,
                category,
                AgentConfigurationOptionType.Boolean,
                CurrentBooleanValue: option.TryGetProperty("currentValue", out var current) &&
                    current.ValueKind is JsonValueKind.True or JsonValueKind.False
                        ? current.GetBoolean()
                        : null,
                Description: description);
        }

        if (!string.Equals(type, "select", StringComparison.OrdinalIgnoreCase))
        {
            return new AgentConfigurationOptionDescriptor(id, label, category, AgentConfigurationOptionType.Unsupported, Description: description);
        }

        var choices = new List<AgentConfigurationChoiceDescriptor>();
        if (option.TryGetProperty("options", out var values) && values.ValueKind == JsonValueKind.Array)
        {
            foreach (var value in values.EnumerateArray())
            {
                var choiceValue = ReadString(value, "value");
                if (!string.IsNullOrWhiteSpace(choiceValue))
                {
                    choices.Add(new AgentConfigurationChoiceDescriptor(
                        choiceValue,
                        ReadString(value, "name") ?? choiceValue,
                        ReadString(value, "description")));
                }
            }
        }

        return new AgentConfigurationOptionDescriptor(
            id,
            label,
            category,
            AgentConfigurationOptionType.Select,
            CurrentValue: ReadString(option, "currentValue"),
            Choices: choices,
            Description: description);
    }

    private async Task<AcpClient> EnsureClientAsync(CancellationToken cancellationToken)
    {
        // A disposed runtime throws rather than reconnecting.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Volatile.Read(ref _client) is { } existing)
        {
            return existing;
        }

        // The second check, after the gate, returns the client that a caller holding the gate
        // earlier created.
        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _client) is { } started)
            {
                return started;
            }

            var connection = await _processManager.StartAsync(cancellationToken).ConfigureAwait(false);
            var client = _clientFactory();
            // Handlers are attached before ConnectAsync, so messages arriving right after the
            // connection reach them.
            client.NotificationReceived += OnNotification;
            client.ServerRequestReceived += OnServerRequest;
            client.Disconnected += OnDisconnected;
            // Connecting ignores the caller's token, while initialization honours it. The client
            // is published only after both succeed, so a failure leaves _client null and the next
            // call starts again.
            await client.ConnectAsync(connection, CancellationToken.None).ConfigureAwait(false);
            await client.InitializeAsync(cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref _client, client);
            StatusChanged?.Invoke(_profile.ServerDisplayName + "に接続しました。");
            return client;
        }
        finally
        {
            _startGate.Release();
        }
    }

    /// <summary>
    /// Only differences are sent: a requested select value that differs ordinally from the
    /// published current value, or a requested boolean that differs from the current one, where an
    /// unknown current value always differs. Requested keys the agent did not publish are ignored.
    /// Calls run one by one, and the first failure propagates out of StartWorkSessionAsync.
    /// </summary>
    private async Task ApplyConfigurationAsync(
        AcpClient client,
        string sessionId,
        IReadOnlyList<JsonElement> configOptions,
        AgentProviderConfiguration? configuration,
        CancellationToken cancellationToken)
    {
        if (configuration is null)
        {
            return;
        }

        foreach (var option in configOptions.Select(ToOptionDescriptor).Where(option => option is not null))
        {
            if (option!.Type == AgentConfigurationOptionType.Select &&
                configuration.TryGetString(option.Id, out var value) &&
                !string.Equals(value, option.CurrentValue, StringComparison.Ordinal))
            {
                await client.SetConfigOptionAsync(sessionId, option.Id, value, cancellationToken).ConfigureAwait(false);
            }
            else if (option.Type == AgentConfigurationOptionType.Boolean &&
                     configuration.TryGetBoolean(option.Id, out var flag) &&
                     flag != option.CurrentBooleanValue)
            {
                await client.SetConfigOptionAsync(sessionId, option.Id, flag, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task RunPromptAsync(AcpClient client, string sessionId, string turnId, string prompt)
    {
        string status;
        string? errorMessage = null;
        try
        {
            // Stop reasons map as follows: cancelled is interrupted, refusal is failed, and any
            // other or missing reason is completed. An exception gives failed with its message.
            var result = await client.PromptAsync(sessionId, prompt, CancellationToken.None).ConfigureAwait(false);
            status = ReadString(result, "stopReason") switch
            {
                "cancelled" => "interrupted",
                "refusal" => "failed",
                _ => "completed"
            };
        }
        catch (Exception exception)
        {
            status = "failed";
            errorMessage = exception.Message;
        }

        // The active turn is removed before TurnCompleted is raised, so a handler may start the
        // session's next turn without being refused.
        lock (_sync)
        {
            _activeTurnBySession.Remove(sessionId);
        }

        Raise(new AgentRuntimeEvent(
            sessionId,
            turnId,
            AgentRuntimeEventKind.TurnCompleted,
            status,
            Status: status,
            ErrorMessage: errorMessage,
            CreatedAt: DateTimeOffset.UtcNow));
    }

    private void OnNotification(JsonElement message)
    {
        // Only session/update messages with a string session id and an update are handled;
        // anything else is ignored.
        if (ReadString(message, "method") != "session/update" ||
            !message.TryGetProperty("params", out var parameters) ||
            ReadString(parameters, "sessionId") is not { } sessionId ||
            !parameters.TryGetProperty("update", out var update))
        {
            return;
        }

        string? turnId;
        lock (_sync)
        {
            // With no active turn, turnId is left null, and events are still raised with it.
            _activeTurnBySession.TryGetValue(sessionId, out turnId);
        }

        switch (ReadString(update, "sessionUpdate"))
        {
            case "agent_message_chunk":
                var text = update.TryGetProperty("content", out var content) ? ReadString(content, "text") : null;
                if (!string.IsNullOrEmpty(text))
                {
                    // The chunk is appended under the lock, but the event is raised after leaving
                    // it, so handlers never run while _sync is held.
                    lock (_sync)
                    {
                        if (!_transcriptBySession.TryGetValue(sessionId, out var transcript))
                        {
                            transcript = new StringBuilder();
                            _transcriptBySession[sessionId] = transcript;
                        }

                        transcript.Append(text);
                    }

                    Raise(new AgentRuntimeEvent(sessionId, turnId, AgentRuntimeEventKind.MessageDelta, text, Text: text, CreatedAt: DateTimeOffset.UtcNow));
                }

                break;
            case "tool_call":
            case "tool_call_update":
                // The title is used, else the status; an update carrying neither raises nothing.
                var title = ReadString(update, "title") ?? ReadString(update, "status");
                if (!string.IsNullOrWhiteSpace(title))
                {
                    Raise(new AgentRuntimeEvent(sessionId, turnId, AgentRuntimeEventKind.Progress, title, CreatedAt: DateTimeOffset.UtcNow));
                }

                break;
            case "plan":
                Raise(new AgentRuntimeEvent(sessionId, turnId, AgentRuntimeEventKind.Progress, "計画を更新しました。", CreatedAt: DateTimeOffset.UtcNow));
                break;
            case "config_option_update":
                // The whole cache is cleared, not just one workspace, because nothing here maps a
                // session to its workspace; the next GetConfigurationAsync opens a new session.
                lock (_sync)
                {
                    _configurationByWorkspace.Clear();
                }

                Raise(new AgentRuntimeEvent(sessionId, turnId, AgentRuntimeEventKind.ConfigurationChanged, "configuration", CreatedAt: DateTimeOffset.UtcNow));
                break;
        }
    }

    /// <summary>
    /// session/request_permission becomes an approval the user answers; any other agent request
    /// is refused, because this client offers no file system or terminal methods.
    /// </summary>
    private void OnServerRequest(JsonElement request)
    {
        if (ReadString(request, "method") == "session/request_permission" &&
            request.TryGetProperty("params", out var parameters))
        {
            // The id is kept as JSON text: a string id gives its value, a numeric id its digits.
            var id = request.TryGetProperty("id", out var idElement) ? idElement.ToString() : string.Empty;
            var toolCall = parameters.TryGetProperty("toolCall", out var call) ? call : default;
            var title = toolCall.ValueKind == JsonValueKind.Object
                ? ReadString(toolCall, "title") ?? _profile.DisplayName + "が操作の許可を求めています。"
                : _profile.DisplayName + "が操作の許可を求めています。";
            var decisions = new List<ApprovalDecision>();
            // Accept, AcceptForSession and Decline are offered only when the agent lists an option
            // of the matching kind; Cancel is always offered, because it needs no option.
            foreach (var decision in new[] { ApprovalDecision.Accept, ApprovalDecision.AcceptForSession, ApprovalDecision.Decline })
            {
                if (SelectPermissionOption(request, decision) is not null)
                {
                    decisions.Add(decision);
                }
            }

            decisions.Add(ApprovalDecision.Cancel);
            var view = new ApprovalRequestView(
                id,
                ApprovalKind.Tool,
                title,
                toolCall.ValueKind == JsonValueKind.Object ? ReadString(toolCall, "kind") ?? string.Empty : string.Empty,
                decisions,
                DateTimeOffset.UtcNow);
            // The request is cloned, so the element no longer depends on the client's parsed
            // document; RespondApprovalAsync casts it back.
            ApprovalRequested?.Invoke(new AgentRuntimeApprovalRequest(view, request.Clone()));
            return;
        }

        // Answered with an empty result without waiting for it; with no client, nothing is sent.
        if (Volatile.Read(ref _client) is { } client)
        {
            _ = client.RespondAsync(request, new { }, CancellationToken.None);
        }
    }

    private static string? SelectPermissionOption(JsonElement request, ApprovalDecision decision)
    {
        // Cancel and any unlisted decision map to no kind, and so to a cancelled outcome.
        var wantedKind = decision switch
        {
            ApprovalDecision.Accept => "allow_once",
            ApprovalDecision.AcceptForSession => "allow_always",
            ApprovalDecision.Decline => "reject_once",
            _ => null
        };
        if (wantedKind is null ||
            !request.TryGetProperty("params", out var parameters) ||
            !parameters.TryGetProperty("options", out var options) ||
            options.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // The first option of the wanted kind with a non-blank optionId wins; if none has one, the
        // result is null.
        return options.EnumerateArray()
            .Where(option => ReadString(option, "kind") == wantedKind)
            .Select(option => ReadString(option, "optionId"))
            .FirstOrDefault(optionId => !string.IsNullOrWhiteSpace(optionId));
    }

    private void OnDisconnected(Exception exception)
    {
        // Clearing the client makes the next call reconnect through EnsureClientAsync; clearing
        // the active turns lets new turns start on the old session ids.
        lock (_sync)
        {
            _client = null;
            _activeTurnBySession.Clear();
        }

        // The event has an empty session id and no turn, because the lost connection concerns
        // every session.
        Raise(new AgentRuntimeEvent(
            string.Empty,
            null,
            AgentRuntimeEventKind.Disconnected,
            _profile.ServerDisplayName + "との接続が切れました。",
            ErrorMessage: exception.Message,
            CreatedAt: DateTimeOffset.UtcNow));
    }

    private void OnProcessStatusChanged(string status) => StatusChanged?.Invoke(status);

    private void Raise(AgentRuntimeEvent runtimeEvent) => EventReceived?.Invoke(runtimeEvent);

    /// <summary>
    /// Each option is cloned, so it outlives the session response; a missing or non-array
    /// configOptions gives an empty list.
    /// </summary>
    private static IReadOnlyList<JsonElement> ReadConfigOptions(JsonElement session)
    {
        return session.ValueKind == JsonValueKind.Object &&
               session.TryGetProperty("configOptions", out var options) &&
               options.ValueKind == JsonValueKind.Array
            ? options.EnumerateArray().Select(option => option.Clone()).ToArray()
            : Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Null for a non-object element, a missing property or a non-string value, so a numeric value
    /// reads as null.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
