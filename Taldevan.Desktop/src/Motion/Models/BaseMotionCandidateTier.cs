namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Where a base motion candidate comes from, tried in this order.
/// </summary>
public enum BaseMotionCandidateTier
{
    RequestedCharacter,
    FallbackCharacter,
    SyntheticBundled
}
