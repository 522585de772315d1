/*
 * Turns a push-to-talk shortcut into a Windows virtual-key code and a native hotkey modifier mask
 * for registering it. A shortcut that fails its own validation yields false with both outputs
 * zero. A valid one whose key is outside the mapped ranges yields false with the key zero.
 */
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

internal static class WindowsPushToTalkShortcutKeyMapper
{
    /// <summary>
    /// Modifier bits in the Win32 RegisterHotKey encoding, OR-ed together into one mask.
    /// </summary>
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    private const uint ModNoRepeat = 0x4000;

    internal static bool TryMap(
        PushToTalkShortcut shortcut,
        out uint virtualKey,
        out uint nativeModifiers)
    {
        var validation = shortcut.Validate();
        if (!validation.IsValid)
        {
            virtualKey = 0;
            nativeModifiers = 0;
            return false;
        }

        // Relies on each enum range being contiguous: C maps to 0x41 + 2 = 0x43, and F5 to 0x70 +
        // 4 = 0x74; any other key gives 0.
        virtualKey = shortcut.Key switch
        {
            PushToTalkShortcutKey.Space => 0x20,
            >= PushToTalkShortcutKey.A and <= PushToTalkShortcutKey.Z =>
                0x41 + ((uint)shortcut.Key - (uint)PushToTalkShortcutKey.A),
            >= PushToTalkShortcutKey.Digit0 and <= PushToTalkShortcutKey.Digit9 =>
                0x30 + ((uint)shortcut.Key - (uint)PushToTalkShortcutKey.Digit0),
            >= PushToTalkShortcutKey.F1 and <= PushToTalkShortcutKey.F20 =>
                0x70 + ((uint)shortcut.Key - (uint)PushToTalkShortcutKey.F1),
            _ => 0
        };

        // No-repeat is set on every valid result, so holding the key does not raise repeated
        // hotkey messages.
        nativeModifiers = ModNoRepeat;
        if (shortcut.Modifiers.HasFlag(PushToTalkShortcutModifiers.Control))
        {
            nativeModifiers |= ModControl;
        }
        if (shortcut.Modifiers.HasFlag(PushToTalkShortcutModifiers.Shift))
        {
            nativeModifiers |= ModShift;
        }
        if (shortcut.Modifiers.HasFlag(PushToTalkShortcutModifiers.Alt))
        {
            nativeModifiers |= ModAlt;
        }
        if (shortcut.Modifiers.HasFlag(PushToTalkShortcutModifiers.Meta))
        {
            nativeModifiers |= ModWin;
        }

        // Zero means the key had no mapping, so the shortcut cannot be registered.
        return virtualKey != 0;
    }
}
