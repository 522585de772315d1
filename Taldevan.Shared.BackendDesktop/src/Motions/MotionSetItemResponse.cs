/*
 * Response record linking one motion to a motion set, with sort order, optional fade seconds and
 * availability.
 */
namespace Taldevan.Shared.BackendDesktop.Motions;

public sealed record MotionSetItemResponse(
    Guid Id,
    Guid MotionSetId,
    Guid MotionId,
    string TargetMotionKey,
    double? FadeSeconds,
    int SortOrder,
    MotionSetMotionResponse Motion,
    bool IsAvailable,
    string? UnavailableReason);
