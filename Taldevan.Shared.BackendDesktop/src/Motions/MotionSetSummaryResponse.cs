/*
 * Immutable record with the same fields as MotionSetDetailsResponse except the Items list.
 */
using System;
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Motions;

public sealed record MotionSetSummaryResponse(
    Guid Id,
    Guid? OwnerUserId,
    [property: JsonPropertyName("scope")]
    string Visibility,
    string Name,
    string Description,
    string ThumbnailUrl,
    string Status,
    int SortOrder,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Origin,
    long Revision,
    int ItemCount,
    int CoveredStateCount,
    int UnavailableItemCount);
