/*
 * Declares native ports for the macOS dock overlay level, the dock recovery menu and the menu-bar
 * control surface, each reporting success through a bool return. The overlay-level port first
 * resolves a source handle and then a visible handle from it; reading the dock level, setting and
 * reading back a window level, and ordering a window to the front all work by handle. The two menu
 * ports tie an attachment or a surface to a session generation and raise events for completed
 * validation or requested revalidation.
 */
using Avalonia.Controls;
using Avalonia.Platform;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal interface IMacDockOverlayLevelNativePort
{
    bool TryResolveSourceWindowHandle(IPlatformHandle? platformHandle, out nint sourceWindowHandle);
    bool TryResolveVisibleWindowHandle(nint sourceWindowHandle, out nint visibleWindowHandle);
    bool TryGetDockWindowLevel(out long level);
    bool TrySetWindowLevel(nint windowHandle, long level);
    bool TryReadWindowLevel(nint windowHandle, out long level);
    bool TryOrderFrontRegardless(nint windowHandle);
}

internal interface IMacDockRecoveryMenuPort
{
    event Action<long>? ValidationCompleted;
    bool IsValidationPending { get; }
    bool TryAttach(long sessionGeneration, Action<long> restoreRequested);
    bool Validate(long sessionGeneration);
    void Detach();
}

internal interface IMacMenuBarControlSurfaceNativePort
{
    event Action<MacMenuBarControlSurfaceActionRequest>? ActionRequested;
    event Action<long>? RevalidationRequested;
    bool IsValidationPending { get; }
    bool TryCreate(
        MacMenuBarControlSurfaceLayout layout,
        long sessionGeneration,
        MacMenuBarControlSurfaceSnapshot snapshot);
    bool TryUpdate(MacMenuBarControlSurfaceSnapshot snapshot);
    bool Validate();
    void Destroy();
}
