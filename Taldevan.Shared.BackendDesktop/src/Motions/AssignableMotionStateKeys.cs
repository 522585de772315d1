/*
 * Defines the fixed set of motion-state keys that a motion can be assigned to, and keeps them in
 * one array. An ordinal hash set built from that array answers membership checks. Callers refer to
 * keys through the constants, enumerate them in declared order through All, and validate incoming
 * strings with IsSupported.
 */
namespace Taldevan.Shared.BackendDesktop.Motions;

public static class AssignableMotionStateKeys
{
    /// <summary>
    /// Keys are dot-separated: first the posture (standing or sitting), then base, spot or
    /// temporary, then the state. For example, StandingSpotAngry is "standing.spot.angry".
    /// </summary>
    public const string StandingBaseSpeaking = "standing.base.speaking";
    public const string StandingBaseListening = "standing.base.listening";
    public const string StandingBaseWaiting = "standing.base.waiting";
    public const string StandingBaseWorking = "standing.base.working";
    public const string SittingBaseSpeaking = "sitting.base.speaking";
    public const string SittingBaseListening = "sitting.base.listening";
    public const string SittingBaseWaiting = "sitting.base.waiting";
    public const string SittingBaseWorking = "sitting.base.working";
    public const string StandingSpotSpecialWaiting = "standing.spot.special-waiting";
    public const string StandingSpotWorkingSuccess = "standing.spot.working-success";
    public const string StandingSpotWorkingFailed = "standing.spot.working-failed";
    public const string StandingSpotAngry = "standing.spot.angry";
    public const string StandingSpotSurprised = "standing.spot.surprised";
    public const string StandingSpotBrushOff = "standing.spot.brush-off";
    public const string SittingSpotSpecialWaiting = "sitting.spot.special-waiting";
    public const string SittingSpotWorkingSuccess = "sitting.spot.working-success";
    public const string SittingSpotWorkingFailed = "sitting.spot.working-failed";
    public const string SittingSpotAngry = "sitting.spot.angry";
    public const string SittingSpotSurprised = "sitting.spot.surprised";
    public const string SittingSpotBrushOff = "sitting.spot.brush-off";
    public const string StandingTemporaryDrag = "standing.temporary.drag";
    public const string SittingTemporaryDrag = "sitting.temporary.drag";
    /// <summary>
    /// Transition keys have only two segments and name the target posture instead of a posture and
    /// a category.
    /// </summary>
    public const string TransitionToStanding = "transition.to-standing";
    public const string TransitionToSitting = "transition.to-sitting";

    /// <summary>
    /// The listing order here is the order that All exposes. A new constant must also be added
    /// here, or IsSupported will reject it.
    /// </summary>
    private static readonly string[] Values =
    [
        StandingBaseSpeaking,
        StandingBaseListening,
        StandingBaseWaiting,
        StandingBaseWorking,
        SittingBaseSpeaking,
        SittingBaseListening,
        SittingBaseWaiting,
        SittingBaseWorking,
        StandingSpotSpecialWaiting,
        StandingSpotWorkingSuccess,
        StandingSpotWorkingFailed,
        StandingSpotAngry,
        StandingSpotSurprised,
        StandingSpotBrushOff,
        SittingSpotSpecialWaiting,
        SittingSpotWorkingSuccess,
        SittingSpotWorkingFailed,
        SittingSpotAngry,
        SittingSpotSurprised,
        SittingSpotBrushOff,
        StandingTemporaryDrag,
        SittingTemporaryDrag,
        TransitionToStanding,
        TransitionToSitting
    ];

    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so "Standing.Base.Waiting" is not
    /// supported.
    /// </summary>
    private static readonly HashSet<string> ValueSet = new(Values, StringComparer.Ordinal);

    /// <summary>
    /// Wraps the same array read-only, so callers cannot change the key list through this property.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = System.Array.AsReadOnly(Values);

    public static int Count => Values.Length;

    public static bool IsSupported(string value)
    {
        // Null returns false before the set is consulted.
        return value is not null && ValueSet.Contains(value);
    }
}
