/*
 * Holds an editable copy of one character's settings and turns it back into a save request or a
 * recovery record. Three factories build a draft: a new one, one from a saved profile, and one
 * from recovery data. Each fills values through the private Load helpers or by name, and then
 * fixes the baseline fingerprint that HasPendingChanges compares against. Motions live in
 * MotionGroups: one group per catalog state, plus groups added on demand for unknown states, and
 * every export walks them in group order. A property-change hook marks lighting as custom whenever
 * a Lighting value changes outside LoadLighting.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Shared.BackendDesktop.Characters;
using Taldevan.Shared.DesktopUnity.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

/// <summary>
/// The editable copy of one character. Petting sizes are edited in centimeters and saved in
/// meters; lighting edits switch the draft from inherited to custom lighting.
/// </summary>
public sealed partial class CharacterEditorDraftView : ObservableObject
{
    /// <summary>
    /// OpenAI gets two effort levels beyond the standard four; GetEffortOptions picks the list by
    /// provider.
    /// </summary>
    private static readonly string[] OpenAiEffortOptions = ["none", "low", "medium", "high", "xhigh", "max"];
    private static readonly string[] StandardEffortOptions = ["none", "low", "medium", "high"];
    /// <summary>
    /// These are the property names RecoveryInputValues copies into and out of recovery data. The
    /// VRM asset id, expression map, lighting, few-shot examples and motions are not listed and
    /// travel in their own fields of CharacterDraftRecoveryData.
    /// </summary>
    private static readonly string[] RecoveryInputs =
    [
        nameof(DisplayName), nameof(Description), nameof(PromptText), nameof(Purpose),
        nameof(CharacterProvider), nameof(CharacterModel), nameof(CharacterEffort), nameof(CharacterServiceTier),
        nameof(VoicepacketId), nameof(MarketplaceVoice), nameof(PreviewImagePath), nameof(VrmPath),
        nameof(OfficialVrmModelId), nameof(MarketplaceVrm), nameof(CameraFramingScale), nameof(CameraOffsetX),
        nameof(CameraOffsetY), nameof(PettingCenterOffsetXCentimeters), nameof(PettingCenterOffsetYCentimeters),
        nameof(PettingWidthCentimeters), nameof(PettingHeightCentimeters),
    ];

    /// <summary>
    /// Normalized app-level lighting fixed at construction. It is the value inherited lighting
    /// resolves against and the target of ResetLightingToInherited, and it is stored in recovery
    /// data so a restored draft is built against the same values.
    /// </summary>
    private readonly LightingSettings _inheritedLighting;
    /// <summary>
    /// Set only by ReplaceMotionAssignments and handed unchanged to the save request; a draft
    /// rebuilt from recovery data has none.
    /// </summary>
    private AppliedMotionSetMetadata? _appliedMotionSet;
    /// <summary>
    /// CreateNew and FromProfile take this after every value is loaded, so loading is not a pending
    /// change; FromRecoveryData uses the fingerprint it is given.
    /// </summary>
    private string _baselineFingerprint = string.Empty;
    /// <summary>
    /// True only while LoadLighting writes the lighting properties, so OnPropertyChanged does not
    /// treat those writes as hand edits.
    /// </summary>
    private bool _isLoadingLighting;

    [ObservableProperty]
    private CharacterEditorMode _mode;

    [ObservableProperty]
    private string? _characterId;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _promptText = string.Empty;

    [ObservableProperty]
    private CharacterPurpose _purpose = CharacterPurpose.ConversationOnly;

    [ObservableProperty]
    private CharacterLlmProviderKind _characterProvider;

    [ObservableProperty]
    private string _characterModel = string.Empty;

    [ObservableProperty]
    private string _characterEffort = string.Empty;

    [ObservableProperty]
    private string _characterServiceTier = string.Empty;

    [ObservableProperty]
    private Guid? _voicepacketId;

    [ObservableProperty]
    private MarketplaceCharacterVoiceReferenceDto? _marketplaceVoice;

    [ObservableProperty]
    private string? _previewImagePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VrmFileName))]
    private string? _vrmPath;

    [ObservableProperty]
    private Guid? _vrmAssetId;

    [ObservableProperty]
    private Guid? _officialVrmModelId;

    [ObservableProperty]
    private MarketplaceCharacterAssetReferenceDto? _marketplaceVrm;

    [ObservableProperty]
    private CharacterExpressionMap _expressionMap = CharacterExpressionMap.Empty;

    [ObservableProperty]
    private float _cameraFramingScale = CameraFramingSettings.DefaultFramingScale;

    [ObservableProperty]
    private float _cameraOffsetX = CameraFramingSettings.DefaultOffset;

    [ObservableProperty]
    private float _cameraOffsetY = CameraFramingSettings.DefaultOffset;

    /// <summary>
    /// Its name starts with "Is", not "Lighting", so setting it from OnPropertyChanged does not
    /// trigger the hook again.
    /// </summary>
    [ObservableProperty]
    private bool _isLightingInherited = true;

    [ObservableProperty]
    private string _lightingPresetId = LightingSettings.StudioPresetId;

    [ObservableProperty]
    private float _lightingBrightness;

    [ObservableProperty]
    private float _lightingKeyAzimuthDegrees;

    [ObservableProperty]
    private float _lightingKeyElevationDegrees;

    [ObservableProperty]
    private float _lightingWarmth;

    [ObservableProperty]
    private float _lightingFill;

    [ObservableProperty]
    private float _lightingSkyStrength = LightingSettings.DefaultSkyStrength;

    [ObservableProperty]
    private float _lightingSkyWarmthOffset = LightingSettings.DefaultSkyWarmthOffset;

    [ObservableProperty]
    private float _lightingGroundStrength = LightingSettings.DefaultGroundStrength;

    [ObservableProperty]
    private float _lightingGroundWarmthOffset = LightingSettings.DefaultGroundWarmthOffset;

    /// <summary>
    /// The petting area is edited in centimeters. LoadPetting multiplies meters by 100 and
    /// ToCharacterPettingSettings divides by 100, so 0.25 m shows as 25 and saves back as 0.25.
    /// </summary>
    [ObservableProperty]
    private double _pettingCenterOffsetXCentimeters;

    [ObservableProperty]
    private double _pettingCenterOffsetYCentimeters;

    [ObservableProperty]
    private double _pettingWidthCentimeters;

    [ObservableProperty]
    private double _pettingHeightCentimeters;

    /// <summary>
    /// Sets up the state every factory shares: one motion group per catalog state, default petting
    /// and inherited lighting.
    /// </summary>
    private CharacterEditorDraftView(CharacterEditorMode mode, string? characterId, LightingSettings inheritedLighting)
    {
        Mode = mode;
        CharacterId = characterId;
        // A null inheritedLighting falls back to LightingSettings.Default before it is normalized.
        _inheritedLighting = (inheritedLighting ?? LightingSettings.Default).Normalize();
        // Catalog groups come first in catalog order, so groups that ResolveMotionGroup adds for
        // unknown states always follow them.
        foreach (var definition in MotionStateCatalog.KnownAssignableStates)
        {
            // The index is the count before adding, so groups are numbered 0, 1, 2 in the order
            // they are added.
            MotionGroups.Add(new CharacterMotionGroupView(definition, MotionGroups.Count));
        }

        LoadPetting(CharacterPettingSettings.Default);
        // Goes through LoadLighting so the hook leaves IsLightingInherited true.
        LoadLighting(_inheritedLighting, inherited: true);
    }

    public ObservableCollection<CharacterMotionGroupView> MotionGroups { get; } = [];

    public ObservableCollection<CharacterFewShotExampleDraftView> FewShotExamples { get; } = [];

    /// <summary>
    /// Set only for a draft that creates a character, so a retried create is recognised as the
    /// same operation.
    /// </summary>
    public Guid? CreateOperationId { get; private init; }

    public DateTimeOffset? OriginalServerUpdatedAt { get; set; }

    /// <summary>The edited character's folder, which its motion paths are relative to.</summary>
    public string? DirectoryPath { get; private init; }

    /// <summary>
    /// Follows VrmPath, whose changes also announce this property; "models/a.vrm" gives "a.vrm",
    /// and a blank path gives null.
    /// </summary>
    public string? VrmFileName => string.IsNullOrWhiteSpace(VrmPath) ? null : Path.GetFileName(VrmPath);

    /// <summary>
    /// A draft has pending changes when it would save a payload other than the one it started
    /// with.
    /// </summary>
    public bool HasPendingChanges =>
        !string.Equals(_baselineFingerprint, CharacterEditorDraftFingerprint.Create(this), StringComparison.Ordinal);

    /// <summary>
    /// Starts from the default LLM settings and a fresh CreateOperationId; the baseline is taken
    /// last, so a new draft reports no pending changes until edited.
    /// </summary>
    public static CharacterEditorDraftView CreateNew(LightingSettings inheritedLighting)
    {
        var defaults = CharacterLlmSettings.Default;
        var draft = new CharacterEditorDraftView(CharacterEditorMode.Create, null, inheritedLighting)
        {
            CreateOperationId = Guid.NewGuid(),
        };
        draft.LoadLlm(defaults);
        draft._baselineFingerprint = CharacterEditorDraftFingerprint.Create(draft);
        return draft;
    }

    /// <summary>
    /// Loads every saved value, substituting defaults for an absent description, LLM, camera,
    /// lighting, petting or few-shot examples.
    /// </summary>
    public static CharacterEditorDraftView FromProfile(CharacterProfile profile, LightingSettings inheritedLighting)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var draft = new CharacterEditorDraftView(CharacterEditorMode.Edit, profile.Id, inheritedLighting)
        {
            OriginalServerUpdatedAt = profile.UpdatedAt,
            DirectoryPath = profile.DirectoryPath,
        };
        draft.DisplayName = profile.DisplayName;
        draft.Description = profile.Description ?? string.Empty;
        draft.PromptText = profile.PromptText;
        draft.Purpose = profile.Purpose;
        draft.LoadLlm(profile.Llm ?? CharacterLlmSettings.Default);
        draft.VoicepacketId = profile.VoicepacketId;
        draft.MarketplaceVoice = profile.MarketplaceVoice;
        draft.PreviewImagePath = profile.ResolvePreviewImagePath();
        draft.VrmPath = profile.ResolveVrmPath();
        draft.VrmAssetId = profile.VrmAssetId;
        draft.OfficialVrmModelId = profile.OfficialVrmModelId;
        draft.MarketplaceVrm = profile.MarketplaceVrm;
        draft.ExpressionMap = profile.ExpressionMap;
        // Camera values are normalized before they reach the editable fields.
        var camera = (profile.Camera ?? CameraFramingSettings.Default).Normalize();
        draft.CameraFramingScale = camera.FramingScale;
        draft.CameraOffsetX = camera.OffsetX;
        draft.CameraOffsetY = camera.OffsetY;
        // A profile without lighting counts as inherited. The settings that Resolve returns
        // against the app-level lighting are shown, and the stored mode alone decides the
        // inherited flag.
        var lighting = (profile.Lighting ?? CharacterLightingSettings.Inherit).Normalize();
        var inherited = lighting.Mode == CharacterLightingSettings.InheritMode;
        draft.LoadLighting(lighting.Resolve(draft._inheritedLighting), inherited);
        draft.LoadPetting(profile.Petting ?? CharacterPettingSettings.Default);
        draft.SetFewShotExamples(profile.FewShotExamples ?? []);
        // Keeps the profile's applied motion set so a later save sends it back.
        draft.ReplaceMotionAssignments(profile.MotionMap.Assignments, profile.MotionMap.AppliedSet);
        // Taken after every load so a freshly opened profile has no pending changes.
        draft._baselineFingerprint = CharacterEditorDraftFingerprint.Create(draft);
        return draft;
    }

    /// <summary>
    /// Rebuilds a draft kept for update recovery. The baseline is the fingerprint saved before the
    /// draft was kept (empty when it was never saved), so the restored edits count as pending.
    /// </summary>
    public static CharacterEditorDraftView FromRecoveryData(CharacterDraftRecoveryData data, string? savedFingerprint)
    {
        ArgumentNullException.ThrowIfNull(data);
        var draft = new CharacterEditorDraftView(data.Mode, data.CharacterId, data.InheritedLighting)
        {
            CreateOperationId = data.CreateOperationId,
            OriginalServerUpdatedAt = data.OriginalServerUpdatedAt,
        };
        // Restores the properties named in RecoveryInputs; the VRM asset id and expression map are
        // not among them and are set directly after.
        RecoveryInputValues.Restore(draft, data.Inputs, RecoveryInputs);
        draft.VrmAssetId = data.VrmAssetId;
        draft.ExpressionMap = data.ExpressionMap;
        draft.SetFewShotExamples(data.FewShotExamples);
        // ToRecoveryData does not store an applied motion set, so none is restored here.
        draft.ReplaceMotionAssignments(data.Motions, null);
        // Display names are matched by position in the same flattened group order ToRecoveryData
        // used; when the lengths differ, the extra entries on either side are left as they are.
        var motions = draft.MotionGroups.SelectMany(group => group.Motions).ToArray();
        for (var i = 0; i < motions.Length && i < data.MotionDisplayNames.Length; i++)
        {
            motions[i].DisplayName = data.MotionDisplayNames[i];
        }

        // Lighting is loaded through LoadLighting so the inherited flag follows the saved mode
        // instead of the hook.
        draft.LoadLighting(data.AppliedLighting, data.LightingMode == CharacterLightingSettings.InheritMode);
        // A null saved fingerprint becomes an empty baseline.
        draft._baselineFingerprint = savedFingerprint ?? string.Empty;
        return draft;
    }

    /// <summary>
    /// The draft as kept for update recovery; expressions come from the editor, which may hold
    /// changes not yet written into the draft.
    /// </summary>
    public CharacterDraftRecoveryData ToRecoveryData(CharacterExpressionMap expressionMap)
    {
        // Assignments, paths and display names are written as parallel arrays in this flattened
        // order, which FromRecoveryData relies on to restore names by position.
        var motions = MotionGroups.SelectMany(group => group.Motions).ToArray();
        // The later flag records whether the draft's lighting differs from the inherited lighting
        // it was built against.
        var lighting = ToCharacterLightingSettings();
        return new CharacterDraftRecoveryData(
            Mode,
            CharacterId,
            CreateOperationId,
            VrmAssetId,
            RecoveryInputValues.Capture(this, RecoveryInputs),
            motions.Select(motion => motion.BuildAssignment()).ToArray(),
            motions.Select(motion => motion.Path).ToArray(),
            BuildFewShotExamples().ToArray(),
            expressionMap,
            lighting.Mode,
            LightingSettings.CurrentProfileVersion,
            lighting.Settings,
            _inheritedLighting,
            lighting.Settings != _inheritedLighting,
            motions.Select(motion => motion.DisplayName).ToArray(),
            OriginalServerUpdatedAt);
    }

    /// <summary>
    /// OpenAI gets the six-level list; any other provider gets the four-level list.
    /// </summary>
    public static IReadOnlyList<string> GetEffortOptions(CharacterLlmProviderKind provider) =>
        provider == CharacterLlmProviderKind.OpenAI ? OpenAiEffortOptions : StandardEffortOptions;

    /// <summary>
    /// Called once a created character has its id; later saves then update it.
    /// </summary>
    public void PromoteToEdit(string characterId)
    {
        // Throws for a null, empty or blank id; CreateOperationId keeps its value.
        ArgumentException.ThrowIfNullOrWhiteSpace(characterId);
        CharacterId = characterId;
        Mode = CharacterEditorMode.Edit;
    }

    public void SetPreviewImagePath(string? path) => PreviewImagePath = path;

    /// <summary>
    /// A local file replaces any official or marketplace model.
    /// </summary>
    public void SetVrmPath(string path)
    {
        VrmPath = path;
        VrmAssetId = null;
        OfficialVrmModelId = null;
        MarketplaceVrm = null;
    }

    public void SetOfficialVrmModel(string path, Guid modelId)
    {
        // An official model keeps its local path next to its id, while the asset and marketplace
        // references are cleared.
        VrmPath = path;
        VrmAssetId = null;
        OfficialVrmModelId = modelId;
        MarketplaceVrm = null;
    }

    /// <summary>
    /// Only the reference is kept; the model is fetched after saving.
    /// </summary>
    public void SetMarketplaceVrm(MarketplaceCharacterAssetReferenceDto reference)
    {
        // Clears only the official model id; VrmPath and VrmAssetId keep their values.
        MarketplaceVrm = reference;
        OfficialVrmModelId = null;
    }

    /// <summary>
    /// A voicepacket and a marketplace voice exclude each other.
    /// </summary>
    public void SetVoicepacketId(Guid? voicepacketId)
    {
        // Passing null clears both voice sources.
        VoicepacketId = voicepacketId;
        MarketplaceVoice = null;
    }

    public void SetMarketplaceVoice(MarketplaceCharacterVoiceReferenceDto voice)
    {
        MarketplaceVoice = voice;
        VoicepacketId = null;
    }

    /// <summary>
    /// A null map becomes the empty map.
    /// </summary>
    public void SetExpressionMap(CharacterExpressionMap expressionMap) =>
        ExpressionMap = expressionMap ?? CharacterExpressionMap.Empty;

    public void SetFewShotExamples(IEnumerable<CharacterFewShotExample> examples)
    {
        // Replaces the list rather than merging into it, and copies each example into a new
        // editable row.
        FewShotExamples.Clear();
        foreach (var example in examples)
        {
            FewShotExamples.Add(new CharacterFewShotExampleDraftView(example.UserText, example.AssistantText));
        }
    }

    /// <summary>
    /// Returns a snapshot array; later edits to FewShotExamples do not change it.
    /// </summary>
    public IReadOnlyList<CharacterFewShotExample> BuildFewShotExamples() =>
        FewShotExamples
            .Select(example => new CharacterFewShotExample(example.UserText, example.AssistantText))
            .ToArray();

    public CharacterMotionSlotView AddMotion(CharacterMotionGroupView group, string path) => group.AddMotion(path);

    /// <summary>
    /// A state outside the catalog gets its own group through ResolveMotionGroup.
    /// </summary>
    public CharacterMotionSlotView AddMotion(string state, string path) => ResolveMotionGroup(state).AddMotion(path);

    /// <summary>
    /// An assignment already present for the same state and asset is reused instead of added twice.
    /// </summary>
    public CharacterMotionSlotView AddMotionAssignment(MotionAssignmentSpec assignment, string? previewPath = null) =>
        ResolveMotionGroup(assignment.Target).AddOrReuseMotion(assignment, previewPath);

    public void RemoveMotion(CharacterMotionSlotView motion)
    {
        // Removes the motion from the first group that holds it; a motion found in no group is
        // ignored.
        foreach (var group in MotionGroups)
        {
            if (group.Motions.Remove(motion))
            {
                return;
            }
        }
    }

    /// <summary>
    /// The order is group order, then each group's motion order.
    /// </summary>
    public IReadOnlyList<MotionAssignmentSpec> BuildMotionAssignments() =>
        MotionGroups
            .SelectMany(group => group.Motions)
            .Select(motion => motion.BuildAssignment())
            .ToArray();

    public void ReplaceMotionAssignments(IEnumerable<MotionAssignmentSpec> assignments, AppliedMotionSetMetadata? appliedSet)
    {
        // The groups themselves stay, including any added for unknown states; only their motions
        // are cleared.
        foreach (var group in MotionGroups)
        {
            group.Motions.Clear();
        }

        foreach (var assignment in assignments)
        {
            // Uses the group's AddMotion rather than AddOrReuseMotion, so the input is replayed as
            // given.
            ResolveMotionGroup(assignment.Target).AddMotion(assignment);
        }

        // The applied set is replaced, even by null.
        _appliedMotionSet = appliedSet;
    }

    /// <summary>
    /// Trims every motion name; returns false and changes nothing when any name is blank.
    /// </summary>
    public bool TryNormalizeMotionDisplayNames()
    {
        // Every name is checked before any is changed, so the result is all-or-nothing: " Wave "
        // becomes "Wave" only if no other name is blank.
        var motions = MotionGroups.SelectMany(group => group.Motions).ToArray();
        if (motions.Any(motion => string.IsNullOrWhiteSpace(motion.DisplayName)))
        {
            return false;
        }

        foreach (var motion in motions)
        {
            motion.DisplayName = motion.DisplayName.Trim();
        }

        return true;
    }

    /// <summary>
    /// Calibrations belong to one model, so a model change clears those of the base motions.
    /// </summary>
    public void ClearBaseGroundingCalibrations()
    {
        // Visits every motion in every group, unknown-state groups included.
        foreach (var motion in MotionGroups.SelectMany(group => group.Motions))
        {
            motion.ClearGroundingCalibration();
        }
    }

    /// <summary>
    /// A preset always makes the lighting custom, even when it matches the inherited values.
    /// </summary>
    public void ApplyLightingPreset(string presetId) =>
        LoadLighting(LightingSettings.FromPreset(presetId), inherited: false);

    public void ResetLightingToInherited() => LoadLighting(_inheritedLighting, inherited: true);

    public void ResetPettingSettings() => LoadPetting(CharacterPettingSettings.Default);

    /// <summary>
    /// Normalized on the way out as well as when loaded.
    /// </summary>
    public CameraFramingSettings ToCameraFramingSettings() =>
        new CameraFramingSettings(CameraFramingScale, CameraOffsetX, CameraOffsetY).Normalize();

    /// <summary>
    /// Inherited mode still carries the current values. The optional sky and ground values are set
    /// after construction, and the profile version is always the current one.
    /// </summary>
    public CharacterLightingSettings ToCharacterLightingSettings() =>
        new CharacterLightingSettings(
            IsLightingInherited ? CharacterLightingSettings.InheritMode : CharacterLightingSettings.CustomMode,
            new LightingSettings(
                LightingPresetId,
                LightingBrightness,
                LightingKeyAzimuthDegrees,
                LightingKeyElevationDegrees,
                LightingWarmth,
                LightingFill,
                LightingSettings.CurrentProfileVersion)
            {
                SkyStrength = LightingSkyStrength,
                SkyWarmthOffset = LightingSkyWarmthOffset,
                GroundStrength = LightingGroundStrength,
                GroundWarmthOffset = LightingGroundWarmthOffset,
            }).Normalize();

    /// <summary>
    /// Centimeters are divided by 100, cast to float and normalized: a 30 cm width saves as 0.3 m.
    /// </summary>
    public CharacterPettingSettings ToCharacterPettingSettings() =>
        new CharacterPettingSettings(
            (float)(PettingCenterOffsetXCentimeters / 100d),
            (float)(PettingCenterOffsetYCentimeters / 100d),
            (float)(PettingWidthCentimeters / 100d),
            (float)(PettingHeightCentimeters / 100d)).Normalize();

    /// <summary>
    /// A create has no id yet and sends an empty string. The display name and description are
    /// trimmed, but the prompt text is sent as typed.
    /// </summary>
    public CharacterProfileSaveRequest ToSaveRequest() =>
        new(
            CharacterId ?? string.Empty,
            DisplayName.Trim(),
            Description.Trim(),
            PreviewImagePath,
            VrmPath,
            PromptText,
            new CharacterLlmSettings(
                new WorkModelSettings(CharacterModel, CharacterEffort, CharacterServiceTier),
                CharacterProvider),
            BuildMotionAssignments(),
            ExpressionMap,
            VoicepacketId,
            Purpose,
            BuildFewShotExamples(),
            _appliedMotionSet,
            OfficialVrmModelId)
        {
            CreateOperationId = CreateOperationId,
            Camera = ToCameraFramingSettings(),
            Lighting = ToCharacterLightingSettings(),
            Petting = ToCharacterPettingSettings(),
            MarketplaceVrm = MarketplaceVrm,
            MarketplaceVoice = MarketplaceVoice,
        };

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base call goes first, so listeners hear of the edited value before the inherited
        // flag changes.
        base.OnPropertyChanged(e);
        // Editing any lighting value by hand turns inherited lighting into the draft's own.
        if (!_isLoadingLighting
            && e.PropertyName is { } name
            && name.StartsWith("Lighting", StringComparison.Ordinal))
        {
            // Only the name prefix is checked, so any property whose name begins with "Lighting"
            // switches the draft to custom lighting.
            IsLightingInherited = false;
        }
    }

    private CharacterMotionGroupView ResolveMotionGroup(string state)
    {
        // Groups are matched by MotionStateKey equality.
        var key = new MotionStateKey(state);
        var group = MotionGroups.FirstOrDefault(candidate => candidate.Key == key);
        if (group is not null)
        {
            return group;
        }

        // A state outside the catalog keeps its motions in a group of its own.
        group = new CharacterMotionGroupView(
            key,
            MotionPlaybackRequestKind.BaseState,
            state,
            folderPath: null,
            isUnknown: true,
            MotionGroups.Count);
        // The new group goes at the end with the next index and remains even after
        // ReplaceMotionAssignments clears its motions.
        MotionGroups.Add(group);
        return group;
    }

    private void LoadLlm(CharacterLlmSettings settings)
    {
        // Splits the settings into separate editable fields, which ToSaveRequest recombines into a
        // WorkModelSettings.
        CharacterProvider = settings.CharacterProvider;
        CharacterModel = settings.Character.Model;
        CharacterEffort = settings.Character.Effort;
        CharacterServiceTier = settings.Character.ServiceTier;
    }

    private void LoadLighting(LightingSettings settings, bool inherited)
    {
        // Values are normalized before any field changes.
        var normalized = settings.Normalize();
        // The finally block lowers the guard even if a setter throws, so later hand edits still
        // mark lighting as custom.
        _isLoadingLighting = true;
        try
        {
            LightingPresetId = normalized.PresetId;
            LightingBrightness = normalized.Brightness;
            LightingKeyAzimuthDegrees = normalized.KeyAzimuthDegrees;
            LightingKeyElevationDegrees = normalized.KeyElevationDegrees;
            LightingWarmth = normalized.Warmth;
            LightingFill = normalized.Fill;
            // Absent optional sky and ground values fall back to their defaults.
            LightingSkyStrength = normalized.SkyStrength ?? LightingSettings.DefaultSkyStrength;
            LightingSkyWarmthOffset = normalized.SkyWarmthOffset ?? LightingSettings.DefaultSkyWarmthOffset;
            LightingGroundStrength = normalized.GroundStrength ?? LightingSettings.DefaultGroundStrength;
            LightingGroundWarmthOffset = normalized.GroundWarmthOffset ?? LightingSettings.DefaultGroundWarmthOffset;
        }
        finally
        {
            _isLoadingLighting = false;
        }

        // Set after the guard is lowered; the hook ignores this property by name, so the flag
        // keeps the value passed in.
        IsLightingInherited = inherited;
    }

    private void LoadPetting(CharacterPettingSettings settings)
    {
        // Normalized meters become centimeters: 0.12 m shows as 12.
        var normalized = settings.Normalize();
        PettingCenterOffsetXCentimeters = normalized.CenterOffsetXMeters * 100d;
        PettingCenterOffsetYCentimeters = normalized.CenterOffsetYMeters * 100d;
        PettingWidthCentimeters = normalized.WidthMeters * 100d;
        PettingHeightCentimeters = normalized.HeightMeters * 100d;
    }
}
