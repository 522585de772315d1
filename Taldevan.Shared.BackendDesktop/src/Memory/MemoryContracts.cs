/*
 * Immutable records describing memory context sections, conversation turns, per-system settings
 * and prompt templates, plus list-wrapping records for bulk responses and upserts.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Taldevan.Shared.BackendDesktop.Memory;

public sealed record MemoryContextSectionDto(string SystemType, string Title, string Content, int TokenCount, int Priority);
public sealed record MemoryTurnsRequest(string ConversationId, IReadOnlyList<MemoryTurnMessageDto> Messages);
/// <summary>
/// Config is kept as a raw JsonElement, so any JSON shape fits here without a dedicated record
/// type.
/// </summary>
public sealed record MemorySettingDto(string SystemType, bool IsEnabled, int Priority, JsonElement Config);
public sealed record MemorySettingsResponse(IReadOnlyList<MemorySettingDto> Settings);
/// <summary>
/// Upserts reuse the same setting shape that the settings response returns.
/// </summary>
public sealed record MemorySettingsUpsertRequest(IReadOnlyList<MemorySettingDto> Settings);
public sealed record MemoryPromptDto(string TemplateId, string SystemType, string TemplateKey, string DefaultContent, bool HasOverride, string EffectiveContent);
public sealed record MemoryPromptsResponse(IReadOnlyList<MemoryPromptDto> Prompts);
public sealed record MemoryPromptUpsertRequest(string Content);
