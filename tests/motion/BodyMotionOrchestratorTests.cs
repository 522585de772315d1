/*
 * Exercises the body-motion orchestrator against a real renderer session whose preview owner is
 * activated in setup. Playback goes through a controller over an asset catalog that holds no
 * motions. The tests cover the per-target stable-convergence slot (begin, abort and failed
 * completion) and the refusal of a motion-source activation that carries a recovery when none is
 * pending. They also cover two static mappings: one from playback failures to a base-motion
 * disposition, and one to a preview recovery kind. Each test reads the committed grounding
 * generation fresh, so keys are begun against the generation the orchestrator currently holds.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Tests.Motion;

public sealed class BodyMotionOrchestratorTests : IAsyncLifetime
{
    private const CharacterRendererTarget Preview = CharacterRendererTarget.Preview;
    private readonly CharacterRendererSession _session = new();
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test; DisposeAsync runs after it.
    /// </summary>
    private BodyMotionOrchestrator _orchestrator = null!;

    public Task InitializeAsync()
    {
        // The preview owner lease must be active before the orchestrator is built, and the
        // recovery test later fetches this same lease through TryGetCurrentOwnerLease.
        _session.CompleteOwnerActivation(_session.AcquirePreviewOwnerForPage().Lease);
        var playback = new MotionPlaybackController(
            new MotionPlaybackService(_session),
            new MotionAssetCatalog(Path.Combine(Path.GetTempPath(), "motion-tests-empty")));
        _orchestrator = new BodyMotionOrchestrator(_session, playback);
        _orchestrator.ResetTarget(Preview);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _orchestrator.DisposeAsync();

    /// <summary>
    /// Read on every use rather than cached, so Begin targets whatever generation the orchestrator
    /// has committed at that moment.
    /// </summary>
    private long Generation => _orchestrator.GetCommittedGroundingSnapshot(Preview).TargetGeneration;

    private StableConvergenceKey? Begin(long generation) =>
        _orchestrator.BeginStableConvergence(Preview, generation, SettleOrigin.ExternalProgrammaticMove);

    [Fact]
    public void StableConvergence_IsExclusivePerTargetUntilAborted()
    {
        var key = Begin(Generation);

        Assert.NotNull(key);
        Assert.Null(Begin(Generation));
        // Aborting returns true only while the key is live, and a second abort of the same key
        // returns false. A fresh Begin then yields a key different from the aborted one.
        Assert.True(_orchestrator.AbortStableConvergence(Preview, key.Value, StableConvergenceAbortReason.Superseded));
        Assert.False(_orchestrator.AbortStableConvergence(Preview, key.Value, StableConvergenceAbortReason.Superseded));
        Assert.NotEqual(key, Begin(Generation));
    }

    [Fact]
    public void StableConvergence_RefusesAnOlderGenerationAndInternalOrigins()
    {
        // A generation other than the committed one is refused by returning null, while an
        // internal origin or a negative generation throws instead.
        Assert.Null(Begin(Generation + 1));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            _orchestrator.BeginStableConvergence(Preview, Generation, SettleOrigin.InternalClamp));
        Assert.Throws<ArgumentOutOfRangeException>(() => Begin(-1));
    }

    [Fact]
    public void StableConvergence_AbortsWhenNoBaseMotionCanBeResolved()
    {
        var aborted = new List<StableConvergenceAbortReason>();
        ((IStableConvergenceMotionPort)_orchestrator).StableConvergenceAborted += (_, _, _, reason) => aborted.Add(reason);
        var key = Begin(Generation)!.Value;

        // With nothing to play, completion returns false and raises the abort event exactly once
        // with Failed. It also releases the slot, so a new Begin succeeds.
        Assert.False(_orchestrator.CompleteStableConvergence(Preview, key, new StableStandingPlan()));
        Assert.Equal([StableConvergenceAbortReason.Failed], aborted);
        Assert.NotNull(Begin(Generation));
    }

    [Fact]
    public void ARejectedRecoveryActivation_LeavesTheNextModelRecoveryFree()
    {
        _session.TryGetCurrentOwnerLease(Preview, out var lease);
        var endpoint = _session.GetEndpointLifecycleForTesting(Preview).Generation;
        var recovery = new RendererModelRecoveryActivation(new(Guid.NewGuid()), lease.Generation, endpoint,
            RendererModelRecoveryCause.ModelLoad, RendererModelRecoveryCommitMode.PreserveResidentSnapshot);

        // The target is active with no model recovery pending, so the activation is refused.
        Assert.Throws<InvalidOperationException>(() => _orchestrator.BeginMotionSourceActivation(
            Preview, new(Guid.NewGuid()), RendererMotionSourceActivationKind.ResidentModelContext, lease, recovery));

        // No exception here means the refused activation left no pending state that would block a
        // later model recovery on the same lease and endpoint generation.
        Assert.Null(Record.Exception(() => _orchestrator.BeginModelRecovery(new RendererModelRecoveryRequest(
            new(Guid.NewGuid()), Preview, lease.Generation, endpoint, RendererModelRecoveryCause.ModelLoad))));
    }

    [Theory]
    [InlineData(MotionPlaybackFailureCategory.AssetUnavailable, null, BaseMotionFailureDisposition.AdvanceCandidate)]
    [InlineData(MotionPlaybackFailureCategory.StartTimedOut, null, BaseMotionFailureDisposition.AdvanceCandidate)]
    [InlineData(MotionPlaybackFailureCategory.None, MotionPlaybackFailureReason.AssetFailed, BaseMotionFailureDisposition.AdvanceCandidate)]
    [InlineData(MotionPlaybackFailureCategory.None, null, BaseMotionFailureDisposition.Stop)]
    [InlineData(MotionPlaybackFailureCategory.Canceled, null, BaseMotionFailureDisposition.Cleanup)]
    [InlineData(MotionPlaybackFailureCategory.Superseded, MotionPlaybackFailureReason.AssetFailed, BaseMotionFailureDisposition.AwaitReissue)]
    [InlineData(MotionPlaybackFailureCategory.InvalidPayload, null, BaseMotionFailureDisposition.Stop)]
    internal void BaseFailure_AdvancesOnlyOnMissingAssetsAndTimeouts(
        MotionPlaybackFailureCategory category,
        MotionPlaybackFailureReason? reason,
        BaseMotionFailureDisposition expected)
    {
        // The rows show that the category decides first: Superseded with an AssetFailed reason
        // still gives AwaitReissue, and the reason only turns None into AdvanceCandidate.
        Assert.Equal(expected, BodyMotionOrchestrator.ResolveBaseMotionFailureDisposition(category, reason));
    }

    [Theory]
    [InlineData(MotionPlaybackFailureCategory.ModelUnavailable, PreviewBaseMotionRecoveryKind.ReloadModelContext)]
    [InlineData(MotionPlaybackFailureCategory.InvalidAsset, PreviewBaseMotionRecoveryKind.NotRetryable)]
    [InlineData(MotionPlaybackFailureCategory.StartTimedOut, PreviewBaseMotionRecoveryKind.RetryBase)]
    public void PreviewFailure_ChoosesItsRecovery(
        MotionPlaybackFailureCategory category,
        PreviewBaseMotionRecoveryKind expected)
    {
        Assert.Equal(expected, BodyMotionOrchestrator.ResolvePreviewBaseMotionRecoveryKind(category));
    }
}
