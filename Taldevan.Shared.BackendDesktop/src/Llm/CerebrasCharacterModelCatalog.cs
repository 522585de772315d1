/*
 * Maps the selection ids stored on characters to Cerebras model definitions and to the upstream
 * model ids sent to the provider. Every lookup first trims and lowercases the input, then matches
 * it ordinally against four fixed definitions, so " Qwen-3.8-27B " finds the Qwen entry. The
 * normalize methods repair stored or provisioned ids by moving legacy, retired or unknown ids to
 * the latest alias, while the resolve methods refuse retired models. Effort strings are mapped per
 * model family, and unknown selections follow the GPT-OSS rules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Taldevan.Shared.BackendDesktop;

namespace Taldevan.Shared.BackendDesktop.Llm;

/// <summary>
/// Immutable description of one model; ReplacementSelectionId is the id a character should move to,
/// and when it is null the catalog falls back to the latest alias.
/// </summary>
public sealed record CerebrasCharacterModelDefinition(
    string SelectionId,
    string UpstreamModelId,
    string DisplayName,
    string DefaultEffort,
    bool SupportsImageInput,
    bool IsDefault,
    bool IsSelectable,
    CerebrasCharacterModelAvailability Availability,
    string? ReplacementSelectionId)
{
    public bool IsRetired => Availability == CerebrasCharacterModelAvailability.Retired;

    /// <summary>
    /// Compares the raw SelectionId without trimming or case folding, so it holds only for the
    /// exact catalog constant.
    /// </summary>
    public bool IsLatestAlias =>
        string.Equals(SelectionId, CerebrasCharacterModelCatalog.LatestSelectionId, StringComparison.Ordinal);
}

public static class CerebrasCharacterModelCatalog
{
    public const string Provider = "cerebras";
    public const string LatestSelectionId = "cerebras-latest-model";
    public const string Qwen3827BSelectionId = "qwen-3.8-27b";
    public const string Qwen3827BUpstreamModelId = "qwen-3.8-27b";
    public const string Gemma431BSelectionId = "gemma-4-31b";
    public const string GptOss120BSelectionId = "gpt-oss-120b";
    public const string Gemma431BUpstreamModelId = "gemma-4-31b";
    public const string GptOss120BUpstreamModelId = "gpt-oss-120b";

    public const string LegacyGoogleGemma431BSelectionId = "gemma-4-31b-it";
    public const string DefaultEffort = "none";
    public const string DefaultServiceTier = "fast";
    public const string ModelUnavailableError = "llm_model_unavailable";
    public const string ModelUnavailableMessage = "The selected model is no longer available.";

    /// <summary>
    /// The latest alias and the Qwen entry share one upstream model id, so both reach the same
    /// provider model under different selection ids.
    /// </summary>
    public static readonly CerebrasCharacterModelDefinition Latest = new(
        SelectionId: LatestSelectionId,
        UpstreamModelId: Qwen3827BUpstreamModelId,
        DisplayName: "Cerebras 最新モデル（現在: Qwen 3.8 27B）",
        DefaultEffort: DefaultEffort,
        SupportsImageInput: true,
        IsDefault: true,
        IsSelectable: true,
        Availability: CerebrasCharacterModelAvailability.Available,
        ReplacementSelectionId: null);

    public static readonly CerebrasCharacterModelDefinition Qwen3827B = new(
        SelectionId: Qwen3827BSelectionId,
        UpstreamModelId: Qwen3827BUpstreamModelId,
        DisplayName: "Cerebras Qwen 3.8 27B",
        DefaultEffort: DefaultEffort,
        SupportsImageInput: true,
        IsDefault: false,
        IsSelectable: true,
        Availability: CerebrasCharacterModelAvailability.Available,
        ReplacementSelectionId: LatestSelectionId);

    /// <summary>
    /// Retired and not selectable, but still found by TryGet, so stored ids keep a display name
    /// while ResolveUpstreamModelId rejects them.
    /// </summary>
    public static readonly CerebrasCharacterModelDefinition Gemma431B = new(
        SelectionId: Gemma431BSelectionId,
        UpstreamModelId: Gemma431BUpstreamModelId,
        DisplayName: "Cerebras Gemma 4 31B",
        DefaultEffort: DefaultEffort,
        SupportsImageInput: true,
        IsDefault: false,
        IsSelectable: false,
        Availability: CerebrasCharacterModelAvailability.Retired,
        ReplacementSelectionId: LatestSelectionId);

    public static readonly CerebrasCharacterModelDefinition GptOss120B = new(
        SelectionId: GptOss120BSelectionId,
        UpstreamModelId: GptOss120BUpstreamModelId,
        DisplayName: "Cerebras GPT-OSS 120B",
        DefaultEffort: "low",
        SupportsImageInput: false,
        IsDefault: false,
        IsSelectable: true,
        Availability: CerebrasCharacterModelAvailability.Available,
        ReplacementSelectionId: null);

    private static readonly ReadOnlyCollection<CerebrasCharacterModelDefinition> AllModels = Array.AsReadOnly(
        new[] { Latest, Qwen3827B, Gemma431B, GptOss120B });

    public static IReadOnlyList<CerebrasCharacterModelDefinition> All => AllModels;

    /// <summary>
    /// Builds a new array on every read; with the current entries it holds the latest alias, Qwen
    /// and GPT-OSS.
    /// </summary>
    public static IReadOnlyList<CerebrasCharacterModelDefinition> Selectable =>
        AllModels.Where(model => model.IsSelectable).ToArray();

    public static CerebrasCharacterModelDefinition Default => Latest;

    public static bool TryGet(string? selectionId, out CerebrasCharacterModelDefinition? definition)
    {
        var normalized = NormalizeSelectionId(selectionId);
        if (normalized is null)
        {
            definition = null;
            return false;
        }

        foreach (var model in AllModels)
        {
            if (!string.Equals(model.SelectionId, normalized, StringComparison.Ordinal))
            {
                continue;
            }

            definition = model;
            return true;
        }

        definition = null;
        return false;
    }

    public static bool IsKnownSelection(string? selectionId) =>
        TryGet(selectionId, out _);

    public static bool IsSelectable(string? selectionId) =>
        TryGet(selectionId, out var definition) && definition!.IsSelectable;

    public static bool IsRetired(string? selectionId) =>
        TryGet(selectionId, out var definition) && definition!.IsRetired;

    public static bool SupportsImageInput(string? selectionId) =>
        TryGet(selectionId, out var definition) && definition!.SupportsImageInput;

    public static bool IsLatestAlias(string? selectionId) =>
        string.Equals(NormalizeSelectionId(selectionId), LatestSelectionId, StringComparison.Ordinal);

    /// <summary>
    /// Matches both the current Gemma id and the legacy id, which TryGet alone does not recognize.
    /// </summary>
    public static bool IsGemmaFamilySelection(string? selectionId)
    {
        var normalized = NormalizeSelectionId(selectionId);
        return string.Equals(normalized, Gemma431BSelectionId, StringComparison.Ordinal)
            || string.Equals(normalized, LegacyGoogleGemma431BSelectionId, StringComparison.Ordinal);
    }

    public static string ResolveUpstreamModelId(string? selectionId)
    {
        // Unknown ids throw ArgumentException and retired ones throw InvalidOperationException;
        // TryResolveUpstreamModelId returns null in both cases instead.
        if (!TryGet(selectionId, out var definition))
        {
            throw new ArgumentException("Unknown Cerebras character model.", nameof(selectionId));
        }

        if (definition!.IsRetired)
        {
            throw new InvalidOperationException("Retired Cerebras character models cannot be resolved.");
        }

        return definition.UpstreamModelId;
    }

    public static string? TryResolveUpstreamModelId(string? selectionId) =>
        TryGet(selectionId, out var definition) && !definition!.IsRetired
            ? definition.UpstreamModelId
            : null;

    /// <summary>
    /// Unknown ids and entries without a replacement both yield the latest alias; for example,
    /// gpt-oss-120b gives "cerebras-latest-model".
    /// </summary>
    public static string ReplacementSelectionId(string? selectionId) =>
        TryGet(selectionId, out var definition)
            ? definition!.ReplacementSelectionId ?? LatestSelectionId
            : LatestSelectionId;

    /// <summary>
    /// For unknown ids the trimmed input is returned with its original casing, and null input gives
    /// an empty string.
    /// </summary>
    public static string DisplayName(string? selectionId) =>
        TryGet(selectionId, out var definition)
            ? definition!.DisplayName
            : selectionId?.Trim() ?? string.Empty;

    public static string NormalizeStoredSelectionId(string? selectionId)
    {
        var normalized = NormalizeSelectionId(selectionId);
        if (string.Equals(normalized, LegacyGoogleGemma431BSelectionId, StringComparison.Ordinal))
        {
            return LatestSelectionId;
        }

        // Known ids, including the retired gemma-4-31b, are kept in normalized form; unknown or
        // blank ids become the default, which is the latest alias.
        return IsKnownSelection(normalized)
            ? normalized!
            : Default.SelectionId;
    }

    public static string NormalizeProvisionedSelectionId(string? selectionId)
    {
        // Applies the stored normalization, then also moves the retired gemma-4-31b to the latest
        // alias, so a provisioned character does not start on the retired Gemma entry.
        var normalized = NormalizeStoredSelectionId(selectionId);
        return IsGemmaFamilySelection(normalized)
            ? LatestSelectionId
            : normalized;
    }

    public static string FormatUnavailableMessage(string? selectionId)
    {
        var selectedName = DisplayName(selectionId);
        // A null or blank id gives an empty display name, and in that case the Gemma name is
        // shown.
        if (string.IsNullOrWhiteSpace(selectedName))
        {
            selectedName = Gemma431B.DisplayName;
        }

        // The Japanese text names the unavailable model and tells the user to pick the latest
        // Cerebras model in character editing.
        return $"選択中の「{selectedName}」は提供終了のため利用できません。キャラクター編集で「Cerebras 最新モデル」を選択してください。";
    }

    public static string NormalizeReasoningEffort(string? selectionId, string? effort)
    {
        // Effort is trimmed and lowercased before matching, so " XHigh" becomes "xhigh" and then
        // maps to "high".
        var normalized = effort?.Trim().ToLowerInvariant();
        if (!TryGet(selectionId, out var definition))
        {
            // Unknown selections follow the GPT-OSS rules, so a blank effort gives "low" rather
            // than "none".
            return NormalizeGptOssEffort(normalized);
        }

        // The latest alias, Qwen and Gemma accept "none"; empty, "minimal" and unrecognized values
        // fall back to "none", and "xhigh" is capped at "high".
        if (definition!.IsLatestAlias || string.Equals(definition.SelectionId, Qwen3827BSelectionId, StringComparison.Ordinal)
            || string.Equals(definition.SelectionId, Gemma431BSelectionId, StringComparison.Ordinal))
        {
            return normalized switch
            {
                null or "" or "none" or "minimal" => DefaultEffort,
                "low" => "low",
                "medium" => "medium",
                "high" or "xhigh" => "high",
                _ => DefaultEffort
            };
        }

        return NormalizeGptOssEffort(normalized);
    }

    public static string NormalizeStoredEffort(string? selectionId, string? effort)
    {
        var normalized = effort?.Trim().ToLowerInvariant();
        // "minimal" becomes "none" for every model, whereas NormalizeReasoningEffort turns it into
        // "low" for GPT-OSS.
        if (string.Equals(normalized, "minimal", StringComparison.Ordinal))
        {
            return DefaultEffort;
        }

        // A blank effort takes the model's default ("low" for GPT-OSS, "none" for other or unknown
        // models); any other value is stored lowercased without being checked against a list.
        return string.IsNullOrWhiteSpace(normalized)
            ? (TryGet(selectionId, out var definition) ? definition!.DefaultEffort : DefaultEffort)
            : normalized;
    }

    /// <summary>
    /// GPT-OSS has no "none" level: "none" and "minimal" rise to "low", and unrecognized values
    /// become "medium".
    /// </summary>
    private static string NormalizeGptOssEffort(string? normalized)
    {
        return normalized switch
        {
            null or "" => GptOss120B.DefaultEffort,
            "none" or "minimal" or "low" => "low",
            "medium" => "medium",
            "high" or "xhigh" => "high",
            _ => "medium"
        };
    }

    private static string? NormalizeSelectionId(string? selectionId)
    {
        var normalized = selectionId?.Trim().ToLowerInvariant();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }
}
