/*
 * Computes physical-pixel positions for a chat panel and a dock placed around a character window,
 * and clamps a character window so its dock stays on screen. The Calculate overloads fill in
 * default window size, dock width, placement mode and above-anchor, and all reach the
 * nine-parameter Calculate. That overload scales DIP sizes by a sanitized display factor, puts
 * chat to the left and the dock centered below, and can flip the dock above the window. It then
 * clamps both into the visible bounds. The window clamp entry points branch on auto-grounding: a
 * legacy double-based clamp, or an Int128 clamp whose bottom limit a current, matching grounding
 * context may push below the work-area bottom. The class holds no state beyond constants.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Models;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

public static class OverlayPositioningService
{
    public const int DefaultDockWidthDip = 269;

    /// <summary>
    /// Sizes and margins in DIPs; the calculations multiply them by the normalized scaling to get
    /// physical pixels.
    /// </summary>
    private const int DefaultCharacterWindowWidth = 540;
    private const int DefaultCharacterWindowHeight = 810;
    private const int ChatWidth = 380;
    private const int ChatHeight = 620;
    private const int DockWidth = 269;
    private const int DockHeight = 46;
    private const int VisibleMargin = 16;
    private const int ChatMargin = 24;

    /// <summary>
    /// Uses the default 540x810 window and default dock width, and goes through the overload that
    /// fixes LegacyBelow mode.
    /// </summary>
    public static OverlayPlacement Calculate(
        double characterWindowX,
        double characterWindowY,
        PixelRect? visibleBounds = null,
        double scaling = 1) =>
        Calculate(
            characterWindowX,
            characterWindowY,
            DefaultCharacterWindowWidth,
            DefaultCharacterWindowHeight,
            visibleBounds,
            scaling,
            DefaultDockWidthDip);

    /// <summary>
    /// Default window size with an explicit mode; forwards through the mode overload to the full
    /// calculation with the default dock width.
    /// </summary>
    public static OverlayPlacement Calculate(
        double characterWindowX,
        double characterWindowY,
        PixelRect? visibleBounds,
        double scaling,
        DockPlacementMode dockPlacementMode) =>
        Calculate(characterWindowX, characterWindowY, DefaultCharacterWindowWidth, DefaultCharacterWindowHeight, visibleBounds, scaling, dockPlacementMode);

    /// <summary>
    /// Always passes DockPlacementMode.LegacyBelow, so the dock is never flipped above the window;
    /// it is only clamped when bounds are given.
    /// </summary>
    public static OverlayPlacement Calculate(
        double characterWindowX,
        double characterWindowY,
        double characterWindowWidth,
        double characterWindowHeight,
        PixelRect? visibleBounds = null,
        double scaling = 1,
        double dockWidthDip = DefaultDockWidthDip) =>
        Calculate(
            characterWindowX,
            characterWindowY,
            characterWindowWidth,
            characterWindowHeight,
            visibleBounds,
            scaling,
            DockPlacementMode.LegacyBelow,
            dockWidthDip);

    /// <summary>
    /// Full calculation with the default dock width and no separate above-anchor, so a flipped dock
    /// sits directly above the window top.
    /// </summary>
    public static OverlayPlacement Calculate(
        double characterWindowX,
        double characterWindowY,
        double characterWindowWidth,
        double characterWindowHeight,
        PixelRect? visibleBounds,
        double scaling,
        DockPlacementMode dockPlacementMode)
    {
        return Calculate(
        characterWindowX,
        characterWindowY,
        characterWindowWidth,
        characterWindowHeight,
        visibleBounds,
        scaling,
        dockPlacementMode,
        DefaultDockWidthDip,
        null);
    }

    /// <summary>
    /// The position and bounds are physical pixels, while the window and dock sizes are DIPs.
    /// Example at scaling 1 with x=1000, y=200 and a 540x810 window: chat lands at (596, 218) and
    /// the dock center is 1270. That makes dockX Math.Round(1135.5)=1136 and dockY 1010, before any
    /// clamping.
    /// </summary>
    public static OverlayPlacement Calculate(
        double characterWindowX,
        double characterWindowY,
        double characterWindowWidth,
        double characterWindowHeight,
        PixelRect? visibleBounds,
        double scaling,
        DockPlacementMode dockPlacementMode,
        double dockWidthDip,
        double? dockAboveAnchorY = null)
    {
        // Rejects cast integers that name no mode, so the mode comparisons below only ever see
        // declared values.
        if (!Enum.IsDefined(dockPlacementMode))
        {
            throw new ArgumentOutOfRangeException(nameof(dockPlacementMode));
        }

        var normalizedScaling = NormalizeScaling(scaling);
        var chatWidth = ChatWidth;
        var chatHeight = ChatHeight;
        // Sizes below one DIP are raised to one before scaling; the window position is added
        // unscaled because it is already physical.
        var characterWidth = Math.Max(1, characterWindowWidth) * normalizedScaling;
        var characterHeight = Math.Max(1, characterWindowHeight) * normalizedScaling;
        var chatWidthPhysical = chatWidth * normalizedScaling;
        var chatHeightPhysical = chatHeight * normalizedScaling;
        var dockWidth = Math.Max(1, dockWidthDip) * normalizedScaling;
        var dockHeight = DockHeight * normalizedScaling;
        var visibleMargin = VisibleMargin * normalizedScaling;
        var chatMargin = ChatMargin * normalizedScaling;
        // The chat top is offset 18 DIPs below the window top.
        var groundingCompensation = 18 * normalizedScaling;

        // Chat sits left of the window with ChatMargin in between; Math.Round here rounds halves
        // to even, unlike the away-from-zero helpers on the adaptive path.
        var chatX = (int)Math.Round(characterWindowX - chatWidthPhysical - chatMargin);
        var chatY = (int)Math.Round(characterWindowY + groundingCompensation);
        var dockCenterX = characterWindowX + (characterWidth / 2);
        var dockBelowY = characterWindowY + characterHeight;

        var dockX = (int)Math.Round(dockCenterX - dockWidth / 2);
        var dockY = dockBelowY;
        // True whenever the adaptive path is taken, whether the dock ends up below or above the
        // window.
        var dockFitsBelow = dockPlacementMode == DockPlacementMode.FitBelowOtherwiseAbove
                            && visibleBounds.HasValue;
        int adaptiveDockY = 0;
        // Holds the adaptive result in Int128 built from long metrics; it is narrowed to int only
        // at the end through ClampToInt.
        System.Int128 centralAdaptiveDockY = 0;

        if (dockFitsBelow)
        {
            var checkedVisibleBounds = CheckedPixelRect.Create(
                visibleBounds!.Value,
                nameof(visibleBounds));
            centralAdaptiveDockY = CalculateAdaptiveDockY(
                characterWindowY,
                characterWindowWidth,
                characterWindowHeight,
                checkedVisibleBounds,
                normalizedScaling,
                dockWidthDip,
                dockAboveAnchorY);
        }
        else
        {
            // The non-adaptive path keeps the dock directly below the window.
            adaptiveDockY = (int)Math.Round(dockY);
        }

        // Without bounds nothing is clamped, so results can lie off-screen.
        if (visibleBounds.HasValue)
        {
            var bounds = visibleBounds.Value;
            chatX = ClampToBounds(chatX, chatWidthPhysical, bounds, visibleMargin);
            chatY = ClampToBounds(chatY, chatHeightPhysical, bounds, visibleMargin, vertical: true);
            dockX = ClampToBounds(dockX, dockWidth, bounds, visibleMargin);
            // The adaptive Y was already clamped inside CalculateAdaptiveDockY, so only the
            // non-adaptive Y is clamped here.
            if (!dockFitsBelow)
            {
                adaptiveDockY = ClampToBounds(adaptiveDockY, dockHeight, bounds, visibleMargin, vertical: true);
            }
        }

        return new OverlayPlacement(
            new PixelPoint(chatX, chatY),
            new PixelPoint(dockX, dockFitsBelow ? ClampToInt(centralAdaptiveDockY) : adaptiveDockY));
    }

    /// <summary>
    /// Auto-grounding is off here, so the legacy clamp bounds the window by its dock's footprint.
    /// </summary>
    public static PixelPoint ClampCharacterWindowForDockBounds(
        PixelPoint characterWindowPosition,
        double characterWindowWidth,
        double characterWindowHeight,
        PixelRect visibleBounds,
        double scaling = 1,
        double dockWidthDip = DefaultDockWidthDip)
    {
        return ClampCharacterWindowForDockBoundsCore(
            characterWindowPosition,
            characterWindowWidth,
            characterWindowHeight,
            visibleBounds,
            new GroundingWindowClampInput(
                autoGroundingEnabled: false,
                context: null,
                currentState: null),
            NormalizeScaling(scaling),
            boundary: null,
            dockWidthDip);
    }

    /// <summary>
    /// Final DIP-bounded feet-anchor clamp for moments when the selector has already
    /// chosen a dock-adequate work area but no grounding context. That context
    /// deliberately belongs to the explicit physical chat/dock clamp API.
    /// </summary>
    public static PixelPoint ClampCharacterWindowForAutoGroundingWorkArea(
        PixelPoint characterWindowPosition,
        double characterWindowWidth,
        double characterWindowHeight,
        PixelRect workingArea,
        double scaling = 1,
        double dockWidthDip = DefaultDockWidthDip)
    {
        // With no boundary snapshot, the bottom limit is the work-area bottom itself.
        return ClampCharacterWindowForDockBoundsCore(
            characterWindowPosition,
            characterWindowWidth,
            characterWindowHeight,
            workingArea,
            new GroundingWindowClampInput(
                autoGroundingEnabled: true,
                context: null,
                currentState: null),
            NormalizeScaling(scaling),
            boundary: null,
            dockWidthDip);
    }

    /// <summary>
    /// Auto-grounding clamp entrypoint for the deterministic SitSurfaceSelector
    /// boundary. The boundary supplies its own physical bounds and scaling, so a
    /// tagged, current grounding context can intentionally permit the shared
    /// DIP bottom edge to extend to its physical compensation. The learned Y
    /// coordinate remains fail-closed and never follows the screen edge.
    /// </summary>
    public static PixelPoint ClampCharacterWindowForDockBounds(
        PixelPoint characterWindowPosition,
        double characterWindowWidth,
        double characterWindowHeight,
        GroundingWorkAreaClampSnapshot boundary,
        GroundingWindowClampInput grounding,
        double dockWidthDip = DefaultDockWidthDip)
    {
        // The core dereferences both arguments directly, so null is rejected here.
        ArgumentNullException.ThrowIfNull(boundary);
        ArgumentNullException.ThrowIfNull(grounding);

        // The boundary's Scaling is passed as given; CreatePhysicalMetrics later rejects products
        // that are not finite or do not fit a long.
        return ClampCharacterWindowForDockBoundsCore(
            characterWindowPosition,
            characterWindowWidth,
            characterWindowHeight,
            boundary.Bounds,
            grounding,
            boundary.Scaling,
            boundary,
            dockWidthDip);
    }

    /// <summary>
    /// Dispatches on AutoGroundingEnabled; only the auto path checks the bounds through
    /// CheckedPixelRect and works in Int128.
    /// </summary>
    private static PixelPoint ClampCharacterWindowForDockBoundsCore(
        PixelPoint characterWindowPosition,
        double characterWindowWidth,
        double characterWindowHeight,
        PixelRect visibleBounds,
        GroundingWindowClampInput grounding,
        double normalizedScaling,
        GroundingWorkAreaClampSnapshot? boundary,
        double dockWidthDip)
    {
        if (!grounding.AutoGroundingEnabled)
        {
            return ClampLegacyCharacterWindow(
                characterWindowPosition,
                characterWindowWidth,
                characterWindowHeight,
                visibleBounds,
                normalizedScaling,
                dockWidthDip);
        }

        var checkedBounds = CheckedPixelRect.Create(visibleBounds, nameof(visibleBounds));
        // Without a boundary snapshot no grounding context is consulted, so the work-area bottom
        // is the limit.
        var maximumBottom = boundary is null
            ? (System.Int128)checkedBounds.Bottom
            : ResolveMaximumWindowBottom(characterWindowPosition, boundary, grounding);

        return ClampAutoGroundingCharacterWindow(
            characterWindowPosition,
            characterWindowWidth,
            characterWindowHeight,
            checkedBounds,
            normalizedScaling,
            maximumBottom,
            dockWidthDip);
    }

    /// <summary>
    /// Clamps in double and then rounds, so the dock, centered under the window and directly below
    /// it, stays inside the bounds shrunk by the margin. Example with bounds 0,0,1920,1040, scaling
    /// 1, a 540x810 window and a 269-wide dock: the dock edge offsets are 135.5 and 404.5. That
    /// gives X in [-120, 1500] and Y in [-794, 168].
    /// </summary>
    private static PixelPoint ClampLegacyCharacterWindow(
        PixelPoint characterWindowPosition,
        double characterWindowWidth,
        double characterWindowHeight,
        PixelRect visibleBounds,
        double normalizedScaling,
        double dockWidthDip)
    {
        // The window size is rounded to whole pixels here, but dock width and margin stay
        // fractional until the limits are rounded.
        var characterWidth = Math.Max(1, (int)Math.Round(characterWindowWidth * normalizedScaling));
        var characterHeight = Math.Max(1, (int)Math.Round(characterWindowHeight * normalizedScaling));
        var dockWidth = Math.Max(1, dockWidthDip) * normalizedScaling;
        var visibleMargin = VisibleMargin * normalizedScaling;
        var dockHorizontalLeft = characterWidth / 2d - (dockWidth / 2);
        var dockHorizontalRight = (characterWidth / 2d) + (dockWidth / 2);
        var dockVerticalTop = characterHeight;
        var minX = (int)Math.Round(visibleBounds.X + visibleMargin - dockHorizontalLeft);
        var maxX = (int)Math.Round(visibleBounds.Right - visibleMargin - dockHorizontalRight);
        // The window may rise above the bounds until the dock's top, which is the window bottom,
        // sits a margin below the bounds' top.
        var minY = (int)Math.Round(visibleBounds.Y + visibleMargin - dockVerticalTop);
        // The dock's bottom, window height plus dock height, must stay a margin above the bounds'
        // bottom.
        var maxY = (int)Math.Round(visibleBounds.Bottom - visibleMargin - (characterHeight + DockHeight * normalizedScaling));

        return new PixelPoint(
            ClampToRange(characterWindowPosition.X, minX, maxX),
            ClampToRange(characterWindowPosition.Y, minY, maxY));
    }

    /// <summary>
    /// Applies the legacy horizontal rule in exact integer arithmetic. Vertically, the window
    /// bottom may reach maximumBottom itself, with no margin or dock height reserved.
    /// </summary>
    private static PixelPoint ClampAutoGroundingCharacterWindow(
        PixelPoint characterWindowPosition,
        double characterWindowWidth,
        double characterWindowHeight,
        CheckedPixelRect workArea,
        double normalizedScaling,
        System.Int128 maximumBottom,
        double dockWidthDip)
    {
        var metrics = CreatePhysicalMetrics(
            characterWindowWidth,
            characterWindowHeight,
            normalizedScaling,
            dockWidthDip);
        // Limits are computed doubled so that the half pixel from centering an odd width stays
        // exact. For example, Left 0, margin 16 and widths 540 and 269 give -239, rounded to -120;
        // Right 1920 gives 2999, rounded to 1500.
        var doubleMinimumX =
            (System.Int128)2 * ((System.Int128)workArea.Left + metrics.VisibleMargin)
            - metrics.CharacterWidth + metrics.DockWidth;
        var doubleMaximumX =
            (System.Int128)2 * ((System.Int128)workArea.Right - metrics.VisibleMargin)
            - metrics.CharacterWidth - metrics.DockWidth;
        var minimumX = RoundHalfAwayFromZero(doubleMinimumX);
        var maximumX = RoundHalfAwayFromZero(doubleMaximumX);
        // The window may rise until its bottom edge sits a margin below the work-area top.
        var minimumY = (System.Int128)workArea.Top + metrics.VisibleMargin - metrics.CharacterHeight;
        var maximumY = maximumBottom - metrics.CharacterHeight;

        var clampedX = ClampToRange((System.Int128)characterWindowPosition.X, minimumX, maximumX);
        var clampedY = ClampToRange((System.Int128)characterWindowPosition.Y, minimumY, maximumY);
        // Int128 results saturate to the int range rather than wrapping.
        return new PixelPoint(ClampToInt(clampedX), ClampToInt(clampedY));
    }

    /// <summary>
    /// Chooses below when the dock plus margin fits above the bounds' bottom, otherwise above the
    /// anchor, then clamps into the margins. Example: top 0, bottom 1040, scaling 1, y=200, height
    /// 810. Below would end at 1056, past 1024, so Y becomes 200-46=154, which is inside [16, 978].
    /// </summary>
    private static System.Int128 CalculateAdaptiveDockY(
        double characterWindowY,
        double characterWindowWidth,
        double characterWindowHeight,
        CheckedPixelRect bounds,
        double scaling,
        double dockWidthDip,
        double? dockAboveAnchorY)
    {
        // The window top and the anchor are already physical, so they are only validated and
        // rounded, not scaled.
        var characterTopPhysical = RoundPhysicalCoordinate(characterWindowY, nameof(characterWindowY));
        // The anchor defaults to the window top, so without a separate anchor the flipped dock
        // touches the window.
        var anchorOneY = dockAboveAnchorY is null
            ? characterTopPhysical
            : RoundPhysicalCoordinate(dockAboveAnchorY.Value, nameof(dockAboveAnchorY));
        var metrics = CreatePhysicalMetrics(
            characterWindowWidth,
            characterWindowHeight,
            scaling,
            dockWidthDip);
        var characterBottom = (System.Int128)characterTopPhysical + metrics.CharacterHeight;
        var dockBelowY = characterBottom;
        var dockAboveY = (System.Int128)anchorOneY - metrics.DockHeight;
        var selectedY = dockBelowY + metrics.DockHeight <= (System.Int128)bounds.Bottom - metrics.VisibleMargin
            ? dockBelowY
            : dockAboveY;
        var minimumY = (System.Int128)bounds.Top + metrics.VisibleMargin;
        var maximumY = (System.Int128)bounds.Bottom - metrics.DockHeight - metrics.VisibleMargin;
        return ClampToRange(selectedY, minimumY, maximumY);
    }

    /// <summary>
    /// Scales each DIP size once with away-from-zero rounding, so the adaptive and auto-grounding
    /// paths share identical whole-pixel values; at 1.25 a 269 dock becomes 336 and the margin
    /// becomes 20.
    /// </summary>
    private static PhysicalOverlayMetrics CreatePhysicalMetrics(
        double characterWindowWidth,
        double characterWindowHeight,
        double scaling,
        double dockWidthDip)
    {
        return new PhysicalOverlayMetrics(
            RoundPositivePhysicalMetric(characterWindowWidth, scaling, nameof(characterWindowWidth)),
            RoundPositivePhysicalMetric(characterWindowHeight, scaling, nameof(characterWindowHeight)),
            RoundPositivePhysicalMetric(dockWidthDip, scaling, nameof(dockWidthDip)),
            RoundPositivePhysicalMetric(DockHeight, scaling, nameof(DockHeight)),
            RoundPositivePhysicalMetric(VisibleMargin, scaling, nameof(VisibleMargin)));
    }

    /// <summary>
    /// Values under one DIP count as one, and the result is at least one pixel. NaN passes through
    /// Math.Max and is then rejected as not finite, and so is any product outside the long range.
    /// </summary>
    private static long RoundPositivePhysicalMetric(
        double logicalValue,
        double scaling,
        string parameterName)
    {
        var value = Math.Max(1, logicalValue) * scaling;
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        try
        {
            return Math.Max(1L, checked((long)Math.Round(value, MidpointRounding.AwayFromZero)));
        }
        catch (OverflowException)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Uses the same validation as the metric rounding but sets no lower bound, since coordinates
    /// may be negative.
    /// </summary>
    private static long RoundPhysicalCoordinate(double value, string parameterName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        try
        {
            return checked((long)Math.Round(value, MidpointRounding.AwayFromZero));
        }
        catch (OverflowException)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Halves a doubled value. Int128 division truncates toward zero and the remainder keeps the
    /// dividend's sign, so a remainder of 1 or -1 steps one further from zero: 5 gives 3 and -239
    /// gives -120.
    /// </summary>
    private static System.Int128 RoundHalfAwayFromZero(System.Int128 twiceValue)
    {
        var quotient = twiceValue / 2;
        var remainder = (int)(twiceValue % 2);
        return remainder > 0 ? quotient + 1 : remainder < 0 ? quotient - 1 : quotient;
    }

    /// <summary>
    /// Returns the work-area bottom unless a current grounding context fully matches this boundary.
    /// In that case it returns the larger of that bottom and seat Y plus effective inset, so the
    /// limit can only move down, never up.
    /// </summary>
    private static System.Int128 ResolveMaximumWindowBottom(
        PixelPoint characterWindowPosition,
        GroundingWorkAreaClampSnapshot boundary,
        GroundingWindowClampInput grounding)
    {
        var defaultMaximumBottom = (System.Int128)boundary.Bounds.Bottom;
        var context = grounding.Context;
        var currentState = grounding.CurrentState;
        if (context is null || currentState is null || !context.IsCurrent(currentState))
        {
            return defaultMaximumBottom;
        }

        // A FailurePositionHold context counts only while the window is still at the state's
        // recorded position; any other disposition counts regardless.
        var hasCurrentCharacterWindow = context.Disposition
                                        != GroundingClampDisposition.FailurePositionHold
                                        || currentState.WindowPosition == characterWindowPosition;
        // The screen identity must match ordinally and the scaling must be exactly equal as
        // doubles, in addition to the surface check.
        var tagsMatch =
            string.Equals(
                currentState.ProjectionContext.ScreenIdentity,
                boundary.Surface.ScreenIdentity,
                StringComparison.Ordinal)
            && currentState.ProjectionContext.Scaling.Equals(boundary.Scaling)
            && CanExtendTaggedBoundary(context.Surface, boundary.Surface)
            && hasCurrentCharacterWindow;
        if (!tagsMatch)
        {
            return defaultMaximumBottom;
        }

        var compensatedBottom =
            (System.Int128)context.SeatYPhysical + context.EffectiveInsetPhysical;
        return defaultMaximumBottom >= compensatedBottom
            ? defaultMaximumBottom
            : compensatedBottom;
    }

    /// <summary>
    /// A WorkArea context must match the boundary surface in identity, geometry revision, screen
    /// and every physical edge. A WindowTopEdge context is accepted whatever the boundary is, and
    /// any other identity is refused.
    /// </summary>
    private static bool CanExtendTaggedBoundary(
        SitSurfaceSnapshot contextSurface,
        SitSurfaceSnapshot boundarySurface)
    {
        return contextSurface.Identity switch
        {
            SurfaceIdentity.WorkArea =>
                contextSurface.Identity == boundarySurface.Identity
                && contextSurface.GeometryRevision == boundarySurface.GeometryRevision
                && string.Equals(
                    contextSurface.ScreenIdentity,
                    boundarySurface.ScreenIdentity,
                    StringComparison.Ordinal)
                && contextSurface.YPhysical == boundarySurface.YPhysical
                && contextSurface.XStartPhysical == boundarySurface.XStartPhysical
                && contextSurface.XEndPhysical == boundarySurface.XEndPhysical,
            SurfaceIdentity.WindowTopEdge => true,
            _ => false
        };
    }

    /// <summary>
    /// Keeps a span of the given size inside the bounds with a margin on both sides; when it cannot
    /// fit, it is pinned to the start margin. Example: bounds X 0 to 1920, chat width 380 and
    /// margin 16 limit chatX to [16, 1524].
    /// </summary>
    private static int ClampToBounds(
        int value,
        double size,
        PixelRect bounds,
        double visibleMargin,
        bool vertical = false)
    {
        var start = vertical ? bounds.Y : bounds.X;
        var end = vertical ? bounds.Bottom : bounds.Right;
        var min = (int)Math.Round(start + visibleMargin);
        var max = (int)Math.Round(end - size - visibleMargin);

        return ClampToRange(value, min, max);
    }

    private static double NormalizeScaling(double scaling)
    {
        // NaN fails every comparison, so it needs its own check; zero, negatives, NaN and
        // infinities all fall back to 1.
        return scaling <= 0 || double.IsNaN(scaling) || double.IsInfinity(scaling)
            ? 1
            : scaling;
    }

    /// <summary>
    /// Saturates to the int range instead of throwing or wrapping.
    /// </summary>
    private static int ClampToInt(System.Int128 value)
    {
        if (value > int.MaxValue)
        {
            return int.MaxValue;
        }

        if (value < int.MinValue)
        {
            return int.MinValue;
        }

        return (int)value;
    }

    /// <summary>
    /// An inverted range, where the item is larger than the space, returns min instead of letting
    /// Math.Clamp throw.
    /// </summary>
    private static int ClampToRange(int value, int min, int max)
    {
        return max >= min ? Math.Clamp(value, min, max) : min;
    }

    /// <summary>
    /// Int128 counterpart with the same inverted-range rule.
    /// </summary>
    private static System.Int128 ClampToRange(
        System.Int128 value,
        System.Int128 min,
        System.Int128 max)
    {
        if (max < min)
        {
            return min;
        }

        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }

    /// <summary>
    /// Whole physical pixels, each at least 1, built only by CreatePhysicalMetrics.
    /// </summary>
    private readonly record struct PhysicalOverlayMetrics(
        long CharacterWidth,
        long CharacterHeight,
        long DockWidth,
        long DockHeight,
        long VisibleMargin);
}
