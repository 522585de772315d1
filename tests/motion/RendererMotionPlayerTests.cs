/*
 * Drives the renderer motion player against a real session: a temporary motion file is written,
 * the wizard owner is activated, and renderer status events are injected as JSON. Each test starts
 * a spot playback and then feeds playing, completed or failed states, fires the manual watchdog,
 * or supersedes the lease. It checks the handle's Started and Completion tasks together with the
 * PlaybackStarted and PlaybackTerminated events the fixture records. A watchdog that elapses only
 * on demand keeps the start timeout deterministic.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;

namespace Taldevan.Tests.Motion;

public sealed class RendererMotionPlayerTests : IAsyncLifetime
{
    private readonly CharacterRendererSession _session = new();
    private readonly ManualWatchdogScheduler _watchdog = new();
    /// <summary>
    /// A fresh name per test instance keeps concurrently running tests from sharing or deleting
    /// each other's file.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "motion-tests-" + Guid.NewGuid().ToString("N") + ".vrma");
    private readonly List<MotionPlaybackReceipt> _started = [];
    private readonly List<MotionPlaybackTerminalResult> _ended = [];
    private RendererMotionPlayer _player = null!;

    public Task InitializeAsync()
    {
        // The bytes are arbitrary: a start with this file is queued, while the missing-file test
        // shows that an absent file is refused.
        File.WriteAllBytes(_file, [1, 2, 3]);
        _session.SetAssetServerBaseUriForTesting(new Uri("http://127.0.0.1:1/"));
        _session.CompleteOwnerActivation(_session.AcquireWizardOwnerForPage().Lease);
        _player = new RendererMotionPlayer(_session, new MotionPlaybackService(_session), _watchdog);
        _player.PlaybackStarted += (_, receipt) => _started.Add(receipt);
        _player.PlaybackTerminated += (_, terminal) => _ended.Add(terminal);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _player.DisposeAsync();
        File.Delete(_file);
    }

    private async Task<MotionPlaybackHandle> StartAsync(string path)
    {
        Assert.True(_session.TryGetCurrentOwnerLease(CharacterRendererTarget.Wizard, out var lease));
        var assignment = new ResolvedMotionAssignment(
            MotionStateKey.StandingSpotAngry,
            MotionPlaybackRequestKind.Spot,
            new MotionAsset("angry", "怒り", path),
            path,
            MotionPlaybackPolicy.DefaultSpot,
            new MotionAssignmentSpec("standing.spot.angry", MotionPlaybackRequestKind.Spot, new MotionAssetRef("character", Path: path)));
        var attempt = await _player.StartAsync(
            lease, new MotionPlaybackSnapshot(assignment, MotionGroundingProfile.Uncalibrated), null, CancellationToken.None);
        // The attempt's message becomes the assertion text, so a failed queue shows why.
        Assert.True(attempt.Queued, attempt.Message);
        return attempt.Handle!;
    }

    /// <summary>
    /// The $$ raw string uses double braces for interpolation, leaving single braces as literal
    /// JSON, and requestId carries the playback id that ties the event to this playback.
    /// </summary>
    private void RendererReports(MotionPlaybackHandle handle, string state, string failureReason = "") =>
        _session.HandleRendererEventForTesting(
            CharacterRendererTarget.Wizard,
            $$"""{"type":"motionPlaybackState","requestId":"{{handle.PlaybackId}}","state":"{{state}}","failureReason":"{{failureReason}}"}""");

    [Fact]
    public async Task PlaybackStartsOnPlayingAndEndsOnCompleted()
    {
        var handle = await StartAsync(_file);

        RendererReports(handle, "playing");
        Assert.True(_player.IsCurrent(handle));
        // The start completes once the renderer reports playing, and exactly one receipt carrying
        // the handle's ticket is raised.
        Assert.Equal(MotionStartStatus.Started, (await handle.Started).Status);
        Assert.Equal(handle.Ticket, Assert.Single(_started).Ticket);

        RendererReports(handle, "completed");
        var terminal = await handle.Completion;
        Assert.Equal(MotionPlaybackTerminalStatus.Completed, terminal.Status);
        Assert.Same(terminal, Assert.Single(_ended));
        Assert.False(_player.IsCurrent(handle));
    }

    [Fact]
    public async Task FailureBeforePlaying_FailsTheStartWithTheRendererReason()
    {
        var handle = await StartAsync(_file);

        RendererReports(handle, "failed", "assetFailed");
        // The later completed report is expected to change nothing: the single terminal result
        // stays Failed, and no start is ever raised.
        RendererReports(handle, "completed");

        var start = await handle.Started;
        Assert.Equal(MotionStartStatus.Failed, start.Status);
        // The renderer reason assetFailed is mapped to the AssetUnavailable category.
        Assert.Equal(MotionPlaybackFailureCategory.AssetUnavailable, start.FailureCategory);
        Assert.Equal(MotionPlaybackTerminalStatus.Failed, Assert.Single(_ended).Status);
        Assert.Empty(_started);
    }

    [Fact]
    public async Task StartWatchdog_EndsAPlaybackThatNeverStarts()
    {
        var handle = await StartAsync(_file);

        // Completes every pending delay at once, standing in for the start timeout running out
        // before any playing report.
        _watchdog.Elapse();

        Assert.Equal(MotionStartStatus.TimedOut, (await handle.Started).Status);
        Assert.Equal(MotionPlaybackFailureCategory.StartTimedOut, (await handle.Completion).FailureCategory);
        Assert.False(_player.IsCurrent(handle));
    }

    [Fact]
    public async Task MotionSourceChange_SupersedesThePlaybacksOfTheLease()
    {
        var handle = await StartAsync(_file);
        RendererReports(handle, "playing");

        // Superseding after playing produces a Superseded terminal result, and the completed
        // report that follows adds no second one.
        _player.SupersedeForMotionSourceChange(handle.OwnerLease);
        RendererReports(handle, "completed");

        var terminal = Assert.Single(_ended);
        Assert.Equal(MotionPlaybackFailureCategory.Superseded, terminal.FailureCategory);
        Assert.False(_player.IsCurrent(handle));
    }

    [Fact]
    public async Task MissingFile_IsRejectedAsUnavailableAsset()
    {
        Assert.True(_session.TryGetCurrentOwnerLease(CharacterRendererTarget.Wizard, out var lease));
        var missing = _file + ".gone.vrma";
        var assignment = new ResolvedMotionAssignment(
            MotionStateKey.StandingSpotAngry, MotionPlaybackRequestKind.Spot, new MotionAsset("angry", "怒り", missing),
            missing, MotionPlaybackPolicy.DefaultSpot,
            new MotionAssignmentSpec("standing.spot.angry", MotionPlaybackRequestKind.Spot, new MotionAssetRef("character", Path: missing)));

        var attempt = await _player.StartAsync(
            lease, new MotionPlaybackSnapshot(assignment, MotionGroundingProfile.Uncalibrated), null, CancellationToken.None);

        // A missing file is rejected up front with the Unavailable status, and no handle is
        // returned.
        Assert.Equal(MotionPlaybackStartAttemptStatus.Unavailable, attempt.Status);
        Assert.Equal(MotionPlaybackFailureCategory.AssetUnavailable, attempt.FailureCategory);
        Assert.Null(attempt.Handle);
    }

    private sealed class ManualWatchdogScheduler : IMotionWatchdogScheduler
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside Elapse,
        /// and once the task is set, every later DelayAsync completes immediately.
        /// </summary>
        private readonly TaskCompletionSource _elapsed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
            _elapsed.Task.WaitAsync(cancellationToken);

        public void Elapse() => _elapsed.TrySetResult();
    }
}
