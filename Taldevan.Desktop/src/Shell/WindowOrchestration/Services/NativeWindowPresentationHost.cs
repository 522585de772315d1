/*
 * Picks and implements the native window presentation host for the running OS: a factory hands out
 * a singleton for Windows, for macOS, or an unavailable fallback. Each host sets a window position
 * through Window.Position and reads the window's visible frame in physical pixels through platform
 * interop. Every failure is reported as false with a default rect. The snapshot record bundles a
 * visible frame with its screen, scaling, window generation and observation revision, and its
 * Validate throws on any unusable value. The macOS host reuses the Windows rounding helper to turn
 * a point size scaled by DesktopScaling into a pixel rect, and otherwise falls back to a size the
 * caller supplies.
 */
using Avalonia;
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Windows is tested before macOS, and any other OS gets the host whose every call returns false.
/// </summary>
internal static class NativeWindowPresentationHostFactory
{
    public static INativeWindowPresentationHost CreateForCurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return WindowsNativeWindowPresentationHost.Instance;
        }

        if (OperatingSystem.IsMacOS())
        {
            return MacNativeWindowPresentationHost.Instance;
        }

        return UnavailableNativeWindowPresentationHost.Instance;
    }
}

/// <summary>
/// Holds the observed frame that the landing evaluator checks against the request and the current
/// window generation.
/// </summary>
internal readonly record struct NativeWindowPresentationFrameSnapshot(
    PixelRect VisibleFramePhysical,
    string ScreenIdentity,
    double Scaling,
    long WindowInstanceGeneration,
    long ObservationRevision)
{
    /// <summary>
    /// Throws ArgumentOutOfRangeException or ArgumentException; callers such as the landing
    /// evaluator catch ArgumentException to cover both.
    /// </summary>
    public void Validate()
    {
        if (VisibleFramePhysical.Width <= 0 || VisibleFramePhysical.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(VisibleFramePhysical));
        }

        if (string.IsNullOrWhiteSpace(ScreenIdentity))
        {
            throw new ArgumentException("Screen identity is required.", nameof(ScreenIdentity));
        }

        // This rejects NaN, infinities, zero and negative scaling alike.
        if (!double.IsFinite(Scaling) || Scaling <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Scaling));
        }

        if (WindowInstanceGeneration <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(WindowInstanceGeneration));
        }

        if (ObservationRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ObservationRevision));
        }
    }
}

internal sealed class WindowsNativeWindowPresentationHost : INativeWindowPresentationHost
{
    /// <summary>
    /// The private constructor makes Instance the only way to get this host.
    /// </summary>
    private WindowsNativeWindowPresentationHost()
    {
    }

    public static WindowsNativeWindowPresentationHost Instance { get; } = new();

    /// <summary>
    /// This is checked again at call time, so using the instance on another OS returns false before
    /// any interop is touched.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    public bool TryApplyPosition(Window window, PixelPoint position)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!IsSupported)
        {
            return false;
        }

        window.Position = position;
        return true;
    }

    /// <summary>
    /// fallbackPhysicalSize is ignored on this path; if interop fails, no frame is returned.
    /// </summary>
    public bool TryReadVisibleFrame(
        Window window,
        PixelSize fallbackPhysicalSize,
        out PixelRect visibleFramePhysical)
    {
        ArgumentNullException.ThrowIfNull(window);
        visibleFramePhysical = default;
        if (!IsSupported ||
            !WindowsWindowInterop.TryGetVisibleWindowFramePixels(
                window.TryGetPlatformHandle(),
                out var visibleX,
                out var visibleY,
                out var visibleWidth,
                out var visibleHeight))
        {
            return false;
        }

        return TryCreatePixelRect(
            visibleX,
            visibleY,
            visibleWidth,
            visibleHeight,
            out visibleFramePhysical);
    }

    /// <summary>
    /// Each value is rounded half away from zero, so 10.5 becomes 11 and -10.5 becomes -11. A width
    /// of 0.4 passes the &gt; 0 check but rounds to 0 and is then rejected by the &lt; 1 check.
    /// </summary>
    internal static bool TryCreatePixelRect(
        double x,
        double y,
        double width,
        double height,
        out PixelRect frame)
    {
        frame = default;
        if (!double.IsFinite(x) ||
            !double.IsFinite(y) ||
            !double.IsFinite(width) ||
            !double.IsFinite(height) ||
            width <= 0 ||
            height <= 0)
        {
            return false;
        }

        var roundedX = Math.Round(x, MidpointRounding.AwayFromZero);
        var roundedY = Math.Round(y, MidpointRounding.AwayFromZero);
        var roundedWidth = Math.Round(width, MidpointRounding.AwayFromZero);
        var roundedHeight = Math.Round(height, MidpointRounding.AwayFromZero);

        // The ranges are checked first so the int casts below only ever receive values that fit.
        if (roundedX is < int.MinValue or > int.MaxValue ||
            roundedY is < int.MinValue or > int.MaxValue ||
            roundedWidth is < 1 or > int.MaxValue ||
            roundedHeight is < 1 or > int.MaxValue)
        {
            return false;
        }

        frame = new PixelRect(
            (int)roundedX,
            (int)roundedY,
            (int)roundedWidth,
            (int)roundedHeight);
        return true;
    }
}

internal sealed class MacNativeWindowPresentationHost : INativeWindowPresentationHost
{
    private MacNativeWindowPresentationHost()
    {
    }

    public static MacNativeWindowPresentationHost Instance { get; } = new();

    public bool IsSupported => OperatingSystem.IsMacOS();

    public bool TryApplyPosition(Window window, PixelPoint position)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!IsSupported)
        {
            return false;
        }

        window.Position = position;
        return true;
    }

    public bool TryReadVisibleFrame(
        Window window,
        PixelSize fallbackPhysicalSize,
        out PixelRect visibleFramePhysical)
    {
        ArgumentNullException.ThrowIfNull(window);
        visibleFramePhysical = default;
        // Without a native position there is no frame at all, even when a fallback size is
        // available.
        if (!IsSupported ||
            !MacWindowInputInterop.TryGetVisibleWindowPosition(
                window.TryGetPlatformHandle(),
                window.Screens,
                out var position))
        {
            return false;
        }

        // Used only when the native point size is missing, the scaling is unusable, or the scaled
        // rect cannot be built.
        var frameSize = fallbackPhysicalSize;
        if (MacWindowInputInterop.TryGetVisibleWindowFramePoints(
                window.TryGetPlatformHandle(),
                out _,
                out _,
                out var width,
                out var height) &&
            double.IsFinite(window.DesktopScaling) &&
            window.DesktopScaling > 0)
        {
            // Points are converted to physical pixels. For example, 400×300 points at scaling 2.0
            // give 800×600 pixels before rounding.
            var physicalWidth = width * window.DesktopScaling;
            var physicalHeight = height * window.DesktopScaling;
            if (WindowsNativeWindowPresentationHost.TryCreatePixelRect(
                    position.X,
                    position.Y,
                    physicalWidth,
                    physicalHeight,
                    out var nativeFrame))
            {
                visibleFramePhysical = nativeFrame;
                return true;
            }
        }

        // The fallback is used only if it has a positive area; otherwise the read fails.
        if (frameSize.Width <= 0 || frameSize.Height <= 0)
        {
            return false;
        }

        // Pairs the native position with the caller's size without rounding, since both are
        // already whole pixels.
        visibleFramePhysical = new PixelRect(position, frameSize);
        return true;
    }
}

/// <summary>
/// Still throws on a null window, like the other hosts, so callers see the same contract on every
/// platform.
/// </summary>
internal sealed class UnavailableNativeWindowPresentationHost : INativeWindowPresentationHost
{
    private UnavailableNativeWindowPresentationHost()
    {
    }

    public static UnavailableNativeWindowPresentationHost Instance { get; } = new();

    public bool IsSupported => false;

    public bool TryApplyPosition(Window window, PixelPoint position)
    {
        ArgumentNullException.ThrowIfNull(window);
        return false;
    }

    public bool TryReadVisibleFrame(
        Window window,
        PixelSize fallbackPhysicalSize,
        out PixelRect visibleFramePhysical)
    {
        ArgumentNullException.ThrowIfNull(window);
        visibleFramePhysical = default;
        return false;
    }
}
