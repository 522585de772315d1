namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>API DTOから展開したDesktop互換のモーションセットDTO。</summary>
public sealed record DesktopMotionSetDetails(
    Guid Id,
    Guid? OwnerUserId,
    string Scope,
    string Name,
    string? Description,
    string? ThumbnailUrl,
    string Status,
    int SortOrder,
    IReadOnlyList<DesktopMotionSetItem> Items,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Origin = "official",
    long Revision = 0,
    int ItemCount = 0,
    int CoveredStateCount = 0,
    int UnavailableItemCount = 0);
