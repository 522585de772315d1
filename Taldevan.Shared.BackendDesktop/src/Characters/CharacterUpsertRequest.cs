/*
 * Bundles a character's text settings, asset and voice ids, few-shot examples and raw JSON scene,
 * motion and expression data into one immutable record with value equality.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Taldevan.Shared.BackendDesktop.Characters;

/// <summary>
/// The three trailing parameters default to null, so callers may omit the official model id and
/// both marketplace references.
/// </summary>
public sealed record CharacterUpsertRequest(
    string DisplayName,
    string Description,
    string Purpose,
    Guid? PreviewAssetId,
    Guid? VrmAssetId,
    string Prompt,
    CharacterLlmSettingsDto CharacterLlm,
    Guid? VoicepacketId,
    IReadOnlyList<CharacterFewShotExampleDto> FewShotExamples,
    JsonElement? Scene,
    JsonElement? Motion,
    JsonElement? Expression,
    Guid? OfficialVrmModelId = null,
    MarketplaceCharacterAssetReferenceDto? MarketplaceVrm = null,
    MarketplaceCharacterVoiceReferenceDto? MarketplaceVoice = null
);
