namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Display choice exposed by the active agent adapter.
/// </summary>
public sealed record AgentConfigurationChoiceDescriptor(
    string Value,
    string Label,
    string? Description = null,
    AgentModelDescriptor? Model = null);
