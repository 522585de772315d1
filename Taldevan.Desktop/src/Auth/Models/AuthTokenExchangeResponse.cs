/*
 * Token exchange reply whose ExpiresIn gives a relative lifetime rather than an instant.
 */
namespace Taldevan.Desktop.Features.Auth.Models;

public sealed record AuthTokenExchangeResponse(
	AuthenticatedUser User,
	string TokenType,
	int ExpiresIn,
	string AccessToken,
	string RefreshToken);
