using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Identifies the ACP provider process and protocol endpoints used by the
/// shared OpenCode/GitHub Copilot ACP transport.
/// </summary>
internal sealed record AcpAgentRuntimeProfile(
    string ProviderId,
    string DisplayName,
    string TurnIdPrefix,
    WorkModelSettings DefaultWorkModel)
{
    /// <summary>
    /// For example, Copilot gives "Copilot ACP Server".
    /// </summary>
    public string ServerDisplayName => DisplayName + " ACP Server";

    /// <summary>
    /// Both profiles share one transport; ProviderId and TurnIdPrefix are what separate their
    /// sessions and turns.
    /// </summary>
    public static AcpAgentRuntimeProfile Copilot { get; } = new(
        ProviderId: "github-copilot",
        DisplayName: "Copilot",
        TurnIdPrefix: "copilot-turn",
        DefaultWorkModel: LocalAgentDefaults.CopilotWorkModel);

    public static AcpAgentRuntimeProfile OpenCode { get; } = new(
        ProviderId: "opencode",
        DisplayName: "OpenCode",
        TurnIdPrefix: "opencode-turn",
        DefaultWorkModel: LocalAgentDefaults.OpenCodeWorkModel);
}
