/*
 * Immutable pair of user text and assistant text, compared by value.
 */
namespace Taldevan.Shared.BackendDesktop.Characters;

public sealed record CharacterFewShotExampleDto(
    string UserText,
    string AssistantText);
