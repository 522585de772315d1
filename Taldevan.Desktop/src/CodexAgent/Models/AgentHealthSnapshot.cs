/*
 * Holds one timestamped health reading for an assistant provider: connection, availability, status
 * category, activity flags and process runtime details. The provider is stored as a string id, and
 * the legacy enum form is converted at construction and on read.
 */
using System;

namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Runtime-exposed health snapshot for an assistant provider.
/// </summary>
internal sealed record AgentHealthSnapshot(
    DateTimeOffset Timestamp,
    string ProviderId,
    bool IsConnected,
    bool IsAvailable,
    AgentHealthStatusCategory StatusCategory,
    bool IsWorking,
    bool HasPendingApproval,
    bool HasActiveTurn,
    bool HasLastError,
    AgentRuntimeHealthSnapshot Runtime)
{
    /// <summary>
    /// Takes an AgentProviderKind instead of a string id and chains to the primary constructor,
    /// converting it with WorkerAgentProviderIds.FromLegacy; every other argument passes through
    /// unchanged.
    /// </summary>
    public AgentHealthSnapshot(
        DateTimeOffset Timestamp,
        AgentProviderKind Provider,
        bool IsConnected,
        bool IsAvailable,
        AgentHealthStatusCategory StatusCategory,
        bool IsWorking,
        bool HasPendingApproval,
        bool HasActiveTurn,
        bool HasLastError,
        AgentRuntimeHealthSnapshot Runtime)
        : this(
            Timestamp,
            WorkerAgentProviderIds.FromLegacy(Provider),
            IsConnected,
            IsAvailable,
            StatusCategory,
            IsWorking,
            HasPendingApproval,
            HasActiveTurn,
            HasLastError,
            Runtime)
    {
    }

    /// <summary>
    /// Computed from ProviderId on every read rather than stored; the nullable result means callers
    /// must handle ids that map to no AgentProviderKind.
    /// </summary>
    public AgentProviderKind? Provider => WorkerAgentProviderIds.ToLegacy(ProviderId);
}
