/*
 * Exposes authentication state, the current user id, and an asynchronous valid-session fetch.
 */
using Taldevan.Desktop.Features.Auth.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

public interface IVoicepacketAuthService
{
    bool IsAuthenticated { get; }

    Guid? CurrentUserId { get; }

    Task<AuthSession> GetValidSessionAsync(CancellationToken cancellationToken);
}
