/*
 * Immutable records hold a motion set and its items; each item refers to its set by MotionSetId
 * and carries its DesktopMotion.
 */
using System;

namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// When the last five arguments are omitted, Origin is "official" and Revision and the three counts
/// are zero.
/// </summary>
public sealed record DesktopMotionSet(
    Guid Id,
    Guid? OwnerUserId,
    string Scope,
    string Name,
    string Description,
    string ThumbnailUrl,
    string Status,
    int SortOrder,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Origin = "official",
    long Revision = 0,
    int ItemCount = 0,
    int CoveredStateCount = 0,
    int UnavailableItemCount = 0);

/// <summary>
/// When omitted, IsAvailable is true and UnavailableReason is null.
/// </summary>
public sealed record DesktopMotionSetItem(
    Guid Id,
    Guid MotionSetId,
    Guid MotionId,
    string TargetMotionKey,
    double? FadeSeconds,
    int SortOrder,
    DesktopMotion Motion,
    bool IsAvailable = true,
    string? UnavailableReason = null);
