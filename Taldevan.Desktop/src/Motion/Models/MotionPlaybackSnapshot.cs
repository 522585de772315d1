using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Pairs the resolved assignment with the grounding profile used for the motion that is playing.
/// </summary>
public sealed record MotionPlaybackSnapshot(
    ResolvedMotionAssignment Assignment,
    MotionGroundingProfile GroundingProfile);
