using Avalonia.Input;

namespace Taldevan.Desktop.Controls;

/// <summary>
/// The chat composers' shortcuts: a bare Enter sends, Shift+Enter is left to the text box as a
/// line break, and Ctrl+V (Cmd+V on macOS) pastes.
/// </summary>
internal static class ChatComposerKeyboard
{
    public static bool IsSendMessageShortcut(KeyEventArgs e) =>
        e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None;

    public static bool IsPasteShortcut(KeyEventArgs e) =>
        e.Key == Key.V && e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta;
}
