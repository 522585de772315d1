namespace Taldevan.Desktop.Features.Auth.Models;

public sealed record AuthenticatedUser(
	Guid Id,
	string CognitoSub,
	string? CognitoUsername,
	string? Email,
	string? DisplayName,
	string? AvatarImageUrl);
