namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Desktop-owned work model choices: model, effort and service tier.
/// </summary>
public sealed record WorkModelSettings(
    string Model,
    string Effort,
    string ServiceTier);
