using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Captures owner identity and ownership without borrowing runtime, endpoint,
/// lifetime sequence, or a global catalog. A snapshot cannot seed a lease or
/// authorize bridge setup, activation, removal, published state, or Unity work.
/// </summary>
public sealed record RendererOwnerSnapshot(
    CharacterRendererTarget Target,
    RendererOwnerLeaseGeneration Generation,
    bool IsActive);
