/*
 * Builds one fixed table of 24 motion state definitions (eight base, twelve spot, two temporary,
 * two transition) and indexes it by key string. The Resolve methods only pick a predefined key
 * from a posture and a flag. Get, TryGet and IsKnown then map any key to its definition through
 * the dictionary. The four private factories give each entry its request kind, a folder path
 * derived from the key, a priority, a fallback to the matching waiting state and a shared playback
 * policy. All state is static and is built once at type initialization, in field declaration
 * order.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Defines the fixed desktop state library.
/// </summary>
public static class MotionStateCatalog
{
    /// <summary>
    /// Static readonly fields initialize in textual order, so these policies must stay above
    /// Definitions. If they were moved below it, the factories would capture their default values.
    /// </summary>
    private static readonly MotionPlaybackPolicy BasePolicy =
        MotionPlaybackPolicy.DefaultBaseStateSegment;
    private static readonly MotionPlaybackPolicy SpotPolicy =
        MotionPlaybackPolicy.DefaultSpot;
    /// <summary>
    /// Temporary entries share the base-state segment policy rather than having one of their own.
    /// </summary>
    private static readonly MotionPlaybackPolicy TemporaryPolicy =
        MotionPlaybackPolicy.DefaultBaseStateSegment;
    /// <summary>
    /// Transitions share the spot policy.
    /// </summary>
    private static readonly MotionPlaybackPolicy TransitionPolicy =
        MotionPlaybackPolicy.DefaultSpot;

    /// <summary>
    /// This declaration order is the order that All and KnownAssignableStates return. Each key must
    /// appear once, because the dictionary below is built from this array.
    /// </summary>
    private static readonly MotionStateDefinition[] Definitions =
    [
        Base(
            MotionStateKey.StandingBaseSpeaking,
            MotionPosture.Standing,
            MotionActivity.Speaking,
            "立ち 話す"),
        Base(
            MotionStateKey.StandingBaseListening,
            MotionPosture.Standing,
            MotionActivity.Listening,
            "立ち 聞く"),
        Base(
            MotionStateKey.StandingBaseWaiting,
            MotionPosture.Standing,
            MotionActivity.Waiting,
            "立ち 待機"),
        Base(
            MotionStateKey.StandingBaseWorking,
            MotionPosture.Standing,
            MotionActivity.Working,
            "立ち 作業中"),
        Base(
            MotionStateKey.SittingBaseSpeaking,
            MotionPosture.Sitting,
            MotionActivity.Speaking,
            "座り 話す"),
        Base(
            MotionStateKey.SittingBaseListening,
            MotionPosture.Sitting,
            MotionActivity.Listening,
            "座り 聞く"),
        Base(
            MotionStateKey.SittingBaseWaiting,
            MotionPosture.Sitting,
            MotionActivity.Waiting,
            "座り 待機"),
        Base(
            MotionStateKey.SittingBaseWorking,
            MotionPosture.Sitting,
            MotionActivity.Working,
            "座り 作業中"),
        Spot(
            MotionStateKey.StandingSpotSpecialWaiting,
            MotionPosture.Standing,
            "立ち 待機（特殊）",
            MotionEventPriority.SpecialWaiting),
        Spot(
            MotionStateKey.StandingSpotWorkingSuccess,
            MotionPosture.Standing,
            "立ち 作業成功",
            MotionEventPriority.WorkingResult),
        Spot(
            MotionStateKey.StandingSpotWorkingFailed,
            MotionPosture.Standing,
            "立ち 作業失敗",
            MotionEventPriority.WorkingResult),
        Spot(
            MotionStateKey.StandingSpotAngry,
            MotionPosture.Standing,
            "立ち 怒り",
            MotionEventPriority.Angry),
        Spot(
            MotionStateKey.StandingSpotSurprised,
            MotionPosture.Standing,
            "立ち 驚き",
            MotionEventPriority.ClickReaction),
        Spot(
            MotionStateKey.StandingSpotBrushOff,
            MotionPosture.Standing,
            "立ち 払いのけ",
            MotionEventPriority.ClickReaction),
        Spot(
            MotionStateKey.SittingSpotSpecialWaiting,
            MotionPosture.Sitting,
            "座り 待機（特殊）",
            MotionEventPriority.SpecialWaiting),
        Spot(
            MotionStateKey.SittingSpotWorkingSuccess,
            MotionPosture.Sitting,
            "座り 作業成功",
            MotionEventPriority.WorkingResult),
        Spot(
            MotionStateKey.SittingSpotWorkingFailed,
            MotionPosture.Sitting,
            "座り 作業失敗",
            MotionEventPriority.WorkingResult),
        Spot(
            MotionStateKey.SittingSpotAngry,
            MotionPosture.Sitting,
            "座り 怒り",
            MotionEventPriority.Angry),
        Spot(
            MotionStateKey.SittingSpotSurprised,
            MotionPosture.Sitting,
            "座り 驚き",
            MotionEventPriority.ClickReaction),
        Spot(
            MotionStateKey.SittingSpotBrushOff,
            MotionPosture.Sitting,
            "座り 払いのけ",
            MotionEventPriority.ClickReaction),
        Temporary(
            MotionStateKey.StandingTemporaryDrag,
            MotionPosture.Standing,
            "立ち ドラッグ中",
            MotionEventPriority.Drag),
        Temporary(
            MotionStateKey.SittingTemporaryDrag,
            MotionPosture.Sitting,
            "座り ドラッグ中",
            MotionEventPriority.Drag),
        Transition(
            MotionStateKey.TransitionToStanding,
            MotionPosture.Sitting,
            MotionPosture.Standing,
            "立ちへ"),
        Transition(
            MotionStateKey.TransitionToSitting,
            MotionPosture.Standing,
            MotionPosture.Sitting,
            "座りへ")
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate key, which would surface as a type initialization failure
    /// on first use of the catalog. Lookups go through key.Value, which MotionStateKey has already
    /// trimmed and lower-cased, so a key built from "Standing.Base.Waiting" still finds its entry.
    /// </summary>
    private static readonly Dictionary<string, MotionStateDefinition> DefinitionsByKey =
        Definitions.ToDictionary(
            definition => definition.Key.Value,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both properties hand out the same array, typed as a read-only list and in declaration order,
    /// so every defined state counts as assignable.
    /// </summary>
    public static IReadOnlyList<MotionStateDefinition> All => Definitions;
    public static IReadOnlyList<MotionStateDefinition> KnownAssignableStates =>
        Definitions;

    /// <summary>
    /// Throws ArgumentOutOfRangeException, carrying the key, for any key outside the 24
    /// definitions, such as a well-formed but unlisted "standing.base.dancing".
    /// </summary>
    public static MotionStateDefinition Get(MotionStateKey key)
    {
        if (TryGet(key, out var definition))
        {
            return definition;
        }

        throw new ArgumentOutOfRangeException(
            nameof(key),
            key,
            "Unsupported motion state key.");
    }

    /// <summary>
    /// On a miss the out value is null despite its non-nullable type, so callers must check the
    /// return value before using it.
    /// </summary>
    public static bool TryGet(
        MotionStateKey key,
        out MotionStateDefinition definition)
        => DefinitionsByKey.TryGetValue(key.Value, out definition!);

    /// <summary>
    /// Runs the same dictionary test as TryGet without fetching the definition.
    /// </summary>
    public static bool IsKnown(MotionStateKey key)
        => DefinitionsByKey.ContainsKey(key.Value);

    /// <summary>
    /// Any posture other than Sitting is treated as standing. Any activity other than Speaking,
    /// Listening or Working, including Waiting itself, maps to the waiting state: (Sitting,
    /// Working) gives sitting.base.working and (Standing, Waiting) gives standing.base.waiting.
    /// </summary>
    public static MotionStateKey ResolveBase(
        MotionPosture posture,
        MotionActivity activity)
    {
        if (posture == MotionPosture.Sitting)
        {
            return activity switch
            {
                MotionActivity.Speaking =>
                    MotionStateKey.SittingBaseSpeaking,
                MotionActivity.Listening =>
                    MotionStateKey.SittingBaseListening,
                MotionActivity.Working =>
                    MotionStateKey.SittingBaseWorking,
                _ => MotionStateKey.SittingBaseWaiting
            };
        }

        return activity switch
        {
            MotionActivity.Speaking =>
                MotionStateKey.StandingBaseSpeaking,
            MotionActivity.Listening =>
                MotionStateKey.StandingBaseListening,
            MotionActivity.Working =>
                MotionStateKey.StandingBaseWorking,
            _ => MotionStateKey.StandingBaseWaiting
        };
    }

    /// <summary>
    /// The factories below use this to set fallbacks, so a non-Sitting posture always falls back to
    /// the standing waiting state.
    /// </summary>
    public static MotionStateKey ResolveWaiting(MotionPosture posture)
        => posture == MotionPosture.Sitting
            ? MotionStateKey.SittingBaseWaiting
            : MotionStateKey.StandingBaseWaiting;

    public static MotionStateKey ResolveSpecialWaiting(
        MotionPosture posture)
        => posture == MotionPosture.Sitting
            ? MotionStateKey.SittingSpotSpecialWaiting
            : MotionStateKey.StandingSpotSpecialWaiting;

    /// <summary>
    /// Posture is checked first and then the flag, so (Sitting, false) gives
    /// sitting.spot.working-failed.
    /// </summary>
    public static MotionStateKey ResolveWorkingResult(
        MotionPosture posture,
        bool success)
    {
        return posture == MotionPosture.Sitting
            ? success
                ? MotionStateKey.SittingSpotWorkingSuccess
                : MotionStateKey.SittingSpotWorkingFailed
            : success
                ? MotionStateKey.StandingSpotWorkingSuccess
                : MotionStateKey.StandingSpotWorkingFailed;
    }

    public static MotionStateKey ResolveAngry(MotionPosture posture)
        => posture == MotionPosture.Sitting
            ? MotionStateKey.SittingSpotAngry
            : MotionStateKey.StandingSpotAngry;

    public static MotionStateKey ResolveDrag(MotionPosture posture)
        => posture == MotionPosture.Sitting
            ? MotionStateKey.SittingTemporaryDrag
            : MotionStateKey.StandingTemporaryDrag;

    /// <summary>
    /// A true brushOff picks the brush-off reaction and false picks the surprised one. A
    /// non-Sitting posture picks the standing variant.
    /// </summary>
    public static MotionStateKey ResolveClickReaction(
        MotionPosture posture,
        bool brushOff)
    {
        return posture == MotionPosture.Sitting
            ? brushOff
                ? MotionStateKey.SittingSpotBrushOff
                : MotionStateKey.SittingSpotSurprised
            : brushOff
                ? MotionStateKey.StandingSpotBrushOff
                : MotionStateKey.StandingSpotSurprised;
    }

    /// <summary>
    /// Chosen by destination: a Sitting target gives transition.to-sitting and any other target
    /// gives transition.to-standing.
    /// </summary>
    public static MotionStateKey ResolveTransitionTo(
        MotionPosture target)
        => target == MotionPosture.Sitting
            ? MotionStateKey.TransitionToSitting
            : MotionStateKey.TransitionToStanding;

    /// <summary>
    /// Base states carry no event priority. Waiting states get no fallback, while every other base
    /// state falls back to the waiting state of the same posture, so a base fallback chain stops
    /// after one step.
    /// </summary>
    private static MotionStateDefinition Base(
        MotionStateKey key,
        MotionPosture posture,
        MotionActivity activity,
        string displayName)
        => new(
            key,
            MotionPlaybackRequestKind.BaseState,
            displayName,
            KeyToFolderPath(key),
            MotionEventPriority.None,
            activity == MotionActivity.Waiting
                ? null
                : ResolveWaiting(posture),
            BasePolicy)
        {
            Posture = posture,
            Activity = activity
        };

    /// <summary>
    /// Spot reactions fall back to the waiting base state of their posture and take their priority
    /// from the caller. Surprised and brush-off therefore share ClickReaction, and success and
    /// failure share WorkingResult.
    /// </summary>
    private static MotionStateDefinition Spot(
        MotionStateKey key,
        MotionPosture posture,
        string displayName,
        MotionEventPriority priority)
        => new(
            key,
            MotionPlaybackRequestKind.Spot,
            displayName,
            KeyToFolderPath(key),
            priority,
            ResolveWaiting(posture),
            SpotPolicy)
        {
            Posture = posture
        };

    /// <summary>
    /// Built like a spot entry but with the Temporary kind and the base-segment policy.
    /// </summary>
    private static MotionStateDefinition Temporary(
        MotionStateKey key,
        MotionPosture posture,
        string displayName,
        MotionEventPriority priority)
        => new(
            key,
            MotionPlaybackRequestKind.Temporary,
            displayName,
            KeyToFolderPath(key),
            priority,
            ResolveWaiting(posture),
            TemporaryPolicy)
        {
            Posture = posture
        };

    /// <summary>
    /// The fallback follows the target posture, so transition.to-sitting falls back to
    /// sitting.base.waiting. Only SourcePosture and TargetPosture are set, which leaves Posture and
    /// Activity at their defaults.
    /// </summary>
    private static MotionStateDefinition Transition(
        MotionStateKey key,
        MotionPosture source,
        MotionPosture target,
        string displayName)
        => new(
            key,
            MotionPlaybackRequestKind.Transition,
            displayName,
            KeyToFolderPath(key),
            MotionEventPriority.Transition,
            ResolveWaiting(target),
            TransitionPolicy)
        {
            SourcePosture = source,
            TargetPosture = target
        };

    /// <summary>
    /// Turns each dot into a slash and keeps hyphens, so "standing.spot.brush-off" becomes
    /// "standing/spot/brush-off".
    /// </summary>
    private static string KeyToFolderPath(MotionStateKey key)
        => key.Value.Replace('.', '/');
}
