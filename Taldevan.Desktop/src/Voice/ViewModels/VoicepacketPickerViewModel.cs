/*
 * Backs a voice picker dialog. It merges a source list of voicepackets with the current selection
 * into a single observable list. The list holds an optional unset row, an optional row for a
 * selected id absent from the source, and the source voices filtered by scope and search text,
 * newest first. Open, SyncVoicepackets, the load callbacks and the scope and search commands all
 * recompute the list through ApplyFilter. ApplyFilter then patches the shared collection in place,
 * so bound views see minimal inserts and removals. VoicepacketPickerItemView supplies the row
 * values, and its value equality drives that patching.
 */
using System.Collections.ObjectModel;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Shared.BackendDesktop.Characters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketPickerViewModel : ObservableObject
{
    /// <summary>
    /// Backing store for Items. Only ApplyIncrementalSync changes its membership, and SelectItem
    /// may flip IsSelected on its rows in place.
    /// </summary>
    private readonly ObservableCollection<VoicepacketPickerItemView> _items = new();
    private Guid? _currentUserId;
    /// <summary>
    /// Last list passed to SyncVoicepackets. Open recomputes the missing entry against it, and
    /// ApplyFilter draws rows from it.
    /// </summary>
    private IReadOnlyList<DesktopVoicepacket> _sourceVoicepackets = Array.Empty<DesktopVoicepacket>();
    private Guid? _selectedVoicepacketId;
    private MarketplaceCharacterVoiceReferenceDto? _selectedMarketplaceVoice;
    /// <summary>
    /// Set only when a non-empty selected id has no match in the source list. ApplyFilter then adds
    /// a placeholder row for it so the selection stays visible.
    /// </summary>
    private Guid? _missingVoicepacketId;
    /// <summary>
    /// Starts true, so a picker synced before its first Open still shows the unset row.
    /// </summary>
    private bool _includeUnsetOption = true;

    public VoicepacketPickerViewModel()
    {
        Items = new ReadOnlyObservableCollection<VoicepacketPickerItemView>(_items);
    }

    public ReadOnlyObservableCollection<VoicepacketPickerItemView> Items { get; }

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMineScope))]
    [NotifyPropertyChangedFor(nameof(IsDefaultScope))]
    private VoicepacketCatalogScope _scope = VoicepacketCatalogScope.Default;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CharacterSubtitle))]
    private string _characterName = string.Empty;

    /// <summary>
    /// True while the voice list is being loaded.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _loadErrorMessage = string.Empty;

    public bool IsMineScope => Scope == VoicepacketCatalogScope.Mine;

    public bool IsDefaultScope => Scope == VoicepacketCatalogScope.Default;

    public Guid? SelectedVoicepacketId => _selectedVoicepacketId;

    public MarketplaceCharacterVoiceReferenceDto? SelectedMarketplaceVoice => _selectedMarketplaceVoice;

    public bool IsListEmpty => _items.Count == 0;

    /// <summary>
    /// With the unset row enabled, the list counts as having no voices when that row is the only
    /// item. For example, one unset row gives true. An unset row plus a missing-selection row gives
    /// a count of 2 and false.
    /// </summary>
    public bool ShouldShowVoicepacketEmpty =>
        _includeUnsetOption
            ? _items.Count == 1 && _items[0].Id == null
            : _items.Count == 0;

    public string EmptyMessage => IsDefaultScope
        ? "デフォルトのボイスはまだありません"
        : "自分のボイスはまだありません";

    public string CharacterSubtitle => "キャラクター: " + CharacterName;

    public void Open(
        string characterName,
        Guid? selectedVoicepacketId,
        bool includeUnsetOption = true,
        MarketplaceCharacterVoiceReferenceDto? selectedMarketplaceVoice = null)
    {
        // A blank or whitespace name shows a fixed placeholder label instead, and other names are
        // trimmed.
        CharacterName = string.IsNullOrWhiteSpace(characterName) ? "未設定" : characterName.Trim();
        _includeUnsetOption = includeUnsetOption;
        // Open keeps the source list the last SyncVoicepackets left and recomputes the missing
        // entry against it for the new selection.
        _selectedVoicepacketId = NormalizeVoicepacketId(selectedVoicepacketId);
        _missingVoicepacketId = _selectedVoicepacketId is Guid selectedId
            && !_sourceVoicepackets.Any(voicepacket => voicepacket.Id == selectedId)
                ? _selectedVoicepacketId
                : null;
        _selectedMarketplaceVoice = selectedMarketplaceVoice;
        // Clearing the search may run ApplyFilter through OnSearchTextChanged before Scope is
        // reset. The ApplyFilter call at the end rebuilds from the final state.
        SearchText = string.Empty;
        // Setting Scope does not refilter by itself, so the final ApplyFilter is what applies it.
        Scope = VoicepacketCatalogScope.Default;
        IsOpen = true;
        OnPropertyChanged(nameof(SelectedVoicepacketId));
        OnPropertyChanged(nameof(SelectedMarketplaceVoice));
        ApplyFilter();
    }

    public void Close()
    {
        IsOpen = false;
    }

    public void SyncVoicepackets(
        IReadOnlyList<DesktopVoicepacket> voicepackets,
        Guid? currentUserId,
        Guid? selectedVoicepacketId,
        MarketplaceCharacterVoiceReferenceDto? selectedMarketplaceVoice = null)
    {
        _sourceVoicepackets = voicepackets;
        _currentUserId = currentUserId;
        _selectedMarketplaceVoice = selectedMarketplaceVoice;
        // A marketplace voice overrides the id argument and uses its ItemId without normalizing.
        // ApplyLoaded and ApplyOptions therefore keep a marketplace selection whatever id they
        // pass.
        _selectedVoicepacketId = selectedMarketplaceVoice is null
            ? NormalizeVoicepacketId(selectedVoicepacketId)
            : selectedMarketplaceVoice.ItemId;
        _missingVoicepacketId = _selectedVoicepacketId is Guid selectedId
            && !_sourceVoicepackets.Any(voicepacket => voicepacket.Id == selectedId)
                ? _selectedVoicepacketId
                : null;

        // The scope moves to Mine only when the selected voice is in the source list and is not
        // classed as default. It is never switched back to Default here.
        if (_selectedVoicepacketId is Guid id)
        {
            var selected = _sourceVoicepackets.FirstOrDefault(item => item.Id == id);
            if (selected is not null && !VoicepacketCatalogClassifier.IsDefaultVoicepacket(selected, _currentUserId))
            {
                Scope = VoicepacketCatalogScope.Mine;
            }
        }

        ApplyFilter();
        OnPropertyChanged(nameof(SelectedVoicepacketId));
        OnPropertyChanged(nameof(SelectedMarketplaceVoice));
    }

    public void BeginLoad()
    {
        // Clears any earlier error so a stale message is not shown during the new load.
        LoadErrorMessage = string.Empty;
        IsBusy = true;
    }

    /// <summary>
    /// Shows the loaded list with the given selection; a marketplace voice chosen in Open stays
    /// selected.
    /// </summary>
    public void ApplyLoaded(IReadOnlyList<DesktopVoicepacket> voicepackets, Guid? selectedVoicepacketId)
    {
        // Reuses the user id from the last sync, because the load result carries none.
        SyncVoicepackets(voicepackets, _currentUserId, selectedVoicepacketId, _selectedMarketplaceVoice);
        LoadErrorMessage = string.Empty;
        IsBusy = false;
    }

    /// <summary>
    /// Ends a load that failed; the list shown before stays as it is.
    /// </summary>
    public void FailLoad(string message)
    {
        LoadErrorMessage = message;
        IsBusy = false;
    }

    /// <summary>
    /// Replaces the listed voices and keeps the current selection.
    /// </summary>
    public void ApplyOptions(IReadOnlyList<DesktopVoicepacket> voicepackets) =>
        SyncVoicepackets(voicepackets, _currentUserId, _selectedVoicepacketId, _selectedMarketplaceVoice);

    /// <summary>
    /// Selects a voicepacket by id, which also clears a marketplace voice selection.
    /// </summary>
    public void SelectVoicepacketId(Guid? voicepacketId) =>
        SyncVoicepackets(_sourceVoicepackets, _currentUserId, voicepacketId);

    [RelayCommand]
    private void SelectMineScope()
    {
        // Returning early skips a needless rebuild when the scope is already active.
        if (IsMineScope)
        {
            return;
        }

        Scope = VoicepacketCatalogScope.Mine;
        ApplyFilter();
    }

    [RelayCommand]
    private void SelectDefaultScope()
    {
        if (IsDefaultScope)
        {
            return;
        }

        Scope = VoicepacketCatalogScope.Default;
        ApplyFilter();
    }

    [RelayCommand]
    private void SelectItem(VoicepacketPickerItemView item)
    {
        if (item is null)
        {
            return;
        }

        // The unset row has a null Id, so choosing it clears the selection. Guid.Empty is treated
        // the same way.
        _selectedVoicepacketId = NormalizeVoicepacketId(item.Id);
        _selectedMarketplaceVoice = item.MarketplaceReference;
        // Updates selection flags on the existing rows instead of rebuilding them. The next
        // ApplyFilter builds rows with matching flags, so they compare equal and stay in place.
        foreach (var candidate in _items)
        {
            candidate.IsSelected = candidate.Id == _selectedVoicepacketId;
        }

        OnPropertyChanged(nameof(SelectedVoicepacketId));
        OnPropertyChanged(nameof(SelectedMarketplaceVoice));
    }

    partial void OnScopeChanged(VoicepacketCatalogScope value)
    {
        // The generated Scope setter already raises IsMineScope and IsDefaultScope. This handler
        // also adds EmptyMessage, whose text depends on the scope.
        OnPropertyChanged(nameof(IsMineScope));
        OnPropertyChanged(nameof(IsDefaultScope));
        OnPropertyChanged(nameof(EmptyMessage));
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var desired = new List<VoicepacketPickerItemView>();
        // Row order is fixed: unset row, then the missing-selection row, then the filtered source
        // voices.
        if (_includeUnsetOption)
        {
            desired.Add(VoicepacketPickerItemView.Unset(isSelected: _selectedVoicepacketId is null));
        }

        if (_missingVoicepacketId is Guid missingId)
        {
            desired.Add(VoicepacketPickerItemView.Missing(
                missingId,
                isSelected: _selectedVoicepacketId == missingId,
                marketplaceReference: _selectedMarketplaceVoice));
        }

        // A whitespace-only search becomes empty and matches every voice in scope. Otherwise the
        // trimmed text is matched as an ignore-case substring of the name.
        var query = NormalizeSearchText(SearchText);
        var filtered = _sourceVoicepackets
            .Where(IsInCurrentScope)
            .Where(item => string.IsNullOrWhiteSpace(query)
                || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.UpdatedAt)
            .Select(item => VoicepacketPickerItemView.FromVoicepacket(
                item,
                isOfficial: VoicepacketCatalogClassifier.IsDefaultVoicepacket(item, _currentUserId),
                isSelected: item.Id == _selectedVoicepacketId))
            .ToArray();
        desired.AddRange(filtered);

        // Patches the collection instead of replacing it. Rows equal to current ones stay as the
        // same instances, and changed rows are replaced.
        ApplyIncrementalSync(_items, desired);
        // These values are computed from _items and have no setter, so they are raised by hand
        // after every rebuild.
        OnPropertyChanged(nameof(IsListEmpty));
        OnPropertyChanged(nameof(ShouldShowVoicepacketEmpty));
    }

    private bool IsInCurrentScope(DesktopVoicepacket voicepacket)
    {
        var isDefault = VoicepacketCatalogClassifier.IsDefaultVoicepacket(voicepacket, _currentUserId);
        // Default scope shows only voices the classifier marks as default, and Mine shows all the
        // others. Each voice therefore appears in exactly one scope.
        return Scope == VoicepacketCatalogScope.Default ? isDefault : !isDefault;
    }

    private static string NormalizeSearchText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    private static Guid? NormalizeVoicepacketId(Guid? voicepacketId)
    {
        // Guid.Empty counts as no selection. For example, an Empty id yields null, which
        // ApplyFilter shows as the unset row being selected.
        return voicepacketId is { } id && id != Guid.Empty ? id : null;
    }

    private static void ApplyIncrementalSync<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
    {
        // The first pass walks backwards so RemoveAt does not shift indexes still to be visited,
        // and it drops rows absent from desired.
        for (var index = target.Count - 1; index >= 0; index--)
        {
            if (IndexOf(desired, target[index]) < 0)
            {
                target.RemoveAt(index);
            }
        }

        // The second pass moves or inserts each desired item at its index. For example, target
        // [A,B,C] with desired [C,A] becomes [A,C] after the first pass. At index 0, C is found at
        // 1, removed and inserted to give [C,A]. At index 1, A already matches.
        for (var index = 0; index < desired.Count; index++)
        {
            var desiredItem = desired[index];
            if (index < target.Count && EqualityComparer<T>.Default.Equals(target[index], desiredItem))
            {
                continue;
            }

            var currentIndex = IndexOf(target, desiredItem);
            if (currentIndex >= 0)
            {
                target.RemoveAt(currentIndex);
            }

            target.Insert(index, desiredItem);
        }
    }

    /// <summary>
    /// Uses value equality, not reference identity, so a freshly built row matches an existing one
    /// with the same values.
    /// </summary>
    private static int IndexOf<T>(IReadOnlyList<T> items, T item)
    {
        for (var index = 0; index < items.Count; index++)
        {
            if (EqualityComparer<T>.Default.Equals(items[index], item))
            {
                return index;
            }
        }

        return -1;
    }
}

public sealed partial class VoicepacketPickerItemView : ObservableObject, IEquatable<VoicepacketPickerItemView>
{
    private VoicepacketPickerItemView(
        Guid? id,
        string name,
        string detailText,
        string ttsKind,
        bool isOfficial,
        bool canPreview,
        bool isMissing,
        bool isSelected,
        MarketplaceCharacterVoiceReferenceDto? marketplaceReference = null)
    {
        // Every member except IsSelected is fixed at construction. A change to any of them yields
        // a row that compares unequal and gets replaced in the list.
        Id = id;
        Name = name;
        DetailText = detailText;
        TtsKind = ttsKind;
        IsOfficial = isOfficial;
        CanPreview = canPreview;
        IsMissing = isMissing;
        MarketplaceReference = marketplaceReference;
        _isSelected = isSelected;
    }

    public Guid? Id { get; }

    public string Name { get; }

    public string DetailText { get; }

    public bool HasDetailText => !string.IsNullOrWhiteSpace(DetailText);

    public string TtsKind { get; }

    public bool IsOfficial { get; }

    public bool CanPreview { get; }

    public bool IsMissing { get; }

    public MarketplaceCharacterVoiceReferenceDto? MarketplaceReference { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Null id marks the row that clears the selection.
    /// </summary>
    public static VoicepacketPickerItemView Unset(bool isSelected)
    {
        return new VoicepacketPickerItemView(
            id: null,
            name: "未設定",
            detailText: string.Empty,
            ttsKind: string.Empty,
            isOfficial: false,
            canPreview: false,
            isMissing: false,
            isSelected: isSelected);
    }

    public static VoicepacketPickerItemView Missing(
        Guid voicepacketId,
        bool isSelected,
        MarketplaceCharacterVoiceReferenceDto? marketplaceReference = null)
    {
        // Without a marketplace reference, the label embeds the id in hyphenated form so the
        // unmatched value can be seen. With a reference, a fixed label and an explanatory detail
        // are used.
        return new VoicepacketPickerItemView(
            id: voicepacketId,
            name: marketplaceReference is null
                ? $"不明なボイス ({voicepacketId:D})"
                : "現在設定中のボイス",
            detailText: marketplaceReference is null
                ? "一覧にありません"
                : "現在の設定は保持されますが、このパッケージでは新しく選択できません。",
            ttsKind: string.Empty,
            isOfficial: false,
            canPreview: false,
            isMissing: true,
            isSelected: isSelected,
            marketplaceReference: marketplaceReference);
    }

    public static VoicepacketPickerItemView FromVoicepacket(
        DesktopVoicepacket voicepacket,
        bool isOfficial,
        bool isSelected)
    {
        // Detail text has three branches: a label for official voices, one for voices without a
        // marketplace reference, and a Marketplace label otherwise.
        return new VoicepacketPickerItemView(
            id: voicepacket.Id,
            name: voicepacket.Name,
            detailText: isOfficial
                ? "公式"
                : voicepacket.MarketplaceReference is null ? "自分のボイス" : "Marketplace",
            ttsKind: voicepacket.TtsKind,
            isOfficial: isOfficial,
            canPreview: voicepacket.HasSampleAudio,
            isMissing: false,
            isSelected: isSelected,
            marketplaceReference: voicepacket.MarketplaceReference);
    }

    /// <summary>
    /// Covers every displayed value including IsSelected. A selection change therefore makes a row
    /// unequal to its earlier version, and ApplyIncrementalSync swaps it out. MarketplaceReference
    /// is compared with object.Equals.
    /// </summary>
    public bool Equals(VoicepacketPickerItemView? other)
    {
        return other is not null
            && Id == other.Id
            && string.Equals(Name, other.Name, StringComparison.Ordinal)
            && string.Equals(DetailText, other.DetailText, StringComparison.Ordinal)
            && string.Equals(TtsKind, other.TtsKind, StringComparison.Ordinal)
            && IsOfficial == other.IsOfficial
            && CanPreview == other.CanPreview
            && IsMissing == other.IsMissing
            && Equals(MarketplaceReference, other.MarketplaceReference)
            && IsSelected == other.IsSelected;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as VoicepacketPickerItemView);
    }

    public override int GetHashCode()
    {
        // The calls are nested because HashCode.Combine accepts at most eight values, and the hash
        // covers the same nine members as Equals.
        return HashCode.Combine(
            HashCode.Combine(
                Id,
                Name,
                DetailText,
                TtsKind,
                IsOfficial,
                CanPreview,
                IsMissing,
                MarketplaceReference),
            IsSelected);
    }
}
