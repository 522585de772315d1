/*
 * Decides whether a native desktop landing presentation matched its request. It runs a fixed
 * series of checks over the request, the reported presentation event, the logical window geometry
 * and the observed visible frame, and returns the first failure it finds. Only when all of them
 * pass does it compute the actual contact point and compare that point's Y with the surface Y. A
 * gap of more than one physical pixel yields ContactMismatch, which is the only result marked for
 * retry. Failed results carry a default contact point and a zero delta.
 */
using Avalonia;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// ActualContactPoint and ContactDeltaPhysical are filled only when the contact was computed, so
/// only for the None and ContactMismatch results; every other failure leaves them at default and
/// zero.
/// </summary>
internal readonly record struct NativeWindowLandingPresentationEvaluation(
    NativeWindowLandingPresentationEvaluationFailure Failure,
    PixelPoint ActualContactPoint,
    long ContactDeltaPhysical)
{
    internal bool IsAccepted => Failure == NativeWindowLandingPresentationEvaluationFailure.None;

    /// <summary>
    /// Stale revisions, identity mismatches and invalid input are treated as final; only a computed
    /// contact that missed the surface is worth trying again.
    /// </summary>
    internal bool ShouldRetry => Failure == NativeWindowLandingPresentationEvaluationFailure.ContactMismatch;
}

internal static class NativeWindowLandingPresentationReceiptEvaluator
{
    /// <summary>
    /// Matched ordinally against presentation.Target, so "Desktop" or "DESKTOP" fails as
    /// PresentationTargetMismatch.
    /// </summary>
    private const string DesktopTarget = "desktop";

    internal static NativeWindowLandingPresentationEvaluation Evaluate(
        NativeWindowLandingPresentationRequest request,
        MotionWindowPresentationEvent presentation,
        DockingWindowGeometrySnapshot logicalWindow,
        NativeWindowPresentationFrameSnapshot frame,
        long requestWindowInstanceGeneration,
        long currentWindowInstanceGeneration,
        long observationRevisionHighWater,
        bool isDragActive)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(presentation);

        // Validate failures are turned into an InvalidInput result instead of escaping; catching
        // ArgumentException also covers the ArgumentOutOfRangeException that the frame snapshot
        // throws.
        try
        {
            request.Validate();
            logicalWindow.Validate();
            frame.Validate();
        }
        catch (ArgumentException)
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.InvalidInput);
        }

        // Generations must be positive, but the observation high water may be zero: frame
        // validation already requires ObservationRevision > 0, so a zero high water accepts any
        // valid observation.
        if (requestWindowInstanceGeneration <= 0 ||
            currentWindowInstanceGeneration <= 0 ||
            observationRevisionHighWater < 0)
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.InvalidInput);
        }

        if (request.Target != Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget.Desktop)
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.TargetMismatch);
        }

        if (isDragActive)
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.DragActive);
        }

        if (!string.Equals(presentation.Target, DesktopTarget, StringComparison.Ordinal))
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.PresentationTargetMismatch);
        }

        if (!presentation.Active)
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.PresentationInactive);
        }

        if (!string.Equals(presentation.PlaybackId, request.PlaybackId, StringComparison.Ordinal))
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.PlaybackMismatch);
        }

        // The revision must be strictly newer. With a high water of 5, revision 5 is stale and
        // revision 6 passes.
        if (presentation.PresentationRevision <= request.PresentationRevisionHighWater)
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.PresentationRevisionStale);
        }

        if (logicalWindow.WindowPoseRevision != request.WindowPoseRevision)
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.WindowPoseRevisionMismatch);
        }

        if (!string.Equals(
                logicalWindow.ScreenIdentity,
                request.Surface.ScreenIdentity,
                StringComparison.Ordinal))
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.LogicalScreenMismatch);
        }

        if (!string.Equals(frame.ScreenIdentity, request.Surface.ScreenIdentity, StringComparison.Ordinal))
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.VisibleScreenMismatch);
        }

        // This is exact double equality, so a frame at 1.25 and a logical window at 1.2500001
        // count as different scaling.
        if (!frame.Scaling.Equals(logicalWindow.Scaling))
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.ScalingMismatch);
        }

        // The frame must come from the generation the request was made for and also from the
        // current one, so a window recreated after the request fails here.
        if (frame.WindowInstanceGeneration != requestWindowInstanceGeneration ||
            frame.WindowInstanceGeneration != currentWindowInstanceGeneration)
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.WindowGenerationMismatch);
        }

        if (frame.ObservationRevision <= observationRevisionHighWater)
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.ObservationRevisionStale);
        }

        if (!TryCalculateActualContactPoint(
                request,
                presentation,
                frame.VisibleFramePhysical,
                out var actual))
        {
            return Failed(NativeWindowLandingPresentationEvaluationFailure.ContactCalculationFailed);
        }

        // The long cast keeps the subtraction from overflowing int. With a surface Y of 800, an
        // actual Y of 801 gives a delta of 1 and is accepted, while 802 gives 2 and is a mismatch.
        var delta = Math.Abs((long)actual.Y - request.Surface.YPhysical);
        return delta > 1
            ? new NativeWindowLandingPresentationEvaluation(
                NativeWindowLandingPresentationEvaluationFailure.ContactMismatch,
                actual,
                delta)
            : new NativeWindowLandingPresentationEvaluation(
                NativeWindowLandingPresentationEvaluationFailure.None,
                actual,
                delta);
    }

    /// <summary>
    /// Y comes from the motion calibration of the presentation against the visible frame. X is the
    /// midpoint of the horizontal overlap between the visible frame and the surface's physical X
    /// span.
    /// </summary>
    internal static bool TryCalculateActualContactPoint(
        NativeWindowLandingPresentationRequest request,
        MotionWindowPresentationEvent presentation,
        PixelRect visibleFramePhysical,
        out PixelPoint contactPoint)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(presentation);
        contactPoint = default;

        // A degenerate frame is rejected before the calibration runs, and a calibration failure
        // also ends the attempt with a default point.
        if (visibleFramePhysical.Width <= 0 ||
            visibleFramePhysical.Height <= 0 ||
            !MotionCalibratedNativeWindowPresentation.TryCalculateActualContactY(
                presentation,
                visibleFramePhysical.Position,
                visibleFramePhysical.Size,
                out var actualY))
        {
            return false;
        }

        // Computing in long lets X + Width pass int.MaxValue without wrapping.
        var visibleLeft = (long)visibleFramePhysical.X;
        var visibleRight = (long)visibleFramePhysical.X + visibleFramePhysical.Width;
        var intersectionLeft = Math.Max(visibleLeft, request.Surface.XStartPhysical);
        var intersectionRight = Math.Min(visibleRight, request.Surface.XEndPhysical);
        // Spans that only touch (left == right) are still accepted and give that shared edge as X.
        if (intersectionLeft > intersectionRight)
        {
            return false;
        }

        // Visible 100..500 against surface 300..900 gives an overlap of 300..500 and X = 400. The
        // integer division truncates, so 300..501 also gives 400.
        var actualX = intersectionLeft + ((intersectionRight - intersectionLeft) / 2);
        // Checked before narrowing to int for PixelPoint.
        if (actualX is < int.MinValue or > int.MaxValue)
        {
            return false;
        }

        contactPoint = new PixelPoint((int)actualX, actualY);
        return true;
    }

    /// <summary>
    /// Every early exit goes through here, which keeps the point at default and the delta at 0.
    /// </summary>
    private static NativeWindowLandingPresentationEvaluation Failed(
        NativeWindowLandingPresentationEvaluationFailure failure)
    {
        return new NativeWindowLandingPresentationEvaluation(failure, default, 0);
    }
}
