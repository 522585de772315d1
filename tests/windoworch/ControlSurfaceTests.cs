/*
 * Exercises the macOS menu-bar control-surface service through a scripted native port, and the
 * screen-selection helpers on two screens. The port records every layout it is asked to create,
 * refuses those listed in Refused, and answers updates and validation with the Valid flag. Tests
 * raise its action and revalidation events by hand to drive the service. The assertions pin the
 * order in which layouts fall back, the session-generation filter on actions, and the screen index
 * returned for rectangles and points.
 */
using Avalonia;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Tests.WindowOrchestration;

public sealed class ControlSurfaceTests
{
    /// <summary>
    /// Scripted native port. No real surface exists, so creation succeeds unless the layout is
    /// refused, and readback follows the Valid flag.
    /// </summary>
    private sealed class MenuBarPort : IMacMenuBarControlSurfaceNativePort
    {
        /// <summary>
        /// Layouts whose creation is refused. The first test adds Full here with
        /// collection-initializer syntax.
        /// </summary>
        public HashSet<MacMenuBarControlSurfaceLayout> Refused { get; } = [];
        public bool Valid { get; set; } = true;
        public List<MacMenuBarControlSurfaceLayout> Created { get; } = [];
        public int Destroyed { get; private set; }

        public event Action<MacMenuBarControlSurfaceActionRequest>? ActionRequested;
        public event Action<long>? RevalidationRequested;

        /// <summary>
        /// Always false, so the service never sees a validation in flight.
        /// </summary>
        public bool IsValidationPending => false;

        public bool TryCreate(MacMenuBarControlSurfaceLayout layout, long sessionGeneration, MacMenuBarControlSurfaceSnapshot snapshot)
        {
            // Records the attempt before deciding, so refused layouts still appear in Created.
            Created.Add(layout);
            return !Refused.Contains(layout);
        }

        public bool TryUpdate(MacMenuBarControlSurfaceSnapshot snapshot) => Valid;

        public bool Validate() => Valid;

        public void Destroy() => Destroyed++;

        /// <summary>
        /// Simulates a user action from the native surface, tagged with the session generation it
        /// was built for.
        /// </summary>
        public void Raise(long generation, MacMenuBarControlSurfaceAction action) =>
            ActionRequested?.Invoke(new MacMenuBarControlSurfaceActionRequest(generation, action));

        /// <summary>
        /// Simulates the native side asking the service to revalidate the surface for a generation.
        /// </summary>
        public void RequestRevalidation(long generation) => RevalidationRequested?.Invoke(generation);
    }

    private static readonly MacMenuBarControlSurfaceSnapshot Snapshot = new("マイク", false, false, false);

    [Fact]
    public void MenuBar_FallsBackToMoveOnlyAndForwardsOnlyCurrentSessionActions()
    {
        // Refusing Full makes the service fall back. The test expects it to settle on
        // OffScreenRecovery.
        var port = new MenuBarPort { Refused = { MacMenuBarControlSurfaceLayout.Full } };
        using var service = new MacMenuBarControlSurfaceService(port);
        var restored = 0;

        // Session generation 4. The third callback counts RestoreDock actions.
        var layout = service.StartSession(4, Snapshot, new MacMenuBarControlSurfaceCallbacks(() => { }, () => { }, () => restored++));
        // Generation 3 is not the current session, so this action must not reach the callback.
        // Only the next one, tagged 4, does, giving restored == 1.
        port.Raise(3, MacMenuBarControlSurfaceAction.RestoreDock);
        port.Raise(4, MacMenuBarControlSurfaceAction.RestoreDock);

        Assert.Equal(MacMenuBarControlSurfaceLayout.OffScreenRecovery, layout);
        Assert.True(service.IsSessionActive);
        Assert.Equal(1, restored);
    }

    [Fact]
    public void MenuBar_ThatFailsReadbackIsRebuiltSmallerAndReportsTheNewLayout()
    {
        var port = new MenuBarPort();
        using var service = new MacMenuBarControlSurfaceService(port);
        var changes = new List<MacMenuBarControlSurfaceLayout>();
        service.LayoutChanged += changes.Add;
        service.StartSession(1, Snapshot, new MacMenuBarControlSurfaceCallbacks(() => { }, () => { }, () => { }));

        // From here readback fails, so each revalidation request makes the service step down a
        // layout.
        port.Valid = false;
        port.RequestRevalidation(1);
        // Trace: the first request fails on Full, so the service creates MoveOnly and reports it.
        // The second fails on MoveOnly and reports Unavailable without another creation. Created
        // therefore holds just Full and MoveOnly.
        port.RequestRevalidation(1);

        Assert.Equal(
            [MacMenuBarControlSurfaceLayout.Full, MacMenuBarControlSurfaceLayout.MoveOnly],
            port.Created);
        Assert.Equal([MacMenuBarControlSurfaceLayout.MoveOnly, MacMenuBarControlSurfaceLayout.Unavailable], changes);
    }

    [Fact]
    public void ScreenSelection_PrefersTheLargestOverlapAndExcludesFarEdges()
    {
        // Two side-by-side 1920x1080 screens. The second spans X 1920 to 3840.
        PixelRect[] screens = [new(0, 0, 1920, 1080), new(1920, 0, 1920, 1080)];

        // X 1800 to 2200 overlaps screen 0 by 120 px and screen 1 by 280 px, so index 1 wins.
        Assert.Equal(1, CharacterScreenSelectionService.SelectByLargestIntersection(new PixelRect(1800, 100, 400, 400), screens));
        // X -500 to 0 only touches screen 0 along its left edge, an overlap of zero area, so -1
        // means no screen.
        Assert.Equal(-1, CharacterScreenSelectionService.SelectByLargestIntersection(new PixelRect(-500, 0, 500, 500), screens));
        // The boundary point X 1920 is assigned to screen 1, the screen whose left edge it lies
        // on.
        Assert.Equal(1, CharacterScreenSelectionService.SelectContainingPoint(new PixelPoint(1920, 0), screens));
        // X 3840 is screen 1's right edge and is excluded, giving -1.
        Assert.Equal(-1, CharacterScreenSelectionService.SelectContainingPoint(new PixelPoint(3840, 10), screens));
    }
}
