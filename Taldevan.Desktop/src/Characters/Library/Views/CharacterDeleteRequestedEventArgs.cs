/*
 * Event data naming the character tile whose deletion was requested, fixed when the object is
 * built.
 */
using System;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Library.Views;

public sealed class CharacterDeleteRequestedEventArgs(CharacterTileView character) : EventArgs
{
    /// <summary>
    /// Get-only, so handlers cannot swap the character after the event is raised.
    /// </summary>
    public CharacterTileView Character { get; } = character;
}
