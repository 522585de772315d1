/*
 * Converts keys and modifiers between Avalonia and the app's own shortcut types, and builds a
 * validated shortcut from a captured key press. Key conversion covers only Space, letters, digits
 * and F1–F20, so punctuation keys never convert in either direction.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

/// <summary>Avalonia のキー表現との相互変換。</summary>
public static class PushToTalkShortcutAvaloniaKeyConverter
{
    /// <summary>
    /// On an unconvertible key, shortcut stays default. Otherwise shortcut is set even when
    /// validation fails, so callers must check the result: plain Space gives ModifierRequired with
    /// shortcut Space and no modifiers.
    /// </summary>
    public static PushToTalkShortcutValidationResult TryCreate(
        Avalonia.Input.Key key,
        Avalonia.Input.KeyModifiers modifiers,
        out PushToTalkShortcut shortcut)
    {
        shortcut = default;
        if (!TryFromAvaloniaKey(key, out var shortcutKey))
        {
            return PushToTalkShortcutValidationResult.Invalid(
                PushToTalkShortcutValidationFailure.UnsupportedKey,
                "未対応のキーです。");
        }

        shortcut = new PushToTalkShortcut(shortcutKey, FromAvaloniaModifiers(modifiers));
        return shortcut.Validate();
    }

    /// <summary>
    /// Copies each of the four flags one by one, so the result never depends on the numeric values
    /// of either enum; ToAvaloniaModifiers mirrors this.
    /// </summary>
    public static PushToTalkShortcutModifiers FromAvaloniaModifiers(Avalonia.Input.KeyModifiers modifiers)
    {
        var mapped = PushToTalkShortcutModifiers.None;
        if (modifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))
            mapped |= PushToTalkShortcutModifiers.Control;
        if (modifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift))
            mapped |= PushToTalkShortcutModifiers.Shift;
        if (modifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt))
            mapped |= PushToTalkShortcutModifiers.Alt;
        if (modifiers.HasFlag(Avalonia.Input.KeyModifiers.Meta))
            mapped |= PushToTalkShortcutModifiers.Meta;
        return mapped;
    }

    public static Avalonia.Input.KeyModifiers ToAvaloniaModifiers(PushToTalkShortcutModifiers modifiers)
    {
        var avaloniaModifiers = Avalonia.Input.KeyModifiers.None;
        if (modifiers.HasFlag(PushToTalkShortcutModifiers.Control))
            avaloniaModifiers |= Avalonia.Input.KeyModifiers.Control;
        if (modifiers.HasFlag(PushToTalkShortcutModifiers.Shift))
            avaloniaModifiers |= Avalonia.Input.KeyModifiers.Shift;
        if (modifiers.HasFlag(PushToTalkShortcutModifiers.Alt))
            avaloniaModifiers |= Avalonia.Input.KeyModifiers.Alt;
        if (modifiers.HasFlag(PushToTalkShortcutModifiers.Meta))
            avaloniaModifiers |= Avalonia.Input.KeyModifiers.Meta;
        return avaloniaModifiers;
    }

    public static bool TryFromAvaloniaKey(Avalonia.Input.Key key, out PushToTalkShortcutKey shortcutKey)
    {
        // Maps by offset within each range. For example, Key.C is two past Key.A, which gives
        // PushToTalkShortcutKey.A + 2, that is C. This depends on both enums keeping these ranges
        // contiguous and in the same order.
        shortcutKey = key switch
        {
            Avalonia.Input.Key.Space => PushToTalkShortcutKey.Space,
            >= Avalonia.Input.Key.A and <= Avalonia.Input.Key.Z => PushToTalkShortcutKey.A + (key - Avalonia.Input.Key.A),
            >= Avalonia.Input.Key.D0 and <= Avalonia.Input.Key.D9 => PushToTalkShortcutKey.Digit0 + (key - Avalonia.Input.Key.D0),
            >= Avalonia.Input.Key.F1 and <= Avalonia.Input.Key.F20 => PushToTalkShortcutKey.F1 + (key - Avalonia.Input.Key.F1),
            _ => PushToTalkShortcutKey.None
        };
        return shortcutKey != PushToTalkShortcutKey.None;
    }

    public static bool TryToAvaloniaKey(PushToTalkShortcutKey shortcutKey, out Avalonia.Input.Key key)
    {
        // Inverse of TryFromAvaloniaKey over the same ranges; punctuation members and None yield
        // Key.None and false.
        key = shortcutKey switch
        {
            PushToTalkShortcutKey.Space => Avalonia.Input.Key.Space,
            >= PushToTalkShortcutKey.A and <= PushToTalkShortcutKey.Z => Avalonia.Input.Key.A + (shortcutKey - PushToTalkShortcutKey.A),
            >= PushToTalkShortcutKey.Digit0 and <= PushToTalkShortcutKey.Digit9 => Avalonia.Input.Key.D0 + (shortcutKey - PushToTalkShortcutKey.Digit0),
            >= PushToTalkShortcutKey.F1 and <= PushToTalkShortcutKey.F20 => Avalonia.Input.Key.F1 + (shortcutKey - PushToTalkShortcutKey.F1),
            _ => Avalonia.Input.Key.None
        };
        return key != Avalonia.Input.Key.None;
    }
}
