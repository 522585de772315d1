/*
 * Declares three private enums for the partial BodyMotionOrchestrator: one gives the phase of an
 * active playback, one gives its role, and one gives the step a posture successor has reached,
 * from reserving its base through to committed or aborted.
 */
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator : IDisposable, IAsyncDisposable, IDragCompletionMotionPort, IStableConvergenceMotionPort, INativeWindowLandingPresentationMotionPort, IGroundingOperationCorrelationSource
{
    /// <summary>
    /// Each member has an explicit value, so its integer stays fixed even if members are reordered
    /// or new ones are inserted.
    /// </summary>
    private enum ActivePlaybackPhase
    {
        PendingPlaying = 0,
        PresentationPending = 1,
        Playing = 2
    }

    private enum ActivePlaybackRole
    {
        OrdinaryBase = 0,
        NonBase = 1,
        SuccessorTransition = 2,
        SuccessorBase = 3
    }

    private enum PostureSuccessorPhase
    {
        ReservingBase = 0,
        TransitionLoading = 1,
        TransitionPlaying = 2,
        TransitionWatchdogFallback = 3,
        BaseIssuing = 4,
        BaseLoading = 5,
        PresentationPending = 6,
        FallbackResolving = 7,
        Committed = 8,
        Aborted = 9
    }
}
