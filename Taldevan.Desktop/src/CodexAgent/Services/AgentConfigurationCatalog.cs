/*
 * Converts a list of model descriptors into a configuration snapshot of session options, and reads
 * model descriptors back out of a snapshot. FromModels always builds a "model" select option whose
 * choices keep each descriptor. It adds an effort select and a fast-mode boolean only when some
 * model supports them. ExtractModels uses those kept descriptors, rebuilding one only for a choice
 * that lacks it.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public static class AgentConfigurationCatalog
{
    public static AgentConfigurationSnapshot FromModels(IReadOnlyList<AgentModelDescriptor> models)
    {
        ArgumentNullException.ThrowIfNull(models);
        // An empty list gives a NotPublished snapshot with no options and a message instead of
        // throwing.
        if (models.Count == 0)
        {
            return new AgentConfigurationSnapshot(
                AgentConfigurationPublicationState.NotPublished,
                Array.Empty<AgentConfigurationOptionDescriptor>(),
                "このProviderは設定項目を公開していません。既定設定で実行します。");
        }

        // The first model flagged IsDefault wins, otherwise the first listed; for A, B(default),
        // C(default) this picks B.
        var defaultModel = models.FirstOrDefault(model => model.IsDefault) ?? models[0];
        var choices = models
            .Select(model => new AgentConfigurationChoiceDescriptor(
                model.Id,
                model.DisplayName,
                model.Description,
                model))
            .ToArray();
        var options = new List<AgentConfigurationOptionDescriptor>
        {
            new(
                "model",
                "Model",
                "model",
                AgentConfigurationOptionType.Select,
                CurrentValue: defaultModel.Id,
                Choices: choices,
                Scope: AgentConfigurationScope.Session)
        };

        // Efforts of all models are merged and deduplicated by ordinal Id, keeping the first
        // occurrence, so "high" and "High" stay separate choices.
        var efforts = models
            .SelectMany(model => model.SupportedEfforts)
            .GroupBy(effort => effort.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        if (efforts.Length > 0)
        {
            // The current value is the default model's DefaultEffort only if that model lists it
            // among its own efforts; otherwise null.
            options.Add(new AgentConfigurationOptionDescriptor(
                "reasoning_effort",
                "Reasoning effort",
                "model_config",
                AgentConfigurationOptionType.Select,
                CurrentValue: defaultModel.SupportedEfforts.Any(effort => string.Equals(effort.Id, defaultModel.DefaultEffort, StringComparison.Ordinal))
                    ? defaultModel.DefaultEffort : null,
                Choices: efforts.Select(effort => new AgentConfigurationChoiceDescriptor(
                        effort.Id,
                        effort.Id,
                        effort.Description))
                    .ToArray(),
                Scope: AgentConfigurationScope.Session));
        }

        // Fast mode is offered, off by default, when any model supports it.
        if (models.Any(model => model.SupportsFastMode))
        {
            options.Add(new AgentConfigurationOptionDescriptor(
                "fast_mode",
                "Fast",
                "model_config",
                AgentConfigurationOptionType.Boolean,
                null,
                null,
                null,
                false,
                Scope: AgentConfigurationScope.Session));
        }

        return new AgentConfigurationSnapshot(
            AgentConfigurationPublicationState.Available,
            options);
    }

    public static IReadOnlyList<AgentModelDescriptor> ExtractModels(AgentConfigurationSnapshot configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Every choice of each matching option becomes one model, and duplicates across options
        // are kept.
        return configuration.Options
            .Where(option => option.Type == AgentConfigurationOptionType.Select
                && (string.Equals(option.Id, "model", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(option.Category, "model", StringComparison.OrdinalIgnoreCase)))
            .SelectMany(option => option.ResolvedChoices.Select(choice => (option, choice)))
            .Select(item =>
            {
                // A choice without a Model becomes a descriptor built from its value, label and
                // description, with no efforts.
                var model = item.choice.Model
                    ?? new AgentModelDescriptor(item.choice.Value, item.choice.Label, "none", Array.Empty<AgentReasoningEffortDescriptor>(), Description: item.choice.Description);
                // A non-blank DefaultValue overrides IsDefault: with "b", choice "b" is true and
                // "a" false; when it is blank, each model keeps its own flag.
                return model with
                {
                    IsDefault = string.IsNullOrWhiteSpace(item.option.DefaultValue)
                        ? model.IsDefault
                        : string.Equals(item.choice.Value, item.option.DefaultValue, StringComparison.Ordinal)
                };
            })
            .ToArray();
    }
}
