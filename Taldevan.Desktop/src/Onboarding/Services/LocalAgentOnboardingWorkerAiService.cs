using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Desktop.Features.Onboarding.Services;

/// <summary>
/// The onboarding guide's view of the local agent: provider detection, confirmation and snapshots
/// come straight from the daemon.
/// </summary>
public sealed class LocalAgentOnboardingWorkerAiService : IOnboardingWorkerAiService
{
    private readonly LocalAgentDaemon _agent;

    public LocalAgentOnboardingWorkerAiService(LocalAgentDaemon agent)
    {
        _agent = agent ?? throw new ArgumentNullException(nameof(agent));
    }

    public event Action<AgentSnapshot>? SnapshotChanged
    {
        add => _agent.SnapshotChanged += value;
        remove => _agent.SnapshotChanged -= value;
    }

    public bool IsProviderConfirmed => _agent.IsRuntimeProviderConfirmed;

    public string? CurrentProviderId => _agent.CurrentRuntimeProviderId;

    /// <summary>
    /// Probes only the provider asked for. An id the daemon does not know throws, which the guide
    /// shows as a detection error.
    /// </summary>
    public AgentAvailabilityProbe ProbeAvailability(string providerId)
    {
        var normalized = WorkerAgentProviderIds.Normalize(providerId);
        var provider = _agent.RuntimeProviders.FirstOrDefault(item => string.Equals(item.Id, normalized, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("未対応のProviderです: " + providerId);
        return provider.AvailabilityProbe();
    }

    public Task<bool> ConfirmAsync(string providerId, CancellationToken cancellationToken) =>
        _agent.ConfirmRuntimeProviderAsync(providerId, cancellationToken);

    public Task<bool> DisableAsync(CancellationToken cancellationToken) =>
        _agent.DisableRuntimeProviderAsync(cancellationToken);
}
