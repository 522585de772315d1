using Avalonia;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Tests.WindowOrchestration;

public sealed class WindowsZOrderTests
{
    private const nint Character = 11;
    private const nint Dock = 12;
    private const nint Taskbar = 99;

    private sealed class FakeWindows : IWindowsWindowNativePort
    {
        public List<nint> ZOrder { get; } = new();
        public int SuccessfulEnumerations { get; set; } = int.MaxValue;

        public bool IsSupported => true;
        public bool IsWindow(nint windowHandle) => windowHandle != 0;

        public bool TryGetDwmExtendedFrameBounds(nint windowHandle, out WindowsNativeWindowRect bounds)
        {
            bounds = default;
            return false;
        }

        public bool TryGetWindowRectPixels(nint windowHandle, out WindowsNativeWindowRect bounds)
        {
            bounds = default;
            return false;
        }

        public bool TryEnumerateTopLevelWindows(out IReadOnlyList<nint> windowHandles)
        {
            windowHandles = ZOrder.ToArray();
            return SuccessfulEnumerations-- > 0;
        }

        public bool TryGetWindowClassName(nint windowHandle, out string className)
        {
            className = windowHandle == Taskbar ? "Shell_TrayWnd" : "Avalonia";
            return true;
        }

        public bool TryGetMonitorBounds(nint windowHandle, out PixelRect bounds)
        {
            bounds = new PixelRect(0, 0, 1920, 1080);
            return true;
        }

        public bool TrySetTopmostNoActivate(nint windowHandle, out int nativeErrorCode)
        {
            nativeErrorCode = 0;
            return true;
        }

        public bool TryMoveToTopNoActivate(nint windowHandle, out int nativeErrorCode)
        {
            nativeErrorCode = 0;
            return true;
        }

        public bool TryGetExtendedWindowStyle(nint windowHandle, out long extendedStyle)
        {
            extendedStyle = 0x8;
            return true;
        }
    }

    [Fact]
    public void Apply_ConfirmsTheDockOverTheCharacterAboveTheTaskbar()
    {
        // Each window is moved to the top in turn, so the later one ends up higher.
        var windows = new FakeWindows();
        windows.ZOrder.AddRange(new nint[] { Dock, Character, Taskbar });

        var result = new WindowsCharacterZOrderCoordinator(windows).Apply(
            new PixelRect(0, 0, 1920, 1080),
            new WindowsDaldalixWindowHandles(Character, Dock, 0));

        Assert.True(result.MatchesDaldalixOrder);
        Assert.All(result.Windows.Where(w => w.IsParticipating), w => Assert.True(w.IsApplied));
        Assert.True(result.Windows.Single(w => w.Role == WindowsDaldalixWindowRole.TaskbarControl).IsSkipped);
    }

    [Fact]
    public void Apply_ReportsAFailedZOrderReadAndAWindowBelowTheTaskbar()
    {
        // The taskbar lookup reads the Z order once; the readback after the moves reads it again.
        var windows = new FakeWindows { SuccessfulEnumerations = 1 };
        windows.ZOrder.AddRange(new nint[] { Taskbar, Character });

        var failed = new WindowsCharacterZOrderCoordinator(windows).Apply(
            new PixelRect(0, 0, 1920, 1080),
            new WindowsDaldalixWindowHandles(Character, 0, 0));
        Assert.True(failed.Windows[0].Failure.HasFlag(WindowsDaldalixWindowZOrderFailure.ZOrderEnumerationFailed));

        windows.SuccessfulEnumerations = int.MaxValue;
        var below = new WindowsCharacterZOrderCoordinator(windows).Apply(
            new PixelRect(0, 0, 1920, 1080),
            new WindowsDaldalixWindowHandles(Character, 0, 0));
        Assert.False(below.Windows[0].IsAboveTaskbar);
        Assert.True(below.Windows[0].Failure.HasFlag(WindowsDaldalixWindowZOrderFailure.NotAboveTaskbar));
    }
}
