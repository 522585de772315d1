/*
 * Checks that a character editor draft kept for recovery across an update comes back the same
 * after a System.Text.Json round trip, so any field lost in serialisation fails the tests. A
 * create draft that was never saved must return in create mode with its operation id, fingerprint,
 * motion name and lighting preset, and still be pending. An edit draft restored against the
 * fingerprint taken after its last change must show no pending changes until a field is edited.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Tests.Shell;

public sealed class UpdateRecoveryDraftTests
{
    private static CharacterDraftRecoveryData RoundTrip(CharacterDraftRecoveryData data) =>
        JsonSerializer.Deserialize<CharacterDraftRecoveryData>(JsonSerializer.Serialize(data))!;

    [Fact]
    public void CreateDraft_KeptForUpdate_ComesBackAsTheSameUnsavedCreate()
    {
        var draft = CharacterEditorDraftView.CreateNew(LightingSettings.Default);
        draft.DisplayName = "ミナ";
        draft.PromptText = "あなたはミナです。";
        draft.PettingWidthCentimeters = 30;
        draft.SetFewShotExamples([new CharacterFewShotExample("こんにちは", "やあ")]);
        var motion = draft.AddMotion(MotionStateKey.StandingBaseWaiting.Value, "/motions/idle.vrma");
        motion.DisplayName = "待機";
        draft.ApplyLightingPreset(LightingSettings.SoftPresetId);

        var data = RoundTrip(draft.ToRecoveryData(draft.ExpressionMap));
        // A null saved fingerprint leaves nothing saved to compare with.
        var restored = CharacterEditorDraftView.FromRecoveryData(data, savedFingerprint: null);

        Assert.Equal(CharacterEditorMode.Create, restored.Mode);
        Assert.Equal(draft.CreateOperationId, restored.CreateOperationId);
        // Equal fingerprints show that all fingerprinted content survived the round trip.
        Assert.Equal(CharacterEditorDraftFingerprint.Create(draft), CharacterEditorDraftFingerprint.Create(restored));
        Assert.Equal("待機", Assert.Single(restored.MotionGroups.SelectMany(group => group.Motions)).DisplayName);
        // Applying a preset makes the lighting the draft's own, and the recovery data records that
        // change.
        Assert.False(restored.IsLightingInherited);
        Assert.True(data.HasLightingChanges);
        // Never saved: the restored work is pending.
        Assert.True(restored.HasPendingChanges);
    }

    [Fact]
    public void EditDraft_RestoredAgainstItsSavedFingerprint_HasNoPendingChangesUntilEdited()
    {
        var draft = CharacterEditorDraftView.CreateNew(LightingSettings.Default);
        draft.PromoteToEdit("c1");
        draft.DisplayName = "ミナ";
        // Taken after the name change, so the restored draft matches it exactly.
        var savedFingerprint = CharacterEditorDraftFingerprint.Create(draft);

        var restored = CharacterEditorDraftView.FromRecoveryData(
            RoundTrip(draft.ToRecoveryData(draft.ExpressionMap)),
            savedFingerprint);

        Assert.Equal(CharacterEditorMode.Edit, restored.Mode);
        Assert.Equal("c1", restored.CharacterId);
        // No preset was applied, so the lighting stays inherited.
        Assert.True(restored.IsLightingInherited);
        Assert.False(restored.HasPendingChanges);
        // Any edit after the restore makes the draft differ from the saved fingerprint.
        restored.Description = "説明";
        Assert.True(restored.HasPendingChanges);
    }
}
