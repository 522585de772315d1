/*
 * Tests the Windows Z-order coordinator, the taskbar control layout policy and the pointer
 * projector against a scripted native port. FakeWindows serves a fixed handle list with index 0 on
 * top. It gives the tray class name only to the taskbar handle and accepts every move without
 * reordering anything, so each Apply result is judged against exactly the list the test put in
 * ZOrder. Its SuccessfulEnumerations counter lets a test make a later Z-order read fail after
 * earlier ones succeed. The layout and pointer tests call static policies directly with
 * hand-picked pixel values.
 */
using Avalonia;
using Taldevan.Desktop.Features.Shell.WindowOrchestration;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Tests.WindowOrchestration;

public sealed class WindowsZOrderTests
{
    /// <summary>
    /// Handle values only need to be nonzero and distinct, because IsWindow treats zero as no
    /// window; that is how the tests leave a role empty.
    /// </summary>
    private const nint Character = 11;
    private const nint Dock = 12;
    private const nint Taskbar = 99;

    private sealed class FakeWindows : IWindowsWindowNativePort
    {
        public List<nint> ZOrder { get; } = new();
        /// <summary>
        /// Counts down once per enumeration, and a read succeeds only while the count before the
        /// decrement is above zero. A value of 1 allows exactly one successful read; int.MaxValue
        /// does not run out within a test.
        /// </summary>
        public int SuccessfulEnumerations { get; set; } = int.MaxValue;

        public bool IsSupported => true;
        public bool IsWindow(nint windowHandle) => windowHandle != 0;

        /// <summary>
        /// Both bounds reads fail, so the coordinator gets no per-window rectangles from this fake.
        /// </summary>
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
            // The snapshot is handed out even when the read is reported as failed.
            windowHandles = ZOrder.ToArray();
            return SuccessfulEnumerations-- > 0;
        }

        public bool TryGetWindowClassName(nint windowHandle, out string className)
        {
            // Only the taskbar handle carries the tray class name, so it is the one window that
            // can be recognised as the taskbar.
            className = windowHandle == Taskbar ? "Shell_TrayWnd" : "Avalonia";
            return true;
        }

        public bool TryGetMonitorBounds(nint windowHandle, out PixelRect bounds)
        {
            bounds = new PixelRect(0, 0, 1920, 1080);
            return true;
        }

        /// <summary>
        /// Moves report success with error code 0 but leave ZOrder untouched, so the readback sees
        /// exactly the order the test arranged.
        /// </summary>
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
    public void Apply_ConfirmsTheCharacterOverTheDockAboveTheTaskbar()
    {
        // Each window is moved to the top in turn, lowest first, so the character ends up highest.
        var windows = new FakeWindows();
        // Character, then dock, then taskbar already matches the wanted order. The third handle
        // passed to Apply is 0, so the taskbar control role has no window and is expected to be
        // skipped.
        windows.ZOrder.AddRange(new nint[] { Character, Dock, Taskbar });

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
        // With the taskbar listed first, the character lies beneath it, which is what produces
        // NotAboveTaskbar in the second run.
        windows.ZOrder.AddRange(new nint[] { Taskbar, Character });

        var failed = new WindowsCharacterZOrderCoordinator(windows).Apply(
            new PixelRect(0, 0, 1920, 1080),
            new WindowsDaldalixWindowHandles(Character, 0, 0));
        // The failed second read appears as a flag on the character's entry rather than as an
        // exception.
        Assert.True(failed.Windows[0].Failure.HasFlag(WindowsDaldalixWindowZOrderFailure.ZOrderEnumerationFailed));

        windows.SuccessfulEnumerations = int.MaxValue;
        var below = new WindowsCharacterZOrderCoordinator(windows).Apply(
            new PixelRect(0, 0, 1920, 1080),
            new WindowsDaldalixWindowHandles(Character, 0, 0));
        Assert.False(below.Windows[0].IsAboveTaskbar);
        Assert.True(below.Windows[0].Failure.HasFlag(WindowsDaldalixWindowZOrderFailure.NotAboveTaskbar));
    }

    [Fact]
    public void TaskbarLayout_FallsBackFromThreeButtonsToTheMoveButtonToNothing()
    {
        // A 48-pixel-high taskbar along the bottom of a 1920x1080 screen.
        var taskbar = new PixelRect(0, 1032, 1920, 48);

        // Full layout ends 5 pixels left of 1700, so x = 1700 - 5 - 135 = 1560. It starts at y
        // 1033 with height 45, inside the 48-pixel bar.
        var full = WindowsTaskbarControlLayoutPolicy.Calculate(taskbar, 1700, 1000, 1.25);
        Assert.Equal(WindowsTaskbarControlLayout.Full, full.Layout);
        Assert.Equal(new PixelRect(1700 - 5 - 135, 1033, 135, 45), full.Bounds);

        // At scale 1, a 100-pixel gap between the two positions fits only the 36-wide move button.
        var moveOnly = WindowsTaskbarControlLayoutPolicy.Calculate(taskbar, 1700, 1600, 1);
        Assert.Equal(WindowsTaskbarControlLayout.MoveOnly, moveOnly.Layout);
        Assert.Equal(36, moveOnly.Bounds.Width);

        // A 30-pixel gap fits nothing, and a vertical taskbar 48 wide offers no control either.
        Assert.False(WindowsTaskbarControlLayoutPolicy.Calculate(taskbar, 1700, 1670, 1).IsAvailable);
        Assert.False(WindowsTaskbarControlLayoutPolicy.Calculate(new PixelRect(0, 0, 48, 1080), 40, 10, 1).IsAvailable);
    }

    [Fact]
    public void PointerProjection_FlipsNativeYAndSendsOnlyMeaningfulChanges()
    {
        // X is (150 - 100) / 200 = 0.25. Native y 300 equals 100 + 200, the rect's top edge when Y
        // grows upward, so Y flips to 0.
        var top = PointerStateProjector.ProjectFromNativePoints(150, 300, 100, 100, 200, 200);
        Assert.Equal(0.25, top.X);
        Assert.Equal(0, top.Y);
        Assert.True(top.Inside);

        // x 700 lies past the right edge at 100 + 200 = 300, so the point is outside.
        var far = PointerStateProjector.ProjectFromTopLeftPixels(700, 100, 100, 100, 200, 200);
        Assert.False(far.Inside);

        // With no previous state, an outside point is not sent but an inside one is. After that, a
        // 0.005 move stays under the 0.01 threshold, while a new frame revision or leaving the
        // area is sent.
        Assert.False(PointerStateProjector.ShouldSend(null, far, 0.01));
        Assert.True(PointerStateProjector.ShouldSend(null, top, 0.01));
        Assert.False(PointerStateProjector.ShouldSend(top, top with { X = 0.255 }, 0.01));
        Assert.True(PointerStateProjector.ShouldSend(top, top with { FrameRevision = 1 }, 0.01));
        Assert.True(PointerStateProjector.ShouldSend(top, far, 0.01));
    }
}
