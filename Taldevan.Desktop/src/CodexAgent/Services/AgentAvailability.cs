/*
 * Reports whether an agent provider's command-line tool can be used by sending the provider kind
 * to that provider's own availability probe. The result record carries the status, a message, the
 * resolved path and the paths that were considered.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record AgentAvailabilityProbe(
    AgentAvailabilityStatus Status,
    string Message,
    string ResolvedPath,
    IReadOnlyList<string> CandidatePaths)
{
    public bool IsAvailable => Status == AgentAvailabilityStatus.Available;
}

public static class AgentAvailability
{
    public static AgentAvailabilityProbe Probe(Taldevan.Desktop.Features.CodexAgent.Models.AgentProviderKind provider)
    {
        // Provider kinds other than the two handled here throw instead of returning an unavailable
        // probe.
        return provider switch
        {
            Taldevan.Desktop.Features.CodexAgent.Models.AgentProviderKind.Codex => CodexProcessManager.ProbeAvailability(),
            Taldevan.Desktop.Features.CodexAgent.Models.AgentProviderKind.Copilot => CopilotProcessManager.ProbeAvailability(),
            _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "未対応のProviderです。")
        };
    }
}
