/*
 * Motion metadata record with owner, size, duration, status and timestamps, whose JSON names come
 * from System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Motions;

/// <summary>
/// Visibility is written and read under the JSON name "scope"; GroundingOffsetMeters defaults to
/// null when the constructor omits it.
/// </summary>
public sealed record MotionSetMotionResponse(
    Guid Id,
    Guid? OwnerUserId,
    [property: JsonPropertyName("scope")] string Visibility,
    string Name,
    string? Description,
    string MotionKey,
    string ContentType,
    long SizeBytes,
    double? DurationSeconds,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    double? GroundingOffsetMeters = null);
