namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal static class AgentDebugDtos
{
    /// <summary>
    /// The number of recent messages a work chat turn takes as history; the same window as the
    /// normal chat context.
    /// </summary>
    public const int RecentMessageLimit = 12;
}
