/*
 * One turn message: a role label, its text and a nullable timestamp.
 */
namespace Taldevan.Shared.BackendDesktop.Memory;

public sealed record MemoryTurnMessageDto(
    string Role,
    string Text,
    DateTimeOffset? Timestamp);
