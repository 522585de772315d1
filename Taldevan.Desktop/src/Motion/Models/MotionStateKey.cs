/*
 * Wraps a motion state key string, normalized by trimming and lower-casing, and publishes the
 * fixed set of keys the catalog uses. Record equality compares only that normalized string, so a
 * key built from other text equals the matching predefined key.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionStateKey
{
    /// <summary>
    /// Each predefined key is created once at type initialization, and the catalog turns its
    /// dot-separated parts into the folder path.
    /// </summary>
    public static MotionStateKey StandingBaseSpeaking { get; } =
        new("standing.base.speaking");
    public static MotionStateKey StandingBaseListening { get; } =
        new("standing.base.listening");
    public static MotionStateKey StandingBaseWaiting { get; } =
        new("standing.base.waiting");
    public static MotionStateKey StandingBaseWorking { get; } =
        new("standing.base.working");
    public static MotionStateKey SittingBaseSpeaking { get; } =
        new("sitting.base.speaking");
    public static MotionStateKey SittingBaseListening { get; } =
        new("sitting.base.listening");
    public static MotionStateKey SittingBaseWaiting { get; } =
        new("sitting.base.waiting");
    public static MotionStateKey SittingBaseWorking { get; } =
        new("sitting.base.working");
    public static MotionStateKey StandingSpotSpecialWaiting { get; } =
        new("standing.spot.special-waiting");
    public static MotionStateKey StandingSpotWorkingSuccess { get; } =
        new("standing.spot.working-success");
    public static MotionStateKey StandingSpotWorkingFailed { get; } =
        new("standing.spot.working-failed");
    public static MotionStateKey StandingSpotAngry { get; } =
        new("standing.spot.angry");
    public static MotionStateKey StandingSpotSurprised { get; } =
        new("standing.spot.surprised");
    public static MotionStateKey StandingSpotBrushOff { get; } =
        new("standing.spot.brush-off");
    public static MotionStateKey SittingSpotSpecialWaiting { get; } =
        new("sitting.spot.special-waiting");
    public static MotionStateKey SittingSpotWorkingSuccess { get; } =
        new("sitting.spot.working-success");
    public static MotionStateKey SittingSpotWorkingFailed { get; } =
        new("sitting.spot.working-failed");
    public static MotionStateKey SittingSpotAngry { get; } =
        new("sitting.spot.angry");
    public static MotionStateKey SittingSpotSurprised { get; } =
        new("sitting.spot.surprised");
    public static MotionStateKey SittingSpotBrushOff { get; } =
        new("sitting.spot.brush-off");
    public static MotionStateKey StandingTemporaryDrag { get; } =
        new("standing.temporary.drag");
    public static MotionStateKey SittingTemporaryDrag { get; } =
        new("sitting.temporary.drag");
    public static MotionStateKey TransitionToStanding { get; } =
        new("transition.to-standing");
    public static MotionStateKey TransitionToSitting { get; } =
        new("transition.to-sitting");

    /// <summary>
    /// Rejects null, empty or whitespace-only input with ArgumentException. Otherwise "
    /// Sitting.Base.Waiting " is stored as "sitting.base.waiting" and equals SittingBaseWaiting.
    /// </summary>
    public MotionStateKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                "Motion state key must not be empty.",
                nameof(value));
        }

        Value = value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Always non-empty and lower-case after construction; the catalog dictionary is keyed by this
    /// string.
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// Replaces the record's generated ToString so the key prints as its bare value, for example
    /// when passed as the actual value of ArgumentOutOfRangeException.
    /// </summary>
    public override string ToString() => Value;
}
