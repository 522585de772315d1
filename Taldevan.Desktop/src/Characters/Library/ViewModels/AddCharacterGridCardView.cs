/*
 * Declares an empty sealed class with no members or state.
 */
namespace Taldevan.Desktop.Features.Characters.Library.ViewModels;

public sealed class AddCharacterGridCardView;
