/*
 * Backs a model-picker dialog. It fetches a list of official VRM models through an injected
 * delegate and mirrors that list into observable item views. It tracks one selected item and
 * exposes loading, error, empty and download states for binding. Each LoadAsync call starts a
 * numbered load operation under a lock, and a newer load, Close or Dispose bumps the number and
 * cancels the older operation, so stale results are dropped after each await. After the list is
 * synced, thumbnails are fetched one at a time and decoded into bitmaps that the item views own
 * and dispose when they are replaced.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Shared.BackendDesktop.Characters;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Vrm.ViewModels;

public sealed partial class VrmModelPickerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Backing list exposed read-only through Items; ApplyIncrementalSync keeps it in step with
    /// each fetched list.
    /// </summary>
    private readonly ObservableCollection<VrmModelPickerItemView> _items = [];
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<OfficialVrmModel>>> _loadModelsAsync;
    /// <summary>
    /// Optional; when null the thumbnail pass is skipped and items keep no image.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<byte[]>>? _loadThumbnailAsync;
    /// <summary>
    /// Guards _loadRevision, _loadCancellation and _disposed together, so a revision check and an
    /// operation swap are seen as one step.
    /// </summary>
    private readonly object _loadOperationSync = new();
    private CancellationOperation? _loadCancellation;
    /// <summary>
    /// Bumped by each new load, by Close and by Dispose; a load whose captured revision no longer
    /// matches stops applying results. Example: load A takes revision 1 and load B takes 2, so A's
    /// late list is discarded.
    /// </summary>
    private int _loadRevision;
    private bool _disposed;

    /// <summary>
    /// Changes also raise IsEmpty and IsListVisible, since both derive from this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsListVisible))]
    private bool _isLoading;

    /// <summary>
    /// Any non-blank text counts as an error and hides both the list and the empty state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError), nameof(IsEmpty), nameof(IsListVisible))]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedModelId), nameof(CanConfirm))]
    private VrmModelPickerItemView? _selectedItem;

    [ObservableProperty]
    private bool _isOpen;

    /// <summary>
    /// While true, CanConfirm is false, so a selection cannot be confirmed mid-download.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private bool _isDownloading;

    /// <summary>
    /// SetDownloadState clamps this to 0..100.
    /// </summary>
    [ObservableProperty]
    private double _downloadPercent;

    [ObservableProperty]
    private string _downloadStatusText = string.Empty;

    public VrmModelPickerViewModel(DesktopVrmModelClient client)
        : this(client.ListAsync, client.DownloadThumbnailAsync)
    {
    }

    /// <summary>
    /// The loader receives the access token and the thumbnail fetcher receives a thumbnail URL,
    /// each with the operation's cancellation token.
    /// </summary>
    public VrmModelPickerViewModel(
        Func<string, CancellationToken, Task<IReadOnlyList<OfficialVrmModel>>> loadModelsAsync,
        Func<string, CancellationToken, Task<byte[]>>? loadThumbnailAsync = null)
    {
        _loadModelsAsync = loadModelsAsync;
        _loadThumbnailAsync = loadThumbnailAsync;
        // Wraps the private list once, so bindings see its changes but cannot modify it.
        Items = new ReadOnlyObservableCollection<VrmModelPickerItemView>(_items);
    }

    public ReadOnlyObservableCollection<VrmModelPickerItemView> Items { get; }

    public Guid? SelectedModelId => SelectedItem?.Id;

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// IsEmpty and IsListVisible are never both true, and both are false while loading or in error;
    /// changes to _items raise neither, so LoadAsync raises them by hand.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasError && _items.Count == 0;

    public bool IsListVisible => !IsLoading && !HasError && _items.Count > 0;

    public bool CanConfirm => SelectedItem is not null && !IsDownloading;

    /// <summary>
    /// Selects the item with this id only if it is already in the list; a null id clears the
    /// selection.
    /// </summary>
    public void Open(Guid? selectedModelId = null)
    {
        IsOpen = true;
        SelectById(selectedModelId);
    }

    /// <summary>
    /// Invalidates any running load first so its continuations stop touching state, then resets the
    /// loading and download indicators; the list and selection are kept.
    /// </summary>
    public void Close()
    {
        CancelLoadOperation();
        IsOpen = false;
        IsLoading = false;
        SetDownloadState(isDownloading: false, percent: 0, statusText: string.Empty);
    }

    public async Task LoadAsync(string accessToken, CancellationToken cancellationToken)
    {
        // Starting a new operation cancels any earlier one; from here on only this operation's
        // token is used.
        var (revision, operationCancellation) = BeginLoadOperation(cancellationToken);
        cancellationToken = operationCancellation.Token;
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            // Captured before the fetch so the previous selection can be restored once the list is
            // replaced.
            var selectedModelId = SelectedModelId;
            var models = await _loadModelsAsync(accessToken, cancellationToken);
            // A newer load, Close or Dispose may have run during the await; if so this result is
            // stale and is dropped.
            if (!IsCurrentLoadOperation(revision, operationCancellation))
                return;

            // Sorted by SortOrder, then by name in the current culture; example: (1,"B"), (1,"A"),
            // (0,"C") become C, A, B.
            var desiredItems = models
                .OrderBy(item => item.SortOrder)
                .ThenBy(item => item.Name, StringComparer.CurrentCulture)
                .Select(item => new VrmModelPickerItemView(item, item.Id == selectedModelId))
                .ToArray();

            // Updates the existing list in place, so surviving item views keep their thumbnails
            // unless their URL changed.
            ApplyIncrementalSync(_items, desiredItems);
            SelectById(selectedModelId);
            IsLoading = false;
            // The derived properties are raised here, before the slower thumbnail pass, so the
            // list shows without waiting for images.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsListVisible));
            // Passes a snapshot, so a later sync that changes _items does not disturb this loop.
            await LoadThumbnailsAsync(revision, operationCancellation, _items.ToArray());
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; the shared state is still cleaned up in
            // finally.
            throw;
        }
        catch (Exception exception)
        {
            // A failure in a superseded operation is ignored so it cannot wipe a newer list.
            if (!IsCurrentLoadOperation(revision, operationCancellation))
                return;

            _items.Clear();
            SelectedItem = null;
            ErrorMessage = exception.Message;
        }
        finally
        {
            // Only the current operation resets the loading flag; a superseded one leaves that to
            // its successor.
            if (IsCurrentLoadOperation(revision, operationCancellation))
            {
                IsLoading = false;
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsListVisible));
            }

            // Runs in every case, disposing the operation and clearing the shared reference only
            // if it still points at this one.
            CompleteLoadOperation(operationCancellation);
        }
    }

    /// <summary>
    /// A null item leaves the current selection unchanged; otherwise each item's IsSelected is set
    /// by comparing ids.
    /// </summary>
    public void Select(VrmModelPickerItemView? item)
    {
        if (item is null)
            return;

        SelectedItem = item;
        foreach (var currentItem in _items)
            currentItem.IsSelected = currentItem.Id == item.Id;
    }

    public void SetDownloadState(bool isDownloading, double percent, string? statusText)
    {
        IsDownloading = isDownloading;
        DownloadPercent = Math.Clamp(percent, 0, 100);
        // A null status is stored as an empty string.
        DownloadStatusText = statusText ?? string.Empty;
    }

    /// <summary>
    /// Ends the download state and shows why the chosen model could not be applied; the list stays
    /// visible so another model can be picked.
    /// </summary>
    public void ShowLocalApplyFailure(string message) => SetDownloadState(false, 0, message);

    /// <summary>
    /// Repeat calls return early because the flag is checked under the lock. Bumping the revision
    /// makes any running load treat itself as stale, and later LoadAsync calls throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        CancellationOperation? operationCancellation;
        lock (_loadOperationSync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _loadRevision++;
            operationCancellation = _loadCancellation;
            _loadCancellation = null;
        }

        operationCancellation?.Cancel();
        // Disposing the items releases their thumbnail bitmaps.
        foreach (var item in _items)
            item.Dispose();
        _items.Clear();
    }

    /// <summary>
    /// Fetches thumbnails one after another and stops as soon as the operation is stale; items that
    /// already have an image or have a blank URL are skipped.
    /// </summary>
    private async Task LoadThumbnailsAsync(
        int revision,
        CancellationOperation operationCancellation,
        IReadOnlyList<VrmModelPickerItemView> items)
    {
        if (_loadThumbnailAsync is null)
            return;

        foreach (var item in items)
        {
            if (!IsCurrentLoadOperation(revision, operationCancellation))
                return;

            if (item.Thumbnail is not null || string.IsNullOrWhiteSpace(item.ThumbnailUrl))
                continue;

            try
            {
                var thumbnailBytes = await _loadThumbnailAsync(
                    item.ThumbnailUrl,
                    operationCancellation.Token);
                // A newer sync may have dropped the item during the fetch; then no bitmap is
                // created for it.
                if (!IsCurrentLoadOperation(revision, operationCancellation)
                    || !_items.Contains(item))
                {
                    return;
                }
                if (thumbnailBytes is null)
                    continue;

                // Wraps the fetched bytes without copying them; the decoded bitmap is handed to
                // the item, which then disposes it when it is replaced.
                using var stream = new MemoryStream(thumbnailBytes, false);
                item.SetThumbnail(new Bitmap(stream));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // A missing or malformed thumbnail must not block VRM model selection.
            }
        }
    }

    /// <summary>
    /// Under the lock, assigns a new revision and installs a new operation built from the caller's
    /// token; the previous operation is cancelled only after the lock is released.
    /// </summary>
    private (int Revision, CancellationOperation OperationCancellation) BeginLoadOperation(
        CancellationToken cancellationToken)
    {
        CancellationOperation? previousCancellation;
        CancellationOperation operationCancellation;
        int revision;
        lock (_loadOperationSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _loadRevision++;
            revision = _loadRevision;
            previousCancellation = _loadCancellation;
            operationCancellation = new CancellationOperation(cancellationToken);
            _loadCancellation = operationCancellation;
        }

        previousCancellation?.Cancel();
        return (revision, operationCancellation);
    }

    /// <summary>
    /// Returns false early when the operation is already cancelled, without taking the lock.
    /// Otherwise the object must not be disposed, the revision must be the latest, and the
    /// operation must still be the installed one.
    /// </summary>
    private bool IsCurrentLoadOperation(
        int revision,
        CancellationOperation operationCancellation)
    {
        if (operationCancellation.IsCancellationRequested)
            return false;
        lock (_loadOperationSync)
        {
            return !_disposed
                && revision == _loadRevision
                && ReferenceEquals(_loadCancellation, operationCancellation);
        }
    }

    /// <summary>
    /// Unlike Dispose, this leaves the object usable for a later LoadAsync.
    /// </summary>
    private void CancelLoadOperation()
    {
        CancellationOperation? operationCancellation;
        lock (_loadOperationSync)
        {
            _loadRevision++;
            operationCancellation = _loadCancellation;
            _loadCancellation = null;
        }

        operationCancellation?.Cancel();
    }

    private void CompleteLoadOperation(CancellationOperation operationCancellation)
    {
        lock (_loadOperationSync)
        {
            if (ReferenceEquals(_loadCancellation, operationCancellation))
                _loadCancellation = null;
        }
        operationCancellation.Dispose();
    }

    /// <summary>
    /// An id that is not in the list leaves SelectedItem null and every item unselected.
    /// </summary>
    private void SelectById(Guid? modelId)
    {
        SelectedItem = modelId is null
            ? null
            : _items.FirstOrDefault(item => item.Id == modelId.Value);

        foreach (var item in _items)
            item.IsSelected = modelId.HasValue && item.Id == modelId.Value;
    }

    /// <summary>
    /// Works in two passes. The first removes and disposes target items whose ids are absent from
    /// desired, walking backwards so RemoveAt does not shift indices not yet visited. The second
    /// walks desired in order and updates an item in place, moves an existing item to that index,
    /// or inserts the new view. Example: target [A,B,C] with desired [C,A] removes B, moves C to
    /// index 0, then updates A at index 1.
    /// </summary>
    private static void ApplyIncrementalSync(
        ObservableCollection<VrmModelPickerItemView> target,
        IReadOnlyList<VrmModelPickerItemView> desired)
    {
        for (var index = target.Count - 1; index >= 0; index--)
        {
            if (desired.Any(item => item.Id == target[index].Id))
                continue;

            target[index].Dispose();
            target.RemoveAt(index);
        }

        for (var index = 0; index < desired.Count; index++)
        {
            var desiredItem = desired[index];
            if (index < target.Count && target[index].Id == desiredItem.Id)
            {
                target[index].UpdateFrom(desiredItem);
                continue;
            }

            var existingItem = target.FirstOrDefault(item => item.Id == desiredItem.Id);
            if (existingItem is not null)
            {
                target.Remove(existingItem);
                existingItem.UpdateFrom(desiredItem);
                target.Insert(index, existingItem);
            }
            else
            {
                // Only inserted desired views join the list; views whose data was copied into an
                // existing item are not added.
                target.Insert(index, desiredItem);
            }
        }
    }
}

public sealed partial class VrmModelPickerItemView : ObservableObject, IDisposable
{
    /// <summary>
    /// Copies the model's fields, turning null text into empty strings so bindings and the
    /// attribution check need no null handling.
    /// </summary>
    public VrmModelPickerItemView(OfficialVrmModel model, bool isSelected = false)
    {
        Id = model.Id;
        Name = model.Name;
        Description = model.Description ?? string.Empty;
        Author = model.Author ?? string.Empty;
        LicenseName = model.LicenseName ?? string.Empty;
        LicenseUrl = model.LicenseUrl ?? string.Empty;
        ThumbnailUrl = model.ThumbnailUrl ?? string.Empty;
        SizeBytes = model.SizeBytes;
        MarketplaceReference = model.MarketplaceReference;
        // Sets the field directly, so no change notification fires during construction.
        _isSelected = isSelected;
    }

    public Guid Id { get; }

    public string Name { get; private set; }

    public string Description { get; private set; }

    public string Author { get; private set; }

    public string LicenseName { get; private set; }

    public string LicenseUrl { get; private set; }

    public string ThumbnailUrl { get; private set; }

    public long SizeBytes { get; private set; }

    public MarketplaceCharacterAssetReferenceDto? MarketplaceReference { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private Bitmap? _thumbnail;

    [ObservableProperty]
    private bool _isSelected;

    public bool HasThumbnail => Thumbnail is not null;

    public string SizeText => FormatBytes(SizeBytes);

    /// <summary>
    /// Joins the non-blank author and license with " / "; example: author X with a blank license
    /// gives "X", and author X with license Y gives "X / Y".
    /// </summary>
    public string AttributionText
    {
        get
        {
            var values = new[] { Author, LicenseName }.Where(value => !string.IsNullOrWhiteSpace(value));
            return string.Join(" / ", values);
        }
    }

    public bool HasAttributionText => !string.IsNullOrWhiteSpace(AttributionText);

    /// <summary>
    /// The plain properties have private setters that raise nothing, so each is raised by hand
    /// after copying. A changed thumbnail URL drops the current bitmap, so the next thumbnail pass
    /// fetches the new image.
    /// </summary>
    internal void UpdateFrom(VrmModelPickerItemView source)
    {
        var thumbnailSourceChanged = !string.Equals(ThumbnailUrl, source.ThumbnailUrl, StringComparison.Ordinal);
        Name = source.Name;
        Description = source.Description;
        Author = source.Author;
        LicenseName = source.LicenseName;
        LicenseUrl = source.LicenseUrl;
        ThumbnailUrl = source.ThumbnailUrl;
        SizeBytes = source.SizeBytes;
        MarketplaceReference = source.MarketplaceReference;
        IsSelected = source.IsSelected;
        if (thumbnailSourceChanged)
            SetThumbnail(null);
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Author));
        OnPropertyChanged(nameof(LicenseName));
        OnPropertyChanged(nameof(LicenseUrl));
        OnPropertyChanged(nameof(ThumbnailUrl));
        OnPropertyChanged(nameof(SizeBytes));
        OnPropertyChanged(nameof(MarketplaceReference));
        OnPropertyChanged(nameof(HasThumbnail));
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(AttributionText));
        OnPropertyChanged(nameof(HasAttributionText));
    }

    /// <summary>
    /// Disposes the old bitmap before replacing it; the reference check prevents disposing a bitmap
    /// that is being set again.
    /// </summary>
    internal void SetThumbnail(Bitmap? thumbnail)
    {
        if (ReferenceEquals(Thumbnail, thumbnail))
            return;

        Thumbnail?.Dispose();
        Thumbnail = thumbnail;
    }

    public void Dispose()
    {
        SetThumbnail(null);
    }

    /// <summary>
    /// Below 1 MiB shows kilobytes, otherwise mebibytes, with at most one decimal; example: 1536
    /// gives "1.5 KB" and 3145728 gives "3 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const double mebibyte = 1024d * 1024d;
        return bytes < mebibyte
            ? $"{bytes / 1024d:0.#} KB"
            : $"{bytes / mebibyte:0.#} MB";
    }
}
