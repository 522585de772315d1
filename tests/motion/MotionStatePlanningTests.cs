/*
 * Checks three things: how posture changes become a sequence of motion states, how base and drag
 * states are found in the static state catalog, and how free-text cues map to spot states of a
 * posture.
 */
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;

namespace Taldevan.Tests.Motion;

public sealed class MotionStatePlanningTests
{
    [Fact]
    public void Planner_GoesThroughTheTransitionOnlyWhenPostureChanges()
    {
        var planner = new PostureMotionPlanner();

        // Going from Standing to Sitting yields the transition followed by the sitting base for
        // the requested activity, while staying seated yields only the base state.
        var change = planner.Plan(MotionPosture.Standing, MotionPosture.Sitting, MotionActivity.Speaking);
        var stay = planner.Plan(MotionPosture.Sitting, MotionPosture.Sitting, MotionActivity.Working);

        Assert.Equal(
            [MotionStateKey.TransitionToSitting, MotionStateKey.SittingBaseSpeaking],
            change.Select(definition => definition.Key));
        Assert.Equal(MotionPlaybackRequestKind.Transition, change[0].Kind);
        Assert.Equal(MotionPosture.Sitting, change[0].TargetPosture);
        Assert.Equal([MotionStateKey.SittingBaseWorking], stay.Select(definition => definition.Key));
    }

    [Fact]
    public void Planner_RejectsAnUnspecifiedPosture()
    {
        var error = Assert.Throws<ArgumentOutOfRangeException>(() =>
            new PostureMotionPlanner().Plan(MotionPosture.Unspecified, MotionPosture.Standing, MotionActivity.Waiting));

        // The error names the source posture argument, so an Unspecified source is rejected before
        // any planning.
        Assert.Equal("sourcePosture", error.ParamName);
    }

    [Fact]
    public void Catalog_BaseStatesFallBackToTheWaitingStateOfTheirPosture()
    {
        var speaking = MotionStateCatalog.Get(MotionStateCatalog.ResolveBase(MotionPosture.Sitting, MotionActivity.Speaking));
        var waiting = MotionStateCatalog.Get(MotionStateCatalog.ResolveBase(MotionPosture.Sitting, MotionActivity.Waiting));

        Assert.Equal(MotionPlaybackRequestKind.BaseState, speaking.Kind);
        // Both assertions hold only if Base and BaseState compare equal.
        Assert.Equal(MotionPlaybackRequestKind.Base, speaking.Kind);
        // A non-waiting base state falls back to the waiting state of the same posture, and the
        // waiting state has no further fallback.
        Assert.Equal(MotionStateKey.SittingBaseWaiting, speaking.FallbackKey);
        Assert.Null(waiting.FallbackKey);
        Assert.Equal(MotionActivity.Waiting, waiting.Activity);
    }

    [Fact]
    public void Catalog_DragOutranksEveryOtherState()
    {
        var drag = MotionStateCatalog.Get(MotionStateCatalog.ResolveDrag(MotionPosture.Standing));
        var others = MotionStateCatalog.All.Where(definition => definition.Key != drag.Key);

        Assert.Equal(MotionPlaybackRequestKind.Temporary, drag.Kind);
        // The check uses <=, so other states may tie with drag but none may exceed it.
        Assert.All(others, definition => Assert.True(definition.Priority <= drag.Priority));
    }

    [Theory]
    [InlineData(" Brush-Off ", MotionPosture.Sitting, "sitting.spot.brush-off")]
    [InlineData("angry", MotionPosture.Standing, "standing.spot.angry")]
    public void CueResolver_MatchesASpotStateOfThePosture(string cue, MotionPosture posture, string expected)
    {
        // The cue is trimmed and lowercased before matching, so " Brush-Off " finds
        // sitting.spot.brush-off.
        var resolution = new MotionCueResolver().Resolve(cue, posture);

        Assert.True(resolution.IsResolved);
        Assert.Equal(expected, resolution.Definition!.Key.Value);
    }

    [Fact]
    public void CueResolver_LeavesUnknownCuesAndPosturesUnresolved()
    {
        var resolver = new MotionCueResolver();

        // "drag" names no spot state, an Unspecified posture has no spot states, and a blank cue
        // matches nothing.
        Assert.False(resolver.Resolve("drag", MotionPosture.Standing).IsResolved);
        Assert.False(resolver.Resolve("angry", MotionPosture.Unspecified).IsResolved);
        Assert.False(resolver.Resolve("  ", MotionPosture.Standing).IsResolved);
    }
}
