/*
 * Backs a dialog that lists motion sets for a scope ("official" or "mine"), filters them by name,
 * loads the selected set's details on demand, shows which known assignable states the set covers,
 * and applies the set to a character draft. OpenAsync resets the dialog and calls ReloadAsync,
 * which fetches and sorts the list, filters it into the visible collection and then selects the
 * first visible set through SelectSetAsync. The two loader delegates are the only data sources.
 * Every asynchronous step holds a token from the current CancellationOperation and snapshots of
 * three revision counters. After each await, a result is kept only while that token is uncanceled
 * and the counters still match, so a result from a closed dialog, an older load or an older
 * selection is dropped. ApplyToDraft is synchronous and needs the selected set's details to be
 * loaded.
 */
using System.Collections.ObjectModel;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class MotionSetApplyDialogViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Fetches the set list for a scope string. ReloadAsync passes the current Scope unchanged.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<DesktopMotionSet>>> _loadSetsAsync;
    /// <summary>
    /// Fetches one set's details by its Id. SelectSetAsync calls it only for items whose Details
    /// are still null.
    /// </summary>
    private readonly Func<Guid, CancellationToken, Task<DesktopMotionSetDetails>> _loadSetDetailsAsync;
    /// <summary>
    /// Handed to each new CancellationOperation that ResetDialogOperations creates when the dialog
    /// opens.
    /// </summary>
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// Visible, filtered items in display order, exposed read-only as Sets. SyncVisibleSets edits
    /// it in place.
    /// </summary>
    private readonly ObservableCollection<MotionSetListItemView> _sets = [];
    private readonly ObservableCollection<MotionSetCoverageGroupView> _coverageGroups = [];
    /// <summary>
    /// Created per open and null while closed. TryCaptureDialogOperation refuses to start work when
    /// it is null or canceled.
    /// </summary>
    private CancellationOperation? _dialogOperations;
    /// <summary>
    /// Only CancelDialogOperations bumps it, so a snapshot taken before a close or reopen no longer
    /// matches afterwards.
    /// </summary>
    private int _dialogRevision;
    /// <summary>
    /// Bumped by each ReloadAsync and by CancelDialogOperations, so only the newest list load may
    /// write results.
    /// </summary>
    private int _loadRevision;
    /// <summary>
    /// Bumped by SelectSetAsync, ReloadAsync and CancelDialogOperations. A details load is current
    /// only while it still holds the latest value.
    /// </summary>
    private int _selectionRevision;
    /// <summary>
    /// Every item from the latest successful load, sorted and unfiltered. The visible Sets are
    /// filtered from it.
    /// </summary>
    private IReadOnlyList<MotionSetListItemView> _allSets = [];
    private IReadOnlyList<MotionAssignmentSpec> _currentAssignments = [];

    [ObservableProperty]
    private bool _isOpen;

    /// <summary>
    /// Gates CanApplySelectedSet. It is true while a list load runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApplySelectedSet))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReplaceAllMode))]
    [NotifyPropertyChangedFor(nameof(IsFillEmptyOnlyMode))]
    private MotionSetApplyMode _applyMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplacementWarningText))]
    private int _currentAssignmentCount;

    /// <summary>
    /// Notifications listed here fire only when the reference changes. Changes inside the same item
    /// are raised through NotifySelectedSetStateChanged instead.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSet))]
    [NotifyPropertyChangedFor(nameof(ShouldShowSelectedSetPlaceholder))]
    [NotifyPropertyChangedFor(nameof(SelectedSetName))]
    [NotifyPropertyChangedFor(nameof(SelectedSetDescription))]
    [NotifyPropertyChangedFor(nameof(CoverageCaption))]
    [NotifyPropertyChangedFor(nameof(CoveragePercent))]
    [NotifyPropertyChangedFor(nameof(IsSelectedSetDetailsLoading))]
    [NotifyPropertyChangedFor(nameof(SelectedSetHasUnavailableItems))]
    [NotifyPropertyChangedFor(nameof(CanApplySelectedSet))]
    [NotifyPropertyChangedFor(nameof(SelectedSetAvailabilityText))]
    private MotionSetListItemView? _selectedSet;

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>
    /// Passed as-is to the list loader. The scope checks compare it case-insensitively.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOfficialScope))]
    [NotifyPropertyChangedFor(nameof(IsMineScope))]
    private string _scope = "official";

    [ObservableProperty]
    private string _searchText = string.Empty;

    public MotionSetApplyDialogViewModel(
        Func<string, CancellationToken, Task<IReadOnlyList<DesktopMotionSet>>> loadSetsAsync,
        Func<Guid, CancellationToken, Task<DesktopMotionSetDetails>> loadSetDetailsAsync,
        CancellationToken shutdownToken)
    {
        _loadSetsAsync = loadSetsAsync;
        _loadSetDetailsAsync = loadSetDetailsAsync;
        _shutdownToken = shutdownToken;
        Sets = new ReadOnlyObservableCollection<MotionSetListItemView>(_sets);
        CoverageGroups = new ReadOnlyObservableCollection<MotionSetCoverageGroupView>(_coverageGroups);
    }

    public ReadOnlyObservableCollection<MotionSetListItemView> Sets { get; }

    public ReadOnlyObservableCollection<MotionSetCoverageGroupView> CoverageGroups { get; }

    public bool IsOfficialScope => string.Equals(Scope, "official", StringComparison.OrdinalIgnoreCase);

    public bool IsMineScope => string.Equals(Scope, "mine", StringComparison.OrdinalIgnoreCase);

    public bool IsReplaceAllMode => ApplyMode == MotionSetApplyMode.ReplaceAll;

    public bool IsFillEmptyOnlyMode => ApplyMode == MotionSetApplyMode.FillEmptyOnly;

    public bool HasSelectedSet => SelectedSet is not null;

    public bool ShouldShowSelectedSetPlaceholder => !HasSelectedSet;

    public bool IsSelectedSetDetailsLoading => SelectedSet?.IsDetailsLoading == true;

    public bool SelectedSetHasUnavailableItems => SelectedSet?.UnavailableItemCount > 0;

    /// <summary>
    /// True only for a selected item that reports CanApply while no list load is running.
    /// </summary>
    public bool CanApplySelectedSet => SelectedSet is { CanApply: true } && !IsBusy;

    /// <summary>
    /// Empty when nothing is selected or the count is zero. Otherwise it explains why the set
    /// cannot be applied.
    /// </summary>
    public string SelectedSetAvailabilityText
    {
        get
        {
            var unavailableItemCount = SelectedSet?.UnavailableItemCount ?? 0;
            return unavailableItemCount <= 0
                ? string.Empty
                : $"利用できないモーションが {unavailableItemCount} 件含まれるため適用できません。";
        }
    }

    public string ReplacementWarningText =>
        $"現在の {CurrentAssignmentCount} 件の割り当てが置き換えられます(保存するまで確定しません)。";

    public string SelectedSetName => SelectedSet?.Set.Name ?? string.Empty;

    public string SelectedSetDescription => FormatSelectedSetDescription(SelectedSet);

    /// <summary>
    /// The denominator is the number of all known assignable states. For example, 20 known states
    /// with 15 covered reads "20 状態中 15 をカバー".
    /// </summary>
    public string CoverageCaption =>
        SelectedSet is null
            ? string.Empty
            : $"{MotionStateCatalog.KnownAssignableStates.Count} 状態中 {SelectedSet.CoveredStateCount} をカバー";

    public double CoveragePercent => SelectedSet?.CoveragePercent ?? 0;

    /// <summary>
    /// The scope, search and mode are reset on every open, so nothing from a previous session
    /// carries over except items that a search change may briefly show.
    /// </summary>
    public async Task OpenAsync(CharacterEditorDraftView draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Cancels operations left from an earlier open and bumps every revision before new ones
        // are issued.
        ResetDialogOperations();
        // The count of these current assignments feeds ReplacementWarningText.
        _currentAssignments = draft.BuildMotionAssignments();
        CurrentAssignmentCount = _currentAssignments.Count;
        Scope = "official";
        SearchText = string.Empty;
        ApplyMode = MotionSetApplyMode.ReplaceAll;
        IsOpen = true;
        await ReloadAsync();
    }

    /// <summary>
    /// Cancelling bumps the revisions, so the canceled load's finally block no longer clears
    /// IsBusy. It is cleared here instead.
    /// </summary>
    public void Close()
    {
        CancelDialogOperations();
        IsOpen = false;
        IsBusy = false;
        StatusText = string.Empty;
    }

    /// <summary>
    /// Reads the draft's assignments at call time rather than the snapshot taken at open. The merge
    /// follows ApplyMode, and the result is written back into the draft.
    /// </summary>
    public MotionSetApplyResult ApplyToDraft(
        CharacterEditorDraftView draft,
        DateTimeOffset? appliedAt = null,
        Func<Guid, string>? buildCachePath = null)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Throws when nothing is selected or the details have not finished loading.
        if (SelectedSet?.Details is null)
        {
            throw new InvalidOperationException("適用するモーションセットを選択してください。");
        }

        if (SelectedSet.UnavailableItemCount > 0)
        {
            throw new MotionSetUnavailableItemsException(SelectedSet.UnavailableItemCount);
        }

        var result = MotionSetApplier.Apply(
            SelectedSet.Details,
            draft.BuildMotionAssignments(),
            ApplyMode,
            appliedAt,
            buildCachePath);
        draft.ReplaceMotionAssignments(result.Assignments, result.AppliedSet);
        _currentAssignments = result.Assignments;
        // Keeps the replacement warning in step with the draft after applying.
        CurrentAssignmentCount = result.Assignments.Count;
        return result;
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        // Does nothing while the dialog is closed or its operations are canceled.
        if (!TryCaptureDialogOperation(out var dialogRevision, out var cancellationToken))
        {
            return;
        }

        var loadRevision = ++_loadRevision;
        // Marks any details load still running as stale. Because its finally block will then skip
        // clearing the loading flag, the next line clears it.
        Interlocked.Increment(ref _selectionRevision);
        SelectedSet?.SetDetailsLoading(false);
        SelectedSet = null;
        // Empties the coverage groups while the list loads.
        SyncCoverageGroups(null);
        IsBusy = true;
        StatusText = "モーションセットを読み込み中...";
        try
        {
            var sets = await _loadSetsAsync(Scope, cancellationToken);
            if (!IsCurrentDialogOperation(dialogRevision, loadRevision, cancellationToken))
            {
                return;
            }

            // Ordered by SortOrder, with ties broken by name, ignoring case.
            var items = sets
                .OrderBy(item => item.SortOrder)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(set => new MotionSetListItemView(set))
                .ToArray();
            _allSets = items;
            SyncVisibleSets();
            RestoreListStatus();

            var first = _sets.FirstOrDefault();
            // Awaiting here keeps IsBusy set until the first set's details request has finished.
            await SelectSetAsync(first);
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentDialogOperation(dialogRevision, loadRevision, cancellationToken))
            {
                StatusText = string.Empty;
            }
        }
        catch (Exception ex)
        {
            if (!IsCurrentDialogOperation(dialogRevision, loadRevision, cancellationToken))
            {
                return;
            }

            // A failed load leaves an empty list and no selection instead of the previous scope's
            // sets.
            _allSets = [];
            SyncVisibleSets();
            SelectedSet = null;
            SyncCoverageGroups(null);
            StatusText = FormatCatalogError("モーションセット一覧の取得に失敗しました", ex);
        }
        finally
        {
            // Only the load that is still current clears IsBusy, so an older load finishing late
            // cannot end a newer load's busy state.
            if (IsCurrentDialogOperation(dialogRevision, loadRevision, cancellationToken))
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand]
    private async Task SelectOfficialScopeAsync()
    {
        // Choosing the scope that is already active does not reload.
        if (IsOfficialScope)
        {
            return;
        }

        Scope = "official";
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task SelectMineScopeAsync()
    {
        if (IsMineScope)
        {
            return;
        }

        Scope = "mine";
        await ReloadAsync();
    }

    [RelayCommand]
    public async Task SelectSetAsync(MotionSetListItemView? item)
    {
        var previousSelection = SelectedSet;
        // Taken first so that any earlier details request becomes stale as soon as a new selection
        // begins.
        var selectionRevision = Interlocked.Increment(ref _selectionRevision);
        // A stale request's finally block skips clearing its flag, so the item being left is
        // cleared here.
        if (previousSelection is not null && !ReferenceEquals(previousSelection, item))
        {
            previousSelection.SetDetailsLoading(false);
        }

        // Only visible items get IsSelected updated. Items hidden by the search keep their
        // previous flag.
        foreach (var candidate in _sets)
        {
            candidate.IsSelected = ReferenceEquals(candidate, item);
        }

        SelectedSet = item;
        SyncCoverageGroups(item?.Details);
        // Details or the loading state may change while the reference stays the same, so the
        // dependent properties are raised by hand.
        NotifySelectedSetStateChanged();
        if (item is null || item.Details is not null)
        {
            RestoreListStatus();
            return;
        }

        // The selection above still applies while closed, but no details request starts.
        if (!TryCaptureDialogOperation(out var dialogRevision, out var cancellationToken))
        {
            return;
        }

        item.SetDetailsLoading(true);
        NotifySelectedSetStateChanged();
        StatusText = "モーションセット詳細を読み込み中...";
        try
        {
            var details = await _loadSetDetailsAsync(item.Set.Id, cancellationToken);
            // The request is dropped if another selection, a close or a reload happened meanwhile,
            // or if this item is no longer the selected set.
            if (!IsCurrentSelection(item, dialogRevision, selectionRevision, cancellationToken))
            {
                return;
            }

            item.SetDetails(details);
            SyncCoverageGroups(details);
            RestoreListStatus();
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentSelection(item, dialogRevision, selectionRevision, cancellationToken))
            {
                StatusText = string.Empty;
            }
        }
        catch (Exception ex)
        {
            if (!IsCurrentSelection(item, dialogRevision, selectionRevision, cancellationToken))
            {
                return;
            }

            SyncCoverageGroups(null);
            StatusText = FormatCatalogError("モーションセット詳細の取得に失敗しました", ex);
        }
        finally
        {
            // Passing requireNotCanceled false lets the flag be cleared after a cancellation too,
            // as long as the dialog, selection revision and selected item are all unchanged.
            if (IsCurrentSelection(item, dialogRevision, selectionRevision, cancellationToken, requireNotCanceled: false))
            {
                item.SetDetailsLoading(false);
                NotifySelectedSetStateChanged();
            }
        }
    }

    [RelayCommand]
    private void SelectReplaceAllMode() => ApplyMode = MotionSetApplyMode.ReplaceAll;

    [RelayCommand]
    private void SelectFillEmptyOnlyMode() => ApplyMode = MotionSetApplyMode.FillEmptyOnly;

    /// <summary>
    /// When it fails, it returns revision 0 and an already-canceled token, so callers must check
    /// the result before awaiting anything.
    /// </summary>
    private bool TryCaptureDialogOperation(out int revision, out CancellationToken cancellationToken)
    {
        var operations = _dialogOperations;
        if (!IsOpen || operations is null || operations.IsCancellationRequested)
        {
            revision = 0;
            cancellationToken = new CancellationToken(canceled: true);
            return false;
        }

        revision = Volatile.Read(ref _dialogRevision);
        cancellationToken = operations.Token;
        return true;
    }

    private bool IsCurrentDialogOperation(
        int dialogRevision,
        int loadRevision,
        CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested &&
        dialogRevision == Volatile.Read(ref _dialogRevision) &&
        loadRevision == Volatile.Read(ref _loadRevision);

    /// <summary>
    /// Adds a reference check on SelectedSet, because selecting the same set again still produces a
    /// new revision.
    /// </summary>
    private bool IsCurrentSelection(
        MotionSetListItemView item,
        int dialogRevision,
        int selectionRevision,
        CancellationToken cancellationToken,
        bool requireNotCanceled = true) =>
        (!requireNotCanceled || !cancellationToken.IsCancellationRequested) &&
        dialogRevision == Volatile.Read(ref _dialogRevision) &&
        selectionRevision == Volatile.Read(ref _selectionRevision) &&
        ReferenceEquals(SelectedSet, item);

    private void ResetDialogOperations()
    {
        CancelDialogOperations();
        _dialogOperations = new CancellationOperation(_shutdownToken);
    }

    /// <summary>
    /// Revisions are bumped before cancelling, so any continuation that runs afterwards already
    /// sees itself as stale.
    /// </summary>
    private void CancelDialogOperations()
    {
        Interlocked.Increment(ref _dialogRevision);
        Interlocked.Increment(ref _loadRevision);
        Interlocked.Increment(ref _selectionRevision);
        _dialogOperations?.Cancel();
        _dialogOperations?.Dispose();
        _dialogOperations = null;
    }

    /// <summary>
    /// Keeps the current set selected if it still matches by Id, otherwise selects the first
    /// visible set, or null when none match. The returned task is discarded, but request errors
    /// become status text inside SelectSetAsync.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        SyncVisibleSets();
        _ = SelectSetAsync(
            _sets.FirstOrDefault(item => item.Set.Id == SelectedSet?.Set.Id) ??
            _sets.FirstOrDefault());
    }

    partial void OnApplyModeChanged(MotionSetApplyMode value)
    {
        OnPropertyChanged(nameof(IsReplaceAllMode));
        OnPropertyChanged(nameof(IsFillEmptyOnlyMode));
    }

    /// <summary>
    /// Updates the visible list in place rather than rebuilding it. First it removes filtered-out
    /// items, then it inserts or moves the rest into order. Item instances from the same load survive,
    /// so their loaded details and IsSelected state stay, and the list is not reset. Items from an
    /// earlier load are replaced by the new instances. An empty or whitespace search
    /// shows every set.
    /// </summary>
    private void SyncVisibleSets()
    {
        // Filtering is a case-insensitive substring match on the trimmed text.
        var search = SearchText.Trim();
        var filtered = string.IsNullOrWhiteSpace(search)
            ? _allSets
            : _allSets.Where(item => item.Set.Name.Contains(search, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Removal compares instances, while the placement loop below looks items up by Id.
        var desiredItems = new HashSet<MotionSetListItemView>(filtered, ReferenceEqualityComparer.Instance);

        // Removal walks backwards so that RemoveAt does not shift indexes still to be checked.
        for (var index = _sets.Count - 1; index >= 0; index--)
        {
            if (!desiredItems.Contains(_sets[index]))
            {
                _sets.RemoveAt(index);
            }
        }

        // Example: visible [A, B, C] filtered to [C, A]. B is removed, giving [A, C]. C is then
        // moved from index 1 to 0, giving [C, A], and A is already at index 1.
        for (var targetIndex = 0; targetIndex < filtered.Count; targetIndex++)
        {
            var item = filtered[targetIndex];
            var currentIndex = IndexOfSet(item.Set.Id);
            if (currentIndex < 0)
            {
                _sets.Insert(targetIndex, item);
                continue;
            }

            if (currentIndex != targetIndex)
            {
                _sets.Move(currentIndex, targetIndex);
            }
        }
    }

    /// <summary>
    /// Shows the visible count, or a no-match message when the filter or load left nothing.
    /// </summary>
    private void RestoreListStatus()
    {
        StatusText = _sets.Count == 0
            ? "該当するモーションセットがありません。"
            : $"{_sets.Count}件のセット";
    }

    private int IndexOfSet(Guid setId)
    {
        for (var index = 0; index < _sets.Count; index++)
        {
            if (_sets[index].Set.Id == setId)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Groups are rebuilt for every call. Null details produce no groups, so every existing group
    /// is removed.
    /// </summary>
    private void SyncCoverageGroups(DesktopMotionSetDetails? details)
    {
        var desired = details is null
            ? []
            : MotionStateCatalog.KnownAssignableStates
                .GroupBy(ResolveCoverageGroupName)
                .Select(group => new MotionSetCoverageGroupView(
                    group.Key,
                    group.Select(definition => CreateCoverageChip(definition, details)).ToArray()))
                .ToArray();

        var desiredLabels = desired
            .Select(group => group.Label)
            .ToHashSet(StringComparer.Ordinal);
        for (var index = _coverageGroups.Count - 1; index >= 0; index--)
        {
            if (!desiredLabels.Contains(_coverageGroups[index].Label))
            {
                _coverageGroups.RemoveAt(index);
            }
        }

        for (var targetIndex = 0; targetIndex < desired.Length; targetIndex++)
        {
            var group = desired[targetIndex];
            var currentIndex = IndexOfCoverageGroup(group.Label);
            if (currentIndex < 0)
            {
                _coverageGroups.Insert(targetIndex, group);
                continue;
            }

            // Existing groups are swapped by label rather than removed and re-added, so the
            // collection raises replace and move changes instead of resetting.
            _coverageGroups[currentIndex] = group;
            if (currentIndex != targetIndex)
            {
                _coverageGroups.Move(currentIndex, targetIndex);
            }
        }
    }

    private int IndexOfCoverageGroup(string label)
    {
        for (var index = 0; index < _coverageGroups.Count; index++)
        {
            if (string.Equals(_coverageGroups[index].Label, label, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    private void NotifySelectedSetStateChanged()
    {
        OnPropertyChanged(nameof(HasSelectedSet));
        OnPropertyChanged(nameof(ShouldShowSelectedSetPlaceholder));
        OnPropertyChanged(nameof(SelectedSetName));
        OnPropertyChanged(nameof(SelectedSetDescription));
        OnPropertyChanged(nameof(CoverageCaption));
        OnPropertyChanged(nameof(CoveragePercent));
        OnPropertyChanged(nameof(IsSelectedSetDetailsLoading));
        OnPropertyChanged(nameof(SelectedSetHasUnavailableItems));
        OnPropertyChanged(nameof(CanApplySelectedSet));
        OnPropertyChanged(nameof(SelectedSetAvailabilityText));
    }

    /// <summary>
    /// Counts the set's items whose TargetMotionKey matches the state key, ignoring case. For
    /// example, zero matches give "label(なし)" marked missing, one gives "label", and three give
    /// "label ×3".
    /// </summary>
    private static MotionSetCoverageChipView CreateCoverageChip(
        MotionStateDefinition definition,
        DesktopMotionSetDetails details)
    {
        var matchingItemCount = details.Items.Count(item =>
            string.Equals(item.TargetMotionKey, definition.Key.Value, StringComparison.OrdinalIgnoreCase));
        var label = RemoveDisplayPosturePrefix(definition.DisplayName);
        if (matchingItemCount == 0)
        {
            return new MotionSetCoverageChipView(
                label + "(なし)",
                isMissing: true);
        }

        return new MotionSetCoverageChipView(
            matchingItemCount > 1 ? $"{label} ×{matchingItemCount}" : label,
            isMissing: false);
    }

    /// <summary>
    /// Sitting base states get their own group apart from standing ones. Kinds not listed fall back
    /// to the enum name.
    /// </summary>
    private static string ResolveCoverageGroupName(MotionStateDefinition definition) =>
        definition.Kind switch
        {
            MotionPlaybackRequestKind.BaseState when definition.Posture == MotionPosture.Sitting => "基本(座り)",
            MotionPlaybackRequestKind.BaseState => "基本(立ち)",
            MotionPlaybackRequestKind.Spot => "反応",
            MotionPlaybackRequestKind.Temporary => "一時",
            MotionPlaybackRequestKind.Transition => "姿勢変更",
            _ => definition.Kind.ToString()
        };

    /// <summary>
    /// Both prefixes are two characters plus a space, so [3..] keeps what follows. For example, "立ち
    /// X" becomes "X", since the group name already shows the posture.
    /// </summary>
    private static string RemoveDisplayPosturePrefix(string value)
    {
        if (value.StartsWith("立ち ", StringComparison.Ordinal))
        {
            return value[3..];
        }

        return value.StartsWith("座り ", StringComparison.Ordinal) ? value[3..] : value;
    }

    private static string FormatSelectedSetDescription(MotionSetListItemView? selectedSet) =>
        selectedSet is null
            ? string.Empty
            : string.IsNullOrWhiteSpace(selectedSet.Set.Description)
                ? "説明はありません。"
                : selectedSet.Set.Description;

    /// <summary>
    /// Catalog exceptions format their own message. For other errors, a copy of the operation text
    /// already at the front of the message is removed before it is added again, and a blank detail
    /// leaves only the operation text.
    /// </summary>
    private static string FormatCatalogError(string operationMessage, Exception ex) =>
        ex is DesktopMotionCatalogException catalogException
            ? catalogException.FormatStatusMessage(operationMessage)
            : StripOperationPrefix(ex.Message, operationMessage) is { } detail && !string.IsNullOrWhiteSpace(detail)
                ? operationMessage + ": " + detail
                : operationMessage;

    private static string StripOperationPrefix(string message, string operationMessage)
    {
        var prefix = operationMessage + ": ";
        return message.StartsWith(prefix, StringComparison.Ordinal)
            ? message[prefix.Length..]
            : message;
    }

    /// <summary>
    /// Disposing stops pending loads the same way Close does, but leaves the dialog's visible state
    /// as it is.
    /// </summary>
    public void Dispose()
    {
        CancelDialogOperations();
    }
}
