/*
 * Response payload pairing one memory block string with a read-only list of section entries.
 */
namespace Taldevan.Shared.BackendDesktop.Memory;

public sealed record MemoryContextResponse(
    string MemoryBlock,
    IReadOnlyList<MemoryContextSectionDto> Sections);
