/*
 * A view model for a desktop library of purchased marketplace items. It loads the signed-in
 * account's products page by page and pairs each with its locally installed release. It then shows
 * a filtered list that grows in pages, plus a details pane with release history, manifest sizes,
 * downloads and deletion. Each async task (refresh, details, release selection, per-product
 * download) starts through a Begin method under _operationSync, which records a linked
 * CancellationTokenSource tagged with the account id and generation. Every dispatched UI update
 * first checks the matching IsCurrent method, so results from a superseded task or a previous
 * account are dropped. SetAuthState and Dispose cancel all outstanding sources and clear the
 * state, and the filter and search setters re-run ApplyVisibleProducts.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Taldevan.Desktop.Collections;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Marketplace.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

public sealed partial class MarketplaceHomeViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Items requested per ListProductsAsync call. Together with MaxPages, LoadAllProductsAsync
    /// makes at most 100 requests, so a server that returns 50 per page yields at most 5,000 items
    /// before it throws.
    /// </summary>
    private const int PageSize = 50;
    private const int MaxPages = 100;
    /// <summary>
    /// Both the starting visible limit and the step LoadMoreProducts adds: 50, then 100, then 150,
    /// and so on.
    /// </summary>
    private const int VisibleProductPageSize = 50;

    /// <summary>
    /// The full library in snapshot order. _visibleProducts holds the filtered and limited subset.
    /// Both are exposed only through the read-only wrappers and are changed only by commands or
    /// dispatched callbacks.
    /// </summary>
    private readonly ObservableCollection<MarketplaceProductTileView> _products = new();
    private readonly ObservableCollection<MarketplaceProductTileView> _visibleProducts = new();
    /// <summary>
    /// Maps product id to its tile instance, so a refresh updates an existing tile in place.
    /// Commands also compare the tile they receive against this map by reference, to reject a tile
    /// that has since been removed or replaced.
    /// </summary>
    private readonly Dictionary<Guid, MarketplaceProductTileView> _productsById = new();
    /// <summary>
    /// Holds at most one active download source per product id and is guarded by _operationSync.
    /// BeginDownload refuses a second download for an id that is already present.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _downloadOperations = new();
    private readonly IMarketplaceDesktopClient _client;
    private readonly IMarketplaceDownloadService _downloadService;
    /// <summary>
    /// Called once per operation. GetMatchingSessionAsync then checks that the returned user
    /// matches the account the operation began under.
    /// </summary>
    private readonly Func<CancellationToken, Task<AuthSession>> _authSessionProvider;
    private readonly ISystemBrowserLauncher _browserLauncher;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Parent of every account source, so shutdown cancels all work for every account.
    /// </summary>
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// Guards _accountId, _accountGeneration, _disposed, every cancellation source field and
    /// _downloadOperations.
    /// </summary>
    private readonly object _operationSync = new();
    /// <summary>
    /// When false, every command returns at once, SetVisible forces IsVisible to false, and both
    /// CanOpen and CanDelete stay false. SetAuthState and Dispose still run.
    /// </summary>
    private readonly bool _isUiEnabled;
    /// <summary>
    /// Linked to the shutdown token and replaced on each account change. Every operation source
    /// links to it, so cancelling it cancels all of that account's work.
    /// </summary>
    private CancellationTokenSource? _accountCancellation;
    private CancellationTokenSource? _refreshCancellation;
    private CancellationTokenSource? _detailsCancellation;
    private CancellationTokenSource? _releaseSelectionCancellation;
    /// <summary>
    /// Null while signed out.
    /// </summary>
    private Guid? _accountId;
    /// <summary>
    /// Incremented on every account change. Operations compare both the id and the generation, so
    /// after switching from A to B and back to A, work started under the first A session still
    /// fails its currency checks.
    /// </summary>
    private long _accountGeneration;
    private bool _disposed;
    private int _visibleProductLimit = VisibleProductPageSize;

    /// <summary>
    /// True when more items match the filters than the current limit allows. LoadMoreProducts does
    /// nothing while it is false.
    /// </summary>
    [ObservableProperty]
    private bool _hasMoreVisibleProducts;

    [ObservableProperty]
    private bool _isAuthenticated;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowLibraryEmpty))]
    [NotifyPropertyChangedFor(nameof(ShouldShowFilteredEmpty))]
    private bool _isRefreshing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllCategorySelected))]
    [NotifyPropertyChangedFor(nameof(IsVrmCategorySelected))]
    [NotifyPropertyChangedFor(nameof(IsVoiceCategorySelected))]
    [NotifyPropertyChangedFor(nameof(IsMotionCategorySelected))]
    private MarketplaceCategoryFilter _categoryFilter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllStatusSelected))]
    [NotifyPropertyChangedFor(nameof(IsNotDownloadedStatusSelected))]
    [NotifyPropertyChangedFor(nameof(IsDownloadedStatusSelected))]
    [NotifyPropertyChangedFor(nameof(IsUpdateStatusSelected))]
    private MarketplaceStatusFilter _statusFilter;

    /// <summary>
    /// Null means the list view is shown; any tile means the details view is shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListVisible))]
    [NotifyPropertyChangedFor(nameof(IsDetailsVisible))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedDownload))]
    private MarketplaceProductTileView? _selectedProduct;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenSelectedProductOnWeb))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedDownload))]
    private MarketplaceProductDetailsViewModel? _selectedDetails;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowDetailsContent))]
    private bool _isDetailsLoading;

    [ObservableProperty]
    private bool _isDeleteConfirmationVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedDownload))]
    private bool _isDeletingDownload;

    /// <summary>
    /// Each change runs OnSearchTextChanged, which recomputes the visible list and resets the
    /// limit.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasListError))]
    [NotifyPropertyChangedFor(nameof(ShouldShowLibraryEmpty))]
    private string _listErrorText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetailsError))]
    [NotifyPropertyChangedFor(nameof(ShouldShowDetailsContent))]
    private string _detailsErrorText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetailsWarning))]
    private string _detailsWarningText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLinkError))]
    private string _linkErrorText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDeleteError))]
    private string _deleteErrorText = string.Empty;

    /// <summary>
    /// Pairs each category filter value with its display label.
    /// </summary>
    public IReadOnlyList<MarketplaceCategoryFilterOption> CategoryFilterOptions { get; } =
    [
        new(MarketplaceCategoryFilter.All, "すべて"),
        new(MarketplaceCategoryFilter.Vrm, "3Dモデル"),
        new(MarketplaceCategoryFilter.Voice, "ボイス"),
        new(MarketplaceCategoryFilter.Motion, "モーション"),
    ];

    /// <summary>
    /// Pairs each status filter value with its display label.
    /// </summary>
    public IReadOnlyList<MarketplaceStatusFilterOption> StatusFilterOptions { get; } =
    [
        new(MarketplaceStatusFilter.All, "すべて"),
        new(MarketplaceStatusFilter.NotDownloaded, "未ダウンロード"),
        new(MarketplaceStatusFilter.Downloaded, "ダウンロード済み"),
        new(MarketplaceStatusFilter.UpdateAvailable, "更新あり"),
    ];

    /// <summary>
    /// Throws ArgumentNullException for any missing dependency. BuildFrontendUri also throws when
    /// the frontend base is not an absolute http or https URI.
    /// </summary>
    internal MarketplaceHomeViewModel(
        IMarketplaceDesktopClient client,
        IMarketplaceDownloadService downloadService,
        Func<CancellationToken, Task<AuthSession>> authSessionProvider,
        ISystemBrowserLauncher browserLauncher,
        Uri frontendBaseUri,
        IUiDispatcher dispatcher,
        CancellationToken shutdownToken = default,
        bool isUiEnabled = false)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _downloadService = downloadService ?? throw new ArgumentNullException(nameof(downloadService));
        _authSessionProvider = authSessionProvider ?? throw new ArgumentNullException(nameof(authSessionProvider));
        _browserLauncher = browserLauncher ?? throw new ArgumentNullException(nameof(browserLauncher));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _shutdownToken = shutdownToken;
        _isUiEnabled = isUiEnabled;
        // Created before any sign-in, so CaptureAccount can always read a token from it.
        _accountCancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken);
        MarketplaceUri = BuildFrontendUri(frontendBaseUri, "marketplace");
        Products = new ReadOnlyObservableCollection<MarketplaceProductTileView>(_products);
        VisibleProducts = new ReadOnlyObservableCollection<MarketplaceProductTileView>(_visibleProducts);
    }

    public ReadOnlyObservableCollection<MarketplaceProductTileView> Products { get; }

    public ReadOnlyObservableCollection<MarketplaceProductTileView> VisibleProducts { get; }

    public Uri MarketplaceUri { get; }

    /// <summary>
    /// Whitespace-only text counts as no error, which matches how the setters clear errors with
    /// string.Empty.
    /// </summary>
    public bool HasListError => !string.IsNullOrWhiteSpace(ListErrorText);
    public bool HasDetailsError => !string.IsNullOrWhiteSpace(DetailsErrorText);
    public bool HasDetailsWarning => !string.IsNullOrWhiteSpace(DetailsWarningText);
    public bool HasLinkError => !string.IsNullOrWhiteSpace(LinkErrorText);
    public bool IsAllCategorySelected => CategoryFilter == MarketplaceCategoryFilter.All;
    public bool IsVrmCategorySelected => CategoryFilter == MarketplaceCategoryFilter.Vrm;
    public bool IsVoiceCategorySelected => CategoryFilter == MarketplaceCategoryFilter.Voice;
    public bool IsMotionCategorySelected => CategoryFilter == MarketplaceCategoryFilter.Motion;
    public bool IsAllStatusSelected => StatusFilter == MarketplaceStatusFilter.All;
    public bool IsNotDownloadedStatusSelected => StatusFilter == MarketplaceStatusFilter.NotDownloaded;
    public bool IsDownloadedStatusSelected => StatusFilter == MarketplaceStatusFilter.Downloaded;
    public bool IsUpdateStatusSelected => StatusFilter == MarketplaceStatusFilter.UpdateAvailable;
    public bool IsListVisible => SelectedProduct is null;
    public bool IsDetailsVisible => SelectedProduct is not null;

    /// <summary>
    /// CanOpenOnWeb comes from the details view model, so this stays false until details have
    /// loaded.
    /// </summary>
    public bool CanOpenSelectedProductOnWeb => _isUiEnabled && SelectedDetails?.CanOpenOnWeb == true;

    /// <summary>
    /// An installed release can come from either the loaded details or the tile. No download may be
    /// running on the tile or on any release, and no delete may be in progress. Download state
    /// lives on other objects, so the download paths raise this property by hand.
    /// </summary>
    public bool CanDeleteSelectedDownload => _isUiEnabled &&
        (SelectedDetails?.HasAnyInstalledRelease == true || SelectedProduct?.HasInstalledRelease == true) &&
        SelectedProduct?.IsDownloading != true &&
        SelectedDetails?.IsAnyReleaseDownloading != true &&
        !IsDeletingDownload;

    public bool HasDeleteError => !string.IsNullOrWhiteSpace(DeleteErrorText);
    public bool ShouldShowDetailsContent => !IsDetailsLoading && !HasDetailsError;
    /// <summary>
    /// These three read collection counts, which raise no property change of their own, so
    /// NotifyCollectionStateChanged raises them after each collection update.
    /// </summary>
    public bool ShouldShowProducts => _visibleProducts.Count > 0;
    /// <summary>
    /// For example, no products and no error gives the library-empty state, while ten products with
    /// zero filter matches gives the filtered-empty state.
    /// </summary>
    public bool ShouldShowLibraryEmpty => !IsRefreshing && _products.Count == 0 && !HasListError;
    public bool ShouldShowFilteredEmpty => !IsRefreshing && _products.Count > 0 && _visibleProducts.Count == 0;

    public void SetAuthState(bool isAuthenticated, Guid? userId)
    {
        // An account id exists only when authenticated with a non-empty id. For example, (true,
        // Guid.Empty) is handled as signed out.
        var nextAccountId = isAuthenticated && userId is not null && userId.Value != Guid.Empty ? (Guid?)userId.Value : null;
        CancellationTokenSource? oldAccount;
        CancellationTokenSource? refresh;
        CancellationTokenSource? details;
        CancellationTokenSource? selection;
        CancellationTokenSource[] downloads;
        long generation;

        lock (_operationSync)
        {
            if (_disposed) return;
            // The same account again only reasserts IsAuthenticated, so repeated calls do not
            // cancel running work.
            if (_accountId == nextAccountId)
            {
                _dispatcher.Dispatch(() => IsAuthenticated = nextAccountId is not null);
                return;
            }

            // Under the lock, the new account source is swapped in and every operation source is
            // detached. The bumped generation makes all older operations fail their currency
            // checks.
            _accountId = nextAccountId;
            generation = ++_accountGeneration;
            oldAccount = _accountCancellation;
            _accountCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
            refresh = _refreshCancellation;
            details = _detailsCancellation;
            selection = _releaseSelectionCancellation;
            _refreshCancellation = null;
            _detailsCancellation = null;
            _releaseSelectionCancellation = null;
            downloads = _downloadOperations.Values.ToArray();
            _downloadOperations.Clear();
        }

        // Sources are cancelled outside the lock. Each operation's own Complete method later
        // disposes its source.
        CancelSafely(refresh);
        CancelSafely(details);
        CancelSafely(selection);
        foreach (var operation in downloads) CancelSafely(operation);
        // The old account source is disposed here because nothing else references it once it has
        // been replaced.
        CancelSafely(oldAccount);
        oldAccount?.Dispose();

        _dispatcher.Dispatch(() =>
        {
            // Skipped if another account change or Dispose happened before this callback ran, so
            // an older reset cannot clear a newer state.
            if (!IsCurrentAccount(nextAccountId, generation)) return;
            IsAuthenticated = nextAccountId is not null;
            IsRefreshing = false;
            IsDetailsLoading = false;
            ListErrorText = string.Empty;
            DetailsErrorText = string.Empty;
            DetailsWarningText = string.Empty;
            LinkErrorText = string.Empty;
            IsDeleteConfirmationVisible = false;
            IsDeletingDownload = false;
            DeleteErrorText = string.Empty;
            SelectedProduct = null;
            SelectedDetails = null;
            _productsById.Clear();
            _visibleProductLimit = VisibleProductPageSize;
            HasMoreVisibleProducts = false;
            IncrementalCollectionSync.Apply(_products, Array.Empty<MarketplaceProductTileView>());
            IncrementalCollectionSync.Apply(_visibleProducts, Array.Empty<MarketplaceProductTileView>());
            NotifyCollectionStateChanged();
        });
    }

    public void SetVisible(bool isVisible) => IsVisible = _isUiEnabled && isVisible;

    public void ResetForUserSessionStop() => SetAuthState(false, null);

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (!_isUiEnabled) return;
        // Captures the account id, generation and token together, so a later switch is detected
        // both by the token and by the generation check.
        var account = CaptureAccount();
        if (account is null)
        {
            // Signed out: shows a sign-in message instead of loading.
            await _dispatcher.DispatchAsync(() => ListErrorText = "ログインしてから購入済みアイテムを開いてください。").ConfigureAwait(false);
            return;
        }

        // Cancels any earlier refresh. Returns null if the account changed since it was captured.
        var operation = BeginRefresh(account.Value);
        if (operation is null) return;
        await _dispatcher.DispatchAsync(() =>
        {
            if (!IsCurrentRefresh(operation)) return;
            IsRefreshing = true;
            ListErrorText = string.Empty;
        }).ConfigureAwait(false);

        try
        {
            // A null session means the signed-in user no longer matches. Throwing sends the flow
            // to the generic list error below.
            var session = await GetMatchingSessionAsync(operation, operation.Cancellation.Token).ConfigureAwait(false);
            if (session is null) throw new MarketplaceDesktopAuthenticationException("ログイン情報を確認できませんでした。");
            // Installed releases are looked up one product at a time, checking cancellation before
            // each lookup.
            var productPages = await LoadAllProductsAsync(session.AccessToken, operation.Cancellation.Token).ConfigureAwait(false);
            var snapshot = new List<ProductSnapshot>(productPages.Count);
            foreach (var product in productPages)
            {
                operation.Cancellation.Token.ThrowIfCancellationRequested();
                var installed = await _downloadService.GetInstalledReleaseAsync(operation.AccountId, product.ProductId, operation.Cancellation.Token).ConfigureAwait(false);
                snapshot.Add(new ProductSnapshot(product, installed));
            }
            // The snapshot is applied only if no newer refresh or account change has replaced this
            // one.
            await _dispatcher.DispatchAsync(() =>
            {
                if (!IsCurrentRefresh(operation)) return;
                ApplyProductSnapshot(snapshot);
                ListErrorText = string.Empty;
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
        }
        catch
        {
            await _dispatcher.DispatchAsync(() =>
            {
                if (IsCurrentRefresh(operation)) ListErrorText = "購入済みアイテムを取得できませんでした。もう一度お試しください。";
            }).ConfigureAwait(false);
        }
        finally
        {
            // Must run before CompleteRefresh. That call clears _refreshCancellation, after which
            // IsCurrentRefresh would fail and IsRefreshing would stay true.
            await _dispatcher.DispatchAsync(() => { if (IsCurrentRefresh(operation)) IsRefreshing = false; }).ConfigureAwait(false);
            CompleteRefresh(operation);
        }
    }

    [RelayCommand]
    private void SelectCategoryFilter(MarketplaceCategoryFilter filter)
    {
        if (!_isUiEnabled) return;
        CategoryFilter = filter;
    }

    [RelayCommand]
    private void SelectStatusFilter(MarketplaceStatusFilter filter)
    {
        if (!_isUiEnabled) return;
        StatusFilter = filter;
    }

    [RelayCommand]
    private void ClearFilters()
    {
        if (!_isUiEnabled) return;
        SearchText = string.Empty;
        CategoryFilter = MarketplaceCategoryFilter.All;
        StatusFilter = MarketplaceStatusFilter.All;
    }

    [RelayCommand]
    private void LoadMoreProducts()
    {
        if (!_isUiEnabled || !HasMoreVisibleProducts) return;
        // The checked arithmetic throws OverflowException instead of wrapping to a negative limit.
        _visibleProductLimit = checked(_visibleProductLimit + VisibleProductPageSize);
        ApplyVisibleProducts();
    }

    [RelayCommand]
    private async Task OpenDetailsAsync(MarketplaceProductTileView? product)
    {
        // The reference check rejects a tile that a refresh has removed or replaced since the view
        // bound it.
        if (!_isUiEnabled || product is null || !_productsById.TryGetValue(product.ProductId, out var current) || !ReferenceEquals(product, current)) return;
        var account = CaptureAccount();
        if (account is null) return;
        // Starting a new details load cancels the previous one, so only the latest opened product
        // can fill the pane.
        var operation = BeginDetails(account.Value);
        if (operation is null) return;

        // The details pane opens at once with a loading state, before any network call.
        await _dispatcher.DispatchAsync(() =>
        {
            if (!IsCurrentDetails(operation)) return;
            SelectedProduct = product;
            SelectedDetails = null;
            DetailsErrorText = string.Empty;
            DetailsWarningText = string.Empty;
            LinkErrorText = string.Empty;
            IsDetailsLoading = true;
        }).ConfigureAwait(false);
        try
        {
            var session = await GetMatchingSessionAsync(operation, operation.Cancellation.Token).ConfigureAwait(false);
            if (session is null) throw new MarketplaceDesktopAuthenticationException("ログイン情報を確認できませんでした。");
            // Details, release history and installed releases load one after another. The
            // installed list covers every product and is filtered down to this one.
            var detailsTask = _client.GetDetailsAsync(session.AccessToken, product.ProductId, operation.Cancellation.Token).ConfigureAwait(false);
            var details = await detailsTask;
            var releaseHistoryTask = _client.ListReleasesAsync(session.AccessToken, product.ProductId, operation.Cancellation.Token).ConfigureAwait(false);
            var releaseHistory = await releaseHistoryTask;
            var installedReleasesTask = _downloadService.ListInstalledReleasesAsync(operation.AccountId, operation.Cancellation.Token).ConfigureAwait(false);
            var installedReleasesForProducts = await installedReleasesTask;
            var installedReleases = installedReleasesForProducts.Where(value => value.ProductId == product.ProductId).ToArray();
            MarketplaceDesktopReleaseManifestResponse? manifest = null;
            var manifestWarning = string.Empty;
            // The manifest is optional. Its failure only sets a warning, but cancellation of this
            // operation is rethrown so the outer handler stays silent.
            if (product.TargetReleaseId is { } releaseId)
            {
                try { manifest = await _downloadService.GetManifestAsync(session.AccessToken, product.ProductId, releaseId, operation.Cancellation.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested) { throw; }
                catch { manifestWarning = "収録内容のサイズを取得できませんでした。"; }
            }
            var detailView = new MarketplaceProductDetailsViewModel(product, details, releaseHistory, installedReleases, manifest, BuildProductWebUri(details));
            await _dispatcher.DispatchAsync(() =>
            {
                // Also requires the same tile to still be selected, since BackToList and other
                // paths can change the selection without replacing the details source.
                if (!IsCurrentDetails(operation) || ReferenceEquals(SelectedProduct, product) == false) return;
                // The manifest summary is copied onto the tile as well as the details.
                if (manifest is not null) product.ApplyManifestSummary(manifest);
                SelectedDetails = detailView;
                DetailsWarningText = manifestWarning;
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
        }
        catch
        {
            await _dispatcher.DispatchAsync(() => { if (IsCurrentDetails(operation) && ReferenceEquals(SelectedProduct, product)) DetailsErrorText = "アイテム詳細を取得できませんでした。もう一度お試しください。"; }).ConfigureAwait(false);
        }
        finally
        {
            // Runs before CompleteDetails for the same reason as in RefreshAsync: afterwards the
            // operation is no longer current.
            await _dispatcher.DispatchAsync(() => { if (IsCurrentDetails(operation)) IsDetailsLoading = false; }).ConfigureAwait(false);
            CompleteDetails(operation);
        }
    }

    [RelayCommand]
    private void BackToList()
    {
        if (!_isUiEnabled) return;
        CancellationTokenSource? details;
        CancellationTokenSource? selection;
        lock (_operationSync)
        {
            details = _detailsCancellation;
            selection = _releaseSelectionCancellation;
            _detailsCancellation = null;
            _releaseSelectionCancellation = null;
        }
        CancelSafely(details);
        CancelSafely(selection);
        SelectedProduct = null;
        SelectedDetails = null;
        IsDetailsLoading = false;
        DetailsErrorText = string.Empty;
        DetailsWarningText = string.Empty;
        LinkErrorText = string.Empty;
        IsDeleteConfirmationVisible = false;
        DeleteErrorText = string.Empty;
    }

    [RelayCommand]
    private async Task SelectReleaseAsync(MarketplaceProductReleaseView? release)
    {
        if (!_isUiEnabled) return;
        var details = SelectedDetails;
        var product = SelectedProduct;
        var account = CaptureAccount();
        // SelectRelease returning false means the release was not accepted as the new selection,
        // so nothing else happens.
        if (details is null || product is null || release is null || account is null || !details.SelectRelease(release)) return;
        // No manifest is needed when the release cannot be downloaded or its manifest is already
        // held, but any pending manifest load for a previous selection is still cancelled.
        if (!release.CanDownload || details.HasManifest(release.Id))
        {
            CancelReleaseSelection();
            return;
        }

        // Supersedes any earlier manifest load, whether for the same release or another one.
        var operation = BeginReleaseSelection(account.Value, product.ProductId, release.Id);
        if (operation is null) return;
        details.BeginSelectedReleaseLoad(release);
        try
        {
            var session = await GetMatchingSessionAsync(operation, operation.Cancellation.Token).ConfigureAwait(false);
            if (session is null) throw new MarketplaceDesktopAuthenticationException("ログイン情報を確認できませんでした。");
            var manifest = await _downloadService.GetManifestAsync(session.AccessToken, product.ProductId, release.Id, operation.Cancellation.Token).ConfigureAwait(false);
            await _dispatcher.DispatchAsync(() =>
            {
                // The manifest is applied only if these details are still shown, this release is
                // still selected, and the ids still match.
                if (IsCurrentReleaseSelection(operation, details, release)) details.ApplyManifest(manifest);
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
        }
        catch
        {
            await _dispatcher.DispatchAsync(() =>
            {
                if (IsCurrentReleaseSelection(operation, details, release)) details.FailSelectedReleaseLoad(release);
            }).ConfigureAwait(false);
        }
        finally
        {
            await _dispatcher.DispatchAsync(() =>
            {
                // The loading state ends only for the still-current selection. A superseded load
                // leaves the newer load's state alone.
                if (IsCurrentReleaseSelection(operation, details, release)) details.CompleteSelectedReleaseLoad(release);
            }).ConfigureAwait(false);
            CompleteReleaseSelection(operation);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task DownloadSelectedReleaseAsync(MarketplaceProductReleaseView? release)
    {
        if (!_isUiEnabled) return;
        var product = SelectedProduct;
        var details = SelectedDetails;
        // The release must be the one currently selected in the shown details, belong to those
        // details, and be startable.
        if (product is null || details is null || release is null || !ReferenceEquals(details.SelectedRelease, release) || !details.ContainsRelease(release) || !release.CanStartDownload)
        {
            return;
        }
        // The target release goes through DownloadAsync, so the tile's own download state and
        // progress are updated too.
        if (release.Id == product.TargetReleaseId)
        {
            await DownloadAsync(product).ConfigureAwait(false);
            return;
        }
        var account = CaptureAccount();
        if (account is null) return;
        // Returns null while another download for the same product is active, whether it was
        // started here or from the tile.
        var operation = BeginDownload(account.Value, product.ProductId);
        if (operation is null) return;
        // Only the release view is marked as downloading here; the tile is left unchanged.
        await _dispatcher.DispatchAsync(() =>
        {
            if (!IsCurrentDownload(operation) || !ReferenceEquals(SelectedDetails, details) || !details.ContainsRelease(release)) return;
            release.BeginDownload();
            details.NotifyReleaseDownloadStateChanged();
            OnPropertyChanged(nameof(CanDeleteSelectedDownload));
        }).ConfigureAwait(false);
        try
        {
            var session = await GetMatchingSessionAsync(operation, operation.Cancellation.Token).ConfigureAwait(false);
            if (session is null) throw new MarketplaceDesktopAuthenticationException("ログイン情報を確認できませんでした。");
            // Progress is forwarded with a fire-and-forget Dispatch. InlineProgress calls back on
            // the reporting thread instead of posting to a captured context as Progress<T> does.
            var progress = new InlineProgress<MarketplaceDownloadProgress>(value => _dispatcher.Dispatch(() =>
            {
                if (IsCurrentDownload(operation)) release.ReportDownloadProgress(value);
            }));
            var installed = await _downloadService.DownloadHistoricalReleaseAsync(
                operation.AccountId, session.AccessToken, product.ProductId, release.Id, progress, operation.Cancellation.Token).ConfigureAwait(false);
            // The product's installed release is read again after the download, so the tile
            // reflects whatever install is current for the product.
            var current = await _downloadService.GetInstalledReleaseAsync(operation.AccountId, product.ProductId, operation.Cancellation.Token).ConfigureAwait(false);
            await _dispatcher.DispatchAsync(() =>
            {
                if (!IsCurrentDownload(operation)) return;
                details.ApplyInstalledRelease(installed);
                product.ReconcileInstalledRelease(current);
                ApplyVisibleProducts();
                OnPropertyChanged(nameof(CanDeleteSelectedDownload));
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Known unavailability codes get a "cannot download now" message and the unavailable
            // flag; every other failure gets a retry message.
            var unavailable = IsUnavailableDownloadFailure(exception);
            var message = unavailable ? "現在ダウンロードできません。" : "ダウンロードに失敗しました。もう一度お試しください。";
            await _dispatcher.DispatchAsync(() =>
            {
                if (!IsCurrentDownload(operation)) return;
                release.FailDownload(message, unavailable);
                details.NotifyReleaseDownloadStateChanged();
            }).ConfigureAwait(false);
        }
        finally
        {
            // The download is released before the final notifications. Those run with no currency
            // check, so the captured details always refresh their download flags, even after being
            // superseded.
            CompleteDownload(operation);
            await _dispatcher.DispatchAsync(() =>
            {
                details.NotifyReleaseDownloadStateChanged();
                OnPropertyChanged(nameof(CanDeleteSelectedDownload));
            }).ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private void RequestDeleteSelectedDownload()
    {
        // Re-checks CanDeleteSelectedDownload, because the command can run even when the button
        // state is outdated.
        if (!_isUiEnabled || !CanDeleteSelectedDownload) return;
        DeleteErrorText = string.Empty;
        IsDeleteConfirmationVisible = true;
    }

    [RelayCommand]
    private void CancelDeleteSelectedDownload()
    {
        // Ignored while a delete is running, so the confirmation cannot be closed during the
        // delete.
        if (!_isUiEnabled || IsDeletingDownload) return;
        IsDeleteConfirmationVisible = false;
        DeleteErrorText = string.Empty;
    }

    [RelayCommand]
    private async Task ConfirmDeleteSelectedDownloadAsync()
    {
        if (!_isUiEnabled) return;
        var product = SelectedProduct;
        var account = CaptureAccount();
        // The delete uses the account token directly instead of its own source, so only an account
        // change or shutdown cancels it.
        if (product is null || account is null || !CanDeleteSelectedDownload) return;

        IsDeletingDownload = true;
        DeleteErrorText = string.Empty;
        try
        {
            await _downloadService.DeleteInstalledReleaseAsync(account.Value.AccountId, product.ProductId, account.Value.CancellationToken).ConfigureAwait(false);
            await _dispatcher.DispatchAsync(() =>
            {
                // The deletion has already happened, but the selected product and details are
                // updated only if the same tile is still selected.
                if (!ReferenceEquals(SelectedProduct, product)) return;
                product.ClearInstalledRelease();
                SelectedDetails?.ClearInstalledReleases();
                IsDeleteConfirmationVisible = false;
                ApplyVisibleProducts();
                OnPropertyChanged(nameof(CanDeleteSelectedDownload));
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (account.Value.CancellationToken.IsCancellationRequested)
        {
        }
        catch (MarketplaceAssetInUseException exception)
        {
            // An in-use error shows the exception's own message.
            await _dispatcher.DispatchAsync(() => DeleteErrorText = exception.Message).ConfigureAwait(false);
        }
        catch
        {
            await _dispatcher.DispatchAsync(() => DeleteErrorText = "ダウンロード済みデータを削除できませんでした。もう一度お試しください。").ConfigureAwait(false);
        }
        finally
        {
            // Always resets, whatever the outcome, so the delete flag cannot stay set after a
            // failure.
            await _dispatcher.DispatchAsync(() => IsDeletingDownload = false).ConfigureAwait(false);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task DownloadAsync(MarketplaceProductTileView? product)
    {
        // Requires a target release and a tile that is still the current instance in
        // _productsById.
        if (!_isUiEnabled || product is null || !product.CanStartDownload || product.TargetReleaseId is not Guid releaseId || !_productsById.TryGetValue(product.ProductId, out var current) || !ReferenceEquals(product, current))
        {
            return;
        }
        var account = CaptureAccount();
        if (account is null) return;
        var operation = BeginDownload(account.Value, product.ProductId);
        if (operation is null) return;

        // Marks the tile as downloading and re-filters. A downloading tile bypasses the status
        // filter and the visible limit, so it stays on screen.
        await _dispatcher.DispatchAsync(() =>
        {
            if (!IsCurrentDownload(operation)) return;
            product.BeginDownload();
            // If the details of this product are open with the same release selected, that release
            // view mirrors the tile's download state.
            if (ReferenceEquals(SelectedProduct, product))
            {
                var release = SelectedDetails?.SelectedRelease;
                if (release is not null && release.Id == releaseId)
                {
                    release.BeginDownload();
                    SelectedDetails!.NotifyReleaseDownloadStateChanged();
                    OnPropertyChanged(nameof(CanDeleteSelectedDownload));
                }
            }
            ApplyVisibleProducts();
        }).ConfigureAwait(false);
        try
        {
            var session = await GetMatchingSessionAsync(operation, operation.Cancellation.Token).ConfigureAwait(false);
            if (session is null) throw new MarketplaceDesktopAuthenticationException("ログイン情報を確認できませんでした。");
            var progress = new InlineProgress<MarketplaceDownloadProgress>(value => _dispatcher.Dispatch(() =>
            {
                if (!IsCurrentDownload(operation)) return;
                // The tile always receives progress. The selected release receives it only when
                // its id equals the release id reported in the progress value.
                product.ReportDownloadProgress(value);
                if (ReferenceEquals(SelectedProduct, product))
                {
                    var release = SelectedDetails?.SelectedRelease;
                    if (release is not null && release.Id == value.ReleaseId) release.ReportDownloadProgress(value);
                }
            }));
            var installed = await _downloadService.DownloadAsync(operation.AccountId, session.AccessToken, product.ProductId, releaseId, progress, operation.Cancellation.Token).ConfigureAwait(false);
            await _dispatcher.DispatchAsync(() =>
            {
                if (!IsCurrentDownload(operation)) return;
                // The details only take the new install if this product is still selected.
                product.CompleteDownload(installed);
                if (ReferenceEquals(SelectedProduct, product))
                {
                    SelectedDetails?.ApplyInstalledRelease(installed);
                }
                ApplyVisibleProducts();
                if (ReferenceEquals(SelectedProduct, product))
                {
                    OnPropertyChanged(nameof(CanDeleteSelectedDownload));
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            var unavailable = IsUnavailableDownloadFailure(exception);
            var message = unavailable ? "現在ダウンロードできません。" : "ダウンロードに失敗しました。もう一度お試しください。";
            await _dispatcher.DispatchAsync(() =>
            {
                if (!IsCurrentDownload(operation)) return;
                product.FailDownload(message, unavailable);
                if (ReferenceEquals(SelectedProduct, product))
                {
                    var release = SelectedDetails?.SelectedRelease;
                    if (release is not null && release.Id == releaseId)
                    {
                        release.FailDownload(message, unavailable);
                        SelectedDetails!.NotifyReleaseDownloadStateChanged();
                    }
                }
                ApplyVisibleProducts();
            }).ConfigureAwait(false);
        }
        finally
        {
            // No trailing notification here; the success and failure callbacks already re-filter
            // and update the selected release.
            CompleteDownload(operation);
        }
    }

    [RelayCommand]
    private void OpenMarketplace()
    {
        if (!_isUiEnabled) return;
        TryOpenWebUri(MarketplaceUri);
    }

    [RelayCommand]
    private void OpenSelectedProductOnWeb()
    {
        if (!_isUiEnabled) return;
        // WebProductUri is null when BuildProductWebUri refused the product, so nothing opens.
        if (SelectedDetails?.WebProductUri is { } uri) TryOpenWebUri(uri);
    }

    public void Dispose()
    {
        CancellationTokenSource? oldAccount;
        CancellationTokenSource? refresh;
        CancellationTokenSource? details;
        CancellationTokenSource? selection;
        CancellationTokenSource[] downloads;
        lock (_operationSync)
        {
            // A second call returns here. After the flag is set, CaptureAccount and every currency
            // check fail, so running operations drop their results.
            if (_disposed) return;
            _disposed = true;
            oldAccount = _accountCancellation;
            refresh = _refreshCancellation;
            details = _detailsCancellation;
            selection = _releaseSelectionCancellation;
            _refreshCancellation = null;
            _detailsCancellation = null;
            _releaseSelectionCancellation = null;
            downloads = _downloadOperations.Values.ToArray();
            _downloadOperations.Clear();
        }
        // Same detach-and-cancel sequence as SetAuthState, but no new account source is created.
        CancelSafely(refresh);
        CancelSafely(details);
        CancelSafely(selection);
        foreach (var operation in downloads) CancelSafely(operation);
        CancelSafely(oldAccount);
        oldAccount?.Dispose();
        // Not checked for currency, because no later account change can follow disposal.
        _dispatcher.Dispatch(() =>
        {
            IsAuthenticated = false;
            IsVisible = false;
            IsRefreshing = false;
            IsDetailsLoading = false;
            SelectedProduct = null;
            SelectedDetails = null;
            _productsById.Clear();
            _visibleProductLimit = VisibleProductPageSize;
            HasMoreVisibleProducts = false;
            IncrementalCollectionSync.Apply(_products, Array.Empty<MarketplaceProductTileView>());
            IncrementalCollectionSync.Apply(_visibleProducts, Array.Empty<MarketplaceProductTileView>());
            NotifyCollectionStateChanged();
        });
    }

    /// <summary>
    /// Any filter or search change resets the visible limit to VisibleProductPageSize.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyVisibleProducts(resetLimit: true);

    partial void OnCategoryFilterChanged(MarketplaceCategoryFilter value) => ApplyVisibleProducts(resetLimit: true);

    partial void OnStatusFilterChanged(MarketplaceStatusFilter value) => ApplyVisibleProducts(resetLimit: true);

    /// <summary>
    /// Follows NextCursor until it is blank. For example, cursors "a", "b" and then blank take
    /// three requests. A repeated cursor throws instead of looping forever, and so does passing
    /// MaxPages pages.
    /// </summary>
    private async Task<IReadOnlyList<MarketplaceDesktopLibraryProductResponse>> LoadAllProductsAsync(string accessToken, CancellationToken cancellationToken)
    {
        var result = new List<MarketplaceDesktopLibraryProductResponse>();
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        for (var page = 0; page < MaxPages; page++)
        {
            var response = await _client.ListProductsAsync(accessToken, cursor, PageSize, cancellationToken).ConfigureAwait(false);
            result.AddRange(response.Items);
            if (string.IsNullOrWhiteSpace(response.NextCursor)) return result;
            if (!seenCursors.Add(response.NextCursor)) throw new MarketplaceDesktopContractException("購入済み一覧の続き位置が繰り返されました。");
            cursor = response.NextCursor;
        }
        throw new MarketplaceDesktopContractException("購入済み一覧の件数が上限を超えました。");
    }

    private void ApplyProductSnapshot(IReadOnlyList<ProductSnapshot> snapshot)
    {
        // Keeps tiles in snapshot order and reuses existing tile instances, so references held by
        // the view and by running downloads stay valid.
        var tiles = new List<MarketplaceProductTileView>(snapshot.Count);
        var desiredIds = new HashSet<Guid>();
        foreach (var value in snapshot)
        {
            desiredIds.Add(value.Product.ProductId);
            if (!_productsById.TryGetValue(value.Product.ProductId, out var tile))
            {
                tile = new MarketplaceProductTileView(value.Product, value.InstalledRelease);
                _productsById.Add(value.Product.ProductId, tile);
            }
            else
            {
                tile.Apply(value.Product, value.InstalledRelease);
            }
            tiles.Add(tile);
        }
        // ToArray materializes the ids to drop before any removal, since removing while
        // enumerating Keys would throw.
        foreach (var id in _productsById.Keys.Where(id => !desiredIds.Contains(id)).ToArray()) _productsById.Remove(id);
        // If the open product is gone from the library, the details view closes.
        if (SelectedProduct is not null && !desiredIds.Contains(SelectedProduct.ProductId))
        {
            SelectedProduct = null;
            SelectedDetails = null;
        }
        // Reorders and updates _products to match the snapshot, then recomputes the visible
        // subset.
        IncrementalCollectionSync.Apply(_products, tiles);
        ApplyVisibleProducts();
    }

    private void ApplyVisibleProducts(bool resetLimit = false)
    {
        if (resetLimit) _visibleProductLimit = VisibleProductPageSize;
        // For example, 120 matches with a limit of 50 and one downloading tile at position 80
        // gives 51 visible items.
        var matchingProducts = _products.Where(MatchesCurrentFilter).ToArray();
        var visibleProducts = matchingProducts
            .Take(_visibleProductLimit)
            .ToList();

        // An in-flight download stays on screen even when it falls beyond the current visible limit.
        foreach (var activeDownload in matchingProducts.Where(product => product.IsDownloading))
        {
            if (!visibleProducts.Contains(activeDownload)) visibleProducts.Add(activeDownload);
        }

        IncrementalCollectionSync.Apply(_visibleProducts, visibleProducts);
        // Computed from the matching count, not the visible count: in that example, 120 > 50 is
        // true, even though the extra downloading tile is already visible.
        HasMoreVisibleProducts = matchingProducts.Length > _visibleProductLimit;
        NotifyCollectionStateChanged();
    }

    private bool MatchesCurrentFilter(MarketplaceProductTileView product)
    {
        // The query is normalized again for each product. An empty normalized query matches every
        // title.
        var query = JapaneseSearchNormalizer.Normalize(SearchText);
        if (query.Length > 0 && !JapaneseSearchNormalizer.Normalize(product.Title).Contains(query, StringComparison.Ordinal)) return false;
        if (CategoryFilter != MarketplaceCategoryFilter.All && !MatchesCategory(product.Category, CategoryFilter)) return false;
        // A downloading tile must still match the search and the category, but it skips the status
        // filter.
        if (product.IsDownloading) return true;
        // Failed counts as not downloaded. Failed with an installed release also counts as update
        // available, so such a tile appears under both filters.
        return StatusFilter switch
        {
            MarketplaceStatusFilter.All => true,
            MarketplaceStatusFilter.NotDownloaded => product.DownloadState is MarketplaceProductDownloadState.NotDownloaded or MarketplaceProductDownloadState.Failed or MarketplaceProductDownloadState.Cancelled,
            MarketplaceStatusFilter.Downloaded => product.DownloadState == MarketplaceProductDownloadState.Downloaded,
            MarketplaceStatusFilter.UpdateAvailable => product.DownloadState == MarketplaceProductDownloadState.UpdateAvailable || (product.DownloadState == MarketplaceProductDownloadState.Failed && product.HasInstalledRelease),
            _ => true,
        };
    }

    private void NotifyCollectionStateChanged()
    {
        // Raised after every collection change, because these properties have no change
        // notification of their own.
        OnPropertyChanged(nameof(ShouldShowProducts));
        OnPropertyChanged(nameof(ShouldShowLibraryEmpty));
        OnPropertyChanged(nameof(ShouldShowFilteredEmpty));
    }

    private void TryOpenWebUri(Uri uri)
    {
        try
        {
            // Any exception from the launcher becomes a link error, and a successful open clears
            // an earlier one.
            _browserLauncher.Open(uri);
            LinkErrorText = string.Empty;
        }
        catch
        {
            LinkErrorText = "Webページを開けませんでした。もう一度お試しください。";
        }
    }

    private Uri? BuildProductWebUri(MarketplaceLibraryDetailsResponse details)
    {
        // No web link for a blank slug or for the removed, adminHidden or adminSuspended states.
        if (string.IsNullOrWhiteSpace(details.Product.Slug) || details.ProductState is "removed" or "adminHidden" or "adminSuspended") return null;
        // The slug is escaped, so "a b" becomes "a%20b". Since only the authority is kept, the
        // result is /marketplace/products/{slug} at the root.
        return BuildFrontendUri(MarketplaceUri, "marketplace/products/" + Uri.EscapeDataString(details.Product.Slug));
    }

    private static Uri BuildFrontendUri(Uri baseUri, string path)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        // Relative URIs and schemes other than http or https throw ArgumentException.
        if (!baseUri.IsAbsoluteUri || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Frontend URLが不正です。", nameof(baseUri));
        }
        return new Uri(new Uri(baseUri.Scheme + "://" + baseUri.Authority + "/"), path.TrimStart('/'));
    }

    /// <summary>
    /// Exact, case-sensitive match against lowercase category strings. All, and any other value,
    /// matches everything.
    /// </summary>
    private static bool MatchesCategory(string category, MarketplaceCategoryFilter filter) => filter switch
    {
        MarketplaceCategoryFilter.Vrm => category == "vrm",
        MarketplaceCategoryFilter.Voice => category == "voice",
        MarketplaceCategoryFilter.Motion => category == "motion",
        _ => true,
    };

    /// <summary>
    /// Only these API error codes count as unavailable; any other exception type or code is treated
    /// as retryable.
    /// </summary>
    private static bool IsUnavailableDownloadFailure(Exception exception) =>
        exception is MarketplaceDesktopApiException api && api.ErrorCode is "marketplace_release_unavailable" or "marketplace_entitlement_required" or "marketplace_entitlement_revoked" or "marketplace_distribution_blocked" or "marketplace_global_distribution_blocked";

    /// <summary>
    /// Returns null when disposed or signed out. The token is read at capture, so a later account
    /// switch cancels work started with this snapshot.
    /// </summary>
    private AccountSnapshot? CaptureAccount()
    {
        lock (_operationSync)
        {
            // The null-forgiving read relies on _accountCancellation being set in the constructor
            // and only ever replaced, never nulled.
            return _disposed || _accountId is not { } id ? null : new AccountSnapshot(id, _accountGeneration, _accountCancellation!.Token);
        }
    }

    private MarketplaceOperation? BeginRefresh(AccountSnapshot account)
    {
        CancellationTokenSource? old;
        MarketplaceOperation? operation;
        lock (_operationSync)
        {
            // A null result means the account changed between capture and this call.
            if (!IsCurrentAccountUnsafe(account.AccountId, account.Generation)) return null;
            old = _refreshCancellation;
            var cts = CancellationTokenSource.CreateLinkedTokenSource(account.CancellationToken);
            _refreshCancellation = cts;
            operation = new MarketplaceOperation(account.AccountId, account.Generation, cts);
        }
        // The old source is cancelled outside the lock. Its operation then fails IsCurrentRefresh
        // by reference and disposes its own source in CompleteRefresh.
        CancelSafely(old);
        return operation;
    }

    private MarketplaceOperation? BeginDetails(AccountSnapshot account)
    {
        CancellationTokenSource? old;
        MarketplaceOperation? operation;
        lock (_operationSync)
        {
            // Same pattern as BeginRefresh, for the details slot.
            if (!IsCurrentAccountUnsafe(account.AccountId, account.Generation)) return null;
            old = _detailsCancellation;
            var cts = CancellationTokenSource.CreateLinkedTokenSource(account.CancellationToken);
            _detailsCancellation = cts;
            operation = new MarketplaceOperation(account.AccountId, account.Generation, cts);
        }
        CancelSafely(old);
        return operation;
    }

    /// <summary>
    /// A source read under the lock may have been disposed by its Complete method before it is
    /// cancelled here, so ObjectDisposedException is ignored.
    /// </summary>
    private static void CancelSafely(CancellationTokenSource? cancellation)
    {
        if (cancellation is null) return;
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private ProductDownloadOperation? BeginDownload(AccountSnapshot account, Guid productId)
    {
        lock (_operationSync)
        {
            // Unlike the other Begin methods, this one never cancels an existing operation. It
            // refuses to start a second download for the product.
            if (!IsCurrentAccountUnsafe(account.AccountId, account.Generation) || _downloadOperations.ContainsKey(productId)) return null;
            var cts = CancellationTokenSource.CreateLinkedTokenSource(account.CancellationToken);
            _downloadOperations.Add(productId, cts);
            return new ProductDownloadOperation(account.AccountId, account.Generation, cts, productId);
        }
    }

    private ReleaseSelectionOperation? BeginReleaseSelection(AccountSnapshot account, Guid productId, Guid releaseId)
    {
        CancellationTokenSource? old;
        ReleaseSelectionOperation? operation;
        lock (_operationSync)
        {
            // Same replace-and-cancel pattern, with the product and release ids recorded for
            // IsCurrentReleaseSelection.
            if (!IsCurrentAccountUnsafe(account.AccountId, account.Generation)) return null;
            old = _releaseSelectionCancellation;
            var cts = CancellationTokenSource.CreateLinkedTokenSource(account.CancellationToken);
            _releaseSelectionCancellation = cts;
            operation = new ReleaseSelectionOperation(account.AccountId, account.Generation, cts, productId, releaseId);
        }
        CancelSafely(old);
        return operation;
    }

    private void CancelReleaseSelection()
    {
        CancellationTokenSource? old;
        lock (_operationSync)
        {
            // Clears the slot so a later completion of the cancelled load no longer counts as
            // current.
            old = _releaseSelectionCancellation;
            _releaseSelectionCancellation = null;
        }
        CancelSafely(old);
    }

    private bool IsCurrentRefresh(MarketplaceOperation operation)
    {
        // The reference comparison identifies the exact operation, so a newer refresh for the same
        // account makes an older one stale.
        lock (_operationSync) return IsCurrentAccountUnsafe(operation.AccountId, operation.Generation) && ReferenceEquals(_refreshCancellation, operation.Cancellation);
    }

    private bool IsCurrentDetails(MarketplaceOperation operation)
    {
        lock (_operationSync) return IsCurrentAccountUnsafe(operation.AccountId, operation.Generation) && ReferenceEquals(_detailsCancellation, operation.Cancellation);
    }

    private bool IsCurrentDownload(ProductDownloadOperation operation)
    {
        // Fails after the account clears the map, and after a newer download replaces this
        // product's entry.
        lock (_operationSync) return IsCurrentAccountUnsafe(operation.AccountId, operation.Generation) && _downloadOperations.TryGetValue(operation.ProductId, out var value) && ReferenceEquals(value, operation.Cancellation);
    }

    private bool IsCurrentReleaseSelection(ReleaseSelectionOperation operation, MarketplaceProductDetailsViewModel details, MarketplaceProductReleaseView release)
    {
        // Also checks the selected details and release, since the user can move to another release
        // or product while the manifest loads.
        lock (_operationSync) return IsCurrentAccountUnsafe(operation.AccountId, operation.Generation)
            && ReferenceEquals(_releaseSelectionCancellation, operation.Cancellation)
            && ReferenceEquals(SelectedDetails, details)
            && ReferenceEquals(details.SelectedRelease, release)
            && operation.ProductId == details.Product.ProductId
            && operation.ReleaseId == release.Id;
    }

    private bool IsCurrentAccount(Guid? accountId, long generation)
    {
        lock (_operationSync) return !_disposed && _accountId == accountId && _accountGeneration == generation;
    }

    /// <summary>
    /// Callers must already hold _operationSync.
    /// </summary>
    private bool IsCurrentAccountUnsafe(Guid accountId, long generation) => !_disposed && _accountId == accountId && _accountGeneration == generation;

    private async Task<AuthSession?> GetMatchingSessionAsync(MarketplaceOperation operation, CancellationToken cancellationToken)
    {
        var session = await _authSessionProvider(cancellationToken).ConfigureAwait(false);
        // Null unless the operation is still current and the session belongs to the same user id
        // the operation began under.
        return IsCurrentAccount(operation.AccountId, operation.Generation) && session?.User.Id == operation.AccountId ? session : null;
    }

    private void CompleteRefresh(MarketplaceOperation operation)
    {
        // Clears the slot only if it still belongs to this operation. The source is always
        // disposed, because each operation owns its own source.
        lock (_operationSync) if (ReferenceEquals(_refreshCancellation, operation.Cancellation)) _refreshCancellation = null;
        operation.Cancellation.Dispose();
    }

    private void CompleteDetails(MarketplaceOperation operation)
    {
        lock (_operationSync) if (ReferenceEquals(_detailsCancellation, operation.Cancellation)) _detailsCancellation = null;
        operation.Cancellation.Dispose();
    }

    private void CompleteDownload(ProductDownloadOperation operation)
    {
        lock (_operationSync)
        {
            // Removes only its own entry, so it never removes a newer download for the same
            // product.
            if (_downloadOperations.TryGetValue(operation.ProductId, out var current) && ReferenceEquals(current, operation.Cancellation)) _downloadOperations.Remove(operation.ProductId);
        }
        operation.Cancellation.Dispose();
    }

    private void CompleteReleaseSelection(ReleaseSelectionOperation operation)
    {
        lock (_operationSync) if (ReferenceEquals(_releaseSelectionCancellation, operation.Cancellation)) _releaseSelectionCancellation = null;
        operation.Cancellation.Dispose();
    }

    /// <summary>
    /// The id, generation and token read together under the lock at capture time.
    /// </summary>
    private readonly record struct AccountSnapshot(Guid AccountId, long Generation, CancellationToken CancellationToken);

    /// <summary>
    /// The base tag for a running operation: the account it belongs to and the source it owns and
    /// must dispose.
    /// </summary>
    private record MarketplaceOperation(Guid AccountId, long Generation, CancellationTokenSource Cancellation);

    /// <summary>
    /// Adds the product id used as the key in _downloadOperations.
    /// </summary>
    private sealed record ProductDownloadOperation(Guid AccountId, long Generation, CancellationTokenSource Cancellation, Guid ProductId)
        : MarketplaceOperation(AccountId, Generation, Cancellation);

    /// <summary>
    /// Adds the ids that IsCurrentReleaseSelection compares with the shown details and release.
    /// </summary>
    private sealed record ReleaseSelectionOperation(Guid AccountId, long Generation, CancellationTokenSource Cancellation, Guid ProductId, Guid ReleaseId)
        : MarketplaceOperation(AccountId, Generation, Cancellation);

    /// <summary>
    /// InstalledRelease is null when nothing is installed for the product.
    /// </summary>
    private sealed record ProductSnapshot(MarketplaceDesktopLibraryProductResponse Product, MarketplaceInstalledRelease? InstalledRelease);

    /// <summary>
    /// Calls the action synchronously on whichever thread reports. The callers' actions then
    /// dispatch to the UI themselves.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;
        public InlineProgress(Action<T> report) => _report = report;
        public void Report(T value) => _report(value);
    }
}
