/*
 * Picks the native registrar by operating system at call time, Windows first, then macOS,
 * otherwise one that reports the feature unsupported, and wraps it in a new service.
 */
namespace Taldevan.Desktop.Features.Voice.Services;

public static class GlobalPushToTalkShortcutServiceFactory
{
    public static IGlobalPushToTalkShortcutService CreateForCurrentPlatform()
    {
        IGlobalPushToTalkShortcutNativeRegistrar native = OperatingSystem.IsWindows()
            ? new WindowsGlobalPushToTalkShortcutNativeRegistrar()
            : OperatingSystem.IsMacOS()
                ? new MacGlobalPushToTalkShortcutNativeRegistrar()
                : new UnavailableGlobalPushToTalkShortcutNativeRegistrar();
        return new GlobalPushToTalkShortcutService(native);
    }
}
