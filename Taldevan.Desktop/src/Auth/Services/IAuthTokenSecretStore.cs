/*
 * Asynchronous store for token secrets: load returns a result object, save takes a secrets object,
 * and clear takes none; each call is cancellable.
 */
namespace Taldevan.Desktop.Features.Auth.Services;

public interface IAuthTokenSecretStore
{
    Task<AuthTokenSecretLoadResult> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(AuthTokenSecrets secrets, CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}
