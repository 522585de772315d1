/*
 * Bundles the assignments, applied set metadata and warnings from applying a set.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionSetApplyResult(
    IReadOnlyList<MotionAssignmentSpec> Assignments,
    AppliedMotionSetMetadata AppliedSet,
    IReadOnlyList<string> Warnings);
