/*
 * Holds the bindable view models for the work-chat composer and conversation list. The small
 * option records return their Label from ToString so a list control can show them directly.
 * WorkerConfigurationOptionView copies an agent configuration descriptor into display state and
 * reports each later user edit through the two callbacks it is given, keyed by the option Id.
 * WorkChatConversationItemView mirrors one conversation and derives its detail line and archive
 * flags from the lifecycle state, which callers update through MarkArchiving or
 * UpdateLifecycleState.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed record WorkerEffortOptionView(string Label, string Value, string? Description = null)
{
    public override string ToString() => Label;
}

public sealed record AgentProviderOptionView(string Label, string ProviderId)
{
    public override string ToString() => Label;
}

public sealed record WorkerConfigurationChoiceView(string Label, string Value, string? Description = null)
{
    public override string ToString() => Label;
}

public sealed partial class WorkerConfigurationOptionView : ObservableObject
{
    /// <summary>
    /// Receives the option Id and the chosen value; set once in the constructor and required
    /// non-null there.
    /// </summary>
    private readonly Action<string, string> _selectChanged;
    private readonly Action<string, bool> _booleanChanged;

    [ObservableProperty]
    private WorkerConfigurationChoiceView? _selectedChoice;

    [ObservableProperty]
    private bool _booleanValue;

    public WorkerConfigurationOptionView(
        AgentConfigurationOptionDescriptor descriptor,
        Action<string, string> selectChanged,
        Action<string, bool> booleanChanged)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(selectChanged);
        ArgumentNullException.ThrowIfNull(booleanChanged);

        Id = descriptor.Id;
        // A blank label falls back to the Id; Matches repeats this rule so that a rebuilt option
        // compares equal.
        Label = string.IsNullOrWhiteSpace(descriptor.Label) ? descriptor.Id : descriptor.Label;
        Description = descriptor.Description;
        Type = descriptor.Type;
        Choices = descriptor.ResolvedChoices
            .Select(choice => new WorkerConfigurationChoiceView(choice.Label, choice.Value, choice.Description))
            .ToArray();
        // Assigning the backing fields rather than the properties keeps the change callbacks from
        // firing while the view is built. A descriptor value that matches no choice leaves nothing
        // selected.
        _selectedChoice = Choices.FirstOrDefault(choice =>
            string.Equals(choice.Value, descriptor.ResolvedValue, StringComparison.Ordinal));
        _booleanValue = descriptor.ResolvedBooleanValue ?? false;
        _selectChanged = selectChanged;
        _booleanChanged = booleanChanged;
    }

    public string Id { get; }

    public string Label { get; }

    public string? Description { get; }

    public AgentConfigurationOptionType Type { get; }

    public IReadOnlyList<WorkerConfigurationChoiceView> Choices { get; }

    public bool IsSelect => Type == AgentConfigurationOptionType.Select;

    public bool IsBoolean => Type == AgentConfigurationOptionType.Boolean;

    public bool HasChoices => Choices.Count > 0;

    /// <summary>
    /// Returns true only when every shown field, including the current selection and boolean value,
    /// matches the descriptor. A caller can use this to tell whether an existing view can be kept
    /// or must be rebuilt.
    /// </summary>
    internal bool Matches(AgentConfigurationOptionDescriptor descriptor)
    {
        return string.Equals(Id, descriptor.Id, StringComparison.Ordinal)
            && string.Equals(Label, string.IsNullOrWhiteSpace(descriptor.Label) ? descriptor.Id : descriptor.Label, StringComparison.Ordinal)
            && string.Equals(Description, descriptor.Description, StringComparison.Ordinal)
            && Type == descriptor.Type
            && string.Equals(SelectedChoice?.Value, descriptor.ResolvedValue, StringComparison.Ordinal)
            && BooleanValue == (descriptor.ResolvedBooleanValue ?? false)
            && Choices.Count == descriptor.ResolvedChoices.Count
            && Choices.Zip(descriptor.ResolvedChoices).All(pair =>
                string.Equals(pair.First.Value, pair.Second.Value, StringComparison.Ordinal)
                && string.Equals(pair.First.Label, pair.Second.Label, StringComparison.Ordinal)
                && string.Equals(pair.First.Description, pair.Second.Description, StringComparison.Ordinal));
    }

    /// <summary>
    /// The toolkit calls this only when the selection actually changes. Clearing the selection to
    /// null is not reported to the callback.
    /// </summary>
    partial void OnSelectedChoiceChanged(WorkerConfigurationChoiceView? value)
    {
        if (value is not null)
        {
            _selectChanged(Id, value.Value);
        }
    }

    partial void OnBooleanValueChanged(bool value)
    {
        _booleanChanged(Id, value);
    }
}

public sealed partial class WorkChatConversationItemView : ObservableObject
{
    /// <summary>
    /// Detail and the archive flags are computed from this state, so each change re-raises them for
    /// the bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Detail))]
    [NotifyPropertyChangedFor(nameof(CanArchive))]
    [NotifyPropertyChangedFor(nameof(IsArchiving))]
    [NotifyPropertyChangedFor(nameof(IsArchived))]
    private CharacterConversationLifecycleState _lifecycleState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectionAccentOpacity))]
    private bool _isSelected;

    public WorkChatConversationItemView(
        CharacterChatConversation conversation,
        bool isSelected,
        string workspacePath,
        string? workerProviderDisplayName = null)
    {
        Id = conversation.Id;
        Title = conversation.Title;
        Kind = conversation.Kind;
        WorkspacePath = workspacePath;
        _lifecycleState = conversation.LifecycleState;
        UpdatedAt = conversation.UpdatedAt;
        // A blank provider resolves to null, which also nulls the display name and drops the
        // worker part of Detail.
        WorkerProvider = ResolveWorkerProvider(conversation);
        WorkerProviderDisplayName = WorkerProvider is null
            ? null
            : string.IsNullOrWhiteSpace(workerProviderDisplayName)
                ? WorkerProvider
                : workerProviderDisplayName.Trim();
        IsSelected = isSelected;
    }

    public string Id { get; }

    public string Title { get; }

    public CharacterConversationKind Kind { get; }

    public string WorkspacePath { get; }

    public DateTimeOffset UpdatedAt { get; }

    public string? WorkerProvider { get; }

    public string? WorkerProviderDisplayName { get; }

    public string Detail
    {
        get
        {
            // Detail is read against the current clock, but bindings only refresh it when the
            // lifecycle state changes. Between those changes, the shown relative time can go
            // stale.
            string relativeTime = FormatRelativeTime(UpdatedAt, DateTimeOffset.Now);
            string workerSuffix = WorkerProviderDisplayName is null
                ? string.Empty
                : $" / WorkerAI / {WorkerProviderDisplayName}";
            string stateSuffix = LifecycleState switch
            {
                CharacterConversationLifecycleState.Archiving => " / 画像削除を再試行中",
                CharacterConversationLifecycleState.Archived => " / アーカイブ済み",
                _ => string.Empty
            };
            return $"{relativeTime}{workerSuffix}{stateSuffix}";
        }
    }

    public bool IsProjectChat => Kind == CharacterConversationKind.ProjectChat;

    public bool CanArchive => LifecycleState == CharacterConversationLifecycleState.Active;

    public bool IsArchiving => LifecycleState == CharacterConversationLifecycleState.Archiving;

    public bool IsArchived => LifecycleState == CharacterConversationLifecycleState.Archived;

    public double SelectionAccentOpacity => IsSelected ? 1 : 0;

    /// <summary>
    /// Moves the item straight to Archiving, which turns off CanArchive and adds the archiving
    /// suffix to Detail.
    /// </summary>
    public void MarkArchiving()
    {
        LifecycleState = CharacterConversationLifecycleState.Archiving;
    }

    public void UpdateLifecycleState(CharacterConversationLifecycleState lifecycleState)
    {
        LifecycleState = lifecycleState;
    }

    internal static string FormatRelativeTime(DateTimeOffset value, DateTimeOffset now)
    {
        // Elapsed time is counted in whole units, truncated. A zero or negative span, meaning a
        // timestamp in the future, falls into the first bucket. For example, 90 seconds gives 1
        // minute and 23.9 hours gives 23 hours.
        TimeSpan elapsed = now - value;
        if (elapsed <= TimeSpan.Zero || elapsed.TotalSeconds < 60)
        {
            return "たった今";
        }

        if (elapsed.TotalMinutes < 60)
        {
            return $"{(int)elapsed.TotalMinutes}分前";
        }

        if (elapsed.TotalHours < 24)
        {
            return $"{(int)elapsed.TotalHours}時間前";
        }

        int days = (int)elapsed.TotalDays;
        if (days < 7)
        {
            return $"{days}日前";
        }

        // Weeks cover days 7 to 34, so 34 days gives 34/7 = 4 weeks.
        if (days < 35)
        {
            return $"{days / 7}週間前";
        }

        // Months are counted as 30 days: 35 days gives 1 month and 364 days gives 12 months.
        if (days < 365)
        {
            return $"{days / 30}か月前";
        }

        // From 365 days on, whole years are shown: 729 days gives 1 year and 730 days gives 2
        // years.
        return $"{days / 365}年前";
    }

    private static string? ResolveWorkerProvider(CharacterChatConversation conversation)
    {
        if (!string.IsNullOrWhiteSpace(conversation.WorkerProvider))
        {
            return WorkerAgentProviderIds.Normalize(conversation.WorkerProvider);
        }

        return null;
    }
}
