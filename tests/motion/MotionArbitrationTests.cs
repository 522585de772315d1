/*
 * Checks the rules that decide whether a motion request may start, given the current activity, any
 * pending drag, transition or request, and the motion already playing. It also checks how playback
 * policies and stored overrides are resolved. Evaluate returns the specific rejection reason,
 * while IsAllowed is used where only pass or fail matters.
 */
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;

namespace Taldevan.Tests.Motion;

public sealed class MotionArbitrationTests
{
    private readonly MotionArbitrationPolicy _policy = new();

    private static MotionArbitrationRequest Request(MotionArbitrationIntent intent, MotionEventPriority priority) =>
        new(intent, priority);

    [Fact]
    public void WhileSpeaking_OnlyDragTransitionAndWorkingResultPass()
    {
        // Speaking rejects an Angry request with its own reason but lets WorkingResult and Drag
        // through.
        var speaking = new MotionArbitrationState(MotionActivity.Speaking);

        Assert.Equal(
            MotionArbitrationDecision.RejectedDuringSpeaking,
            _policy.Evaluate(speaking, Request(MotionArbitrationIntent.Angry, MotionEventPriority.Angry)));
        Assert.True(_policy.IsAllowed(speaking, Request(MotionArbitrationIntent.WorkingResult, MotionEventPriority.WorkingResult)));
        Assert.True(_policy.IsAllowed(speaking, Request(MotionArbitrationIntent.Drag, MotionEventPriority.Drag)));
    }

    [Fact]
    public void PendingDragAndTransition_BlockLowerPrioritiesOnly()
    {
        var pendingDrag = new MotionArbitrationState(MotionActivity.Waiting, HasPendingDrag: true);
        var pendingTransition = new MotionArbitrationState(MotionActivity.Waiting, HasPendingTransition: true);

        // A pending drag rejects a Transition yet admits another Drag, and a pending transition
        // rejects WorkingResult yet admits a Transition, so only lower priorities are blocked.
        Assert.Equal(
            MotionArbitrationDecision.RejectedByPendingDrag,
            _policy.Evaluate(pendingDrag, Request(MotionArbitrationIntent.Transition, MotionEventPriority.Transition)));
        Assert.True(_policy.IsAllowed(pendingDrag, Request(MotionArbitrationIntent.Drag, MotionEventPriority.Drag)));
        Assert.Equal(
            MotionArbitrationDecision.RejectedByPendingTransition,
            _policy.Evaluate(pendingTransition, Request(MotionArbitrationIntent.WorkingResult, MotionEventPriority.WorkingResult)));
        Assert.True(_policy.IsAllowed(pendingTransition, Request(MotionArbitrationIntent.Transition, MotionEventPriority.Transition)));
    }

    [Fact]
    public void PendingRequestAndCurrentPlayback_WinTies()
    {
        var click = Request(MotionArbitrationIntent.ClickReaction, MotionEventPriority.ClickReaction);
        var pending = new MotionArbitrationState(MotionActivity.Waiting, PendingRequest: click);
        var playing = new MotionArbitrationState(
            MotionActivity.Waiting,
            CurrentPlayback: new MotionArbitrationPlayback(MotionPlaybackRequestKind.Spot, MotionEventPriority.ClickReaction));

        // At equal ClickReaction priority, both the pending request and the current Spot playback
        // win. An Angry request is expected to outrank the playing click.
        Assert.Equal(MotionArbitrationDecision.RejectedByPendingRequest, _policy.Evaluate(pending, click));
        Assert.Equal(MotionArbitrationDecision.RejectedByCurrentPlayback, _policy.Evaluate(playing, click));
        Assert.True(_policy.IsAllowed(playing, Request(MotionArbitrationIntent.Angry, MotionEventPriority.Angry)));
    }

    [Fact]
    public void PlaybackOfUnknownKind_NeverBlocks()
    {
        var state = new MotionArbitrationState(
            MotionActivity.Waiting,
            CurrentPlayback: new MotionArbitrationPlayback(MotionPlaybackRequestKind.Unknown, MotionEventPriority.Drag));

        // Even at Drag priority, a playback of Unknown kind does not block a SpecialWaiting
        // request.
        Assert.True(_policy.IsAllowed(state, Request(MotionArbitrationIntent.SpecialWaiting, MotionEventPriority.SpecialWaiting)));
    }

    [Fact]
    public void PolicyResolver_StartsSpotFromSpotDefaultsAndClampsOverrides()
    {
        var resolver = new MotionPolicyResolver();

        var spot = resolver.Resolve(
            MotionPlaybackRequestKind.Spot,
            new MotionPlaybackPolicyOverride(Speed: 3f, FadeSeconds: 9f),
            new MotionPlaybackPolicyOverride(Speed: 0f, Loop: true));
        var baseState = resolver.Resolve(MotionPlaybackRequestKind.Base);

        // Traced through the expected result: Speed 3 and then 0 ends at 0, which is raised to the
        // 0.01 floor. FadeSeconds 9 is capped at 5, and Loop comes from the second override. A
        // Base request with no overrides gets the default base-state segment.
        Assert.Equal(new MotionPlaybackPolicy(Loop: true, Speed: 0.01f, FadeSeconds: 5f), spot);
        Assert.Equal(MotionPlaybackPolicy.DefaultBaseStateSegment, baseState);
    }

    [Fact]
    public void OverrideNormalizer_KeepsTheGroundingOffsetForBaseStatesOnly()
    {
        var warnings = new List<string>();
        var policy = new MotionPlaybackPolicyOverride(GroundingOffsetMeters: 0.25);

        var kept = MotionPlaybackPolicyOverrideNormalizer.NormalizeForStorage(policy, MotionPlaybackRequestKind.Base, warnings.Add);
        var dropped = MotionPlaybackPolicyOverrideNormalizer.NormalizeForStorage(policy, MotionPlaybackRequestKind.Spot, warnings.Add);

        // The 0.25 offset survives for Base. For Spot the whole override is dropped to null, and
        // exactly one warning is reported through the callback.
        Assert.Equal(0.25, kept!.GroundingOffsetMeters);
        Assert.Null(dropped);
        Assert.Single(warnings);
    }
}
