/*
 * Immutable records for creating and updating motions and for a motion's expiring read URL.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionCreateRequest(
    string Name,
    string? MotionKey,
    string? Description,
    string? ObjectKey,
    double? DurationSeconds);

/// <summary>
/// Unlike the create request, every field here is nullable, Name included.
/// </summary>
public sealed record MotionUpdateRequest(
    string? Name,
    string? MotionKey,
    string? Description);

public sealed record MotionReadUrl(
    Guid MotionId,
    string Url,
    DateTimeOffset ExpiresAt);
