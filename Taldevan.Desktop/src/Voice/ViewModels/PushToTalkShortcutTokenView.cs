namespace Taldevan.Desktop.Features.Voice.ViewModels;

/// <summary>
/// Display token for one shortcut key in the editor.
/// </summary>
public sealed record PushToTalkShortcutTokenView(string Label);
