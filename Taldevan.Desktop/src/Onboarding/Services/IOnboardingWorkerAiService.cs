using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Desktop.Features.Onboarding.Services;

/// <summary>
/// The part of the local agent the onboarding guide uses: it finds, confirms or disables the
/// WorkerAI provider and reports agent snapshots.
/// </summary>
public interface IOnboardingWorkerAiService
{
    /// <summary>May be raised on any thread.</summary>
    event Action<AgentSnapshot>? SnapshotChanged;

    bool IsProviderConfirmed { get; }

    string? CurrentProviderId { get; }

    AgentAvailabilityProbe ProbeAvailability(string providerId);

    /// <summary>Returns false without throwing when the provider cannot be changed right now.</summary>
    Task<bool> ConfirmAsync(string providerId, CancellationToken cancellationToken);

    /// <summary>Returns false without throwing when the integration cannot be turned off right now.</summary>
    Task<bool> DisableAsync(CancellationToken cancellationToken);
}
