/*
 * An immutable record that carries a dialog's title, message, button texts, display flags and an
 * optional character tile.
 */
namespace Taldevan.Desktop.Features.Characters.Library.ViewModels;

/// <summary>
/// IsVrmAlert defaults to false and Character to null when they are left out.
/// </summary>
public sealed record CharacterDialogView(
    string Title,
    string Message,
    string CancelText,
    string ConfirmText,
    bool ShowPrimaryAction,
    bool IsDanger,
    bool IsVrmAlert = false,
    CharacterTileView? Character = null);
