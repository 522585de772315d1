namespace Taldevan.Desktop.Features.Shell.ViewModels;

/// <summary>
/// Characters is the zero value, so a default HomeScreenKind is Characters.
/// </summary>
public enum HomeScreenKind
{
    Characters,
    CreateCharacter,
    EditCharacter,
    WorkChat,
    Voices,
    Marketplace,
    Settings
}
