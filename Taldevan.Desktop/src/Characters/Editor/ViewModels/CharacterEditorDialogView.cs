/*
 * Holds the texts of an editor confirmation dialog; a save action exists only when SaveText is
 * set.
 */
namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed record CharacterEditorDialogView(
    string Title,
    string Message,
    string CancelText,
    string ConfirmText,
    string? SaveText = null)
{
    public bool HasSaveAction => SaveText is not null;
}
