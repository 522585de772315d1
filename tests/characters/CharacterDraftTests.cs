using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Shared.BackendDesktop.Characters;
using Taldevan.Shared.DesktopUnity.Models;

namespace Taldevan.Tests.Characters;

public sealed class CharacterDraftTests
{
    /// <summary>
    /// Every saved field is set away from its default, so a round trip through the draft shows any
    /// field that gets dropped.
    /// </summary>
    private static CharacterProfile Profile(string directory) =>
        new(
            CharacterProfile.CurrentSchemaVersion,
            "c1",
            "ミナ",
            "説明",
            "card.png",
            "model.vrm",
            "prompt.txt",
            new CharacterLlmSettings(new WorkModelSettings("gpt", "high", "auto"), CharacterLlmProviderKind.OpenAI),
            DateTimeOffset.UnixEpoch,
            DateTimeOffset.UnixEpoch.AddDays(1),
            CharacterPurpose.WorkAssistant,
            [new CharacterFewShotExample("こんにちは", "やあ")])
        {
            // DirectoryPath is the folder that relative names such as "model.vrm" resolve against.
            DirectoryPath = directory,
            PromptText = "あなたはミナです。",
            VoicepacketId = Guid.NewGuid(),
            Camera = new CameraFramingSettings(1.5f, 0.1f, -0.2f),
            Petting = new CharacterPettingSettings(0.05f, 0.2f, 0.3f, 0.1f),
            MotionMap = new CharacterMotionMap(
                CharacterMotionMap.CurrentSchemaVersion,
                [new MotionAssignmentSpec(MotionStateKey.StandingBaseWaiting.Value, MotionPlaybackRequestKind.BaseState, new MotionAssetRef("character", "idle", "idle.vrma"))]),
        };

    [Fact]
    public void FromProfile_SavesTheSameCharacterBack()
    {
        var directory = Path.GetTempPath();
        var profile = Profile(directory);

        var draft = CharacterEditorDraftView.FromProfile(profile, LightingSettings.Default);
        var request = draft.ToSaveRequest();

        Assert.Equal(CharacterEditorMode.Edit, draft.Mode);
        Assert.Equal("c1", request.CharacterId);
        Assert.Equal("ミナ", request.DisplayName);
        // The VRM source comes back as a full path under the profile's folder.
        Assert.Equal(Path.Combine(directory, "model.vrm"), request.VrmSourcePath);
        Assert.Equal("あなたはミナです。", request.PromptText);
        Assert.Equal(profile.Llm, request.Llm);
        Assert.Equal(CharacterPurpose.WorkAssistant, request.Purpose);
        Assert.Equal(profile.VoicepacketId, request.VoicepacketId);
        Assert.Equal(profile.FewShotExamples, request.FewShotExamples);
        Assert.Equal(profile.Camera, request.Camera);
        Assert.Equal(profile.Petting, request.Petting);
        // The profile sets no lighting, so the draft inherits it.
        Assert.Equal(CharacterLightingSettings.InheritMode, request.Lighting!.Mode);
        var motion = Assert.Single(request.MotionAssignments);
        Assert.Equal("idle.vrma", motion.Asset.Path);
        Assert.Equal(profile.UpdatedAt, draft.OriginalServerUpdatedAt);
        // A freshly loaded draft counts as unchanged, and any edit sets HasPendingChanges.
        Assert.False(draft.HasPendingChanges);

        draft.DisplayName = "ミナ2";
        Assert.True(draft.HasPendingChanges);
    }

    [Fact]
    public void CreateNew_StartsACreateWithAnOperationIdAndDefaultModel()
    {
        var draft = CharacterEditorDraftView.CreateNew(LightingSettings.Default);

        Assert.Equal(CharacterEditorMode.Create, draft.Mode);
        // A Create draft carries its operation id from the start.
        Assert.NotNull(draft.CreateOperationId);
        Assert.Equal(CharacterLlmSettings.Default, draft.ToSaveRequest().Llm);
        Assert.False(draft.HasPendingChanges);

        draft.PromoteToEdit("new-id");
        Assert.Equal(CharacterEditorMode.Edit, draft.Mode);
        Assert.Equal("new-id", draft.CharacterId);
        // A blank id is refused, even on a draft already promoted.
        Assert.Throws<ArgumentException>(() => draft.PromoteToEdit(" "));
    }

    [Fact]
    public void VoiceAndModelSourcesReplaceEachOther()
    {
        var draft = CharacterEditorDraftView.CreateNew(LightingSettings.Default);
        var voice = new MarketplaceCharacterVoiceReferenceDto(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "voicevox");
        var officialId = Guid.NewGuid();

        // A voicepacket id and a marketplace voice exclude each other, and so do an official model
        // and a local VRM path. Setting one clears the other, and VrmFileName is taken from the
        // path.
        draft.SetVoicepacketId(Guid.NewGuid());
        draft.SetMarketplaceVoice(voice);
        Assert.Null(draft.VoicepacketId);
        draft.SetVoicepacketId(Guid.NewGuid());
        Assert.Null(draft.MarketplaceVoice);

        draft.SetOfficialVrmModel("/cache/official.vrm", officialId);
        Assert.Equal(officialId, draft.OfficialVrmModelId);
        Assert.Equal("official.vrm", draft.VrmFileName);
        draft.SetVrmPath("/home/me/mine.vrm");
        Assert.Null(draft.OfficialVrmModelId);
    }

    [Fact]
    public void EditingLighting_MakesItCustom_AndResetInheritsAgain()
    {
        var draft = CharacterEditorDraftView.CreateNew(LightingSettings.Default);
        Assert.True(draft.IsLightingInherited);

        // Changing any lighting value makes the draft custom, and so does applying a preset. Reset
        // goes back to inheriting.
        draft.LightingBrightness = 1.2f;
        Assert.False(draft.IsLightingInherited);
        Assert.Equal(CharacterLightingSettings.CustomMode, draft.ToCharacterLightingSettings().Mode);
        Assert.Equal(1.2f, draft.ToCharacterLightingSettings().Settings.Brightness);

        draft.ResetLightingToInherited();
        Assert.True(draft.IsLightingInherited);

        draft.ApplyLightingPreset(LightingSettings.DramaticPresetId);
        Assert.False(draft.IsLightingInherited);
        Assert.Equal(LightingSettings.DramaticPresetId, draft.LightingPresetId);
    }

    [Fact]
    public void PettingIsEditedInCentimetersAndSavedInMeters()
    {
        var draft = CharacterEditorDraftView.CreateNew(LightingSettings.Default);
        // The default width is 28 cm, which matches the 0.28 m petting default.
        Assert.Equal(28d, draft.PettingWidthCentimeters, 3);

        // 500 cm is 5 m, which is past the limit, so the saved width is clamped to
        // MaximumSizeMeters.
        draft.PettingWidthCentimeters = 500;
        Assert.Equal(CharacterPettingSettings.MaximumSizeMeters, draft.ToCharacterPettingSettings().WidthMeters);

        draft.ResetPettingSettings();
        Assert.Equal(CharacterPettingSettings.Default, draft.ToCharacterPettingSettings());
    }

    [Fact]
    public void Motions_AreAddedPerStateAndNamesMustNotBeBlank()
    {
        var draft = CharacterEditorDraftView.CreateNew(LightingSettings.Default);
        var state = MotionStateKey.StandingBaseWaiting.Value;

        var motion = draft.AddMotion(state, "/motions/wave.vrma");
        // A state key outside the catalog lands in a group flagged IsUnknown but is still saved.
        var unknown = draft.AddMotion("custom.state", "/motions/odd.vrma");
        Assert.Equal(2, draft.BuildMotionAssignments().Count);
        Assert.Contains(draft.MotionGroups, group => group.IsUnknown && group.Motions.Contains(unknown));

        motion.DisplayName = "  手を振る ";
        unknown.DisplayName = " ";
        // A single blank name fails normalization as a whole, and the other names are left
        // untrimmed too.
        Assert.False(draft.TryNormalizeMotionDisplayNames());
        Assert.Equal("  手を振る ", motion.DisplayName);

        motion.ApplyGroundingCalibration(0.05);
        draft.ClearBaseGroundingCalibrations();
        Assert.False(motion.IsGroundingCalibrated);

        draft.RemoveMotion(unknown);
        // With the blank one removed, "  手を振る " is trimmed, and the trimmed name becomes the asset
        // id.
        Assert.True(draft.TryNormalizeMotionDisplayNames());
        Assert.Equal("手を振る", Assert.Single(draft.BuildMotionAssignments()).Asset.Id);
    }

    [Fact]
    public void Fingerprint_FollowsTheGivenExpressionMap()
    {
        var draft = CharacterEditorDraftView.CreateNew(LightingSettings.Default);
        var other = new CharacterExpressionMap(
            CharacterExpressionMap.CurrentSchemaVersion,
            [new CharacterExpressionDefinition("happy", null, null, [])]);

        // Leaving out the map is the same as passing the empty map. A different map changes the
        // fingerprint.
        Assert.Equal(CharacterEditorDraftFingerprint.Create(draft), CharacterEditorDraftFingerprint.Create(draft, CharacterExpressionMap.Empty));
        Assert.NotEqual(CharacterEditorDraftFingerprint.Create(draft), CharacterEditorDraftFingerprint.Create(draft, other));
    }

    /// <summary>
    /// A backend motion record for the standing-wait state. Only the name differs between calls.
    /// </summary>
    private static DesktopMotion Motion(string name) =>
        new(Guid.NewGuid(), null, "official", name, null, MotionStateKey.StandingBaseWaiting.Value, "model/gltf-binary", 10, 1.5, "available", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

    [Fact]
    public async Task MotionPicker_LoadsTheGroupsMotions_AndAddsTheSelectedOnes()
    {
        MotionLibraryPickerQuery? query = null;
        var listed = Motion("wave");
        var uploaded = Motion("mine");
        // The list callback captures the query so the group key it sends can be checked. The
        // upload callback returns a fixed motion.
        using var picker = new MotionLibraryPickerViewModel(
            (q, _) => { query = q; return Task.FromResult(new DesktopMotionListPage([listed], null)); },
            (_, _, _) => Task.FromResult(uploaded),
            CancellationToken.None);
        var group = new CharacterMotionGroupView(MotionStateCatalog.Get(MotionStateKey.StandingBaseWaiting), 0);

        await picker.OpenAsync(group);
        Assert.Equal(group.Target, query!.MotionKey);
        Assert.False(picker.HasSelection);

        // The revision ties an upload to the dialog that was open when the upload started.
        var revision = picker.CaptureOpenDialogRevision()!.Value;
        await picker.UploadMotionFileAsync("/tmp/mine.vrma", revision);
        // An uploaded motion is selected at once, and its path comes from the given resolver
        // applied to its id.
        var assignment = Assert.Single(picker.BuildSelectedAssignments(id => "/cache/" + id));
        Assert.Equal(group.Target, assignment.Target);
        Assert.Equal("/cache/" + uploaded.Id, assignment.Asset.Path);

        picker.Close();
        // After Close the old revision is stale, so a late upload adds nothing and there is no
        // revision to capture.
        await picker.UploadMotionFileAsync("/tmp/late.vrma", revision);
        Assert.Empty(picker.Items);
        Assert.Null(picker.CaptureOpenDialogRevision());
    }
}
