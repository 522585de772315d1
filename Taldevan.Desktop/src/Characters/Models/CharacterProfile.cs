/*
 * Holds a character's stored profile: identity, prompt, LLM settings, timestamps, purpose,
 * optional few-shot examples, and init-only camera, lighting, petting and asset reference
 * settings. Members marked JsonIgnore are left out of System.Text.Json serialization and keep
 * their empty defaults unless they are set with an initializer. The two Resolve methods turn the
 * stored preview image and VRM strings into a usable URL or full path.
 */
using System.Text.Json.Serialization;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Shared.BackendDesktop.Characters;
using Taldevan.Shared.DesktopUnity.Models;

namespace Taldevan.Desktop.Features.Characters.Models;

public sealed record CharacterProfile(
    int SchemaVersion,
    string Id,
    string DisplayName,
    string? Description,
    string? PreviewImage,
    string? Vrm,
    string Prompt,
    CharacterLlmSettings Llm,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    CharacterPurpose Purpose = CharacterPurpose.ConversationOnly,
    IReadOnlyList<CharacterFewShotExample>? FewShotExamples = null)
{
    public const int CurrentSchemaVersion = 7;

    /// <summary>
    /// Relative asset paths resolve against this directory, so a profile that never has it set can
    /// only resolve URLs and rooted paths.
    /// </summary>
    [JsonIgnore]
    public string DirectoryPath { get; init; } = string.Empty;

    [JsonIgnore]
    public string PromptText { get; init; } = string.Empty;

    [JsonIgnore]
    public CharacterMotionMap MotionMap { get; init; } = CharacterMotionMap.Empty;

    [JsonIgnore]
    public CharacterExpressionMap ExpressionMap { get; init; } = CharacterExpressionMap.Empty;

    public Guid? VoicepacketId { get; init; }

    public CameraFramingSettings Camera { get; init; } = CameraFramingSettings.Default;

    public CharacterLightingSettings Lighting { get; init; } = CharacterLightingSettings.Inherit;

    public CharacterPettingSettings Petting { get; init; } = CharacterPettingSettings.Default;

    public Guid? PreviewAssetId { get; init; }

    public Guid? VrmAssetId { get; init; }

    public Guid? OfficialVrmModelId { get; init; }

    public MarketplaceCharacterAssetReferenceDto? MarketplaceVrm { get; init; }

    public MarketplaceCharacterVoiceReferenceDto? MarketplaceVoice { get; init; }

    public string? ResolvePreviewImagePath()
        => ResolveOptionalRelativePath(PreviewImage);

    public string? ResolveVrmPath()
        => ResolveOptionalRelativePath(Vrm);

    private string? ResolveOptionalRelativePath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        // Only http and https URIs return early. A Windows drive path parses as a file URI, so it
        // falls through to the rooted-path check.
        if (Uri.TryCreate(relativePath, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return uri.ToString();
        }

        if (Path.IsPathRooted(relativePath))
        {
            return Path.GetFullPath(relativePath);
        }

        // Returns null here rather than resolving against the process's current working directory.
        if (string.IsNullOrWhiteSpace(DirectoryPath))
        {
            return null;
        }

        return Path.GetFullPath(Path.Combine(DirectoryPath, relativePath));
    }
}
