/*
 * Holds an optional motion state definition; a null definition marks the cue as unresolved.
 */
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed record MotionCueResolution(MotionStateDefinition? Definition)
{
    public static MotionCueResolution Unresolved { get; } = new((MotionStateDefinition?)null);

    public bool IsResolved => Definition is not null;
}
