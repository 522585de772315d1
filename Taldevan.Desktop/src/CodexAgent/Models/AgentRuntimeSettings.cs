using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// The worker AI provider the agent runs on. Stored settings without a runtime resolve to Default.
/// </summary>
public sealed record AgentRuntimeSettings(string ProviderId)
{
    public static AgentRuntimeSettings Default { get; } = new(WorkerAgentProviderIds.Codex);

    /// <summary>
    /// Null when the provider id has no legacy enum counterpart.
    /// </summary>
    [JsonIgnore]
    public AgentProviderKind? Provider => WorkerAgentProviderIds.ToLegacy(ProviderId);
}
