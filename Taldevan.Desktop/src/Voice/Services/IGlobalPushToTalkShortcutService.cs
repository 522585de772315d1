/*
 * Push-to-talk shortcut service: attach to a host window, register a shortcut, and receive Pressed
 * and Released events. Released reports whether native input or a registration change caused it.
 */
using System;
using Avalonia.Controls;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

public interface IGlobalPushToTalkShortcutService : IDisposable
{
    event Action? Pressed;

    event Action<GlobalPushToTalkShortcutReleaseOrigin>? Released;

    bool IsAvailable { get; }

    bool IsAttached { get; }

    PushToTalkShortcut? RegisteredShortcut { get; }

    GlobalPushToTalkShortcutRegistrationResult Attach(Window host);

    GlobalPushToTalkShortcutRegistrationResult TryRegister(PushToTalkShortcut shortcut);

    bool TryResetPressedState();

    void Unregister();
}
