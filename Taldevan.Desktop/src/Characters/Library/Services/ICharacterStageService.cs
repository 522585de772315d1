/*
 * Contract for showing a character on display from the library and for closing that display, with
 * both operations returning a Task.
 */
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Desktop.Features.Characters.Library.Services;

public interface ICharacterStageService
{
    /// <summary>
    /// Takes the library's CharacterTileView for the character to start, not a bare id.
    /// </summary>
    Task StartAsync(CharacterTileView character);
    Task CloseDisplayAsync();
}
