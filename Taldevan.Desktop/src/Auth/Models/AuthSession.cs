/*
 * Holds a signed-in user's tokens and expiry instant, checked against an injected clock.
 */
using System;

namespace Taldevan.Desktop.Features.Auth.Models;

public sealed record AuthSession(
	AuthenticatedUser User,
	string TokenType,
	string AccessToken,
	string RefreshToken,
	DateTimeOffset ExpiresAt)
{
	/// <summary>
	/// True once five minutes or less remain before expiry.
	/// </summary>
	public bool IsExpired(TimeProvider timeProvider) => ExpiresAt <= timeProvider.GetUtcNow().AddMinutes(5);

	public bool IsHardExpired(TimeProvider timeProvider) => ExpiresAt <= timeProvider.GetUtcNow();
}
