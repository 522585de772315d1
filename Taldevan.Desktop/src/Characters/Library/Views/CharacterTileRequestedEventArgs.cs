/*
 * Event data that hands one CharacterTileView to the handlers of an event.
 */
using System;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Library.Views;

public sealed class CharacterTileRequestedEventArgs : EventArgs
{
	public CharacterTileRequestedEventArgs(CharacterTileView character)
	{
		Character = character;
	}

	/// <summary>
	/// Getter-only, so it is set once in the constructor and cannot change afterward.
	/// </summary>
	public CharacterTileView Character { get; }
}
