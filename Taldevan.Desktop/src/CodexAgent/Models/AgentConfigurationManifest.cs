using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Presentation-neutral descriptor for one provider configuration option.
/// </summary>
/// <param name="Id">Stable provider-defined option identifier.</param>
/// <param name="Label">User-facing option label.</param>
/// <param name="Category">User-facing provider-defined category.</param>
/// <param name="Type">Primitive value shape used by the option.</param>
/// <param name="CurrentValue">Provider-advertised current value when available.</param>
/// <param name="DefaultValue">Provider-advertised default value when available.</param>
/// <param name="CurrentBooleanValue">Provider-advertised current Boolean value when available.</param>
/// <param name="DefaultBooleanValue">Provider-advertised default Boolean value when available.</param>
/// <param name="Choices">Provider-advertised choices for choice or multi-choice options.</param>
/// <param name="Description">Provider-advertised option description.</param>
/// <param name="Scope">Scope the option applies to; defaults to the session.</param>
public sealed record AgentConfigurationOptionDescriptor(
    string Id,
    string Label,
    string Category,
    AgentConfigurationOptionType Type,
    string? CurrentValue = null,
    string? DefaultValue = null,
    bool? CurrentBooleanValue = null,
    bool? DefaultBooleanValue = null,
    IReadOnlyList<AgentConfigurationChoiceDescriptor>? Choices = null,
    string? Description = null,
    AgentConfigurationScope Scope = AgentConfigurationScope.Session)
{
    /// <summary>Choices guaranteed to be non-null regardless of how the descriptor was built.</summary>
    public IReadOnlyList<AgentConfigurationChoiceDescriptor> ResolvedChoices
        => Choices ?? Array.Empty<AgentConfigurationChoiceDescriptor>();

    /// <summary>Current value falling back to the provider default when no current value exists.</summary>
    public string? ResolvedValue => CurrentValue ?? DefaultValue;

    /// <summary>Current Boolean value falling back to the provider default when absent.</summary>
    public bool? ResolvedBooleanValue => CurrentBooleanValue ?? DefaultBooleanValue;
}

/// <summary>
/// Configurable state advertised by a connected agent provider.
/// </summary>
public sealed record AgentConfigurationSnapshot(
    AgentConfigurationPublicationState State,
    IReadOnlyList<AgentConfigurationOptionDescriptor> Options,
    string? Message = null)
{
    /// <summary>
    /// Shared single instance; its empty option list is safe to share because the array cannot
    /// grow.
    /// </summary>
    public static AgentConfigurationSnapshot NotRequested { get; } = new(
        AgentConfigurationPublicationState.NotRequested,
        Array.Empty<AgentConfigurationOptionDescriptor>());

    /// <summary>True when a run may proceed, either with bound options or with Codex defaults.</summary>
    public bool IsRunnable => State is AgentConfigurationPublicationState.Available
        or AgentConfigurationPublicationState.NotPublished;
}

/// <summary>
/// Open JSON configuration payload sent with the next turn request. Unknown provider-owned
/// keys are preserved independently; the recognized compatibility bridge reads `model`,
/// `reasoning_effort`/`thought_level`/`effort`, and `service_tier`/`fast_mode`.
/// </summary>
public sealed class AgentProviderConfiguration
{
    /// <summary>
    /// Every top-level property without a matching member lands here on deserialization and is
    /// written back flat on serialization, which is how unknown provider keys round-trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> Values { get; set; } = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

    public bool TryGetString(string id, out string value)
    {
        value = string.Empty;
        // The assignment inside the condition runs only after the kind check passes, so a
        // non-string element leaves value as the empty string; an empty string value also returns
        // false.
        return Values.TryGetValue(id, out var element) &&
               element.ValueKind == JsonValueKind.String &&
               (value = element.GetString() ?? string.Empty).Length > 0;
    }

    public bool TryGetBoolean(string id, out bool value)
    {
        value = false;
        // Only JSON true or false count; a string "true" or a number returns false with value
        // false.
        if (!Values.TryGetValue(id, out var element) ||
            element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return false;
        value = element.GetBoolean();
        return true;
    }

    public AgentProviderConfiguration WithString(string id, string value)
    {
        // Each With method copies into a fresh dictionary, so the original instance never changes
        // and callers can hold earlier configurations safely.
        var values = CloneValues();
        values[id] = JsonSerializer.SerializeToElement(value);
        return new AgentProviderConfiguration { Values = values };
    }

    public AgentProviderConfiguration WithBoolean(string id, bool value)
    {
        var values = CloneValues();
        values[id] = JsonSerializer.SerializeToElement(value);
        return new AgentProviderConfiguration { Values = values };
    }

    public AgentProviderConfiguration WithValue(string id, JsonElement value)
    {
        var values = CloneValues();
        // Cloning detaches the element from the JsonDocument that produced it, so the stored value
        // stays readable after that document is disposed.
        values[id] = value.Clone();
        return new AgentProviderConfiguration { Values = values };
    }

    public AgentProviderConfiguration Without(params string[] ids)
    {
        var values = CloneValues();
        // Ids that are absent are ignored; an empty array yields an unchanged copy.
        foreach (var id in ids)
            values.Remove(id);
        return new AgentProviderConfiguration { Values = values };
    }

    /// <summary>
    /// Builds the compatibility configuration consumed by current Codex providers. Unknown or
    /// invalid values continue to use the supplied fallback; no model or effort list is guessed.
    /// </summary>
    public WorkModelSettings ToWorkModelSettings(WorkModelSettings fallback)
    {
        var model = TryGetString("model", out var value) ? value : fallback.Model;
        // Effort keys are tried in this order and the first non-empty string wins; a key holding a
        // number, Boolean or empty string is skipped rather than ending the search.
        var effort = TryGetString("reasoning_effort", out value) ? value
            : TryGetString("thought_level", out value) ? value
            : TryGetString("effort", out value) ? value
            : fallback.Effort;
        // A Boolean fast_mode wins over service_tier even when false; false does not read
        // service_tier but returns the fallback tier, so a stored pair of fast_mode false and
        // service_tier "fast" yields the fallback, not "fast".
        var serviceTier = TryGetBoolean("fast_mode", out var fastMode) ? fastMode ? "fast" : fallback.ServiceTier
            : TryGetString("service_tier", out value) ? value
            : fallback.ServiceTier;
        // The combined settings still pass through the normalizer with the fallback.
        return WorkModelSettingsNormalizer.Normalize(new WorkModelSettings(model, effort, serviceTier), fallback);
    }

    public static AgentProviderConfiguration FromWorkModelSettings(WorkModelSettings settings)
        => new AgentProviderConfiguration().WithWorkModelSettings(settings);

    /// <summary>
    /// Writes both service_tier and fast_mode so readers of either key agree; fast_mode is true
    /// only for a case-insensitive "fast" tier, e.g. "FAST" gives true and "flex" gives false.
    /// </summary>
    public AgentProviderConfiguration WithWorkModelSettings(WorkModelSettings settings) => WithString("model", settings.Model)
        .WithString("reasoning_effort", settings.Effort)
        .WithString("service_tier", settings.ServiceTier)
        .WithBoolean("fast_mode", string.Equals(settings.ServiceTier, "fast", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Deep copy of every element, independent of this instance.
    /// </summary>
    public AgentProviderConfiguration Clone()
        => new() { Values = CloneValues() };

    private Dictionary<string, JsonElement> CloneValues()
    {
        // Cloned elements are owned by this copy; the ordinal comparer keeps keys case-sensitive,
        // matching the default dictionary.
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var pair in Values)
            values[pair.Key] = pair.Value.Clone();
        return values;
    }
}

/// <summary>
/// Presentation-neutral descriptor for a selectable agent model.
/// </summary>
public sealed record AgentModelDescriptor(
    string Id,
    string DisplayName,
    string DefaultEffort,
    IReadOnlyList<AgentReasoningEffortDescriptor> SupportedEfforts,
    bool SupportsFastMode = false,
    bool IsDefault = false,
    string? Description = null,
    bool SupportsImageInput = false);

/// <summary>
/// Presentation-neutral descriptor for a model reasoning-effort option.
/// </summary>
public sealed record AgentReasoningEffortDescriptor(
    string Id,
    string? Description = null);
