/*
 * Contracts behind the global push-to-talk shortcut service. The native registrar attaches to a
 * host window, registers a shortcut under a generation number, raises press and release edges, and
 * can reset pressed state for a generation. A registration is disposable and carries its
 * generation and shortcut. Release origins tell native key releases apart from releases caused by
 * a registration change.
 */
using System;
using Avalonia.Controls;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

internal enum GlobalPushToTalkShortcutEdgeKind
{
    Pressed,
    Released
}

public enum GlobalPushToTalkShortcutRegistrationFailure
{
    None,
    UnsupportedPlatform,
    NotAttached,
    InvalidShortcut,
    Conflict,
    NativeFailure,
    Disposed
}

public enum GlobalPushToTalkShortcutReleaseOrigin
{
    NativeInput,
    RegistrationChange
}

internal interface IGlobalPushToTalkShortcutNativeRegistrar : IDisposable
{
    event Action<GlobalPushToTalkShortcutNativeEdge>? EdgeReceived;

    bool IsAvailable { get; }

    bool IsAttached { get; }

    GlobalPushToTalkShortcutRegistrationResult Attach(Window host);

    GlobalPushToTalkShortcutNativeRegistrationAttempt TryRegister(
        PushToTalkShortcut shortcut,
        long generation);

    bool TryResetPressedState(long generation);
}

internal interface IGlobalPushToTalkShortcutNativeRegistration : IDisposable
{
    long Generation { get; }

    PushToTalkShortcut Shortcut { get; }
}
