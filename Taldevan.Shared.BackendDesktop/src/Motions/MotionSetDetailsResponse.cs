/*
 * Immutable positional record for one motion set and its items; System.Text.Json maps its
 * properties, renaming just one.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Motions;

public sealed record MotionSetDetailsResponse(
    Guid Id,
    Guid? OwnerUserId,
    [property: JsonPropertyName("scope")]
    string Visibility,
    string Name,
    string Description,
    string ThumbnailUrl,
    string Status,
    int SortOrder,
    IReadOnlyList<MotionSetItemResponse> Items,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Origin,
    long Revision,
    int ItemCount,
    int CoveredStateCount,
    int UnavailableItemCount);
