using System.Text.Json;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Tests.Characters;

public sealed class CharacterAuthoringTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder under the temp path, so file state never crosses between
    /// tests. Dispose removes the folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "characters-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    private static CharacterEditorDraftView NewDraft() => CharacterEditorDraftView.CreateNew(LightingSettings.Default);

    [Fact]
    public void Session_RunsOneSaveAtATime_ForTheShownDraft()
    {
        var session = new CharacterAuthoringSession();
        var draft = NewDraft();
        session.BeginWizard(draft);

        // A lease is given only for the shown draft, and only while no save is running. A second
        // request returns null.
        var lease = session.TryBeginSave(draft);
        Assert.NotNull(lease);
        Assert.True(session.IsSaving);
        Assert.Null(session.TryBeginSave(draft));
        Assert.True(session.TryMarkDraftSaved(lease, draft, "fp"));
        Assert.Equal("fp", session.SavedFingerprint);

        session.CompleteSave(lease);
        Assert.False(session.IsSaving);
        // Even after CompleteSave, a draft other than the shown one gets no lease.
        Assert.Null(session.TryBeginSave(NewDraft()));
    }

    [Fact]
    public void Session_IgnoresALateSaveAfterTheDraftWasReplaced()
    {
        var session = new CharacterAuthoringSession();
        var first = NewDraft();
        session.BeginEditor(first, "old");
        var lease = session.TryBeginSave(first);

        var second = NewDraft();
        // Beginning a new editor drops the running save. IsSaving goes false, and the old lease
        // can no longer apply its result, so the draft and fingerprint stay those of the second
        // draft.
        session.BeginEditor(second, "second");
        var saved = NewDraft();
        saved.PromoteToEdit("c1");

        Assert.False(session.IsSaving);
        Assert.False(session.TryApplySavedDraft(lease, first, saved, "new"));
        Assert.Same(second, session.Draft);
        Assert.Equal("second", session.SavedFingerprint);
    }

    [Fact]
    public void Session_AppliesOnlyAnEditDraftWithAnId()
    {
        var session = new CharacterAuthoringSession();
        var draft = NewDraft();
        session.BeginWizard(draft);
        var lease = session.TryBeginSave(draft);

        // A saved draft still in Create mode, with no id, throws and is not applied.
        Assert.Throws<ArgumentException>(() => session.TryApplySavedDraft(lease, draft, NewDraft(), "fp"));

        var saved = NewDraft();
        saved.PromoteToEdit("c1");
        Assert.True(session.TryApplySavedDraft(lease, draft, saved, "fp"));
        Assert.Same(saved, session.Draft);
    }

    [Fact]
    public async Task SaveService_UpdatesAnEditDraft_AndCreatesANewOne()
    {
        var store = new RecordingLibraryStore();
        var service = new CharacterEditorDraftSaveService(store);
        var draft = NewDraft();

        // A Create-mode draft goes to CreateCharacterAsync. After PromoteToEdit the same draft
        // goes to UpdateCharacterAsync with its id.
        await service.SaveAsync(draft, CancellationToken.None);
        draft.PromoteToEdit("c1");
        await service.SaveAsync(draft, CancellationToken.None);

        Assert.Equal(["create", "update:c1"], store.Calls);
    }

    [Fact]
    public async Task RecoveryStore_KeepsOneDraftPerScope_WithCopiedFiles()
    {
        var store = new CharacterRecoveryStore(Path.Combine(_root, "recovery"));
        // The scope key is built from the backend address and the user id. The store holds at most
        // one recovery draft per scope.
        var scope = CharacterRecoveryStore.ScopeKey(new Uri("https://backend.example/"), Guid.NewGuid());
        Directory.CreateDirectory(_root);
        var vrm = Path.Combine(_root, "model.vrm");
        await File.WriteAllTextAsync(vrm, "vrm");
        var operation = Guid.NewGuid();

        await store.SaveAsync(Snapshot(scope, operation, vrm), CancellationToken.None);
        var loaded = await store.LoadAsync(scope, CancellationToken.None);

        // The loaded VRM input points to a copy kept by the store, not to the source file.
        var copied = loaded!.Draft.Inputs["VrmPath"].GetString()!;
        Assert.NotEqual(vrm, copied);
        Assert.Equal("vrm", await File.ReadAllTextAsync(copied));
        // A second save for the same scope with a different operation id fails with IOException,
        // and the first draft stays.
        await Assert.ThrowsAsync<IOException>(() => store.SaveAsync(Snapshot(scope, Guid.NewGuid(), vrm), CancellationToken.None));

        // Neither a call with "someone-else" nor one with another operation id removes the draft.
        // Only null plus the saved operation id clears it.
        await store.CompleteAsync(scope, "someone-else", Guid.NewGuid(), CancellationToken.None);
        Assert.NotNull(await store.LoadAsync(scope, CancellationToken.None));
        await store.CompleteAsync(scope, null, Guid.NewGuid(), CancellationToken.None);
        Assert.NotNull(await store.LoadAsync(scope, CancellationToken.None));
        await store.CompleteAsync(scope, null, operation, CancellationToken.None);
        Assert.Null(await store.LoadAsync(scope, CancellationToken.None));
        // A scope key that would step out of the recovery folder is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => store.LoadAsync("../x", CancellationToken.None));
    }

    [Fact]
    public async Task LocalLibrary_StartsWithTheDefaultCharacter_AndKeepsCreatedOnesOnDisk()
    {
        var root = Path.Combine(_root, "library");
        var store = new CharacterLibraryStore(root);

        var first = await store.LoadAsync(CancellationToken.None);
        // An empty library folder loads with the default character selected, using the local
        // agent's system prompt.
        Assert.Equal(CharacterDefaults.DefaultCharacterId, first.SelectedCharacter.Id);
        Assert.Equal(LocalAgentDefaults.CharacterSystemPrompt, first.SelectedCharacter.PromptText);

        var vrm = Path.Combine(_root, "mine.vrm");
        await File.WriteAllTextAsync(vrm, "vrm");
        var draft = NewDraft();
        draft.DisplayName = "ミナ";
        draft.PromptText = "あなたはミナです。";
        draft.SetVrmPath(vrm);
        // The VRM is copied into the character's folder. Vrm stores "vrm/character.vrm" whatever
        // the source file was called.
        var created = await store.CreateCharacterAsync(draft.ToSaveRequest(), CancellationToken.None);

        // A new store on the same root shows the state survived on disk. The created character is
        // placed after "default" and is selected.
        var reloaded = await new CharacterLibraryStore(root).LoadAsync(CancellationToken.None);
        var mina = reloaded.SelectedCharacter;
        Assert.Equal(created.SelectedCharacter.Id, mina.Id);
        Assert.Equal(["default", mina.Id], reloaded.State.Order);
        Assert.Equal("あなたはミナです。", mina.PromptText);
        Assert.Equal("vrm/character.vrm", mina.Vrm);
        Assert.Equal("vrm", await File.ReadAllTextAsync(mina.ResolveVrmPath()!));

        var edit = CharacterEditorDraftView.FromProfile(mina, LightingSettings.Default);
        edit.DisplayName = "ミナ改";
        // Saving an edit without a new VRM source keeps the stored relative path.
        var updated = await store.UpdateCharacterAsync(edit.ToSaveRequest(), CancellationToken.None);
        Assert.Equal("ミナ改", updated.SelectedCharacter.DisplayName);
        Assert.Equal("vrm/character.vrm", updated.SelectedCharacter.Vrm);
    }

    [Fact]
    public async Task LocalLibrary_MovesTheSelectionOnDelete_AndRefusesUnknownIds()
    {
        var store = new CharacterLibraryStore(Path.Combine(_root, "library"));
        var draft = NewDraft();
        draft.DisplayName = "ミナ";
        var created = await store.CreateCharacterAsync(draft.ToSaveRequest(), CancellationToken.None);
        var id = created.SelectedCharacter.Id;

        var voice = Guid.NewGuid();
        var voiced = await store.SetCharacterVoicepacketAsync(id, voice, CancellationToken.None);
        Assert.Equal(voice, voiced.SelectedCharacter.VoicepacketId);
        // Deleting the selected character moves the selection back to the default. The deleted id
        // is then unknown, and selecting it throws.
        var afterDelete = await store.DeleteCharacterAsync(id, CancellationToken.None);
        Assert.Equal(CharacterDefaults.DefaultCharacterId, afterDelete.SelectedCharacter.Id);
        await Assert.ThrowsAsync<DesktopCharacterException>(() => store.SetSelectedCharacterAsync(id, CancellationToken.None));

        // Deleting the default when it is the only character still leaves exactly that character.
        var emptied = await store.DeleteCharacterAsync(CharacterDefaults.DefaultCharacterId, CancellationToken.None);
        Assert.Equal(CharacterDefaults.DefaultCharacterId, Assert.Single(emptied.Characters).Id);
    }

    /// <summary>
    /// A running save blocks whatever else holds. Pending local work is asked about next, even
    /// without a draft. Without a draft nothing else counts, and with one an incomplete wizard or
    /// unsaved editor changes ask for confirmation.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, true, AuthoringInterruptionDecision.BlockSaving)]
    [InlineData(false, false, true, false, false, AuthoringInterruptionDecision.ConfirmPendingLocalWorkDiscard)]
    [InlineData(false, false, false, true, true, AuthoringInterruptionDecision.Proceed)]
    [InlineData(true, false, false, true, false, AuthoringInterruptionDecision.ConfirmWizardQuit)]
    [InlineData(true, false, false, false, true, AuthoringInterruptionDecision.ConfirmEditorDiscard)]
    [InlineData(true, false, false, false, false, AuthoringInterruptionDecision.Proceed)]
    public void InterruptionPolicy_ChecksSavingThenLocalWorkThenDraft(
        bool hasDraft,
        bool isSaving,
        bool hasPendingLocalWork,
        bool isWizardIncomplete,
        bool hasUnsavedEditorChanges,
        AuthoringInterruptionDecision expected)
    {
        Assert.Equal(
            expected,
            AuthoringInterruptionPolicy.Evaluate(hasDraft, isSaving, hasPendingLocalWork, isWizardIncomplete, hasUnsavedEditorChanges));
    }

    /// <summary>
    /// A minimal Create-mode snapshot whose only input is the VRM path. Its operation id is the one
    /// CompleteAsync must match.
    /// </summary>
    private static CharacterRecoverySnapshot Snapshot(string scope, Guid operation, string vrmPath) =>
        new(
            CharacterRecoveryStore.SchemaVersion,
            scope,
            DateTimeOffset.UtcNow,
            new CharacterDraftRecoveryData(
                CharacterEditorMode.Create,
                null,
                operation,
                null,
                new Dictionary<string, JsonElement> { ["VrmPath"] = JsonSerializer.SerializeToElement(vrmPath) },
                [],
                [],
                [],
                CharacterExpressionMap.Empty,
                CharacterLightingSettings.InheritMode,
                LightingSettings.CurrentProfileVersion,
                LightingSettings.Default,
                LightingSettings.Default,
                false,
                [],
                null),
            null,
            false,
            [],
            []);

    /// <summary>
    /// Records which store method the save service picked. It returns null snapshots because the
    /// test reads only Calls, and every other member throws, so an unexpected call fails the test.
    /// </summary>
    private sealed class RecordingLibraryStore : ICharacterLibraryStore
    {
        public List<string> Calls { get; } = [];

        public Task<CharacterLibrarySnapshot> CreateCharacterAsync(CharacterProfileSaveRequest request, CancellationToken cancellationToken)
        {
            Calls.Add("create");
            return Task.FromResult<CharacterLibrarySnapshot>(null!);
        }

        public Task<CharacterLibrarySnapshot> UpdateCharacterAsync(CharacterProfileSaveRequest request, CancellationToken cancellationToken)
        {
            Calls.Add("update:" + request.CharacterId);
            return Task.FromResult<CharacterLibrarySnapshot>(null!);
        }

        public Task<CharacterLibrarySnapshot> LoadAsync(string? preferredSelectedCharacterId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CharacterLibrarySnapshot> LoadAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CharacterLibrarySnapshot> SetSelectedCharacterAsync(string characterId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CharacterLibrarySnapshot> SavePromptAsync(string characterId, string prompt, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CharacterLibrarySnapshot> SetCharacterVoicepacketAsync(string characterId, Guid? voicepacketId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CharacterLibrarySnapshot> DeleteCharacterAsync(string characterId, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
