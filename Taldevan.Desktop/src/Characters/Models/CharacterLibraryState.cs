/*
 * Records describing a character library: the stored state (schema version, selected id, display
 * order), a snapshot pairing that state with loaded profiles, the selected profile and warnings,
 * and a request carrying edits for one profile.
 */
namespace Taldevan.Desktop.Features.Characters.Models;

public sealed record CharacterLibraryState(int SchemaVersion, string SelectedCharacterId, string[] Order)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Built once and shared by every caller; it selects "default" and lists it as the sole Order
    /// entry.
    /// </summary>
    public static CharacterLibraryState Default { get; } = new(CurrentSchemaVersion, "default", new[] { "default" });
}

/// <summary>
/// Revision falls back to 0 when a caller omits it.
/// </summary>
public sealed record CharacterLibrarySnapshot(
    CharacterLibraryState State,
    IReadOnlyList<CharacterProfile> Characters,
    CharacterProfile SelectedCharacter,
    IReadOnlyList<string> Warnings,
    long Revision = 0);

/// <summary>
/// Parameters after MotionAssignments may be omitted, leaving null or ConversationOnly.
/// </summary>
public sealed record CharacterProfileSaveRequest(
    string CharacterId,
    string DisplayName,
    string Description,
    string? PreviewImageSourcePath,
    string? VrmSourcePath,
    string? PromptText,
    CharacterLlmSettings Llm,
    IReadOnlyList<Taldevan.Desktop.Features.Motion.Models.MotionAssignmentSpec> MotionAssignments,
    CharacterExpressionMap? ExpressionMap = null,
    Guid? VoicepacketId = null,
    CharacterPurpose Purpose = CharacterPurpose.ConversationOnly,
    IReadOnlyList<CharacterFewShotExample>? FewShotExamples = null,
    Taldevan.Desktop.Features.Motion.Models.AppliedMotionSetMetadata? AppliedSet = null,
    Guid? OfficialVrmModelId = null)
{
    /// <summary>
    /// These init-only members sit outside the constructor, so callers set them with an object
    /// initializer; otherwise they stay null.
    /// </summary>
    public Guid? CreateOperationId { get; init; }
    public Taldevan.Shared.DesktopUnity.Models.CameraFramingSettings? Camera { get; init; }
    public Taldevan.Desktop.Features.Display.Models.CharacterLightingSettings? Lighting { get; init; }
    public CharacterPettingSettings? Petting { get; init; }
    public Taldevan.Shared.BackendDesktop.Characters.MarketplaceCharacterAssetReferenceDto? MarketplaceVrm { get; init; }
    public Taldevan.Shared.BackendDesktop.Characters.MarketplaceCharacterVoiceReferenceDto? MarketplaceVoice { get; init; }
}
