namespace Taldevan.Desktop.Features.Auth.Services;

/// <summary>
/// Secrets is set only when Status is Loaded.
/// </summary>
public sealed record AuthTokenSecretLoadResult(AuthTokenSecretLoadStatus Status, AuthTokenSecrets? Secrets = null);
