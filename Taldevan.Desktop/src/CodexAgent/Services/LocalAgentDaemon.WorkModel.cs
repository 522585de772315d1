/*
 * Works out which work model, reasoning effort and service tier the agent runs with, and checks
 * submitted configuration values against the published options and the model catalog. The
 * resolvers read option descriptors from `_publishedWorkConfiguration` or `_workConfiguration` and
 * the catalog in `_workModelOptions`. Options are recognised by Id or Category through three
 * predicates. Values are looked up under the option's Id and then under fixed fallback keys such
 * as "model", "thought_level", "reasoning_effort", "effort" and "fast_mode". Validation first
 * checks the JSON kind and the published choices, then whether the selected model supports the
 * effort or fast mode.
 */
using System.Linq;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Returns null for a null configuration, and also when model, effort and tier all come out
    /// blank. For example, a configuration holding only fast_mode true yields empty model and
    /// effort with tier "fast".
    /// </summary>
    private WorkModelSettings ResolveEffectiveWorkModel(AgentProviderConfiguration effectiveConfiguration)
    {
        if (effectiveConfiguration is null)
        {
            return null;
        }

        // Each descriptor may be null when the published options lack it; ResolveEffectiveString
        // then returns null for model or effort, and the fast-mode branch is skipped.
        var modelOption = _publishedWorkConfiguration.Options.FirstOrDefault(IsModelConfigurationOption);
        var effortOption = _publishedWorkConfiguration.Options.FirstOrDefault(IsEffortConfigurationOption);
        var fastModeOption = _publishedWorkConfiguration.Options.FirstOrDefault(IsFastModeConfigurationOption);
        var model = ResolveEffectiveString(effectiveConfiguration, modelOption);
        var effort = ResolveEffectiveString(effectiveConfiguration, effortOption);
        string serviceTier = null;
        if (fastModeOption is not null)
        {
            // Looks up the option's own Id first, then the literal "fast_mode" key. The second
            // lookup runs only when the Id differs ordinally, e.g. an Id of "FAST_MODE" that the
            // case-insensitive predicate accepted.
            if (effectiveConfiguration.TryGetBoolean(fastModeOption.Id, out var fastMode)
                || (!string.Equals(fastModeOption.Id, "fast_mode", StringComparison.Ordinal)
                    && effectiveConfiguration.TryGetBoolean("fast_mode", out fastMode)))
            {
                serviceTier = fastMode ? "fast" : "standard";
            }
        }

        // An explicit "service_tier" value is used only when no fast-mode boolean produced a tier,
        // so a fast_mode flag overrides it.
        if (string.IsNullOrWhiteSpace(serviceTier) && effectiveConfiguration.TryGetString("service_tier", out var configuredTier))
        {
            serviceTier = configuredTier;
        }

        if (string.IsNullOrWhiteSpace(model) && string.IsNullOrWhiteSpace(effort) && string.IsNullOrWhiteSpace(serviceTier))
        {
            return null;
        }

        // Null parts are stored as empty strings, so the returned settings never carry null
        // fields.
        return new WorkModelSettings(
            model ?? string.Empty,
            effort ?? string.Empty,
            serviceTier ?? string.Empty);
    }

    /// <summary>
    /// Lookup order is the option's Id, then "model" for model options, then "thought_level",
    /// "reasoning_effort" and "effort" for effort options. The first key found wins, and a null
    /// option yields null.
    /// </summary>
    private static string ResolveEffectiveString(
        AgentProviderConfiguration effectiveConfiguration,
        AgentConfigurationOptionDescriptor option)
    {
        if (option is null)
        {
            return null;
        }

        if (effectiveConfiguration.TryGetString(option.Id, out var value))
        {
            return value;
        }

        if (IsModelConfigurationOption(option)
            && effectiveConfiguration.TryGetString("model", out value))
        {
            return value;
        }

        if (IsEffortConfigurationOption(option))
        {
            if (effectiveConfiguration.TryGetString("thought_level", out value)
                || effectiveConfiguration.TryGetString("reasoning_effort", out value)
                || effectiveConfiguration.TryGetString("effort", out value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Starts from the provider defaults and overlays the configuration's resolved values only when
    /// its state is Available. It then snaps the model to a catalog entry and drops effort or fast
    /// mode that entry cannot use.
    /// </summary>
    private WorkModelSettings ResolveWorkModelFromConfiguration(AgentConfigurationSnapshot configuration)
    {
        var defaults = ResolveProviderDefaultWorkModel();
        var model = defaults.Model;
        var effort = defaults.Effort;
        var serviceTier = defaults.ServiceTier;
        if (configuration.State != AgentConfigurationPublicationState.Available)
        {
            return new WorkModelSettings(model, effort, serviceTier);
        }

        var modelOption = configuration.Options.FirstOrDefault(IsModelConfigurationOption);
        // Blank resolved values leave the provider default in place rather than clearing it.
        if (!string.IsNullOrWhiteSpace(modelOption?.ResolvedValue))
        {
            model = modelOption.ResolvedValue;
        }

        var effortOption = configuration.Options.FirstOrDefault(IsEffortConfigurationOption);
        if (!string.IsNullOrWhiteSpace(effortOption?.ResolvedValue))
        {
            effort = effortOption.ResolvedValue;
        }

        var fastModeOption = configuration.Options.FirstOrDefault(IsFastModeConfigurationOption);
        // The tier changes only when the descriptor carries a boolean resolved value; otherwise
        // the default tier stays.
        if (fastModeOption?.ResolvedBooleanValue is { } fastModeEnabled)
        {
            serviceTier = fastModeEnabled ? "fast" : "standard";
        }

        // Falls back from a case-insensitive Id match to the catalog's default entry and then to
        // its first entry; the result is null only when the catalog is empty.
        var selectedModel = _workModelOptions.FirstOrDefault(option =>
            string.Equals(option.Id, model, StringComparison.OrdinalIgnoreCase))
            ?? _workModelOptions.FirstOrDefault(option => option.IsDefault)
            ?? _workModelOptions.FirstOrDefault();
        if (selectedModel is not null)
        {
            // Replaces the configured model with the catalog Id, so a configured "Foo" matching
            // catalog entry "foo" becomes "foo".
            model = selectedModel.Id;
            // Effort is reset to the model's default only when some catalog entry lists efforts. A
            // catalog with no effort lists leaves any effort unchanged.
            if (_workModelOptions.Any(option => option.SupportedEfforts.Count > 0)
                && !selectedModel.SupportedEfforts.Any(option => string.Equals(option.Id, effort, StringComparison.OrdinalIgnoreCase)))
            {
                effort = selectedModel.DefaultEffort;
            }

            // The tier is forced to "standard" only when fast mode exists somewhere in the catalog
            // and the selected model lacks it.
            if (_workModelOptions.Any(option => option.SupportsFastMode) && !selectedModel.SupportsFastMode)
            {
                serviceTier = "standard";
            }
        }

        return new WorkModelSettings(model, effort, serviceTier);
    }

    /// <summary>
    /// Matches the normalized provider id ordinally against three known ids. Any other provider
    /// gets empty model and effort with a "standard" tier.
    /// </summary>
    private WorkModelSettings ResolveProviderDefaultWorkModel()
    {
        var providerId = WorkerAgentProviderIds.Normalize(_settings.ResolvedRuntime.ProviderId);
        if (string.Equals(providerId, "github-copilot", StringComparison.Ordinal))
        {
            return LocalAgentDefaults.CopilotWorkModel;
        }

        if (string.Equals(providerId, "opencode", StringComparison.Ordinal))
        {
            return LocalAgentDefaults.OpenCodeWorkModel;
        }

        if (string.Equals(providerId, "openai-codex", StringComparison.Ordinal))
        {
            return LocalAgentDefaults.CodexWorkModel;
        }

        return new WorkModelSettings(string.Empty, string.Empty, "standard");
    }

    /// <summary>
    /// Uses the same fallback keys as ResolveEffectiveString on the raw JSON values, plus
    /// "fast_mode" for the fast-mode option. On a miss, value is reset to default before returning
    /// false.
    /// </summary>
    private static bool TryResolveDesiredConfigurationValue(
        AgentProviderConfiguration desired,
        AgentConfigurationOptionDescriptor option,
        out JsonElement value)
    {
        if (desired.Values.TryGetValue(option.Id, out value))
        {
            return true;
        }

        if (IsModelConfigurationOption(option)
            && desired.Values.TryGetValue("model", out value))
        {
            return true;
        }

        if (IsEffortConfigurationOption(option)
            && (desired.Values.TryGetValue("thought_level", out value)
                || desired.Values.TryGetValue("reasoning_effort", out value)
                || desired.Values.TryGetValue("effort", out value)))
        {
            return true;
        }

        if (IsFastModeConfigurationOption(option) && desired.Values.TryGetValue("fast_mode", out value))
        {
            return true;
        }

        value = default;
        return false;
    }
    /// <summary>
    /// Returns null only for an empty catalog; otherwise it always returns some catalog entry, even
    /// when nothing in the configuration names one.
    /// </summary>
    private AgentModelDescriptor ResolveSelectedWorkModelDescriptor(AgentProviderConfiguration desired = null)
    {
        if (_workModelOptions.Count == 0)
        {
            return null;
        }

        var modelOption = _workConfiguration.Options.FirstOrDefault(IsModelConfigurationOption);
        string modelId = null;
        if (modelOption is not null
            && desired is not null
            && TryResolveDesiredConfigurationValue(desired, modelOption, out var desiredModelValue)
            && desiredModelValue.ValueKind == JsonValueKind.String)
        {
            // A submitted model selection wins when it names a known model.
            var desiredModelId = desiredModelValue.GetString();
            // A desired value counts only if it is a non-blank JSON string naming a catalog Id,
            // ignoring case; anything else falls through to the option's resolved value.
            if (!string.IsNullOrWhiteSpace(desiredModelId)
                && _workModelOptions.Any(option => string.Equals(
                    option.Id,
                    desiredModelId,
                    StringComparison.OrdinalIgnoreCase)))
            {
                modelId = desiredModelId;
            }
        }

        if (string.IsNullOrWhiteSpace(modelId))
        {
            modelId = modelOption?.ResolvedValue;
        }

        var selectedModel = _workModelOptions.FirstOrDefault(option =>
            string.Equals(option.Id, modelId, StringComparison.OrdinalIgnoreCase));
        // Same fallback as ResolveWorkModelFromConfiguration: the default entry, then index 0,
        // which the Count check above guarantees exists.
        selectedModel ??= _workModelOptions.FirstOrDefault(option => option.IsDefault)
            ?? _workModelOptions[0];
        return selectedModel;
    }

    /// <summary>
    /// Called without a desired configuration, so the check uses the currently resolved model, not
    /// one submitted alongside the effort.
    /// </summary>
    private bool IsEffortSupportedBySelectedModel(string effort)
    {
        return IsEffortSupportedBySelectedModel(effort, ResolveSelectedWorkModelDescriptor());
    }

    private bool IsEffortSupportedBySelectedModel(string effort, AgentModelDescriptor selectedModel)
    {
        // When no catalog entry lists efforts, every effort is accepted, including blank ones.
        if (!_workModelOptions.Any(option => option.SupportedEfforts.Count > 0))
        {
            return true;
        }

        return selectedModel is not null
            && selectedModel.SupportedEfforts.Any(option =>
                string.Equals(option.Id, effort, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsFastModeSupportedBySelectedModel()
    {
        return IsFastModeSupportedBySelectedModel(ResolveSelectedWorkModelDescriptor());
    }

    private bool IsFastModeSupportedBySelectedModel(AgentModelDescriptor selectedModel)
    {
        // When no catalog entry supports fast mode, fast mode is not restricted and this returns
        // true; otherwise only a selected model flagged as supporting it passes.
        if (_workModelOptions.Any(option => option.SupportsFastMode))
        {
            return selectedModel?.SupportsFastMode == true;
        }

        return true;
    }
    /// <summary>
    /// Throws InvalidOperationException for the first failed rule and returns normally when the
    /// value is acceptable.
    /// </summary>
    private void ValidateProviderConfigurationValue(AgentConfigurationOptionDescriptor option, JsonElement value)
    {
        switch (option.Type)
        {
            case AgentConfigurationOptionType.Select:
                if (value.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidOperationException($"設定項目 '{option.Id}' には文字列値が必要です。");
                }

                var selectedValue = value.GetString();
                // Select values must be non-blank and match a published choice exactly, with
                // case-sensitive ordinal comparison; an option with no resolved choices rejects
                // every value.
                if (string.IsNullOrWhiteSpace(selectedValue)
                    || option.ResolvedChoices.Count == 0
                    || !option.ResolvedChoices.Any(choice => string.Equals(choice.Value, selectedValue, StringComparison.Ordinal)))
                {
                    throw new InvalidOperationException($"設定項目 '{option.Id}' に未公開の値は設定できません。");
                }

                if (IsEffortConfigurationOption(option) && !IsEffortSupportedBySelectedModel(selectedValue))
                {
                    throw new InvalidOperationException(
                        $"設定項目 '{option.Id}' の値 '{selectedValue}' は現在のモデルでは利用できません。");
                }

                break;

            case AgentConfigurationOptionType.Boolean:
                if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidOperationException($"設定項目 '{option.Id}' にはboolean値が必要です。");
                }

                // Only enabling fast mode is checked against the model; false is accepted for any
                // model.
                if (IsFastModeConfigurationOption(option) && value.GetBoolean() && !IsFastModeSupportedBySelectedModel())
                {
                    throw new InvalidOperationException("現在のモデルではFast modeを利用できません。");
                }

                break;

            default:
                // Option types other than Select and Boolean are rejected outright, even with a
                // well-formed value.
                throw new InvalidOperationException($"設定項目 '{option.Id}' の型には対応していません。");
        }
    }

    /// <summary>
    /// A model option is recognised by either its Id or its Category, compared case-insensitively.
    /// </summary>
    private static bool IsModelConfigurationOption(AgentConfigurationOptionDescriptor option)
    {
        return string.Equals(option.Id, "model", StringComparison.OrdinalIgnoreCase)
            || string.Equals(option.Category, "model", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEffortConfigurationOption(AgentConfigurationOptionDescriptor option)
    {
        return string.Equals(option.Id, "reasoning_effort", StringComparison.OrdinalIgnoreCase)
            || string.Equals(option.Id, "thought_level", StringComparison.OrdinalIgnoreCase)
            || string.Equals(option.Id, "effort", StringComparison.OrdinalIgnoreCase)
            || string.Equals(option.Category, "thought_level", StringComparison.OrdinalIgnoreCase)
            || string.Equals(option.Category, "effort", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the other two predicates, fast mode is matched only by Id, never by Category.
    /// </summary>
    private static bool IsFastModeConfigurationOption(AgentConfigurationOptionDescriptor option)
    {
        return string.Equals(option.Id, "fast_mode", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the catalog reports image input for the model or treats it as a Gemma-family
    /// selection.
    /// </summary>
    private static bool IsCerebrasImageInputModel(string model)
    {
        return CerebrasCharacterModelCatalog.SupportsImageInput(model)
            || CerebrasCharacterModelCatalog.IsGemmaFamilySelection(model);
    }

    /// <summary>
    /// For OpenAI only the OpenAiGpt56LunaModel constant counts, ignoring case. Every other
    /// provider kind goes through the Cerebras catalog check.
    /// </summary>
    private static bool IsCharacterImageInputModel(
        Taldevan.Desktop.Features.Characters.Models.CharacterLlmProviderKind provider,
        string model)
    {
        if (provider == Taldevan.Desktop.Features.Characters.Models.CharacterLlmProviderKind.OpenAI)
        {
            return string.Equals(model, OpenAiGpt56LunaModel, StringComparison.OrdinalIgnoreCase);
        }

        return IsCerebrasImageInputModel(model);
    }

}
