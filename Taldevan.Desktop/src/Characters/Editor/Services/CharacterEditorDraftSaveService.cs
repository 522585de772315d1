/*
 * Saves a character editor draft through the library store, and produces a comparable fingerprint
 * of a draft. Both go through the draft's ToSaveRequest, so the fingerprint covers exactly the
 * fields a save would send. SaveAsync picks update or create from the draft's mode and returns the
 * store's resulting snapshot.
 */
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Services;

namespace Taldevan.Desktop.Features.Characters.Editor.Services;

public static class CharacterEditorDraftFingerprint
{
    /// <summary>
    /// The fingerprint is the JSON of the save request, so two drafts match when their requests
    /// serialize identically. Passing expressionMap puts that map in place of the draft's own, so a
    /// caller can fingerprint the draft as it would look with that map.
    /// </summary>
    public static string Create(
        CharacterEditorDraftView draft,
        CharacterExpressionMap? expressionMap = null)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var request = draft.ToSaveRequest() with
        {
            ExpressionMap = expressionMap ?? draft.ExpressionMap
        };
        return System.Text.Json.JsonSerializer.Serialize(request);
    }
}

public sealed class CharacterEditorDraftSaveService
{
    private readonly ICharacterLibraryStore _characterLibraryStore;

    public CharacterEditorDraftSaveService(ICharacterLibraryStore characterLibraryStore)
    {
        _characterLibraryStore = characterLibraryStore;
    }

    public Task<CharacterLibrarySnapshot> SaveAsync(
        CharacterEditorDraftView draft,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var request = draft.ToSaveRequest();
        // Any mode other than Edit falls through to create.
        return draft.Mode == CharacterEditorMode.Edit
            ? _characterLibraryStore.UpdateCharacterAsync(request, cancellationToken)
            : _characterLibraryStore.CreateCharacterAsync(request, cancellationToken);
    }
}
