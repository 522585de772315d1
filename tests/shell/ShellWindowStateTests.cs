/*
 * Unit checks for small shell state holders: the control dock's visibility rules, the close-flow
 * gate that admits one flow at a time, the shutdown gate's timeout and error passing, when a chat
 * window request activates the window, the correlated gate that serialises chat visibility changes
 * and drops stale ones, and the push-to-talk waveform. Each test builds its own instance and
 * drives it directly, with no window or UI thread.
 */
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Shell.Views;

namespace Taldevan.Tests.Shell;

public sealed class ShellWindowStateTests
{
    [Fact]
    public void ControlDock_StaysShownWhenDismissed_UntilARecoverySurfaceCanBringItBack()
    {
        // With no session, the dock is hidden.
        var state = new CharacterControlSurfaceState();
        Assert.False(state.ShouldShowDock);

        state.BeginSession();
        // Dismissing alone does not hide the dock while no recovery surface exists.
        state.DismissDock();
        Assert.True(state.ShouldShowDock);

        // Once a recovery surface exists, the earlier dismissal takes effect.
        state.SetRecoverySurfaceAvailable(true);
        Assert.False(state.ShouldShowDock);

        state.RestoreDock();
        Assert.True(state.ShouldShowDock);

        // Ending the session hides the dock whatever else has been set.
        state.EndSession();
        Assert.False(state.IsSessionActive);
        Assert.False(state.ShouldShowDock);
    }

    [Fact]
    public void CloseFlow_RunsOnceAtATime_AndOpensAgainAfterReset()
    {
        var gate = new ApplicationCloseFlowGate();

        // Only the first TryBegin succeeds until Reset is called.
        Assert.True(gate.TryBegin());
        Assert.False(gate.TryBegin());
        gate.Reset();
        Assert.True(gate.TryBegin());
    }

    [Fact]
    public async Task ShutdownGate_StopsWaitingAfterItsTimeout()
    {
        // A 50 ms timeout set against a task that never completes.
        var gate = new ApplicationShutdownGate(TimeSpan.FromMilliseconds(50));
        var never = new TaskCompletionSource();

        var run = gate.RunAsync(() => never.Task);

        // The run finishes before the 5-second guard while the inner task is still pending, so the
        // gate stopped waiting on its own.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(5))));
        Assert.False(never.Task.IsCompleted);
    }

    [Fact]
    public async Task ShutdownGate_PassesOnAFailureThatCameInTime()
    {
        var gate = new ApplicationShutdownGate(TimeSpan.FromSeconds(5));

        // A failure that arrives within the timeout is rethrown with its own type.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => gate.RunAsync(() => Task.FromException(new InvalidOperationException())));
    }

    [Theory]
    [InlineData(CharacterControlInvocationOrigin.Default, true)]
    [InlineData(CharacterControlInvocationOrigin.RecoverySurface, false)]
    public void ChatWindow_IsActivatedUnlessOpenedFromTheRecoverySurface(
        CharacterControlInvocationOrigin origin,
        bool activates)
    {
        // The first argument is the visible flag; only the recovery-surface origin shows the
        // window without activating it.
        var request = ChatWindowPresentationRequest.FromOrigin(true, origin);

        Assert.True(request.Visible);
        Assert.Equal(activates, request.ActivateWindow);
    }

    [Fact]
    public async Task ChatVisibilityGate_RunsOneAtATime_AndSkipsActionsNoLongerCurrent()
    {
        using var gate = new CorrelatedAsyncActionGate();
        var release = new TaskCompletionSource();
        var order = new List<string>();

        // The first action holds the gate until release is set, and the next two queue behind it.
        var first = gate.TryApplyAsync(() => true, async () => { order.Add("first"); await release.Task; }, CancellationToken.None);
        // Its condition returns false, so its action never runs and its task completes with false.
        var stale = gate.TryApplyAsync(() => false, () => { order.Add("stale"); return Task.CompletedTask; }, CancellationToken.None);
        var second = gate.TryApplyAsync(() => true, () => { order.Add("second"); return Task.CompletedTask; }, CancellationToken.None);

        // While the first action holds the gate, nothing else has run.
        Assert.Equal(["first"], order);
        release.SetResult();
        // After the release, the stale entry is skipped and the second action runs.
        Assert.True(await first);
        Assert.False(await stale);
        Assert.True(await second);
        Assert.Equal(["first", "second"], order);
    }

    [Fact]
    public void PushToTalkWaveform_ShiftsLeft_ClampsLevels_AndResets()
    {
        var indicator = new PushToTalkIndicatorViewModel();

        // Both 1 and 7 end at the maximum height and NaN ends at the minimum. The newest sample
        // becomes the last bar, so the last three bars read maximum, maximum, minimum.
        indicator.Sample(1);
        indicator.Sample(7);
        indicator.Sample(double.NaN);

        var heights = indicator.WaveformBars.Select(bar => bar.Height).TakeLast(3).ToArray();
        Assert.Equal(
            [PushToTalkIndicatorViewModel.MaximumBarHeight, PushToTalkIndicatorViewModel.MaximumBarHeight, PushToTalkIndicatorViewModel.MinimumBarHeight],
            heights);

        // Reset sets every bar back to the minimum, not only the sampled ones.
        indicator.Reset();
        Assert.All(indicator.WaveformBars, bar => Assert.Equal(PushToTalkIndicatorViewModel.MinimumBarHeight, bar.Height));
    }
}

