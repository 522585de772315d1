/*
 * An immutable record that bundles a character's IDs, text fields, LLM settings, few-shot examples
 * and timestamps. Scene, motion and expression are kept as untyped JsonElement values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Taldevan.Shared.BackendDesktop.Characters;

/// <summary>
/// The last three parameters default to null, so constructor callers may leave them out.
/// </summary>
public sealed record CharacterResponse(
    Guid Id,
    Guid UserId,
    string DisplayName,
    string Description,
    string Purpose,
    Guid? PreviewAssetId,
    string? PreviewImageUrl,
    Guid? VrmAssetId,
    string Prompt,
    CharacterLlmSettingsDto CharacterLlm,
    Guid? VoicepacketId,
    IReadOnlyList<CharacterFewShotExampleDto> FewShotExamples,
    JsonElement Scene,
    JsonElement Motion,
    JsonElement Expression,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    Guid? OfficialVrmModelId = null,
    MarketplaceCharacterAssetReferenceDto? MarketplaceVrm = null,
    MarketplaceCharacterVoiceReferenceDto? MarketplaceVoice = null);
