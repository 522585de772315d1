/*
 * Plans how to show a render surface that may extend past its owner's screen area. The host window
 * is clamped inside the owner bounds, and the content is shifted within it so the character's
 * contact row still lands on the target floor Y. The input checks run first. All arithmetic after
 * them is checked, and any overflow becomes a failure code instead of an exception.
 */
using Avalonia;
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
/// <summary>
/// DesiredPresentationFrame is the unclamped frame. CanonicalHostFrame is the same-size frame moved
/// inside the owner, and ContentOffset is the desired position relative to that host.
/// VisibleContentRect is the part of the desired frame inside the owner, relative to the frame.
/// </summary>
internal readonly record struct MotionCalibratedWindowClipPlanResult(
    PixelRect DesiredPresentationFrame,
    PixelRect CanonicalHostFrame,
    PixelPoint ContentOffset,
    PixelRect VisibleContentRect);
internal static class MotionCalibratedWindowClipPlan {
    /// <summary>
    /// On failure, result is default and failure names the first check that did not pass. On
    /// success, failure is None.
    /// </summary>
    public static bool TryCreate(
        PixelRect desiredPresentationFrame,
        PixelRect ownerScreenBounds,
        int targetFloorYPhysical,
        int contactFromFramePhysical,
        out MotionCalibratedWindowClipPlanResult result,
        out MotionCalibratedWindowClipPlanFailure failure) {
        result = default;
        if (desiredPresentationFrame.Width <= 0 || desiredPresentationFrame.Height <= 0) {
            failure = MotionCalibratedWindowClipPlanFailure.InvalidDesiredPresentationFrame;
            return false;
        }
        if (ownerScreenBounds.Width <= 0 || ownerScreenBounds.Height <= 0) {
            failure = MotionCalibratedWindowClipPlanFailure.InvalidOwnerScreenBounds;
            return false;
        }
        // The host keeps the desired size, so it only fits if neither dimension is larger. This
        // also keeps each clamp's maximum at or above its minimum.
        if (desiredPresentationFrame.Width > ownerScreenBounds.Width
            || desiredPresentationFrame.Height > ownerScreenBounds.Height) {
            failure = MotionCalibratedWindowClipPlanFailure.RenderSurfaceLargerThanOwner;
            return false;
        }
        if (contactFromFramePhysical < 0 || contactFromFramePhysical > desiredPresentationFrame.Height) {
            failure = MotionCalibratedWindowClipPlanFailure.ContactOutsideRenderSurface;
            return false;
        }
        try {
            var desiredRight = checked(desiredPresentationFrame.X + desiredPresentationFrame.Width);
            var desiredBottom = checked(desiredPresentationFrame.Y + desiredPresentationFrame.Height);
            var ownerRight = checked(ownerScreenBounds.X + ownerScreenBounds.Width);
            var ownerBottom = checked(ownerScreenBounds.Y + ownerScreenBounds.Height);
            if (targetFloorYPhysical < ownerScreenBounds.Y || targetFloorYPhysical > ownerBottom) {
                failure = MotionCalibratedWindowClipPlanFailure.ContactOutsideOwner;
                return false;
            }
            // The contact row must already lie on the target floor in the desired frame. The plan
            // moves only the host, never the contact.
            if (checked(desiredPresentationFrame.Y + contactFromFramePhysical) != targetFloorYPhysical) {
                failure = MotionCalibratedWindowClipPlanFailure.ContactInvariantMismatch;
                return false;
            }
            // Example: owner (0,0,1920,1080) and desired (-100,900,400,300) give maximumY 780,
            // host (0,780) and content offset (-100,120).
            var maximumX = checked(ownerRight - desiredPresentationFrame.Width);
            var maximumY = checked(ownerBottom - desiredPresentationFrame.Height);
            var canonicalX = Math.Clamp(desiredPresentationFrame.X, ownerScreenBounds.X, maximumX);
            var canonicalY = Math.Clamp(desiredPresentationFrame.Y, ownerScreenBounds.Y, maximumY);
            var contentX = checked(desiredPresentationFrame.X - canonicalX);
            var contentY = checked(desiredPresentationFrame.Y - canonicalY);
            // The overlap of the desired frame and the owner. With the example it spans 0..300 by
            // 900..1080, which becomes the frame-relative rect (100,0,300,180).
            var visibleLeft = Math.Max(desiredPresentationFrame.X, ownerScreenBounds.X);
            var visibleTop = Math.Max(desiredPresentationFrame.Y, ownerScreenBounds.Y);
            var visibleRight = Math.Min(desiredRight, ownerRight);
            var visibleBottom = Math.Min(desiredBottom, ownerBottom);
            // Fails when the desired frame lies wholly outside the owner.
            if (visibleRight <= visibleLeft || visibleBottom <= visibleTop) {
                failure = MotionCalibratedWindowClipPlanFailure.NoVisibleContent;
                return false;
            }
            var visibleContentRect = checked(new PixelRect(
                visibleLeft - desiredPresentationFrame.X,
                visibleTop - desiredPresentationFrame.Y,
                visibleRight - visibleLeft,
                visibleBottom - visibleTop));
            // Re-checks that host Y plus content offset still places the contact row on the target
            // floor.
            if (checked(canonicalY + contentY + contactFromFramePhysical) != targetFloorYPhysical) {
                failure = MotionCalibratedWindowClipPlanFailure.ContactInvariantMismatch;
                return false;
            }
            result = new(
                desiredPresentationFrame,
                new(canonicalX, canonicalY, desiredPresentationFrame.Width, desiredPresentationFrame.Height),
                new(contentX, contentY),
                visibleContentRect);
            failure = MotionCalibratedWindowClipPlanFailure.None;
            return true;
        }
        catch (OverflowException) {
            failure = MotionCalibratedWindowClipPlanFailure.ArithmeticOverflow;
            return false;
        }
    }
}
