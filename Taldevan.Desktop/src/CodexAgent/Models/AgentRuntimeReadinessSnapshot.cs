namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Composite agent readiness state.
/// </summary>
public sealed record AgentRuntimeReadinessSnapshot(
    AgentInstallationState Installation,
    AgentConnectionState Connection,
    AgentAuthenticationState Authentication,
    AgentConfigurationPublicationState Configuration,
    bool IsRunnable,
    string? Detail = null);
