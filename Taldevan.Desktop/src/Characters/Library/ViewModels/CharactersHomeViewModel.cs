/*
 * Keeps the character library screen's tiles, filters, selection and dialogs in step with library
 * snapshots. ApplyCharacters compares two string keys of each snapshot under a lock and bumps a
 * version counter. It then marshals a text-only tile sync to the UI dispatcher and, separately,
 * loads preview bitmaps on a worker thread before dispatching a second sync that carries them.
 * Each sync checks the version again on the UI thread, so results from an older snapshot are
 * dropped. Filtered views and grid items are rebuilt from the master tile collection after every
 * sync or filter change. Confirmation dialogs are modelled as TaskCompletionSources that UI
 * commands complete.
 */
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Collections;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace Taldevan.Desktop.Features.Characters.Library.ViewModels;

public sealed partial class CharactersHomeViewModel : ObservableObject
{
    private readonly ICharacterLibraryStore _characterLibraryStore;
    private readonly LocalAgentDaemon _agent;
    private readonly CharacterTileImageLoader _imageLoader;
    private readonly ICharacterStageService _stage;
    private readonly ICharacterAuthoringCoordinator _authoringCoordinator;
    private readonly IUiDispatcher _dispatcher;
    private readonly IUserNotificationService _notifications;
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// The master list holds one tile per character in snapshot order; the visible list and grid
    /// items below are always derived from it by ApplyVisibleCharacterTiles.
    /// </summary>
    private readonly ObservableCollection<CharacterTileView> _characterTiles = new();
    private readonly ObservableCollection<CharacterTileView> _visibleCharacterTiles = new();
    private readonly ObservableCollection<object> _characterGridItems = new();
    /// <summary>
    /// A single instance is reused, so the incremental sync sees the same object each time and does
    /// not recreate the "add" card.
    /// </summary>
    private readonly AddCharacterGridCardView _addCharacterGridCard = new();
    /// <summary>
    /// Guards the two snapshot keys, the version counter and the latest revision, which are touched
    /// both by callers of ApplyCharacters and by image-sync continuations on other threads.
    /// </summary>
    private readonly object _characterTileSyncLock = new();
    private string _characterTileSnapshotKey = string.Empty;
    /// <summary>
    /// Set to empty by ResetCharacterTileImageSnapshotKey when an image load is discarded or fails,
    /// so the next identical snapshot is treated as changed and reloads images.
    /// </summary>
    private string _characterTileImageSnapshotKey = string.Empty;
    /// <summary>
    /// Incremented once per accepted snapshot; a sync carrying an older version number is refused
    /// in TrySyncCharacterTiles.
    /// </summary>
    private int _characterTileSnapshotVersion = 0;
    /// <summary>
    /// Replaced on each image sync; ApplyCharacters reads IsCompleted on it to decide whether an
    /// in-flight load must be restarted.
    /// </summary>
    private Task _pendingCharacterTileImageSyncTask = Task.CompletedTask;
    /// <summary>
    /// Stored trimmed, and null when blank or when no current tile has this Id.
    /// </summary>
    private string? _runningCharacterId;
    /// <summary>
    /// Non-null only while a dialog shown by ShowCharacterDialogAsync is waiting for an answer.
    /// </summary>
    private TaskCompletionSource<bool>? _characterDialogCompletion;
    /// <summary>
    /// Starts at -1 so that any non-negative revision is accepted first.
    /// </summary>
    private long _latestCharacterLibraryRevision = -1;
    [ObservableProperty]
    private CharacterTileView? _selectedCharacterTile;
    [ObservableProperty]
    private bool _reduceMotion;
    /// <summary>
    /// Null means no purpose filter; each change re-runs ApplyVisibleCharacterTiles through the
    /// generated change hook.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterPurposeFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsAllCharacterPurposeFilterSelected))]
    [NotifyPropertyChangedFor(nameof(IsWorkAssistantPurposeFilterSelected))]
    [NotifyPropertyChangedFor(nameof(IsConversationOnlyPurposeFilterSelected))]
    [NotifyPropertyChangedFor(nameof(CharacterPurposeFilterToolTip))]
    private CharacterPurpose? _characterPurposeFilter;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterDialogOpen))]
    private CharacterDialogView? _activeCharacterDialog;

    /// <summary>
    /// Raised with Canceled, Success, Interrupted or Failed; exceptions from handlers are swallowed
    /// in RaiseCharacterDeleteCompleted.
    /// </summary>
    public event Action<CharacterDeleteResult>? CharacterDeleteCompleted;

    public CharactersHomeViewModel(
        ICharacterLibraryStore characterLibraryStore,
        LocalAgentDaemon agent,
        CharacterTileImageLoader imageLoader,
        ICharacterStageService stage,
        ICharacterAuthoringCoordinator authoringCoordinator,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        CancellationToken shutdownToken)
    {
        _characterLibraryStore = characterLibraryStore;
        _agent = agent;
        _imageLoader = imageLoader;
        _stage = stage;
        _authoringCoordinator = authoringCoordinator;
        _dispatcher = dispatcher;
        _notifications = notifications;
        _shutdownToken = shutdownToken;
        // Views get read-only wrappers, so all changes to the three lists go through this class's
        // sync methods.
        CharacterTiles = new ReadOnlyObservableCollection<CharacterTileView>(_characterTiles);
        VisibleCharacterTiles = new ReadOnlyObservableCollection<CharacterTileView>(_visibleCharacterTiles);
        CharacterGridItems = new ReadOnlyObservableCollection<object>(_characterGridItems);
        // The tile list is still empty here, so this sets SelectedCharacterTile to null and leaves
        // the default name and description below untouched.
        SetSelectedCharacter(_characterTiles.FirstOrDefault());
    }

    public ReadOnlyObservableCollection<CharacterTileView> CharacterTiles { get; }
    public ReadOnlyObservableCollection<CharacterTileView> VisibleCharacterTiles { get; }
    public ReadOnlyObservableCollection<object> CharacterGridItems { get; }
    public bool IsCharacterDialogOpen => ActiveCharacterDialog is not null;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCharacterSearchText))]
    private string _characterSearchText = string.Empty;
    public bool HasCharacterSearchText => !string.IsNullOrEmpty(CharacterSearchText);
    public bool IsCharacterLibraryEmpty => _characterTiles.Count == 0;
    public bool IsCharacterSearchAndFilterEnabled => !IsCharacterLibraryEmpty;
    public bool ShouldShowCharacterGrid => !IsCharacterLibraryEmpty && _visibleCharacterTiles.Count > 0;
    public bool ShouldShowCharacterLibraryEmpty => IsCharacterLibraryEmpty;
    public bool ShouldShowFilteredCharacterEmpty => !IsCharacterLibraryEmpty && _visibleCharacterTiles.Count == 0;
    public bool IsCharacterPurposeFilterActive => CharacterPurposeFilter.HasValue;
    public bool IsAllCharacterPurposeFilterSelected => !CharacterPurposeFilter.HasValue;
    public bool IsWorkAssistantPurposeFilterSelected => CharacterPurposeFilter == CharacterPurpose.WorkAssistant;
    public bool IsConversationOnlyPurposeFilterSelected => CharacterPurposeFilter == CharacterPurpose.ConversationOnly;
    /// <summary>
    /// Japanese UI labels for the filter button; any value other than the two purposes, including
    /// null, shows the generic label.
    /// </summary>
    public string CharacterPurposeFilterToolTip => CharacterPurposeFilter switch
    {
        CharacterPurpose.WorkAssistant => "作業支援のみ表示中",
        CharacterPurpose.ConversationOnly => "会話専用のみ表示中",
        _ => "用途でフィルター"
    };
    /// <summary>
    /// Shown until a tile is selected or ApplySelectedCharacterDetails is called, since a null
    /// selection does not overwrite these.
    /// </summary>
    [ObservableProperty]
    private string _selectedCharacterName = "Daldalix";

    [ObservableProperty]
    private string _selectedCharacterDescription = "落ち着いた会話で作業を支える標準キャラクター";

    /// <summary>
    /// Without a revision the stale-revision guard is skipped, so this snapshot is always compared
    /// by its keys.
    /// </summary>
    public void ApplyCharacters(IReadOnlyList<CharacterSummaryView> characters)
        => ApplyCharacters(characters, null);

    public void ApplyCharacters(
        IReadOnlyList<CharacterSummaryView> characters,
        long? characterLibraryRevision)
    {
        // Copies the list, so later changes by the caller cannot alter what the dispatched syncs
        // and image load see.
        var snapshot = characters.ToArray();
        var characterSnapshotKey = BuildCharacterTileSnapshotKey(snapshot);
        var imageSnapshotKey = BuildCharacterTileImageSnapshotKey(snapshot);
        bool characterSnapshotChanged;
        bool imageSnapshotChanged;
        int snapshotVersion;

        lock (_characterTileSyncLock)
        {
            // A revision equal to the latest one is still accepted; only a strictly lower revision
            // is dropped as out of date.
            if (characterLibraryRevision is { } revision)
            {
                if (revision < _latestCharacterLibraryRevision)
                {
                    return;
                }

                _latestCharacterLibraryRevision = revision;
            }

            // There are two keys. The tile key covers text and order, and the image key covers
            // only the preview paths. A change to one starts only the matching sync, except that an
            // image load still running is started again for the new snapshot.
            characterSnapshotChanged = !string.Equals(
                _characterTileSnapshotKey,
                characterSnapshotKey,
                StringComparison.Ordinal);
            imageSnapshotChanged = !string.Equals(
                _characterTileImageSnapshotKey,
                imageSnapshotKey,
                StringComparison.Ordinal);
            // Nothing changed in text, order or preview paths, so no version bump and no UI work.
            if (!characterSnapshotChanged && !imageSnapshotChanged)
            {
                return;
            }

            // A load still running belongs to an older version and will be refused when it
            // finishes, so a new load is needed even when the image key is unchanged.
            imageSnapshotChanged |= !_pendingCharacterTileImageSyncTask.IsCompleted;
            _characterTileSnapshotKey = characterSnapshotKey;
            _characterTileImageSnapshotKey = imageSnapshotKey;
            snapshotVersion = ++_characterTileSnapshotVersion;
        }

        if (characterSnapshotChanged)
        {
            // Passes no images: existing tiles keep their current bitmaps and new tiles start
            // without one until the image sync lands.
            DispatchCharacterTileSync(snapshot, snapshotVersion, null);
        }

        if (imageSnapshotChanged)
        {
            // Not awaited; callers can observe completion through
            // WaitForPendingCharacterTileImageSyncAsync.
            _pendingCharacterTileImageSyncTask = SyncCharacterTileImagesAsync(
                snapshot,
                snapshotVersion,
                imageSnapshotKey);
        }
    }

    /// <summary>
    /// Returns whichever image sync was started last, so a later ApplyCharacters can replace the
    /// task after this call returns.
    /// </summary>
    internal Task WaitForPendingCharacterTileImageSyncAsync() => _pendingCharacterTileImageSyncTask;

    /// <summary>
    /// Each profile is converted with the snapshot's selected character Id, and the snapshot
    /// revision enables the stale-revision guard.
    /// </summary>
    public void ApplyCharacterLibrarySnapshot(CharacterLibrarySnapshot snapshot)
        => ApplyCharacters(
            snapshot.Characters
                .Select(character => CharacterSummaryView.FromProfile(character, snapshot.SelectedCharacter.Id))
                .ToArray(),
            snapshot.Revision);

    /// <summary>
    /// Matches by reference, so the tile must be an instance from the current tile list to be
    /// flagged as selected.
    /// </summary>
    public void SetSelectedCharacter(CharacterTileView? selected)
    {
        foreach (var character in _characterTiles)
        {
            character.IsSelected = ReferenceEquals(character, selected);
        }

        SelectedCharacterTile = selected;
        if (selected is null)
        {
            return;
        }

        SelectedCharacterName = selected.Name;
        SelectedCharacterDescription = selected.Description;
    }

    /// <summary>
    /// This lookup compares Id with ==, which is case-sensitive, unlike FindCharacterTileById
    /// below; an unmatched Id clears the selection.
    /// </summary>
    public void SetSelectedCharacterById(string characterId)
        => SetSelectedCharacter(_characterTiles.FirstOrDefault(tile => tile.Id == characterId));

    public CharacterTileView? FindCharacterTileById(string characterId)
        => _characterTiles.FirstOrDefault(tile => string.Equals(tile.Id, characterId, StringComparison.OrdinalIgnoreCase));

    public void ApplySelectedCharacterDetails(string name, string description)
    {
        SelectedCharacterName = name;
        SelectedCharacterDescription = description;
    }

    /// <summary>
    /// Compares Ids case-insensitively and reports false for every tile while no running Id is set.
    /// </summary>
    public bool IsRunningCharacter(CharacterTileView character)
        => !string.IsNullOrWhiteSpace(_runningCharacterId)
            && string.Equals(character.Id, _runningCharacterId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Re-applied after every tile sync, so a running Id whose tile has left the library is
    /// dropped. For example, with tiles "a1" and "b2", passing " A1 " stores "A1" and flags only
    /// a1.
    /// </summary>
    public void SetRunningCharacterId(string? characterId)
    {
        _runningCharacterId = string.IsNullOrWhiteSpace(characterId) ? null : characterId.Trim();
        var foundRunningCharacter = false;

        foreach (var character in _characterTiles)
        {
            var isRunning = _runningCharacterId is not null
                && string.Equals(character.Id, _runningCharacterId, StringComparison.OrdinalIgnoreCase);
            character.IsRunning = isRunning;
            foundRunningCharacter |= isRunning;
        }

        if (!foundRunningCharacter)
        {
            _runningCharacterId = null;
        }
    }

    /// <summary>
    /// The primary "edit" button appears only when a character is given; the dialog answer is true
    /// only if that button was pressed.
    /// </summary>
    public async Task ShowVrmMissingAlertAsync(CharacterTileView? character)
    {
        var edit = await ShowCharacterDialogAsync(new CharacterDialogView(
            "VRMが設定されていません",
            character is null
                ? "呼び出すには、詳細編集でVRMファイルを設定してください。"
                : $"{character.Name}を呼び出すには、詳細編集でVRMファイルを設定してください。",
            "閉じる",
            character is null ? string.Empty : "編集で設定",
            ShowPrimaryAction: character is not null,
            IsDanger: false,
            true,
            character)).ConfigureAwait(false);
        // The restriction is checked again because it can change while the dialog is open.
        if (!edit || character is null || !EditCharacterCommand.CanExecute(character))
        {
            return;
        }

        var editTask = Task.CompletedTask;
        // The edit is started on the UI dispatcher because it changes selection state; its task is
        // captured inside the callback and awaited only after the dispatch returns.
        await _dispatcher.DispatchAsync(() => editTask = EditCharacterAsync(character)).ConfigureAwait(false);
        await editTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Only a declined confirmation raises the delete event here; on true the caller goes on to the
    /// delete command, which raises the other results.
    /// </summary>
    public async Task<bool> ShowDeleteConfirmationAsync(string characterName)
    {
        var confirmed = await ShowCharacterDialogAsync(new CharacterDialogView(
            "キャラクターを削除しますか？",
            $"{characterName}を一覧から削除します。この操作は元に戻せません。",
            "キャンセル",
            "削除する",
            ShowPrimaryAction: true,
            IsDanger: true)).ConfigureAwait(false);
        if (!confirmed)
        {
            RaiseCharacterDeleteCompleted(CharacterDeleteResult.Canceled);
        }

        return confirmed;
    }

    /// <summary>
    /// CanModifyCharacters reads agent state that raises no notification here, so the owner must
    /// call this when the restriction flips to refresh the button states.
    /// </summary>
    public void NotifyUpdateRestrictionChanged()
    {
        CreateCharacterCommand.NotifyCanExecuteChanged();
        EditCharacterCommand.NotifyCanExecuteChanged();
        DeleteCharacterCommand.NotifyCanExecuteChanged();
    }

    private bool CanModifyCharacters() => !_agent.IsUpdateRestricted;

    [RelayCommand(CanExecute = nameof(CanModifyCharacters))]
    private Task CreateCharacterAsync()
    {
        // Checked again because the method can run even if CanExecute was stale when it was
        // invoked.
        if (!CanModifyCharacters())
        {
            return Task.CompletedTask;
        }

        return _authoringCoordinator.OpenWizardAsync();
    }

    [RelayCommand]
    private async Task StartCharacterAsync(CharacterTileView? character)
    {
        if (character is null)
        {
            return;
        }

        await _stage.StartAsync(character).ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanModifyCharacters))]
    private async Task EditCharacterAsync(CharacterTileView? character)
    {
        if (character is null || !CanModifyCharacters())
        {
            return;
        }

        SetSelectedCharacter(character);
        await _authoringCoordinator.OpenEditorAsync(character.Id).ConfigureAwait(false);
    }

    [RelayCommand(CanExecute = nameof(CanModifyCharacters))]
    private async Task DeleteCharacterAsync(CharacterTileView? character)
    {
        if (character is null || !CanModifyCharacters())
        {
            return;
        }

        try
        {
            // The display is closed before deletion when either the tile flag or the stored
            // running Id marks this character as running.
            if (character.IsRunning || IsRunningCharacter(character))
            {
                await _stage.CloseDisplayAsync().ConfigureAwait(false);
            }

            // The store returns the library after deletion, which is applied with its revision so
            // an older snapshot arriving later is ignored.
            var snapshot = await _characterLibraryStore
                .DeleteCharacterAsync(character.Id, _shutdownToken)
                .ConfigureAwait(false);
            ApplyCharacterLibrarySnapshot(snapshot);
            // The agent is pointed at whichever character the store now marks as selected, which
            // may change if the deleted one was selected.
            await _agent.SelectCharacterAsync(snapshot.SelectedCharacter.Id, _shutdownToken).ConfigureAwait(false);
            RaiseCharacterDeleteCompleted(CharacterDeleteResult.Success);
            _notifications.SetStatus(character.Name + " を削除しました。", Avalonia.Controls.Notifications.NotificationType.Success);
        }
        catch (OperationCanceledException)
        {
            RaiseCharacterDeleteCompleted(CharacterDeleteResult.Interrupted);
        }
        catch (Exception exception)
        {
            RaiseCharacterDeleteCompleted(CharacterDeleteResult.Failed);
            _notifications.SetStatus("キャラクター削除に失敗しました: " + exception.Message, Avalonia.Controls.Notifications.NotificationType.Error);
        }
    }

    private void RaiseCharacterDeleteCompleted(CharacterDeleteResult result)
    {
        try
        {
            CharacterDeleteCompleted?.Invoke(result);
        }
        catch
        {
            // A throwing subscriber must not affect the delete flow.
        }
    }
    [RelayCommand]
    private void SetAllCharacterPurposeFilter() => CharacterPurposeFilter = null;

    [RelayCommand]
    private void SetWorkAssistantCharacterPurposeFilter() => CharacterPurposeFilter = CharacterPurpose.WorkAssistant;

    [RelayCommand]
    private void SetConversationOnlyCharacterPurposeFilter() => CharacterPurposeFilter = CharacterPurpose.ConversationOnly;

    [RelayCommand]
    private void ClearCharacterSearchText() => CharacterSearchText = string.Empty;

    /// <summary>
    /// Setting both properties runs ApplyVisibleCharacterTiles twice, once per change hook.
    /// </summary>
    [RelayCommand]
    private void ClearCharacterConditions()
    {
        CharacterSearchText = string.Empty;
        CharacterPurposeFilter = null;
    }

    [RelayCommand]
    private void CancelCharacterDialog() => CompleteCharacterDialog(false);

    [RelayCommand]
    private void ConfirmCharacterDialog() => CompleteCharacterDialog(true);

    partial void OnCharacterSearchTextChanged(string value) => ApplyVisibleCharacterTiles();

    partial void OnCharacterPurposeFilterChanged(CharacterPurpose? value) => ApplyVisibleCharacterTiles();

    /// <summary>
    /// The purpose filter is tested first; then both sides are normalized and matched with an
    /// ordinal substring test over name plus description. An empty normalized query matches every
    /// tile that passes the purpose filter.
    /// </summary>
    private bool IsVisibleCharacterTile(CharacterTileView tile)
    {
        if (CharacterPurposeFilter is { } purposeFilter && tile.Purpose != purposeFilter)
        {
            return false;
        }

        var query = JapaneseSearchNormalizer.Normalize(CharacterSearchText);
        return query.Length == 0
            || JapaneseSearchNormalizer.Normalize(tile.Name + " " + tile.Description).Contains(query, StringComparison.Ordinal);
    }

    private async Task SyncCharacterTileImagesAsync(
        IReadOnlyList<CharacterSummaryView> characters,
        int snapshotVersion,
        string imageSnapshotKey)
    {
        try
        {
            var imageSources = await LoadCharacterTileImagesAsync(characters, _shutdownToken).ConfigureAwait(false);
            // A newer snapshot or shutdown makes these bitmaps obsolete; the key reset forces a
            // reload if this same image key is applied again.
            if (_shutdownToken.IsCancellationRequested || snapshotVersion != Volatile.Read(ref _characterTileSnapshotVersion))
            {
                ResetCharacterTileImageSnapshotKey(imageSnapshotKey);
                return;
            }

            // The version is checked again on the UI thread, since a newer snapshot can arrive
            // while this dispatch is queued.
            if (!await DispatchCharacterTileSyncAsync(characters, snapshotVersion, imageSources).ConfigureAwait(false))
            {
                ResetCharacterTileImageSnapshotKey(imageSnapshotKey);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown supersedes the image update.
        }
        catch (Exception exception)
        {
            ResetCharacterTileImageSnapshotKey(imageSnapshotKey);
            _notifications.SetStatus("キャラクター画像の読み込みに失敗しました: " + exception.Message, Avalonia.Controls.Notifications.NotificationType.Warning);
        }
    }

    /// <summary>
    /// Id and path are copied into requests before Task.Run, so the worker thread reads only these
    /// records. Cancellation is checked before each image, and a duplicate Id keeps the bitmap
    /// loaded last.
    /// </summary>
    private Task<IReadOnlyDictionary<string, Bitmap>> LoadCharacterTileImagesAsync(
        IReadOnlyList<CharacterSummaryView> characters,
        CancellationToken cancellationToken)
    {
        var requests = characters
            .Select(character => new CharacterTileImageRequest(character.Id, character.PreviewImagePath))
            .ToArray();
        return Task.Run<IReadOnlyDictionary<string, Bitmap>>(() =>
        {
            var imageSources = new Dictionary<string, Bitmap>(StringComparer.Ordinal);
            foreach (var request in requests)
            {
                cancellationToken.ThrowIfCancellationRequested();
                imageSources[request.CharacterId] = _imageLoader.LoadCached(request.PreviewImagePath);
            }

            return imageSources;
        }, cancellationToken);
    }

    /// <summary>
    /// Queues the sync without waiting; the outcome is not reported, unlike the async variant
    /// below.
    /// </summary>
    private void DispatchCharacterTileSync(
        IReadOnlyList<CharacterSummaryView> characters,
        int snapshotVersion,
        IReadOnlyDictionary<string, Bitmap>? imageSources)
    {
        _dispatcher.Dispatch(() => TrySyncCharacterTiles(characters, snapshotVersion, imageSources));
    }

    /// <summary>
    /// The flag is assigned inside the dispatched callback, so it is read only after DispatchAsync
    /// completes.
    /// </summary>
    private async Task<bool> DispatchCharacterTileSyncAsync(
        IReadOnlyList<CharacterSummaryView> characters,
        int snapshotVersion,
        IReadOnlyDictionary<string, Bitmap>? imageSources)
    {
        var applied = false;
        await _dispatcher.DispatchAsync(() => applied = TrySyncCharacterTiles(
            characters,
            snapshotVersion,
            imageSources)).ConfigureAwait(false);
        return applied;
    }

    /// <summary>
    /// Runs on the UI thread; false means shutdown or a newer snapshot version, and no tiles are
    /// changed.
    /// </summary>
    private bool TrySyncCharacterTiles(
        IReadOnlyList<CharacterSummaryView> characters,
        int snapshotVersion,
        IReadOnlyDictionary<string, Bitmap>? imageSources)
    {
        if (_shutdownToken.IsCancellationRequested || snapshotVersion != Volatile.Read(ref _characterTileSnapshotVersion))
        {
            return false;
        }

        SyncCharacterTiles(characters, imageSources);
        return true;
    }

    /// <summary>
    /// Clears the key only if it still equals this load's key, so a newer snapshot's key is never
    /// erased by an older load.
    /// </summary>
    private void ResetCharacterTileImageSnapshotKey(string imageSnapshotKey)
    {
        lock (_characterTileSyncLock)
        {
            if (string.Equals(_characterTileImageSnapshotKey, imageSnapshotKey, StringComparison.Ordinal))
            {
                _characterTileImageSnapshotKey = string.Empty;
            }
        }
    }
    /// <summary>
    /// The order matters: tiles are reconciled first, then selection falls back to the first tile
    /// when none is flagged, running flags are re-applied to new tiles, and the visible lists are
    /// rebuilt last.
    /// </summary>
    private void SyncCharacterTiles(
        IReadOnlyList<CharacterSummaryView> characters,
        IReadOnlyDictionary<string, Bitmap>? imageSources)
    {
        var targetTiles = BuildDesiredCharacterTiles(characters, imageSources);
        IncrementalCollectionSync.Apply(_characterTiles, targetTiles);
        SetSelectedCharacter(_characterTiles.FirstOrDefault(tile => tile.IsSelected) ?? _characterTiles.FirstOrDefault());
        SetRunningCharacterId(_runningCharacterId);
        ApplyVisibleCharacterTiles();
    }

    /// <summary>
    /// Existing tile instances are reused when their Id matches case-insensitively, so bindings
    /// keep their objects. With images, a tile whose Id is missing from the dictionary gets null.
    /// Without images, an existing tile keeps its bitmap, for example when only a description
    /// changed.
    /// </summary>
    private IReadOnlyList<CharacterTileView> BuildDesiredCharacterTiles(
        IReadOnlyList<CharacterSummaryView> characters,
        IReadOnlyDictionary<string, Bitmap>? imageSources)
    {
        var usePreparedImages = imageSources is not null;
        var existingTiles = _characterTiles.ToDictionary(tile => tile.Id, StringComparer.OrdinalIgnoreCase);
        var targetTiles = new List<CharacterTileView>(characters.Count);
        foreach (var character in characters)
        {
            Bitmap? preparedImage = null;
            imageSources?.TryGetValue(character.Id, out preparedImage);
            if (existingTiles.TryGetValue(character.Id, out var existingTile))
            {
                existingTile.UpdateFromSummary(character);
                if (usePreparedImages)
                {
                    existingTile.ImageSource = preparedImage;
                }

                targetTiles.Add(existingTile);
                continue;
            }

            targetTiles.Add(CharacterTileView.FromSummary(
                character,
                usePreparedImages ? preparedImage : null));
        }

        return targetTiles;
    }

    /// <summary>
    /// The add card is appended only after at least one visible tile, so a filter with no matches
    /// leaves the grid list empty and the filtered-empty state shows instead.
    /// </summary>
    private void ApplyVisibleCharacterTiles()
    {
        var visibleTiles = _characterTiles.Where(IsVisibleCharacterTile).ToArray();
        IncrementalCollectionSync.Apply(_visibleCharacterTiles, visibleTiles);
        var gridItems = _visibleCharacterTiles.Cast<object>().ToList();
        if (gridItems.Count > 0)
        {
            gridItems.Add(_addCharacterGridCard);
        }

        IncrementalCollectionSync.Apply(_characterGridItems, gridItems);
        NotifyCharacterVisibilityStateChanged();
    }

    /// <summary>
    /// These properties are computed from collection counts and have no backing fields, so change
    /// notices must be raised by hand after each rebuild.
    /// </summary>
    private void NotifyCharacterVisibilityStateChanged()
    {
        OnPropertyChanged(nameof(IsCharacterLibraryEmpty));
        OnPropertyChanged(nameof(IsCharacterSearchAndFilterEnabled));
        OnPropertyChanged(nameof(ShouldShowCharacterGrid));
        OnPropertyChanged(nameof(ShouldShowCharacterLibraryEmpty));
        OnPropertyChanged(nameof(ShouldShowFilteredCharacterEmpty));
    }
    /// <summary>
    /// Continuations run asynchronously, so completing the source on the UI thread does not run the
    /// awaiting caller inline. Only one dialog is open at a time: a new one first completes any
    /// open dialog with false.
    /// </summary>
    private async Task<bool> ShowCharacterDialogAsync(CharacterDialogView dialog)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.Dispatch(() =>
        {
            CompleteCharacterDialog(false);
            if (_shutdownToken.IsCancellationRequested)
            {
                completion.TrySetResult(false);
                return;
            }

            _characterDialogCompletion = completion;
            ActiveCharacterDialog = dialog;
        });
        // On shutdown, an active dialog for this request is closed; if it was never shown or was
        // replaced, only its task is completed with false.
        var registration = _shutdownToken.Register(() => _dispatcher.Dispatch(() =>
        {
            if (ReferenceEquals(_characterDialogCompletion, completion))
            {
                CompleteCharacterDialog(false);
                return;
            }

            completion.TrySetResult(false);
        }));
        try
        {
            return await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            // The registration is released whichever way the dialog ends, so a later shutdown does
            // not touch this finished request.
            registration.Dispose();
        }
    }

    /// <summary>
    /// The field is cleared before the result is set, so the open dialog is already closed when the
    /// answer is delivered; calling this with no dialog open only clears the view.
    /// </summary>
    private void CompleteCharacterDialog(bool result)
    {
        var completion = _characterDialogCompletion;
        _characterDialogCompletion = null;
        ActiveCharacterDialog = null;
        completion?.TrySetResult(result);
    }

    /// <summary>
    /// The key is order-sensitive, so reordering alone triggers a tile sync. Example:
    /// "a1|Daldalix|desc|x.vrm|True|WorkAssistant", with one line per character joined by "\n".
    /// </summary>
    private static string BuildCharacterTileSnapshotKey(IReadOnlyList<CharacterSummaryView> characters)
        => string.Join("\n", characters.Select(character =>
            $"{character.Id}|{character.DisplayName}|{character.Description}|{character.VrmPath}|{character.IsSelected}|{character.Purpose}"));

    /// <summary>
    /// Sorted by Id case-insensitively, so reordering alone does not trigger an image reload; each
    /// path is folded through the loader's own key builder.
    /// </summary>
    private static string BuildCharacterTileImageSnapshotKey(IReadOnlyList<CharacterSummaryView> characters)
        => string.Join(
            "\n",
            characters
                .OrderBy(character => character.Id, StringComparer.OrdinalIgnoreCase)
                .Select(character => character.Id + "|" + CharacterTileImageLoader.BuildSnapshotKey(character.PreviewImagePath)));

    /// <summary>
    /// Holds the two values the worker thread reads while loading.
    /// </summary>
    private sealed record CharacterTileImageRequest(string CharacterId, string PreviewImagePath);
}
