/*
 * Holds the persisted agent settings record and the data carried into a settings migration.
 * Runtime, WorkModel and per-provider entries are stored as nullable values, and the JSON-ignored
 * resolved properties turn them into usable ones. ResolvedRuntime falls back to the default
 * runtime. ResolvedWorkModel picks a provider-specific fallback, then prefers a matching
 * ProviderSettings entry, found through TryGetProviderConfiguration, over the top-level WorkModel
 * before normalizing the result.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record AgentSettings(
    string Workspace,
    string SelectedMicrophoneDeviceId,
    string SelectedCharacterId,
    Guid? SelectedVoicepacketId,
    WorkerHarnessKind WorkerHarnessKind = WorkerHarnessKind.Codex,
    WorkModelSettings WorkModel = null,
    AgentRuntimeSettings Runtime = null,
    bool RuntimeProviderConfirmed = false,
    int SchemaVersion = AgentSettings.CurrentSchemaVersion,
    IReadOnlyDictionary<string, AgentProviderConfiguration> ProviderSettings = null
)
{
    /// <summary>
    /// Written into SchemaVersion both by Default and by the constructor's default argument, so
    /// newly created settings carry the current version.
    /// </summary>
    public const int CurrentSchemaVersion = 5;
    public AudioDeviceSelectionMode MicrophoneSelectionMode { get; init; }
    public AudioDeviceSelectionMode SpeakerSelectionMode { get; init; }
    public string SelectedSpeakerDeviceName { get; init; } = string.Empty;
    public int? SelectedSpeakerDeviceNameOrdinal { get; init; }

    public static AgentSettings Default(string workspace) =>
        new(
            Workspace: workspace,
            SelectedMicrophoneDeviceId: string.Empty,
            SelectedCharacterId: "default",
            SelectedVoicepacketId: null,
            RuntimeProviderConfirmed: false,
            SchemaVersion: CurrentSchemaVersion,
            ProviderSettings: null
        );

    /// <summary>
    /// Recomputed from other members on each read, so it is kept out of the serialized JSON.
    /// </summary>
    [JsonIgnore]
    public WorkModelSettings ResolvedWorkModel
    {
        get
        {
            // The fallback is chosen by exact ordinal match on the raw provider id: "opencode"
            // yields OpenCodeWorkModel, while any unlisted id, including a differently cased one,
            // yields DefaultWorkModel.
            var fallback = string.Equals(
                    ResolvedRuntime.ProviderId,
                    "github-copilot",
                    StringComparison.Ordinal
                )
                ? LocalAgentDefaults.CopilotWorkModel
                : string.Equals(
                        ResolvedRuntime.ProviderId,
                        "opencode",
                        StringComparison.Ordinal
                    )
                    ? LocalAgentDefaults.OpenCodeWorkModel
                    : string.Equals(
                            ResolvedRuntime.ProviderId,
                            "openai-codex",
                            StringComparison.Ordinal
                        )
                        ? LocalAgentDefaults.CodexWorkModel
                        : LocalAgentDefaults.DefaultWorkModel;
            // A matching provider entry wins and builds its settings over the fallback. Only
            // without such an entry is WorkModel used; it may be null, and the fallback is still
            // passed to the normalizer.
            return WorkModelSettingsNormalizer.Normalize(
                TryGetProviderConfiguration(ResolvedRuntime.ProviderId, out var providerConfiguration)
                    ? providerConfiguration.ToWorkModelSettings(fallback)
                    : WorkModel,
                fallback
            );
        }
    }

    [JsonIgnore]
    public AgentRuntimeSettings ResolvedRuntime => Runtime ?? AgentRuntimeSettings.Default;

    public bool TryGetProviderConfiguration(
        string providerId,
        out AgentProviderConfiguration configuration
    )
    {
        configuration = null;
        if (ProviderSettings is null)
            return false;
        // Both the requested id and each key go through the same normalization, so keys that
        // normalize equal will match. The first such entry with a non-null value, in enumeration
        // order, is returned, and null values are skipped.
        var normalizedProviderId = WorkerAgentProviderIds.Normalize(providerId);
        foreach (var pair in ProviderSettings)
        {
            if (
                string.Equals(
                    WorkerAgentProviderIds.Normalize(pair.Key),
                    normalizedProviderId,
                    StringComparison.Ordinal
                )
                && pair.Value is not null
            )
            {
                configuration = pair.Value;
                return true;
            }
        }

        return false;
    }
}

public sealed record AgentSettingsMigrationData(
    string CharacterSystemPrompt,
    Guid? SelectedVoicepacketId
)
{
    public static AgentSettingsMigrationData Default { get; } =
        new(
            LocalAgentDefaults.CharacterSystemPrompt,
            SelectedVoicepacketId: null
        );
}
