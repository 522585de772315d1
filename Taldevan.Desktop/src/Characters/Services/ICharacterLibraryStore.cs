using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Shared.BackendDesktop;
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Threading;

namespace Taldevan.Desktop.Features.Characters.Services;

/// <summary>
/// One owner of the shared character root's manifest/selection transaction boundary.
/// Managed creator authoring calls this service directly; native Worker logic must keep
/// using its own narrow runtime readers.
/// </summary>
public interface ICharacterLibraryStore
{
    /// <summary>
    /// The preferred id chooses the selection at load time; null leaves the choice to the store.
    /// </summary>
    Task<CharacterLibrarySnapshot> LoadAsync(string? preferredSelectedCharacterId, CancellationToken cancellationToken);
    Task<CharacterLibrarySnapshot> LoadAsync(CancellationToken cancellationToken);
    Task<CharacterLibrarySnapshot> SetSelectedCharacterAsync(string characterId, CancellationToken cancellationToken);
    Task<CharacterLibrarySnapshot> SavePromptAsync(string characterId, string prompt, CancellationToken cancellationToken);
    /// <summary>
    /// A null voicepacket id clears the character's voicepacket.
    /// </summary>
    Task<CharacterLibrarySnapshot> SetCharacterVoicepacketAsync(
        string characterId,
        Guid? voicepacketId,
        CancellationToken cancellationToken);
    Task<CharacterLibrarySnapshot> CreateCharacterAsync(CharacterProfileSaveRequest request, CancellationToken cancellationToken);
    Task<CharacterLibrarySnapshot> UpdateCharacterAsync(CharacterProfileSaveRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Deleting returns the remaining library, which may have a different selection.
    /// </summary>
    Task<CharacterLibrarySnapshot> DeleteCharacterAsync(string characterId, CancellationToken cancellationToken);
}
