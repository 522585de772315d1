/*
 * Fallback registrar for other platforms: every operation reports UnsupportedPlatform or false,
 * registration never yields an object, and no edges are ever raised.
 */
using Avalonia.Controls;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

internal sealed class UnavailableGlobalPushToTalkShortcutNativeRegistrar :
    IGlobalPushToTalkShortcutNativeRegistrar
{
    public event Action<GlobalPushToTalkShortcutNativeEdge>? EdgeReceived
    {
        // Subscriptions are discarded because this registrar has no input source to raise edges
        // from.
        add { }
        remove { }
    }

    public bool IsAvailable => false;

    public bool IsAttached => false;

    public GlobalPushToTalkShortcutRegistrationResult Attach(Window host)
    {
        // The null check runs first, so a null host throws here as it does in the service.
        ArgumentNullException.ThrowIfNull(host);
        return UnsupportedResult();
    }

    public GlobalPushToTalkShortcutNativeRegistrationAttempt TryRegister(
        PushToTalkShortcut shortcut,
        long generation) =>
        new(null, UnsupportedResult());

    public bool TryResetPressedState(long generation) => false;

    public void Dispose()
    {
    }

    private static GlobalPushToTalkShortcutRegistrationResult UnsupportedResult() =>
        GlobalPushToTalkShortcutRegistrationResult.Failed(
            GlobalPushToTalkShortcutRegistrationFailure.UnsupportedPlatform,
            "このOSではグローバルショートカットを利用できません。");
}
