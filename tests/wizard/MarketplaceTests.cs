/*
 * Drives the marketplace home, tile and details view models with in-memory fakes for the API
 * client, the download service, the browser and the UI dispatcher. The fake client returns its
 * constructor pages one per list call and throws on every other call. The fake download service
 * answers installed-release lookups from a dictionary and refuses ids in a set with a forbidden
 * entitlement error. It records each successful download as installed version 3. CreateHome wires
 * these together with a session valid for an hour and signs in as the shared Account id unless
 * told not to.
 */
using System.Net;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Marketplace.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Marketplace.ViewModels;
using Taldevan.Desktop.Features.Shell.Ports;

namespace Taldevan.Tests.Wizard;

public sealed class MarketplaceTests
{
    /// <summary>
    /// One account id is shared by the session, the signed-in state and every installed release, so
    /// installed copies belong to the signed-in user.
    /// </summary>
    private static readonly Guid Account = Guid.NewGuid();

    [Fact]
    public async Task Refresh_lists_every_page_and_derives_each_tile_state()
    {
        var installedOld = Product("Installed old", "vrm", version: 2);
        var fresh = Product("Fresh voice", "voice", version: 1);
        var revoked = Product("Revoked motion", "motion", version: 1, accessStatus: "revoked");
        // The first page returns a cursor and the second returns null, so the refresh must read
        // both pages to list all three products.
        var client = new FakeClient(
            new MarketplaceDesktopLibraryProductListResponse([installedOld, fresh], "next"),
            new MarketplaceDesktopLibraryProductListResponse([revoked], null));
        var downloads = new FakeDownloads();
        // Installed at version 1 while the latest release is 2, which yields UpdateAvailable and
        // the "1.0 → 2.0" text.
        downloads.Installed[installedOld.ProductId] = Installed(installedOld.ProductId, version: 1);
        var home = CreateHome(client, downloads);

        await home.RefreshAsync();

        Assert.Equal(["Installed old", "Fresh voice", "Revoked motion"], home.Products.Select(p => p.Title));
        Assert.Equal(MarketplaceProductDownloadState.UpdateAvailable, home.Products[0].DownloadState);
        Assert.Equal("1.0 → 2.0", home.Products[0].VersionText);
        Assert.Equal(MarketplaceProductDownloadState.NotDownloaded, home.Products[1].DownloadState);
        // The revoked access status makes the tile unavailable even though a release exists.
        Assert.Equal(MarketplaceProductDownloadState.Unavailable, home.Products[2].DownloadState);
        Assert.False(home.HasListError);

        home.SelectStatusFilterCommand.Execute(MarketplaceStatusFilter.UpdateAvailable);
        Assert.Equal(["Installed old"], home.VisibleProducts.Select(p => p.Title));

        // Filters are cleared first so the category filter is checked on its own, not combined
        // with the status filter.
        home.ClearFiltersCommand.Execute(null);
        home.SelectCategoryFilterCommand.Execute(MarketplaceCategoryFilter.Voice);
        Assert.Equal(["Fresh voice"], home.VisibleProducts.Select(p => p.Title));
        Assert.True(home.IsVoiceCategorySelected);
    }

    [Fact]
    public async Task Refresh_while_signed_out_asks_for_a_login()
    {
        // Without SetAuthState the home stays signed out, and the expected message asks the user
        // to log in before opening purchased items.
        var home = CreateHome(new FakeClient(), new FakeDownloads(), signIn: false);

        await home.RefreshAsync();

        Assert.Equal("ログインしてから購入済みアイテムを開いてください。", home.ListErrorText);
        Assert.Empty(home.Products);
    }

    [Fact]
    public async Task A_repeated_cursor_fails_the_refresh_instead_of_looping()
    {
        // Both pages return the cursor "same". A third list call would index past the two pages
        // and throw, so the refresh has to stop on the repeated cursor. The expected outcome also
        // discards the first page's product and leaves IsRefreshing false.
        var client = new FakeClient(
            new MarketplaceDesktopLibraryProductListResponse([Product("A", "vrm", 1)], "same"),
            new MarketplaceDesktopLibraryProductListResponse([Product("B", "vrm", 1)], "same"));
        var home = CreateHome(client, new FakeDownloads());

        await home.RefreshAsync();

        Assert.Equal("購入済みアイテムを取得できませんでした。もう一度お試しください。", home.ListErrorText);
        Assert.Empty(home.Products);
        Assert.False(home.IsRefreshing);
    }

    [Fact]
    public async Task Download_installs_the_target_release_and_a_refused_entitlement_shows_unavailable()
    {
        var ok = Product("Ok", "vrm", 3);
        var refused = Product("Refused", "vrm", 1);
        var downloads = new FakeDownloads();
        // Listing the product id in Refused makes DownloadAsync throw a 403 entitlement error for
        // it.
        downloads.Refused.Add(refused.ProductId);
        var home = CreateHome(new FakeClient(new MarketplaceDesktopLibraryProductListResponse([ok, refused], null)), downloads);
        await home.RefreshAsync();

        await home.DownloadCommand.ExecuteAsync(home.Products[0]);
        await home.DownloadCommand.ExecuteAsync(home.Products[1]);

        Assert.Equal(MarketplaceProductDownloadState.Downloaded, home.Products[0].DownloadState);
        // The fake reported only 5 of 10 bytes, so the 100 percent comes from completion, not from
        // the last progress report.
        Assert.Equal(100, home.Products[0].DownloadProgressPercent);
        // The fake installs whatever release id it is given, so this checks that the download
        // targeted the latest available release.
        Assert.Equal(ok.LatestAvailableRelease.Id, home.Products[0].InstalledReleaseId);
        Assert.Equal(MarketplaceProductDownloadState.Unavailable, home.Products[1].DownloadState);
        // A refused entitlement shows the "cannot download right now" text and blocks any further
        // download start.
        Assert.Equal("現在ダウンロードできません。", home.Products[1].DownloadFailureText);
        Assert.False(home.Products[1].CanStartDownload);
    }

    [Fact]
    public void Tile_keeps_the_newer_install_clamps_progress_and_keeps_a_local_copy_when_refused()
    {
        var product = Product("Tile", "vrm", 5);
        var tile = new MarketplaceProductTileView(product, Installed(product.ProductId, version: 5));

        // Applying an older installed version 4 over version 5 keeps the tile at 5.0 and
        // Downloaded.
        tile.Apply(product, Installed(product.ProductId, version: 4));
        Assert.Equal(MarketplaceProductDownloadState.Downloaded, tile.DownloadState);
        Assert.Equal("5.0", tile.InstalledVersionLabel);

        tile.BeginDownload();
        // A negative downloaded count, -5 of 10, clamps to 0 bytes and 0 percent.
        tile.ReportDownloadProgress(new MarketplaceDownloadProgress(product.ProductId, product.LatestAvailableRelease.Id, -5, 10, 0, 1));
        Assert.Equal(0, tile.DownloadDownloadedBytes);
        Assert.Equal(0, tile.DownloadProgressPercent);

        // A blank message falls back to the generic retry text. Because version 5 is still
        // installed, the tile stays Downloaded despite unavailable: true.
        tile.FailDownload("  ", unavailable: true);
        Assert.Equal(MarketplaceProductDownloadState.Downloaded, tile.DownloadState);
        Assert.Equal("ダウンロードに失敗しました。もう一度お試しください。", tile.DownloadFailureText);

        // Apply rejects data whose product id differs from the tile's product.
        Assert.Throws<ArgumentException>(() => tile.Apply(Product("Other", "vrm", 1), null));
    }

    [Fact]
    public void Details_list_only_published_releases_newest_first_and_select_the_target()
    {
        var product = Product("Details", "voice", 3);
        var tile = new MarketplaceProductTileView(product, null);
        var published = product.LatestAvailableRelease;
        // Three releases are used: the published v3 from the product, a superseded but
        // downloadable v2 and a non-downloadable v4 draft.
        var superseded = Release(2, "superseded", canDownload: true);
        var draft = Release(4, "draft", canDownload: false);
        var details = new MarketplaceProductDetailsViewModel(
            tile,
            Details(product),
            new MarketplaceDesktopProductReleasesResponse(product.ProductId, null, null, [superseded, draft, published]),
            [],
            null,
            null);

        // The draft is dropped even though its version is highest, and the rest are ordered 3 then
        // 2.
        Assert.Equal([3L, 2L], details.Releases.Select(r => r.VersionNumber));
        Assert.Same(details.Releases[0], details.SelectedRelease);
        Assert.True(details.Releases[0].IsLatestAvailable);
        // The label of the latest available release carries a "latest" marker.
        Assert.Equal("3.0（最新）", details.Releases[0].SelectionLabel);
        Assert.True(details.CanDownloadSelectedRelease);
        Assert.False(details.CanOpenOnWeb);

        Assert.True(details.SelectRelease(details.Releases[1]));
        Assert.False(details.Releases[0].IsSelected);
        // Selecting v2 clears the previous selection, and the older release is described as a
        // previous version.
        Assert.Equal("以前のバージョン", details.Releases[1].DownloadStateText);

        // Starting a load for v2 does not lock the selection: switching back to v3 still succeeds
        // and leaves it downloadable.
        details.BeginSelectedReleaseLoad(details.Releases[1]);
        Assert.True(details.SelectRelease(details.Releases[0]));
        Assert.True(details.CanDownloadSelectedRelease);
    }

    private static MarketplaceHomeViewModel CreateHome(FakeClient client, FakeDownloads downloads, bool signIn = true)
    {
        // The session expires one hour out, and the token provider returns it for every request.
        var session = new AuthSession(new AuthenticatedUser(Account, "sub", null, null, null, null), "Bearer", "token", "refresh", DateTimeOffset.UtcNow.AddHours(1));
        // InlineDispatcher runs UI updates synchronously, so view-model state is final once each
        // awaited call returns.
        var home = new MarketplaceHomeViewModel(
            client,
            downloads,
            _ => Task.FromResult(session),
            new NoBrowser(),
            new Uri("https://example.test/"),
            new InlineDispatcher(),
            isUiEnabled: true);
        if (signIn)
        {
            home.SetAuthState(true, Account);
        }

        return home;
    }

    private static MarketplaceDesktopReleaseSummaryResponse Release(long version, string status = "published", bool canDownload = true) =>
        new(Guid.NewGuid(), version, $"{version}.0", string.Empty, status, "available", canDownload, DateTimeOffset.UnixEpoch.AddDays(version));

    private static MarketplaceDesktopLibraryProductResponse Product(string title, string category, long version, string accessStatus = "available")
    {
        var release = Release(version);
        // The same release fills every release argument, so LatestAvailableRelease is that one
        // release with the given version.
        return new(Guid.NewGuid(), category, title, string.Empty, accessStatus, release.Id, release, release, release, false);
    }

    private static MarketplaceInstalledRelease Installed(Guid productId, long version) =>
        new(1, Account, productId, Guid.NewGuid(), version, $"{version}.0", new string('a', 64), DateTimeOffset.UnixEpoch,
            [new MarketplaceInstalledAsset(Guid.NewGuid(), "vrmModel", "Model", "model/gltf-binary", 10, new string('b', 64), "model.vrm")]);

    private static MarketplaceLibraryDetailsResponse Details(MarketplaceDesktopLibraryProductResponse product)
    {
        var seller = new MarketplaceSellerResponse("Seller", "seller");
        // The presentation points at the product's latest release id and reuses its title.
        var presentation = new MarketplaceLibraryPresentationResponse(
            Guid.NewGuid(), product.LatestAvailableRelease.Id, product.Title, null, seller, [], [],
            new MarketplaceLibraryPresentationDescriptionResponse("plain", "Body", []));
        return new MarketplaceLibraryDetailsResponse(
            Guid.NewGuid(), "order", new MarketplaceLibraryProductResponse(product.ProductId, string.Empty, product.Category, product.Title, product.Title, string.Empty, null, seller),
            "purchase", DateTimeOffset.UnixEpoch, null!, null!, null!, false, "listed", "available", Guid.NewGuid(), null!, 0,
            presentation, null!, [], null!);
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Dispatch(Action action) => action();

        public Task DispatchAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }

    private sealed class NoBrowser : ISystemBrowserLauncher
    {
        public void Open(Uri uri)
        {
        }
    }

    /// <summary>
    /// Pages are served strictly in order, ignoring token, cursor and limit. A call past the last
    /// page throws IndexOutOfRangeException.
    /// </summary>
    private sealed class FakeClient(params MarketplaceDesktopLibraryProductListResponse[] pages) : IMarketplaceDesktopClient
    {
        private int _page;

        public Task<MarketplaceDesktopLibraryProductListResponse> ListProductsAsync(string accessToken, string? cursor = null, int limit = 50, CancellationToken cancellationToken = default) =>
            Task.FromResult(pages[_page++]);

        /// <summary>
        /// Detail, release, manifest and read-URL calls throw, so a test fails if the home view
        /// model reaches them.
        /// </summary>
        public Task<MarketplaceLibraryDetailsResponse> GetDetailsAsync(string accessToken, Guid productId, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<MarketplaceDesktopProductReleasesResponse> ListReleasesAsync(string accessToken, Guid productId, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<MarketplaceDesktopReleaseManifestResponse> GetManifestAsync(string accessToken, Guid productId, Guid releaseId, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<MarketplaceDesktopReadUrlResponse> CreateReadUrlAsync(string accessToken, Guid releaseId, Guid itemId, string expectedManifestSha256Hex, string expectedItemChecksumSha256Hex, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public void Dispose()
        {
        }
    }

    private sealed class FakeDownloads : IMarketplaceDownloadService
    {
        public Dictionary<Guid, MarketplaceInstalledRelease> Installed { get; } = [];

        public HashSet<Guid> Refused { get; } = [];

        /// <summary>
        /// Unknown products return null, which reads as not installed.
        /// </summary>
        public Task<MarketplaceInstalledRelease?> GetInstalledReleaseAsync(Guid accountId, Guid productId, CancellationToken cancellationToken) =>
            Task.FromResult(Installed.GetValueOrDefault(productId));

        public Task<MarketplaceDesktopReleaseManifestResponse> GetManifestAsync(string accessToken, Guid productId, Guid releaseId, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<MarketplaceInstalledRelease> DownloadAsync(Guid accountId, string accessToken, Guid productId, Guid releaseId, IProgress<MarketplaceDownloadProgress> progress, CancellationToken cancellationToken)
        {
            if (Refused.Contains(productId))
            {
                throw new MarketplaceDesktopApiException("refused", HttpStatusCode.Forbidden, "marketplace_entitlement_required", null, false, null, null);
            }

            // Reports half the bytes once, then records an install fixed at version 3 for the
            // given release id. Later lookups see that install through Installed.
            progress.Report(new MarketplaceDownloadProgress(productId, releaseId, 5, 10, 0, 1));
            var installed = new MarketplaceInstalledRelease(1, accountId, productId, releaseId, 3, "3.0", new string('a', 64), DateTimeOffset.UtcNow,
                [new MarketplaceInstalledAsset(Guid.NewGuid(), "vrmModel", "Model", "model/gltf-binary", 10, new string('b', 64), "model.vrm")]);
            Installed[productId] = installed;
            return Task.FromResult(installed);
        }

        public void Dispose()
        {
        }
    }
}
