/*
 * Keeps the worker panel's message list and the worker model, effort, provider and configuration
 * pickers in step with workspace and agent state. The panel list is a history prefix, built from
 * persisted user messages and worker runs, followed by a live suffix that starts at index
 * _workerPanelHistoryCount. The live suffix is reconciled in place: changed views are updated,
 * surplus views are disposed and missing ones are appended. Picker collections are rebuilt through
 * CreateSelectionOptionsCollection, which returns the current instance when nothing changed and
 * otherwise reuses matching item instances. After any collection swap, dependent visibility
 * properties and commands are re-notified.
 */
using System.Collections.ObjectModel;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel : ChatImageAttachmentComposerViewModel
{
    /// <summary>
    /// Only entries after the first _workerPanelHistoryCount items are touched here; the history
    /// prefix is left as it is.
    /// </summary>
    private void SyncWorkerPanelLiveSuffix(
        CharacterChatWorkspaceSnapshot workspace,
        string workerDetailText,
        bool isWorkerRunning)
    {
        // If the list is shorter than the recorded history count, the prefix this method relies on
        // is gone, so it falls back to a full rebuild instead of indexing past the end.
        if (_workerPanelHistoryCount > WorkChatWorkerMessages.Count)
        {
            RebuildWorkerPanelMessages(workspace, workerDetailText, isWorkerRunning);
            return;
        }

        // Detail texts already shown by persisted runs are collected first, so a live detail
        // identical to one of them is not shown a second time.
        var emittedWorkerDetails = CollectPersistedWorkerDetails(workspace);
        IReadOnlyList<WorkerPanelMessageSpec> desiredLiveMessages = BuildWorkerPanelLiveMessages(
            workerDetailText,
            emittedWorkerDetails,
            _workerPanelHistoryCount > 0,
            _workerPanelTimeProvider.GetLocalNow(),
            ResolveWorkerProviderRole(GetCurrentWorkerProviderId(), _agent.ResolveProviderDisplayName),
            isWorkerRunning);
        // Example: 5 views with a history count of 3 gives 2 live views. If 1 live message is
        // desired, the common count is 1. View 3 is updated if it differs, and view 4 is disposed
        // and removed.
        var currentLiveCount = WorkChatWorkerMessages.Count - _workerPanelHistoryCount;
        var commonLiveCount = Math.Min(currentLiveCount, desiredLiveMessages.Count);
        for (var index = 0; index < commonLiveCount; index++)
        {
            WorkerPanelMessageSpec desiredMessage = desiredLiveMessages[index];
            WorkChatWorkerMessageView currentMessage = WorkChatWorkerMessages[_workerPanelHistoryCount + index];
            // Views that already match are skipped, so an unchanged live message keeps its
            // instance and its timestamp.
            if (!MatchesWorkerPanelMessage(currentMessage, desiredMessage))
            {
                currentMessage.UpdateLiveMessage(
                    desiredMessage.Role,
                    desiredMessage.Text,
                    desiredMessage.CreatedAt,
                    desiredMessage.Kind,
                    desiredMessage.IsPending);
            }
        }

        // Surplus views are removed from the end, each one disposed before it is taken out of the
        // collection.
        while (currentLiveCount > commonLiveCount)
        {
            var removeAt = _workerPanelHistoryCount + currentLiveCount - 1;
            WorkChatWorkerMessages[removeAt].Dispose();
            WorkChatWorkerMessages.RemoveAt(removeAt);
            currentLiveCount--;
        }

        // Views are appended only for desired messages beyond those that already existed.
        for (var index = commonLiveCount; index < desiredLiveMessages.Count; index++)
        {
            WorkChatWorkerMessages.Add(CreateWorkerPanelMessageView(
                desiredLiveMessages[index],
                workspace.Project.WorkspacePath));
        }
    }

    /// <summary>
    /// The selected picker option wins over the agent's runtime provider. The result is null when
    /// neither is set.
    /// </summary>
    private string? GetCurrentWorkerProviderId() =>
        SelectedAgentProviderOption?.ProviderId ?? _agent.CurrentRuntimeProviderId;

    /// <summary>
    /// Builds one view per user transcript entry, one status view per worker run, and an extra
    /// detail view for each run with non-blank detail text. The out set receives the normalized
    /// identity of each detail that was shown.
    /// </summary>
    private static IReadOnlyList<WorkChatWorkerMessageView> BuildWorkerPanelHistoryMessages(
        CharacterChatWorkspaceSnapshot workspace,
        Func<string, string> resolveProviderDisplayName,
        out HashSet<string> emittedWorkerDetails)
    {
        ArgumentNullException.ThrowIfNull(resolveProviderDisplayName);

        var messages = new List<WorkChatWorkerMessageView>();
        emittedWorkerDetails = new HashSet<string>(StringComparer.Ordinal);

        // Only transcript entries with the User role are included; every other role is left out of
        // the panel.
        foreach (var message in workspace.Messages
                     .Where(static item => item.Role == TranscriptRole.User))
        {
            messages.Add(new WorkChatWorkerMessageView(
                "ユーザー",
                message.Text,
                message.CreatedAt,
                WorkerPanelMessageKind.User,
                message.ImageAttachments,
                workspace.Project.WorkspacePath));
        }

        foreach (var run in workspace.WorkerRuns)
        {
            var role = ResolveWorkerRunRole(run, resolveProviderDisplayName);
            // With a title the status text has two lines, the title and then the formatted status.
            // With a blank title it is the formatted status alone.
            var statusText = string.IsNullOrWhiteSpace(run.Title)
                ? FormatWorkerRunStatus(run.Status)
                : $"{run.Title}{Environment.NewLine}{FormatWorkerRunStatus(run.Status)}";
            // Runs whose status counts as an error get the Error kind, and all others get
            // Progress. Both status and detail carry the run's UpdatedAt.
            messages.Add(new WorkChatWorkerMessageView(
                role,
                statusText,
                run.UpdatedAt,
                IsWorkerErrorStatus(run.Status) ? WorkerPanelMessageKind.Error : WorkerPanelMessageKind.Progress,
                workspaceRoot: workspace.Project.WorkspacePath));

            if (!string.IsNullOrWhiteSpace(run.DetailText))
            {
                var detailText = run.DetailText;
                AddEmittedWorkerDetail(emittedWorkerDetails, detailText);
                messages.Add(new WorkChatWorkerMessageView(
                    role,
                    detailText,
                    run.UpdatedAt,
                    WorkerPanelMessageKind.Worker,
                    workspaceRoot: workspace.Project.WorkspacePath));
            }
        }

        // OrderBy is stable, so on equal timestamps user messages stay ahead of run messages, and
        // each run's status stays ahead of its detail.
        return messages
            .OrderBy(static message => message.CreatedAt)
            .ToArray();
    }

    /// <summary>
    /// Computes the same detail identities as the history builder without creating any views. The
    /// live sync uses it to suppress duplicates.
    /// </summary>
    private static HashSet<string> CollectPersistedWorkerDetails(
        CharacterChatWorkspaceSnapshot workspace)
    {
        var emittedWorkerDetails = new HashSet<string>(StringComparer.Ordinal);
        foreach (var run in workspace.WorkerRuns)
        {
            if (!string.IsNullOrWhiteSpace(run.DetailText))
            {
                AddEmittedWorkerDetail(emittedWorkerDetails, run.DetailText);
            }
        }

        return emittedWorkerDetails;
    }

    private static void AddEmittedWorkerDetail(HashSet<string> emittedWorkerDetails, string detail)
    {
        // Identities are stored rather than raw text, so texts that differ only in line endings or
        // trailing newlines count as duplicates.
        emittedWorkerDetails.Add(CreateWorkerDetailIdentity(detail));
    }

    /// <summary>
    /// The result holds at most two messages: the new detail, then a pending "..." marker while the
    /// worker runs. The placeholder appears only when there is no history and neither of the other
    /// two was added. The passed set is mutated.
    /// </summary>
    private static IReadOnlyList<WorkerPanelMessageSpec> BuildWorkerPanelLiveMessages(
        string workerDetailText,
        HashSet<string> emittedWorkerDetails,
        bool hasHistory,
        DateTimeOffset createdAt,
        string liveWorkerRole,
        bool isWorkerRunning)
    {
        var messages = new List<WorkerPanelMessageSpec>();
        // HashSet.Add returns false for an identity already present, so this one call both checks
        // for a duplicate and records the new detail.
        if (!string.IsNullOrWhiteSpace(workerDetailText) &&
            emittedWorkerDetails.Add(CreateWorkerDetailIdentity(workerDetailText)))
        {
            messages.Add(new WorkerPanelMessageSpec(
                liveWorkerRole,
                workerDetailText,
                createdAt,
                WorkerPanelMessageKind.Worker));
        }

        if (isWorkerRunning)
        {
            messages.Add(new WorkerPanelMessageSpec(liveWorkerRole, "...", createdAt, WorkerPanelMessageKind.Worker, true));
        }

        if (!hasHistory && messages.Count == 0)
        {
            messages.Add(new WorkerPanelMessageSpec(
                "WorkerAI",
                "WorkerAIの作業履歴はまだありません。",
                createdAt,
                WorkerPanelMessageKind.Progress));
        }

        return messages;
    }

    /// <summary>
    /// Example: "a\r\nb\r" becomes "a\nb\r", then "a\nb\n", and after trimming "a\nb". Spaces and
    /// leading newlines are kept.
    /// </summary>
    private static string CreateWorkerDetailIdentity(string workerDetailText) =>
        workerDetailText
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .TrimEnd('\n');

    /// <summary>
    /// Live views are created without image attachments. The spec's IsPending flag is passed
    /// through so the "..." marker can be shown as pending.
    /// </summary>
    private static WorkChatWorkerMessageView CreateWorkerPanelMessageView(
        WorkerPanelMessageSpec message,
        string workspaceRoot) =>
        new(
            message.Role,
            message.Text,
            message.CreatedAt,
            message.Kind,
            workspaceRoot: workspaceRoot,
            isPending: message.IsPending);

    /// <summary>
    /// CreatedAt is not compared, so a content match leaves the old timestamp in place. A view with
    /// image attachments never matches, which forces it to be overwritten.
    /// </summary>
    private static bool MatchesWorkerPanelMessage(
        WorkChatWorkerMessageView current,
        WorkerPanelMessageSpec desired) =>
        string.Equals(current.Role, desired.Role, StringComparison.Ordinal) &&
        string.Equals(current.Text, desired.Text, StringComparison.Ordinal) &&
        current.Kind == desired.Kind &&
        current.IsPending == desired.IsPending &&
        !current.HasImageAttachments;

    private static string ResolveWorkerRunRole(
        WorkerRunRecord run,
        Func<string, string> resolveProviderDisplayName)
    {
        // A run with no resolvable provider id is labelled with the generic "WorkerAI" role.
        var providerId = WorkChatWorkerRunView.ResolveWorkerProviderId(run);
        return providerId is null
            ? "WorkerAI"
            : ResolveWorkerProviderRole(providerId, resolveProviderDisplayName);
    }

    /// <summary>
    /// Blank ids give "WorkerAI". Otherwise the id is normalized and resolved. Example: a resolver
    /// result of " Name " gives "WorkerAI · Name", and a blank result falls back to "WorkerAI ·
    /// &lt;normalized id&gt;".
    /// </summary>
    private static string ResolveWorkerProviderRole(
        string? providerId,
        Func<string, string> resolveProviderDisplayName)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return "WorkerAI";
        }

        var normalizedProviderId = WorkerAgentProviderIds.Normalize(providerId);
        var displayName = resolveProviderDisplayName(normalizedProviderId);
        return string.IsNullOrWhiteSpace(displayName)
            ? $"WorkerAI · {normalizedProviderId}"
            : $"WorkerAI · {displayName.Trim()}";
    }

    /// <summary>
    /// Provider ids are normalized here, so the ordinal lookups in FindAgentProviderOption compare
    /// against normalized values. The result is materialized into an array.
    /// </summary>
    internal static IReadOnlyCollection<AgentProviderOptionView> CreateAgentProviderOptions(
        IEnumerable<WorkerAgentProviderDefinition> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        return providers
            .Select(provider => new AgentProviderOptionView(
                provider.DisplayName,
                WorkerAgentProviderIds.Normalize(provider.Id)))
            .ToArray();
    }

    /// <summary>
    /// Model ids are matched case-insensitively. When none matches, a fallback is appended and the
    /// collection is replaced rather than mutated, followed by capability notifications.
    /// </summary>
    private WorkerModelOptionView FindOrCreateWorkerModelOption(WorkModelSettings settings)
    {
        var existing = WorkerModelOptions.FirstOrDefault(item =>
            string.Equals(item.Model.Id, settings.Model, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var fallback = CreateFallbackWorkerModelOption(settings);
        WorkerModelOptions = CreateWorkerModelOptionsCollection(
            WorkerModelOptions,
            WorkerModelOptions.Append(fallback).ToArray());
        NotifyWorkerModelCapabilityStateChanged();
        return fallback;
    }

    private WorkerModelOptionView CreateFallbackWorkerModelOption(WorkModelSettings settings)
    {
        // A blank model becomes "default", and its label is the provider's display name followed
        // by " default". When no provider is selected, "openai-codex" is resolved for that label.
        var modelId = string.IsNullOrWhiteSpace(settings.Model)
            ? "default"
            : settings.Model.Trim();
        var displayName = string.Equals(modelId, "default", StringComparison.OrdinalIgnoreCase)
            ? $"{_agent.ResolveProviderDisplayName(SelectedAgentProviderOption?.ProviderId ?? "openai-codex")} default"
            : modelId;
        // The fallback descriptor lists no supported efforts and keeps the settings' effort as its
        // default.
        return new WorkerModelOptionView(
            displayName,
            new AgentModelDescriptor(
                modelId,
                displayName,
                settings.Effort,
                Array.Empty<AgentReasoningEffortDescriptor>()));
    }

    private AgentProviderOptionView FindAgentProviderOption(
        string providerId,
        string? displayName = null)
    {
        // Lookup is ordinal on the normalized id, matching how CreateAgentProviderOptions stores
        // ids.
        var normalizedProviderId = WorkerAgentProviderIds.Normalize(providerId);
        var existing = AgentProviderOptions.FirstOrDefault(item =>
            string.Equals(item.ProviderId, normalizedProviderId, StringComparison.Ordinal));
        if (existing is not null)
        {
            return existing;
        }

        // An explicit display name (trimmed) takes precedence over the resolver. Unlike model
        // options, the fallback is added to the existing collection in place.
        var fallback = new AgentProviderOptionView(
            string.IsNullOrWhiteSpace(displayName)
                ? _agent.ResolveProviderDisplayName(normalizedProviderId)
                : displayName.Trim(),
            normalizedProviderId);
        AgentProviderOptions.Add(fallback);
        return fallback;
    }

    private void SyncWorkerModelOptions(
        IReadOnlyList<AgentModelDescriptor> modelOptions,
        WorkModelSettings currentModel,
        bool includeCurrentFallback)
    {
        // A null catalog is treated as empty. The fallback entry for the current settings is used
        // only when the caller asks for it and the catalog is empty.
        var options = (modelOptions ?? Array.Empty<AgentModelDescriptor>())
            .Select(static option => new WorkerModelOptionView(option.DisplayName, option))
            .ToArray();
        if (includeCurrentFallback && options.Length == 0)
        {
            options = [CreateFallbackWorkerModelOption(currentModel)];
        }

        var nextOptions = CreateWorkerModelOptionsCollection(WorkerModelOptions, options);
        // Getting the same instance back means nothing changed, so property and capability
        // notifications are skipped.
        if (ReferenceEquals(nextOptions, WorkerModelOptions))
        {
            return;
        }

        WorkerModelOptions = nextOptions;
        NotifyWorkerModelCapabilityStateChanged();
    }

    internal static ObservableCollection<WorkerModelOptionView> CreateWorkerModelOptionsCollection(
        ObservableCollection<WorkerModelOptionView> current,
        IReadOnlyList<WorkerModelOptionView> desired)
    {
        return CreateSelectionOptionsCollection(
            current,
            desired,
            static (existing, next) =>
                string.Equals(existing.Label, next.Label, StringComparison.Ordinal) &&
                ModelDescriptorsMatch(existing.Model, next.Model));
    }

    /// <summary>
    /// Returns current itself when the counts are equal and every pair matches in order. Otherwise
    /// it builds a new collection in the desired order, reusing the first still-unused matching
    /// instance for each entry. Example: current [A, B] and desired [B', C], where B' matches B,
    /// gives [B, C]. Each existing item is reused at most once.
    /// </summary>
    private static ObservableCollection<T> CreateSelectionOptionsCollection<T>(
        ObservableCollection<T> current,
        IReadOnlyList<T> desired,
        Func<T, T, bool> matches)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(desired);
        ArgumentNullException.ThrowIfNull(matches);

        if (current.Count == desired.Count &&
            current.Zip(desired).All(pair => matches(pair.First, pair.Second)))
        {
            return current;
        }

        var available = current.ToList();
        var optionsCollection = new ObservableCollection<T>();
        foreach (var desiredOption in desired)
        {
            var existingIndex = available.FindIndex(option => matches(option, desiredOption));
            if (existingIndex >= 0)
            {
                optionsCollection.Add(available[existingIndex]);
                available.RemoveAt(existingIndex);
                continue;
            }

            optionsCollection.Add(desiredOption);
        }

        return optionsCollection;
    }

    private void SyncWorkerEffortOptions(AgentModelDescriptor model, string? selectedEffort)
    {
        // Each supported effort's Id serves as both the option's value and its label.
        var options = model.SupportedEfforts
            .Select(static effort => new WorkerEffortOptionView(effort.Id, effort.Id, effort.Description))
            .ToArray();
        var optionsCollection = CreateSelectionOptionsCollection(
            WorkerEffortOptions,
            options,
            static (left, right) => left == right);
        if (!ReferenceEquals(optionsCollection, WorkerEffortOptions))
        {
            WorkerEffortOptions = optionsCollection;
        }

        // The selection falls back in order: the requested effort, the model's default effort, the
        // first option, then null when the list is empty. Values are compared case-insensitively.
        SelectedWorkerEffortOption = WorkerEffortOptions.FirstOrDefault(option =>
                string.Equals(option.Value, selectedEffort, StringComparison.OrdinalIgnoreCase)) ??
            WorkerEffortOptions.FirstOrDefault(option =>
                string.Equals(option.Value, model.DefaultEffort, StringComparison.OrdinalIgnoreCase)) ??
            WorkerEffortOptions.FirstOrDefault();
    }

    private void SyncWorkerConfigurationOptions(AgentConfigurationSnapshot configuration)
    {
        // Options are published only in the Available state; any other state clears the list.
        // Select and Boolean options are kept unless a dedicated control already covers them.
        var options = configuration.State == AgentConfigurationPublicationState.Available
            ? configuration.Options
                .Where(option => !IsDedicatedWorkerConfigurationOption(option) &&
                                 option.Type is
                                     AgentConfigurationOptionType.Select or
                                     AgentConfigurationOptionType.Boolean)
                .ToArray()
            : [];
        // When the filtered options match the current views pairwise, the method returns early
        // without rebuilding or raising a notification.
        if (WorkerConfigurationOptions.Count == options.Length &&
            WorkerConfigurationOptions.Zip(options).All(static pair => pair.First.Matches(pair.Second)))
        {
            return;
        }

        // The collection is cleared and refilled in place, and its views are always recreated
        // rather than reused.
        WorkerConfigurationOptions.Clear();
        foreach (var option in options)
        {
            WorkerConfigurationOptions.Add(new WorkerConfigurationOptionView(
                option,
                (optionId, value) => SetWorkerConfigurationAsync(optionId, value),
                (optionId, value) => SetWorkerConfigurationAsync(optionId, value)));
        }

        OnPropertyChanged(nameof(IsWorkerConfigurationOptionsVisible));
    }

    /// <summary>
    /// Two descriptors match only if every listed field is equal and their supported efforts agree
    /// in order by Id and Description.
    /// </summary>
    private static bool ModelDescriptorsMatch(AgentModelDescriptor left, AgentModelDescriptor right) =>
        string.Equals(left.Id, right.Id, StringComparison.Ordinal) &&
        string.Equals(left.DisplayName, right.DisplayName, StringComparison.Ordinal) &&
        string.Equals(left.DefaultEffort, right.DefaultEffort, StringComparison.Ordinal) &&
        left.SupportsFastMode == right.SupportsFastMode &&
        left.IsDefault == right.IsDefault &&
        string.Equals(left.Description, right.Description, StringComparison.Ordinal) &&
        left.SupportsImageInput == right.SupportsImageInput &&
        left.SupportedEfforts.Count == right.SupportedEfforts.Count &&
        left.SupportedEfforts.Zip(right.SupportedEfforts).All(static pair =>
            string.Equals(pair.First.Id, pair.Second.Id, StringComparison.Ordinal) &&
            string.Equals(pair.First.Description, pair.Second.Description, StringComparison.Ordinal));

    /// <summary>
    /// Returns true for options hidden from the generic list. Model options are hidden while the
    /// model catalog is available. Effort options are hidden when some model lists efforts.
    /// fast_mode is hidden when some model supports fast mode.
    /// </summary>
    private bool IsDedicatedWorkerConfigurationOption(AgentConfigurationOptionDescriptor option)
    {
        if (string.Equals(option.Id, "model", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(option.Category, "model", StringComparison.OrdinalIgnoreCase))
        {
            return IsWorkerModelCatalogAvailable;
        }

        if (string.Equals(option.Id, "reasoning_effort", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(option.Id, "thought_level", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(option.Id, "effort", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(option.Category, "thought_level", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(option.Category, "effort", StringComparison.OrdinalIgnoreCase))
        {
            return WorkerModelOptions.Any(model => model.Model.SupportedEfforts.Count > 0);
        }

        // Because && binds tighter than ||, permission_mode is hidden unconditionally, while
        // fast_mode also depends on model support.
        return string.Equals(option.Id, "fast_mode", StringComparison.OrdinalIgnoreCase) &&
               WorkerModelOptions.Any(model => model.Model.SupportsFastMode) ||
               string.Equals(option.Id, "permission_mode", StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateCurrentWorkerModelLabel()
    {
        // Without a selected model the label is left unchanged.
        var model = SelectedWorkerModelOption?.Model;
        if (model is null)
        {
            return;
        }

        var effort = SelectedWorkerEffortOption?.Value ?? model.DefaultEffort;
        // The fast tier is used only when the flag is on and the model supports it. A missing
        // effort selection falls back to the model's default.
        var settings = new WorkModelSettings(
            model.Id,
            effort,
            IsWorkerFastMode && model.SupportsFastMode ? "fast" : "standard");
        WorkerModelLabel = FormatWorkerModelLabel(model.DisplayName, settings);
    }

    /// <summary>
    /// Raised whenever the model option list is replaced, because these properties and the refresh
    /// command depend on it.
    /// </summary>
    private void NotifyWorkerModelCapabilityStateChanged()
    {
        OnPropertyChanged(nameof(IsWorkerEffortVisible));
        OnPropertyChanged(nameof(IsWorkerFastModeVisible));
        OnPropertyChanged(nameof(CanSelectWorkerModel));
        OnPropertyChanged(nameof(CanRefreshWorkerModelCatalog));
        OnPropertyChanged(nameof(IsWorkerModelSelectorVisible));
        OnPropertyChanged(nameof(IsWorkerConfigurationMessageVisible));
        RefreshWorkerModelCatalogCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Example: "M", effort "high" and tier "fast" give "M / high / Fast". An effort of "none" is
    /// dropped, giving "M / Fast".
    /// </summary>
    private static string FormatWorkerModelLabel(string displayName, WorkModelSettings settings)
    {
        var effort = string.Equals(settings.Effort, "none", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : $" / {settings.Effort}";
        var fast = string.Equals(settings.ServiceTier, "fast", StringComparison.OrdinalIgnoreCase)
            ? " / Fast"
            : string.Empty;
        return $"{displayName}{effort}{fast}";
    }

    private string FormatConversationWorkerModel(CharacterChatConversation conversation)
    {
        // A null conversation or blank model yields the generic "Worker model" label.
        if (conversation is null || string.IsNullOrWhiteSpace(conversation.WorkerModel))
        {
            return "Worker model";
        }

        var provider = string.IsNullOrWhiteSpace(conversation.WorkerProvider)
            ? null
            : WorkerAgentProviderIds.Normalize(conversation.WorkerProvider);
        // Example: model "m1", effort "high" and a provider give "m1 high / <provider display
        // name>". Without a provider only "m1 high" remains.
        var model = string.IsNullOrWhiteSpace(conversation.WorkerEffort)
            ? conversation.WorkerModel
            : $"{conversation.WorkerModel} {conversation.WorkerEffort}";
        return provider is null ? model : $"{model} / {_agent.ResolveProviderDisplayName(provider)}";
    }

    /// <summary>
    /// Returns null when the conversation has no provider; otherwise the normalized provider is
    /// resolved to a display name.
    /// </summary>
    private string? ResolveConversationWorkerProviderDisplayName(CharacterChatConversation conversation) =>
        string.IsNullOrWhiteSpace(conversation.WorkerProvider)
            ? null
            : _agent.ResolveProviderDisplayName(WorkerAgentProviderIds.Normalize(conversation.WorkerProvider));

    /// <summary>
    /// The snapshot's own message is preferred. Otherwise the snapshot's display name is used,
    /// falling back to resolving its provider id, in a fixed install-and-recheck notice.
    /// </summary>
    private string ResolveAgentUnavailableMessage(AgentSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.ProviderUnavailableMessage))
        {
            return snapshot.ProviderUnavailableMessage;
        }

        return $"{(string.IsNullOrWhiteSpace(snapshot.ProviderDisplayName) ? _agent.ResolveProviderDisplayName(snapshot.ProviderId) : snapshot.ProviderDisplayName)} が見つかりません。必要なCLIまたはアプリをインストールしてから再確認してください。";
    }
}
