/*
 * Immutable record grouping provider, model, effort and service tier as plain strings.
 */
namespace Taldevan.Shared.BackendDesktop.Characters;

public sealed record CharacterLlmSettingsDto(
    string Provider,
    string Model,
    string Effort,
    string ServiceTier);
