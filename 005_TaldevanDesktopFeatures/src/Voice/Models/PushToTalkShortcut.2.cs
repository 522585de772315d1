using System;
using Avalonia.Controls;
using Avalonia.Platform;
using Markdig.Helpers;

namespace Taldevan.Desktop.Features.Voice.Models;

// Platform virtual keys stay in native adapters; this contract is the application boundary.
public enum PushToTalkShortcutKey
{
    /// <summary>
    /// None is zero, so a default shortcut has no key.
    /// </summary>
    None = 0,
    Space,
    A, B, C, D, E, F, G, H, I, J, K, L, M,
    N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
    Backquote, Minus, Equal, BracketLeft, BracketRight, Backslash,
    Semicolon, Quote, Comma, Period, Slash,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    F13, F14, F15, F16, F17, F18, F19, F20
}

/// <summary>
/// Flags, so several modifiers combine into one value.
/// </summary>
[Flags]
public enum PushToTalkShortcutModifiers
{
    None = 0,
    Control = 1 << 0,
    Shift = 1 << 1,
    Alt = 1 << 2,
    Meta = 1 << 3
}

/// <summary>
/// Why a shortcut was refused; None means it is valid.
/// </summary>
public enum PushToTalkShortcutValidationFailure
{
    None,
    ModifierRequired,
    UnsupportedModifier,
    UnsupportedKey,
    ReservedKey
}
