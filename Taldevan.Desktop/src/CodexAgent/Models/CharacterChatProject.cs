/*
 * Immutable record tying an id and display name to a workspace path.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record CharacterChatProject(
    string Id,
    string WorkspacePath,
    string DisplayName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
