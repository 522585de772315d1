namespace Taldevan.Desktop.Features.Auth.Services;

public sealed record AuthTokenSecrets(string AccessToken, string RefreshToken);
