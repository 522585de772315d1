/*
 * A push-to-talk key combination that renders itself as text such as "Ctrl+Shift+Space", checks
 * itself against the accepted rules, and matches Avalonia key events through
 * PushToTalkShortcutAvaloniaKeyConverter. The derived properties carry JsonIgnore, so only Key and
 * Modifiers are serialized.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Voice.Models;

/// <summary>プッシュトゥトーク用ショートカット。</summary>
public readonly record struct PushToTalkShortcut(
    PushToTalkShortcutKey Key,
    PushToTalkShortcutModifiers Modifiers)
{
    /// <summary>
    /// Mask of the four defined modifier bits; any bit outside it, such as a value cast from 16,
    /// fails validation as UnsupportedModifier.
    /// </summary>
    private const PushToTalkShortcutModifiers SupportedModifiers =
        PushToTalkShortcutModifiers.Control |
        PushToTalkShortcutModifiers.Shift |
        PushToTalkShortcutModifiers.Alt |
        PushToTalkShortcutModifiers.Meta;

    /// <summary>
    /// Ctrl+Shift+Space; PushToTalkSettingsState.Normalize also uses this value as its fallback for
    /// an invalid shortcut.
    /// </summary>
    public static PushToTalkShortcut Default { get; } = new(
        PushToTalkShortcutKey.Space,
        PushToTalkShortcutModifiers.Control | PushToTalkShortcutModifiers.Shift);

    [JsonIgnore]
    public IReadOnlyList<string> DisplayTokens
    {
        get
        {
            // A capacity of 5 holds up to four modifiers plus the key. Tokens always come out in
            // the order Ctrl, Shift, Alt, Meta.
            var tokens = new List<string>(5);
            if (Modifiers.HasFlag(PushToTalkShortcutModifiers.Control)) tokens.Add("Ctrl");
            if (Modifiers.HasFlag(PushToTalkShortcutModifiers.Shift)) tokens.Add("Shift");
            if (Modifiers.HasFlag(PushToTalkShortcutModifiers.Alt)) tokens.Add("Alt");
            if (Modifiers.HasFlag(PushToTalkShortcutModifiers.Meta)) tokens.Add("Meta");
            tokens.Add(GetKeyDisplayToken(Key));
            return tokens;
        }
    }

    [JsonIgnore]
    public string DisplayText => string.Join("+", DisplayTokens);

    [JsonIgnore]
    public bool IsValid => Validate().IsValid;

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: unknown modifier bits, then no
    /// modifier, then a key outside the stable set, then F12. For example, Shift+F12 passes the
    /// first three checks and fails as ReservedKey, while F12 alone fails as ModifierRequired.
    /// </summary>
    public PushToTalkShortcutValidationResult Validate()
    {
        if ((Modifiers & ~SupportedModifiers) != PushToTalkShortcutModifiers.None)
            return PushToTalkShortcutValidationResult.Invalid(
                PushToTalkShortcutValidationFailure.UnsupportedModifier,
                "未対応の修飾キーが含まれています。");

        if (Modifiers == PushToTalkShortcutModifiers.None)
            return PushToTalkShortcutValidationResult.Invalid(
                PushToTalkShortcutValidationFailure.ModifierRequired,
                "Ctrl、Shift、Alt、Meta のいずれかを指定してください。");

        if (!IsStableNormalKey(Key))
            return PushToTalkShortcutValidationResult.Invalid(
                PushToTalkShortcutValidationFailure.UnsupportedKey,
                "英数字、Space、F1〜F20のいずれかを指定してください。");

        if (Key == PushToTalkShortcutKey.F12)
            return PushToTalkShortcutValidationResult.Invalid(
                PushToTalkShortcutValidationFailure.ReservedKey,
                "F12 はOSによって予約されているため使用できません。");

        return PushToTalkShortcutValidationResult.Valid;
    }

    /// <summary>
    /// Accepts only Space, A–Z, Digit0–Digit9 and F1–F20; punctuation members such as Minus are
    /// rejected. The range tests depend on the enum declaration order.
    /// </summary>
    public static bool IsStableNormalKey(PushToTalkShortcutKey key) =>
        key is PushToTalkShortcutKey.Space
            or >= PushToTalkShortcutKey.A and <= PushToTalkShortcutKey.Z
            or >= PushToTalkShortcutKey.Digit0 and <= PushToTalkShortcutKey.Digit9
            or >= PushToTalkShortcutKey.F1 and <= PushToTalkShortcutKey.F20;

    /// <summary>
    /// Key-down requires an exact modifier match, so Ctrl+Shift+Space does not match if Alt is also
    /// held.
    /// </summary>
    public bool MatchesKeyDown(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers) =>
        PushToTalkShortcutAvaloniaKeyConverter.TryFromAvaloniaKey(key, out var shortcutKey) &&
        shortcutKey == Key &&
        PushToTalkShortcutAvaloniaKeyConverter.FromAvaloniaModifiers(modifiers) == Modifiers;

    /// <summary>
    /// Key-up compares only the key and ignores which modifiers are still held at release.
    /// </summary>
    public bool MatchesKeyUp(Avalonia.Input.Key key) =>
        PushToTalkShortcutAvaloniaKeyConverter.TryFromAvaloniaKey(key, out var shortcutKey) &&
        shortcutKey == Key;

    public override string ToString() => DisplayText;

    /// <summary>
    /// Digits and punctuation map to their characters and None maps to an empty string. Everything
    /// else uses the enum name, so F5 gives "F5" and Space gives "Space".
    /// </summary>
    internal static string GetKeyDisplayToken(PushToTalkShortcutKey key) => key switch
    {
        PushToTalkShortcutKey.Digit0 => "0",
        PushToTalkShortcutKey.Digit1 => "1",
        PushToTalkShortcutKey.Digit2 => "2",
        PushToTalkShortcutKey.Digit3 => "3",
        PushToTalkShortcutKey.Digit4 => "4",
        PushToTalkShortcutKey.Digit5 => "5",
        PushToTalkShortcutKey.Digit6 => "6",
        PushToTalkShortcutKey.Digit7 => "7",
        PushToTalkShortcutKey.Digit8 => "8",
        PushToTalkShortcutKey.Digit9 => "9",
        PushToTalkShortcutKey.Backquote => "`",
        PushToTalkShortcutKey.Minus => "-",
        PushToTalkShortcutKey.Equal => "=",
        PushToTalkShortcutKey.BracketLeft => "[",
        PushToTalkShortcutKey.BracketRight => "]",
        PushToTalkShortcutKey.Backslash => "\\",
        PushToTalkShortcutKey.Semicolon => ";",
        PushToTalkShortcutKey.Quote => "'",
        PushToTalkShortcutKey.Comma => ",",
        PushToTalkShortcutKey.Period => ".",
        PushToTalkShortcutKey.Slash => "/",
        PushToTalkShortcutKey.None => string.Empty,
        _ => key.ToString()
    };
}
