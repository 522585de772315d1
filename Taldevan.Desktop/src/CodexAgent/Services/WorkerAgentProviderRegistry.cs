/*
 * Keeps the set of worker agent providers, each described by a definition record that pairs an
 * availability probe with a runtime factory. The constructor checks every definition, passes its
 * ID through WorkerAgentProviderIds.Normalize and stores it twice: once in a list that keeps the
 * input order and once in a dictionary keyed by the normalized ID. The lookup methods normalize
 * the incoming ID the same way before searching, so a caller's ID is matched on the same key that
 * registration used. CreateDefault builds a registry with three fixed providers and takes only
 * their runtime factories from the caller.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// AvailabilityProbe and RuntimeFactory are delegates, so a definition holds the means to check for
/// or create a runtime, not a runtime itself; Description is null when it is omitted.
/// </summary>
public sealed record WorkerAgentProviderDefinition(
    string Id,
    string DisplayName,
    Func<AgentAvailabilityProbe> AvailabilityProbe,
    Func<IAgentRuntime> RuntimeFactory,
    string InstallationHelp,
    string TelemetryKey,
    string? Description = null);

public sealed class WorkerAgentProviderRegistry
{
    /// <summary>
    /// Keeps the input order and backs Definitions; its entries carry the normalized IDs.
    /// </summary>
    private readonly IReadOnlyList<WorkerAgentProviderDefinition> _definitions;
    /// <summary>
    /// Keyed by the normalized ID and used by every lookup method.
    /// </summary>
    private readonly IReadOnlyDictionary<string, WorkerAgentProviderDefinition> _definitionsById;

    public WorkerAgentProviderRegistry(IEnumerable<WorkerAgentProviderDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        var ordered = new List<WorkerAgentProviderDefinition>();
        // Ordinal comparison adds no folding of its own, so IDs match here only if Normalize has
        // already made them equal.
        var byId = new Dictionary<string, WorkerAgentProviderDefinition>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            ArgumentNullException.ThrowIfNull(definition);
            // Blank IDs are rejected before Normalize is called, so whitespace never becomes a
            // key.
            if (string.IsNullOrWhiteSpace(definition.Id))
            {
                throw new ArgumentException("WorkerAI provider IDを指定してください。", nameof(definitions));
            }
            var normalizedId = WorkerAgentProviderIds.Normalize(definition.Id);
            // Duplicates are checked after normalizing, so two different raw IDs that normalize to
            // one key also collide, and the whole constructor throws without building a registry.
            if (byId.ContainsKey(normalizedId))
            {
                throw new ArgumentException(
                    $"WorkerAI provider ID '{normalizedId}' が重複しています。",
                    nameof(definitions));
            }
            // The with expression copies the record and changes only Id, so both collections hold
            // the normalized form.
            var normalized = definition with { Id = normalizedId };
            byId.Add(normalizedId, normalized);
            ordered.Add(normalized);
        }
        // The registry always holds at least one provider; empty input fails here.
        if (ordered.Count == 0)
        {
            throw new ArgumentException("WorkerAI providerを1件以上登録してください。", nameof(definitions));
        }
        _definitions = ordered;
        _definitionsById = byId;
    }

    public IReadOnlyList<WorkerAgentProviderDefinition> Definitions => _definitions;

    /// <summary>
    /// Returns false for a null or blank ID without calling Normalize; any other ID is normalized
    /// first and then looked up.
    /// </summary>
    public bool TryGet(string? providerId, out WorkerAgentProviderDefinition? definition)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            definition = null;
            return false;
        }
        return _definitionsById.TryGetValue(
            WorkerAgentProviderIds.Normalize(providerId),
            out definition);
    }

    /// <summary>
    /// Throws InvalidOperationException both for a blank ID and for an unknown one; the second
    /// message shows the normalized ID.
    /// </summary>
    public WorkerAgentProviderDefinition GetRequired(string? providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            throw new InvalidOperationException("WorkerAI provider IDが指定されていません。");
        }
        var normalizedId = WorkerAgentProviderIds.Normalize(providerId);
        if (!_definitionsById.TryGetValue(normalizedId, out var definition))
        {
            throw new InvalidOperationException($"WorkerAI provider '{normalizedId}' は登録されていません。");
        }
        return definition;
    }

    /// <summary>
    /// Never throws: a blank ID gives an empty string, and an unknown ID gives back its normalized
    /// form, so a registered "opencode" resolves to "OpenCode" while an unregistered ID is shown as
    /// it is.
    /// </summary>
    public string ResolveDisplayName(string? providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return string.Empty;
        }
        var normalizedId = WorkerAgentProviderIds.Normalize(providerId);
        return _definitionsById.TryGetValue(normalizedId, out var definition)
            ? definition.DisplayName
            : normalizedId;
    }

    /// <summary>
    /// All three factories are null-checked at this point, so a missing one fails here and not
    /// later when a runtime is first requested; the providers appear in Definitions as Codex, then
    /// Copilot, then OpenCode.
    /// </summary>
    public static WorkerAgentProviderRegistry CreateDefault(
        Func<IAgentRuntime> codexRuntimeFactory,
        Func<IAgentRuntime> copilotRuntimeFactory,
        Func<IAgentRuntime> openCodeRuntimeFactory)
    {
        ArgumentNullException.ThrowIfNull(codexRuntimeFactory);
        ArgumentNullException.ThrowIfNull(copilotRuntimeFactory);
        ArgumentNullException.ThrowIfNull(openCodeRuntimeFactory);
        // These literal IDs still go through the constructor's normalization and duplicate check.
        return new WorkerAgentProviderRegistry([
            new WorkerAgentProviderDefinition(
                "openai-codex",
                "Codex",
                CodexProcessManager.ProbeAvailability,
                codexRuntimeFactory,
                "Codex アプリまたは Codex CLI をインストールしてから再確認してください。",
                "openai",
                "OpenAI の Codex CLI で作業を実行します（推奨）。"),
            new WorkerAgentProviderDefinition(
                "github-copilot",
                "Copilot",
                CopilotProcessManager.ProbeAvailability,
                copilotRuntimeFactory,
                "GitHub Copilot CLI をインストールしてから再確認してください。",
                "copilot",
                "GitHub Copilot CLI で作業を実行します。"),
            new WorkerAgentProviderDefinition(
                "opencode",
                "OpenCode",
                OpenCodeProcessManager.ProbeAvailability,
                openCodeRuntimeFactory,
                "OpenCode CLI をインストールし、opencode auth login を実行してから再確認してください。",
                "opencode",
                "OpenCode CLI の ACP Server で作業を実行します。")
        ]);
    }
}
