/*
 * Tracks whether the worker coding-agent provider is reachable and builds the Japanese status
 * messages shown for that state. It also maps character LLM provider kinds to the backend provider
 * name, model, reasoning effort and telemetry labels. Finally, it merges per-provider
 * configuration dictionaries with the option snapshot held in _workConfiguration. Updates never
 * edit the incoming dictionary: each one builds a new ordinal dictionary keyed by normalized
 * provider id and calls Clone on the copied values. Saved values are applied only when the
 * snapshot is Available and a value fits a published option's type and choices, so any other saved
 * value is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Resets all four availability fields together, so a connection-failure flag or message from
    /// an earlier failure cannot leak into FormatAgentUnavailableActionMessage.
    /// </summary>
    private void MarkProviderAvailable()
    {
        _providerAvailable = true;
        _providerInstallationState = AgentInstallationState.Available;
        _providerUnavailableIsConnectionFailure = false;
        _providerUnavailableMessage = null;
    }

    /// <summary>
    /// Besides recording the failure, clears the connected flag, sets the auth status back to
    /// "unknown" and passes the same message to ResetWorkConfiguration.
    /// </summary>
    private void MarkProviderUnavailable(string message, bool isConnectionFailure)
    {
        _providerAvailable = false;
        _providerUnavailableIsConnectionFailure = isConnectionFailure;
        _providerUnavailableMessage = message;
        _codexConnected = false;
        _authStatus = "unknown";
        // The message field is assigned above, so the reset receives the message just recorded.
        ResetWorkConfiguration(_providerUnavailableMessage);
    }

    private string FormatAgentUnavailableActionMessage()
    {
        // This check comes first, so until a runtime provider is confirmed the generic selection
        // prompt is returned whatever the availability flags say.
        if (!_settings.RuntimeProviderConfirmed)
        {
            return "WorkerAI連携は無効です。設定の「はじめてガイド」からCodex、"
                + "GitHub Copilot、またはOpenCodeを選択してください。";
        }
        var providerName = _providerRegistry.ResolveDisplayName(
            _settings.ResolvedRuntime.ProviderId);
        // The "not found" text is used only when the provider is unavailable for a reason other
        // than a connection failure. Every other case, including _providerAvailable being true,
        // falls through to the connection message.
        if (!_providerAvailable && !_providerUnavailableIsConnectionFailure)
        {
            return $"コーディングエージェント({providerName})が見つかりません。"
                + "設定画面で確認してください。";
        }
        return $"コーディングエージェント({providerName})に接続できません。"
            + "設定画面で再確認してください。";
    }

    private string CreateProviderConnectionFailureMessage(string providerId)
    {
        // Gives the same text as the last branch of FormatAgentUnavailableActionMessage, but for
        // an explicit provider id instead of the resolved runtime.
        return $"コーディングエージェント({_providerRegistry.ResolveDisplayName(providerId)})に接続できません。"
            + "設定画面で再確認してください。";
    }

    private static string FormatWorkModelLabel(WorkModelSettings settings)
    {
        // For example, Model "m", Effort "high" and ServiceTier "fast" give "m / high / fast".
        return $"{settings.Model} / {settings.Effort} / {settings.ServiceTier}";
    }

    private static string ResolveCharacterObservationProvider(
        CharacterLlmProviderKind provider)
    {
        // Composing the two helpers gives "openai" only for OpenAI. Google maps to Google and then
        // to "cerebras", and every other kind becomes Cerebras and then "cerebras".
        return ResolveBackendCharacterProvider(
            ResolveBackendCharacterProviderKind(provider));
    }

    private string ResolveWorkerObservationProvider(string providerId)
    {
        // An id missing from the registry yields "unknown" instead of failing.
        return _providerRegistry.TryGet(
            providerId,
            out var definition)
            ? definition.TelemetryKey
            : "unknown";
    }

    private static string ResolveCharacterObservationKind(
        CharacterLlmProviderKind provider)
    {
        // Returns the same kind for every provider.
        return "workflow";
    }

    private static string ResolveCharacterObservationOperation(
        CharacterLlmProviderKind provider)
    {
        // Only a kind that collapses to OpenAI gets the OpenAI operation. Google, Cerebras and any
        // other value get the Cerebras one.
        return ResolveBackendCharacterProviderKind(provider)
            == CharacterLlmProviderKind.OpenAI
            ? "openai.character.turn"
            : "cerebras.character.turn";
    }

    private static string ResolveCharacterObservationSpanName(
        CharacterLlmProviderKind provider)
    {
        // The span name and the resource below are the same constant for every provider.
        return "codex.desktop.backend_llm_character_turn";
    }

    private static string ResolveCharacterObservationResource(
        CharacterLlmProviderKind provider)
    {
        return "codex.desktop.backend_llm_character_turn";
    }

    private static CharacterLlmProviderKind ResolveBackendCharacterProviderKind(
        CharacterLlmProviderKind provider)
    {
        // Any kind other than Google or OpenAI, including an undefined enum value, collapses to
        // Cerebras.
        return provider switch
        {
            CharacterLlmProviderKind.Google => CharacterLlmProviderKind.Google,
            CharacterLlmProviderKind.OpenAI => CharacterLlmProviderKind.OpenAI,
            _ => CharacterLlmProviderKind.Cerebras
        };
    }

    private static string ResolveBackendCharacterProvider(
        CharacterLlmProviderKind provider)
    {
        return provider == CharacterLlmProviderKind.OpenAI ? "openai" : "cerebras";
    }

    private static string ResolveBackendCharacterModel(
        CharacterLlmProviderKind provider)
    {
        // Google requests the literal "cerebras-latest-model", OpenAI uses OpenAiGpt56LunaModel,
        // and every other kind falls back to the default character model.
        return provider switch
        {
            CharacterLlmProviderKind.Google => "cerebras-latest-model",
            CharacterLlmProviderKind.OpenAI => OpenAiGpt56LunaModel,
            _ => CharacterLlmSettings.Default.Character.Model
        };
    }

    private static string NormalizeBackendCharacterRequestModel(
        CharacterLlmProviderKind provider,
        string model)
    {
        // For OpenAI both branches return OpenAiGpt56LunaModel, because
        // ResolveBackendCharacterModel(OpenAI) returns that same constant. The case-insensitive
        // match only decides which path produces it.
        if (provider == CharacterLlmProviderKind.OpenAI)
        {
            return string.Equals(
                model,
                OpenAiGpt56LunaModel,
                StringComparison.OrdinalIgnoreCase)
                ? OpenAiGpt56LunaModel
                : ResolveBackendCharacterModel(provider);
        }
        // For Google, or for a Gemma-family model under any non-OpenAI provider, the id is
        // normalized through the catalogue without a selectability check.
        if (provider == CharacterLlmProviderKind.Google
            || CerebrasCharacterModelCatalog.IsGemmaFamilySelection(model))
        {
            return CerebrasCharacterModelCatalog.NormalizeStoredSelectionId(model);
        }
        // Other Cerebras models must be selectable in the catalogue. Otherwise the provider
        // default from ResolveBackendCharacterModel is used.
        if (CerebrasCharacterModelCatalog.IsSelectable(model))
        {
            return CerebrasCharacterModelCatalog.NormalizeStoredSelectionId(model);
        }
        return ResolveBackendCharacterModel(provider);
    }

    private static string ResolveCharacterPreviewRequestModel(
        CharacterLlmSettings settings)
    {
        var model = settings.Character.Model;
        // A blank or whitespace model skips normalization and takes the provider default directly.
        return string.IsNullOrWhiteSpace(model)
            ? ResolveBackendCharacterModel(settings.CharacterProvider)
            : NormalizeBackendCharacterRequestModel(settings.CharacterProvider, model);
    }

    private static string NormalizeBackendCharacterReasoningEffort(
        CharacterLlmProviderKind provider,
        string model,
        string effort)
    {
        // For the OpenAI model, effort must be non-null because Trim is called on it. The value is
        // trimmed, lowercased and checked against a fixed list: " High " becomes "high", while
        // "ultra" becomes "none".
        if (provider == CharacterLlmProviderKind.OpenAI
            && string.Equals(
                model,
                OpenAiGpt56LunaModel,
                StringComparison.OrdinalIgnoreCase))
        {
            var trimmed = effort.Trim().ToLowerInvariant();
            return trimmed is "none" or "low" or "medium"
                or "high" or "xhigh" or "max"
                ? effort.Trim().ToLowerInvariant()
                : "none";
        }
        // Non-OpenAI providers with Google or a known catalogue model get catalogue normalization,
        // where null becomes "none". Every other case, such as OpenAI with a different model or an
        // unknown Cerebras model, returns effort unchanged and untrimmed.
        return (provider == CharacterLlmProviderKind.Google
            || CerebrasCharacterModelCatalog.IsKnownSelection(model))
            && provider != CharacterLlmProviderKind.OpenAI
                ? CerebrasCharacterModelCatalog
                    .NormalizeReasoningEffort(model, effort)
                    ?? "none"
                : effort;
    }

    private static string ResolveBackendCharacterProviderDisplayName(
        CharacterLlmProviderKind provider)
    {
        // Google is shown as "Cerebras", matching the backend provider string chosen for it. Kinds
        // outside these three get a generic label.
        return provider switch
        {
            CharacterLlmProviderKind.OpenAI => "OpenAI",
            CharacterLlmProviderKind.Cerebras => "Cerebras",
            CharacterLlmProviderKind.Google => "Cerebras",
            _ => "キャラクター"
        };
    }

    private static WorkModelSettings GetDefaultWorkModel(string providerId)
    {
        // The comparisons are exact and ordinal with no normalization, so an id in a different
        // case, such as "OpenCode", falls through to DefaultWorkModel.
        if (string.Equals(
            providerId,
            "github-copilot",
            StringComparison.Ordinal))
        {
            return LocalAgentDefaults.CopilotWorkModel;
        }
        if (string.Equals(
            providerId,
            "opencode",
            StringComparison.Ordinal))
        {
            return LocalAgentDefaults.OpenCodeWorkModel;
        }
        return string.Equals(
            providerId,
            "openai-codex",
            StringComparison.Ordinal)
            ? LocalAgentDefaults.CodexWorkModel
            : LocalAgentDefaults.DefaultWorkModel;
    }

    private IReadOnlyDictionary<string, AgentProviderConfiguration> UpdateProviderSettings(
        IReadOnlyDictionary<string, AgentProviderConfiguration> settings,
        string providerId,
        WorkModelSettings workModel,
        bool updateModel = true,
        bool updateEffort = true,
        bool updateFastMode = true)
    {
        // Copies every non-null entry under its normalized key. If two keys normalize to the same
        // id, the one enumerated later wins.
        var updated = new Dictionary<string, AgentProviderConfiguration>(
            StringComparer.Ordinal);
        AgentProviderConfiguration? selectedExisting = null;
        if (settings is not null)
        {
            foreach (var entry in settings)
            {
                if (entry.Value is null) continue;
                var normalizedExistingProviderId =
                    WorkerAgentProviderIds.Normalize(entry.Key);
                var normalizedEntry = entry.Value.Clone();
                updated[normalizedExistingProviderId] = normalizedEntry;
                // selectedExisting points at the clone rather than the input value, so later edits
                // never reach the caller's dictionary. With duplicate keys it ends up as the last
                // matching entry.
                if (string.Equals(
                    normalizedExistingProviderId,
                    WorkerAgentProviderIds.Normalize(providerId),
                    StringComparison.Ordinal))
                {
                    selectedExisting = normalizedEntry;
                }
            }
        }

        var normalizedProviderId =
            WorkerAgentProviderIds.Normalize(providerId);
        var configuration = selectedExisting
            ?? new AgentProviderConfiguration();
        // With no published options, the whole work model is written only when all three update
        // flags are set. If any flag is false, the existing configuration, or a new empty one, is
        // stored unchanged.
        if (_workConfiguration.Options.Count == 0
            && updateModel
            && updateEffort
            && updateFastMode)
        {
            updated[normalizedProviderId] = configuration
                .WithWorkModelSettings(workModel);
            return updated;
        }

        // Each field is written only when a matching option is published. Without removes the
        // generic key and the option's own id first, so no older alias entry remains next to the
        // new value.
        var modelOption = _workConfiguration.Options.FirstOrDefault(IsModelConfigurationOption);
        if (updateModel && modelOption is not null)
        {
            configuration = configuration
                .Without("model", modelOption.Id)
                .WithString(modelOption.Id, workModel.Model);
        }
        var effortOption = _workConfiguration.Options.FirstOrDefault(IsEffortConfigurationOption);
        if (updateEffort && effortOption is not null)
        {
            configuration = configuration
                .Without(
                    "reasoning_effort",
                    "thought_level",
                    "effort",
                    effortOption.Id)
                .WithString(effortOption.Id, workModel.Effort);
        }
        // The boolean is true only when ServiceTier equals "fast" ignoring case: "Fast" gives true
        // and "standard" gives false.
        var fastModeOption = _workConfiguration.Options.FirstOrDefault(IsFastModeConfigurationOption);
        if (updateFastMode && fastModeOption is not null)
        {
            configuration = configuration
                .Without("fast_mode", fastModeOption.Id)
                .WithBoolean(
                    fastModeOption.Id,
                    string.Equals(
                        workModel.ServiceTier,
                        "fast",
                        StringComparison.OrdinalIgnoreCase));
        }
        updated[normalizedProviderId] = configuration;
        return updated;
    }

    private static AgentProviderConfiguration SetDesiredConfigurationValue(
        AgentProviderConfiguration configuration,
        AgentConfigurationOptionDescriptor option,
        JsonElement value)
    {
        // Applies the same alias removal as UpdateProviderSettings but stores the raw JSON value.
        // Options that are not model, effort or fast mode are simply set by their id.
        if (IsModelConfigurationOption(option))
        {
            return configuration
                .Without("model", option.Id)
                .WithValue(option.Id, value);
        }
        if (IsEffortConfigurationOption(option))
        {
            return configuration
                .Without(
                    "reasoning_effort",
                    "thought_level",
                    "effort",
                    option.Id)
                .WithValue(option.Id, value);
        }
        return IsFastModeConfigurationOption(option)
            ? configuration
                .Without("fast_mode", option.Id)
                .WithValue(option.Id, value)
            : configuration.WithValue(option.Id, value);
    }

    private static IReadOnlyDictionary<string, AgentProviderConfiguration>
        UpdateProviderConfiguration(
            IReadOnlyDictionary<string, AgentProviderConfiguration> settings,
            string providerId,
            AgentProviderConfiguration configuration)
    {
        // Unlike UpdateProviderSettings, values are not checked for null before Clone. The given
        // configuration replaces the target entry wholesale, including an entry whose raw key
        // normalizes to the same id.
        var normalizedProviderId = WorkerAgentProviderIds.Normalize(providerId);
        var updated = new Dictionary<string, AgentProviderConfiguration>(
            StringComparer.Ordinal);
        if (settings is not null)
        {
            foreach (var entry in settings)
            {
                updated[WorkerAgentProviderIds.Normalize(entry.Key)] =
                    entry.Value.Clone();
            }
        }

        updated[normalizedProviderId] = configuration.Clone();
        return updated;
    }

    private AgentProviderConfiguration ResolveCurrentProviderConfiguration()
    {
        // Returns an empty configuration unless the published snapshot is Available. This means
        // nothing saved is applied while options are unpublished.
        if (_workConfiguration.State != AgentConfigurationPublicationState.Available)
        {
            return new AgentProviderConfiguration();
        }
        var desired = _settings.TryGetProviderConfiguration(
            _settings.ResolvedRuntime.ProviderId,
            out var configuration)
                ? configuration
                : new AgentProviderConfiguration();
        var selectedModel = ResolveSelectedWorkModelDescriptor(desired);
        var values = new AgentProviderConfiguration();
        // The result contains only ids of published options, each carrying a saved value that
        // passes the type checks below.
        foreach (var option in _workConfiguration.Options)
        {
            if (!TryResolveDesiredConfigurationValue(desired, option, out var value))
            {
                continue;
            }
            // A select value must be a non-blank string matching a published choice exactly. An
            // effort value must also be supported by the selected model.
            if (option.Type == AgentConfigurationOptionType.Select)
            {
                if (value.ValueKind != JsonValueKind.String) continue;
                var selectedValue = value.GetString();
                if (string.IsNullOrWhiteSpace(selectedValue)
                    || option.ResolvedChoices.Count == 0
                    || !option.ResolvedChoices.Any(choice =>
                        string.Equals(choice.Value, selectedValue, StringComparison.Ordinal)))
                {
                    continue;
                }
                if (IsEffortConfigurationOption(option)
                    && !IsEffortSupportedBySelectedModel(selectedValue, selectedModel))
                {
                    continue;
                }
            }
            else if (option.Type != AgentConfigurationOptionType.Boolean
                || value.ValueKind is not JsonValueKind.True and not JsonValueKind.False
                || IsFastModeConfigurationOption(option)
                && !IsFastModeSupportedBySelectedModel(selectedModel))
            {
                continue;
            }
            values = values.WithValue(option.Id, value);
        }

        return values;
    }

    private static AgentConfigurationSnapshot OverlayDesiredConfiguration(
        AgentConfigurationSnapshot published,
        AgentProviderConfiguration desired)
    {
        // Unlike ResolveCurrentProviderConfiguration, this does not check whether the selected
        // model supports the effort or fast-mode value. A saved value that fails the type or
        // choice test leaves the published current value in place.
        if (published.State != AgentConfigurationPublicationState.Available)
        {
            return published;
        }
        var options = published.Options
            .Select(option =>
            {
                if (!TryResolveDesiredConfigurationValue(
                    desired,
                    option,
                    out var value))
                {
                    return option;
                }
                if (option.Type == AgentConfigurationOptionType.Select
                    && value.ValueKind == JsonValueKind.String)
                {
                    var selectedValue = value.GetString();
                    if (!string.IsNullOrWhiteSpace(selectedValue)
                        && option.ResolvedChoices.Any(choice =>
                            string.Equals(choice.Value, selectedValue, StringComparison.Ordinal)))
                    {
                        return option with { CurrentValue = selectedValue };
                    }
                }
                else if (option.Type == AgentConfigurationOptionType.Boolean
                    && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    return option with { CurrentBooleanValue = value.GetBoolean() };
                }
                return option;
            })
            .ToArray();
        // Returns a new snapshot through a with-expression, leaving the published instance
        // untouched.
        return published with { Options = options };
    }

    private WorkModelSettings? ResolvePublishedWorkModel()
    {
        // Returns null unless the model catalogue is available, a model option is published, and
        // the user has an explicit saved model selection.
        if (_workModelCatalogAvailable
            && _workConfiguration.Options.Any(IsModelConfigurationOption)
            && HasDesiredModelSelection())
        {
            return ResolveCurrentWorkModel();
        }
        return null;
    }

    private bool HasDesiredModelSelection()
    {
        var modelOption = _workConfiguration.Options
            .FirstOrDefault(IsModelConfigurationOption);
        // The saved model must be a non-blank string among the published choices and must differ,
        // ignoring case, from the default work model's name. Choosing the default therefore counts
        // as having no selection.
        return modelOption is not null
            && _settings.TryGetProviderConfiguration(
                _settings.ResolvedRuntime.ProviderId,
                out var desired)
            && TryResolveDesiredConfigurationValue(
                desired,
                modelOption,
                out var value)
            && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString())
            && modelOption.ResolvedChoices.Any(choice =>
                string.Equals(choice.Value, value.GetString(), StringComparison.Ordinal))
            && !string.Equals(
                value.GetString(),
                LocalAgentDefaults.DefaultWorkModel.Model,
                StringComparison.OrdinalIgnoreCase);
    }

    private WorkModelSettings ResolveCurrentWorkModel()
    {
        // Reads the model from the published snapshot in _workConfiguration, not from saved
        // settings.
        return ResolveWorkModelFromConfiguration(_workConfiguration);
    }
}
