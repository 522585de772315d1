namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Worker AI provider ids ("openai-codex", "github-copilot", "opencode") and their mapping to the
/// legacy AgentProviderKind enum.
/// </summary>
public static class WorkerAgentProviderIds
{
    public const string Codex = "openai-codex";
    public const string Copilot = "github-copilot";
    public const string OpenCode = "opencode";

    /// <summary>
    /// Trims and lower-cases the id; the legacy enum names ("Codex", "Copilot") map to their
    /// provider ids.
    /// </summary>
    public static string Normalize(string providerId)
    {
        var normalized = (providerId ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "codex" => Codex,
            "copilot" => Copilot,
            _ => normalized
        };
    }

    public static string FromLegacy(AgentProviderKind provider) => provider switch
    {
        AgentProviderKind.Codex => Codex,
        AgentProviderKind.Copilot => Copilot,
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null)
    };

    /// <summary>
    /// Null for ids with no legacy enum counterpart.
    /// </summary>
    public static AgentProviderKind? ToLegacy(string? providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return null;
        }

        return Normalize(providerId) switch
        {
            Codex => AgentProviderKind.Codex,
            Copilot => AgentProviderKind.Copilot,
            _ => null
        };
    }
}
