/*
 * Immutable record holding one page of desktop motions plus an optional cursor string.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record DesktopMotionListPage(
    IReadOnlyList<DesktopMotion> Items,
    string? NextCursor);
