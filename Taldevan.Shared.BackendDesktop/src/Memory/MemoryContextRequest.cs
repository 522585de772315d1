/*
 * Request payload pairing a query string with a read-only list of recent turn messages.
 */
namespace Taldevan.Shared.BackendDesktop.Memory;

public sealed record MemoryContextRequest(
    string Query,
    IReadOnlyList<MemoryTurnMessageDto> RecentTurns);
