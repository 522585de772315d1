/*
 * Defines an Avalonia-free key and modifier vocabulary for push-to-talk, and a settings record
 * that pairs an input mode and shortcut with two flags.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

/// <summary>Avalonia に依存しない修飾キーのフラグ。</summary>
[Flags]
public enum PushToTalkShortcutModifiers
{
    None = 0,
    Control = 1 << 0,
    Shift = 1 << 1,
    Alt = 1 << 2,
    Meta = 1 << 3
}

/// <summary>Avalonia <see cref="Avalonia.Input.Key"/> に依存しない正規化キー。</summary>
public enum PushToTalkShortcutKey
{
    /// <summary>
    /// None (0) is the "no key" value that the converters use for failure. The converters compute
    /// keys by offset from A, Digit0 and F1, so each of those ranges must stay contiguous and in
    /// order.
    /// </summary>
    None = 0,
    Space,
    A,
    B,
    C,
    D,
    E,
    F,
    G,
    H,
    I,
    J,
    K,
    L,
    M,
    N,
    O,
    P,
    Q,
    R,
    S,
    T,
    U,
    V,
    W,
    X,
    Y,
    Z,
    Digit0,
    Digit1,
    Digit2,
    Digit3,
    Digit4,
    Digit5,
    Digit6,
    Digit7,
    Digit8,
    Digit9,
    Backquote,
    Minus,
    Equal,
    BracketLeft,
    BracketRight,
    Backslash,
    Semicolon,
    Quote,
    Comma,
    Period,
    Slash,
    F1,
    F2,
    F3,
    F4,
    F5,
    F6,
    F7,
    F8,
    F9,
    F10,
    F11,
    F12,
    F13,
    F14,
    F15,
    F16,
    F17,
    F18,
    F19,
    F20
}

/// <summary>プッシュトゥトーク関連の設定状態。</summary>
public sealed record PushToTalkSettingsState(string InputMode, PushToTalkShortcut Shortcut, bool EnableGlobalShortcut, bool ShowIndicator)
{
    public static PushToTalkSettingsState Default { get; } = new("click-toggle", PushToTalkShortcut.Default, EnableGlobalShortcut: true, ShowIndicator: true);

    /// <summary>
    /// Returns a copy with the input mode run through VoiceInputModes.Normalize and any shortcut
    /// that fails validation replaced by Ctrl+Shift+Space; both flags are kept as they are.
    /// </summary>
    public PushToTalkSettingsState Normalize() =>
        this with
        {
            InputMode = VoiceInputModes.Normalize(InputMode),
            Shortcut = Shortcut.IsValid ? Shortcut : PushToTalkShortcut.Default
        };
}
