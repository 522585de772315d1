/*
 * Turns a character profile into a summary row for display, copying its descriptive fields,
 * resolving its preview image and VRM paths, and flagging whether it is the currently selected
 * character.
 */
using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record CharacterSummaryView(
    string Id,
    string DisplayName,
    string Description,
    string PreviewImagePath,
    string VrmPath,
    bool IsSelected,
    CharacterPurpose Purpose = CharacterPurpose.ConversationOnly,
    bool HasMarketplaceVrm = false
)
{
    /// <summary>
    /// IsSelected compares ids ignoring case, so "Default" matches a selected id of "default".
    /// HasMarketplaceVrm is true whenever MarketplaceVrm is non-null.
    /// </summary>
    public static CharacterSummaryView FromProfile(
        Characters.Models.CharacterProfile character,
        string selectedCharacterId
    ) =>
        new(
            character.Id,
            character.DisplayName,
            character.Description,
            character.ResolvePreviewImagePath(),
            character.ResolveVrmPath(),
            string.Equals(character.Id, selectedCharacterId, StringComparison.OrdinalIgnoreCase),
            Purpose: character.Purpose,
            HasMarketplaceVrm: character.MarketplaceVrm is not null
        );
}
