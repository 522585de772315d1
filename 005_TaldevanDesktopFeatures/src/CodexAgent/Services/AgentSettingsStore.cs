using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed record AgentSettingsLoadResult(
    AgentSettings Settings,
    AgentSettingsLoadStatus Status);

public static class AgentProviderLabels
{
    /// <summary>
    /// Unknown provider kinds throw rather than falling back to a generic label.
    /// </summary>
    public static string DisplayName(AgentProviderKind provider)
        => provider switch
        {
            AgentProviderKind.Codex => "Codex",
            AgentProviderKind.Copilot => "Copilot",
            _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "未対応のProviderです。")
        };
}
