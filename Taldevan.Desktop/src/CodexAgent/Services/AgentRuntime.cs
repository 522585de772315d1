/*
 * Defines the port each WorkerAI backend implements. It covers startup and status, configuration,
 * work sessions and turns, and approval responses, along with events for status changes, runtime
 * events and approval requests. Default members supply fallbacks: no capabilities, refresh reuses
 * get, models are extracted from the configuration, and resume simply echoes the session id.
 * Providers are identified by string ids, converted to and from the legacy enum through
 * WorkerAgentProviderIds.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>One WorkerAI backend adapter. Provider-specific processes remain hidden behind this port.</summary>
public interface IAgentRuntime : IAsyncDisposable
{
    string ProviderId { get; }
    AgentRuntimeCapabilities Capabilities => AgentRuntimeCapabilities.None;
    /// <summary>
    /// Throws InvalidOperationException when the string id has no legacy enum counterpart, so code
    /// that must handle every provider should use ProviderId.
    /// </summary>
    AgentProviderKind Provider => WorkerAgentProviderIds.ToLegacy(ProviderId)
        ?? throw new InvalidOperationException($"WorkerAI provider '{ProviderId}' に旧Provider enumはありません。");

    event Action<string>? StatusChanged;
    event Action<AgentRuntimeEvent>? EventReceived;
    event Action<AgentRuntimeApprovalRequest>? ApprovalRequested;

    Task<AgentRuntimeStatus> StartAsync(CancellationToken cancellationToken);
    Task<AgentRuntimeStatus> GetStatusAsync(CancellationToken cancellationToken);
    Task<AgentConfigurationSnapshot> GetConfigurationAsync(string workspace, CancellationToken cancellationToken);
    Task<AgentConfigurationSnapshot> RefreshConfigurationAsync(string workspace, CancellationToken cancellationToken) =>
        GetConfigurationAsync(workspace, cancellationToken);

    async Task<IReadOnlyList<AgentModelDescriptor>> ListWorkModelsAsync(string workspace, CancellationToken cancellationToken) =>
        AgentConfigurationCatalog.ExtractModels(await GetConfigurationAsync(workspace, cancellationToken).ConfigureAwait(false));

    Task<AgentSessionStartResult> StartWorkSessionAsync(AgentSessionStartRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// The default does no work and returns the requested session id, so a runtime without real
    /// resume still appears to succeed.
    /// </summary>
    Task<AgentSessionResumeResult> ResumeWorkSessionAsync(AgentSessionResumeRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(new AgentSessionResumeResult(request.SessionId));
    Task<AgentTurnStartResult> StartWorkTurnAsync(AgentTurnStartRequest request, CancellationToken cancellationToken);
    Task SteerWorkTurnAsync(AgentTurnSteerRequest request, CancellationToken cancellationToken);
    Task InterruptTurnAsync(AgentTurnInterruptRequest request, CancellationToken cancellationToken);
    Task<AgentSessionReadResult> ReadSessionAsync(AgentSessionReadRequest request, CancellationToken cancellationToken);
    Task RespondApprovalAsync(AgentRuntimeApprovalRequest request, ApprovalDecision decision, CancellationToken cancellationToken);
}

public sealed record AgentRuntimeCapabilities(bool SupportsInFlightSteering)
{
    public static AgentRuntimeCapabilities None { get; } = new(false);
}

public sealed record AgentRuntimeStatus(
    string ProviderId,
    bool IsConnected,
    string AuthStatus,
    string Detail)
{
    /// <summary>
    /// Converts the legacy enum to its string id, so the record stores only ProviderId however it
    /// was built.
    /// </summary>
    public AgentRuntimeStatus(
        AgentProviderKind Provider,
        bool IsConnected,
        string AuthStatus,
        string Detail)
        : this(WorkerAgentProviderIds.FromLegacy(Provider), IsConnected, AuthStatus, Detail)
    {
    }

    /// <summary>
    /// Returns null for ids without a legacy mapping, unlike IAgentRuntime.Provider, which throws.
    /// </summary>
    public AgentProviderKind? Provider => WorkerAgentProviderIds.ToLegacy(ProviderId);
}
