// Stand-in backend: the marketplace library. The catalogue is seeded (marketplace.json, blobs under
// marketplace/): free products that every signed-in account holds, each with one release whose
// items are of the kinds the program installs (vrmModel, voicepacket, motion). Sizes and SHA-256
// checksums are computed from the served files, and the manifest's hash from the manifest itself.
// Replies carry every member (nulls included), as the program reads them strictly. Item read
// URLs must be HTTPS: see HttpsUrl.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Taldevan.Stubs.Backend;

public static class MarketplaceEndpoints
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void MapMarketplaceEndpoints(this WebApplication app)
    {
        app.MapGet("api/marketplace/library/products", (string? cursor, int? limit, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Unauthorized();
            var offset = int.TryParse(cursor, out var at) && at > 0 ? at : 0;
            var size = Math.Clamp(limit ?? 50, 1, 100);
            var products = Catalogue(store);
            return Results.Json(new
            {
                items = products.Skip(offset).Take(size).Select(product => new
                {
                    productId = product.ProductId,
                    category = product.Category,
                    title = product.Title,
                    coverImageUrl = (string?)null,
                    accessStatus = "available",
                    acquiredReleaseId = product.Release.Id,
                    currentRelease = Summary(product.Release),
                    latestApprovedRelease = Summary(product.Release),
                    latestAvailableRelease = Summary(product.Release),
                    hasUpdate = false
                }),
                nextCursor = offset + size < products.Count ? (offset + size).ToString() : null
            }, Json);
        });

        app.MapGet("api/marketplace/library/{productId:guid}", (Guid productId, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Unauthorized();
            if (Catalogue(store).FirstOrDefault(item => item.ProductId == productId) is not { } product)
                return NotFound("product_not_found", "アイテムが見つかりません。");
            var release = LibraryRelease(product.Release);
            var seller = new { displayName = product.SellerDisplayName, profileSlug = product.SellerProfileSlug };
            var presentation = new
            {
                listingRevisionId = product.ListingRevisionId,
                releaseId = product.Release.Id,
                title = product.Title,
                shortDescription = product.ShortDescription,
                seller,
                media = Array.Empty<object>(),
                contents = product.Items.Select(item => new
                {
                    id = item.Id,
                    kind = item.Kind,
                    displayName = item.DisplayName,
                    groupName = item.GroupName,
                    ttsKind = item.TtsKind,
                    ttsDisplayName = item.TtsDisplayName,
                    sampleAudioUrl = (string?)null,
                    sampleUnavailableReason = (string?)null,
                    sortOrder = item.SortOrder
                }),
                description = new { format = "plain", body = product.ShortDescription, imageMediaIds = Array.Empty<Guid>() }
            };
            return Results.Json(new
            {
                acquisitionId = product.AcquisitionId,
                displayOrderId = $"FREE-{product.AcquisitionId.ToString("N")[..8].ToUpperInvariant()}",
                product = new
                {
                    id = product.ProductId,
                    slug = product.Slug,
                    category = product.Category,
                    title = product.Title,
                    titleAtAcquisition = product.Title,
                    shortDescription = product.ShortDescription,
                    coverImage = (object?)null,
                    seller
                },
                acquisitionKind = "free",
                acquiredAt = product.Release.PublishedAt,
                acquiredRelease = release,
                currentRelease = release,
                latestAvailableRelease = release,
                hasUpdate = false,
                productState = "onSale",
                accessStatus = "available",
                acquiredListingRevisionId = product.ListingRevisionId,
                listedPriceAtAcquisition = new { assetCode = "JPY", amount = 0, priceVersion = "1", isFree = true },
                chargedAmount = 0,
                presentationAtAcquisition = presentation,
                currentPresentation = presentation,
                releases = new[] { release },
                support = new { canContact = false, referenceId = product.AcquisitionId.ToString("N") }
            }, Json);
        });

        app.MapGet("api/marketplace/library/products/{productId:guid}/releases", (Guid productId, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Unauthorized();
            return Catalogue(store).FirstOrDefault(item => item.ProductId == productId) is { } product
                ? Results.Json(new
                {
                    productId,
                    latestApprovedReleaseId = product.Release.Id,
                    latestAvailableReleaseId = product.Release.Id,
                    releases = new[] { Summary(product.Release) }
                }, Json)
                : NotFound("product_not_found", "アイテムが見つかりません。");
        });

        app.MapGet("api/marketplace/library/products/{productId:guid}/releases/{releaseId:guid}/manifest",
            (Guid productId, Guid releaseId, HttpContext context, StubStore store) =>
            {
                if (ContentBlobs.OwnerOf(context) is null)
                    return Unauthorized();
                var product = Catalogue(store).FirstOrDefault(item => item.ProductId == productId && item.Release.Id == releaseId);
                return product is null
                    ? NotFound("release_not_found", "バージョンが見つかりません。")
                    : Results.Json(Manifest(store, product), Json);
            });

        app.MapPost("api/marketplace/library/releases/{releaseId:guid}/items/{itemId:guid}/read-url",
            (Guid releaseId, Guid itemId, ReadUrlRequest request, HttpContext context, StubStore store) =>
            {
                if (ContentBlobs.OwnerOf(context) is null)
                    return Unauthorized();
                var product = Catalogue(store).FirstOrDefault(item => item.Release.Id == releaseId);
                var item = product?.Items.FirstOrDefault(entry => entry.Id == itemId);
                if (product is null || item is null)
                    return NotFound("item_not_found", "収録アイテムが見つかりません。");
                var checksum = ContentBlobs.Sha256Of(store, item.ObjectKey);
                if (request.ExpectedManifestSha256Hex != Manifest(store, product).ManifestSha256Hex
                    || request.ExpectedItemChecksumSha256Hex != checksum)
                    return Results.Json(new { error = "manifest_mismatch", message = "収録内容が変わりました。もう一度お試しください。" }, Json, statusCode: 409);
                return Results.Json(new
                {
                    productId = product.ProductId,
                    releaseId,
                    itemId,
                    method = "GET",
                    url = HttpsUrl(context, item.ObjectKey),
                    requiredHeaders = new Dictionary<string, string>(),
                    expiresAt = DateTimeOffset.UtcNow.AddMinutes(15),
                    contentType = item.ContentType,
                    sizeBytes = ContentBlobs.SizeOf(store, item.ObjectKey),
                    checksumSha256Hex = checksum
                }, Json);
            });
    }

    public static List<Product> Catalogue(StubStore store) => store.Read("marketplace.json", () => new List<Product>());

    private static ManifestResponse Manifest(StubStore store, Product product)
    {
        var items = product.Items.OrderBy(item => item.SortOrder).Select(item =>
        {
            var common = new Dictionary<string, object?>
            {
                ["kind"] = item.Kind,
                ["id"] = item.Id,
                ["displayName"] = item.DisplayName,
                ["contentType"] = item.ContentType,
                ["sizeBytes"] = ContentBlobs.SizeOf(store, item.ObjectKey),
                ["checksumSha256Hex"] = ContentBlobs.Sha256Of(store, item.ObjectKey),
                ["sortOrder"] = item.SortOrder
            };
            if (item.Kind == "voicepacket")
            {
                common["ttsKind"] = item.TtsKind;
                common["ttsDisplayName"] = item.TtsDisplayName;
            }
            else if (item.Kind == "motion")
            {
                common["groupName"] = item.GroupName;
                common["motionKey"] = item.MotionKey;
                common["durationMilliseconds"] = item.DurationMilliseconds;
                common["groundingOffsetMicrometers"] = null;
            }

            return common;
        }).ToList();
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { product.ProductId, product.Release, items }, Json))));
        return new ManifestResponse(1, product.ProductId, Summary(product.Release), hash, items);
    }

    /// <summary>
    /// The program takes a read URL over HTTPS only, so the blob is named on the stand-in's HTTPS
    /// address when it listens on one (else on the request's own address, which the program refuses).
    /// </summary>
    private static string HttpsUrl(HttpContext context, string key)
    {
        var https = context.RequestServices.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses
            .FirstOrDefault(address => address.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        return https is null ? ContentBlobs.Url(context.Request, key) : $"{https.TrimEnd('/')}/stub-blobs/{key}";
    }

    private static object Summary(Release release) => new
    {
        release.Id, release.VersionNumber, release.VersionLabel, release.ReleaseNotes, status = "published",
        distributionStatus = "available", canDownload = true, release.PublishedAt
    };

    private static object LibraryRelease(Release release) => new
    {
        release.Id, release.VersionNumber, release.VersionLabel, release.ReleaseNotes, status = "published",
        distributionStatus = "available", release.PublishedAt
    };

    private static IResult Unauthorized() =>
        Results.Json(new { error = "unauthorized", message = "ログインしてください。" }, Json, statusCode: 401);

    private static IResult NotFound(string error, string message) =>
        Results.Json(new { error, message }, Json, statusCode: 404);

    public sealed record Product(
        Guid ProductId, string Slug, string Category, string Title, string ShortDescription, string SellerDisplayName,
        string SellerProfileSlug, Guid AcquisitionId, Guid ListingRevisionId, Release Release, List<Item> Items);

    public sealed record Release(Guid Id, long VersionNumber, string VersionLabel, string ReleaseNotes, DateTimeOffset PublishedAt);

    public sealed record Item(
        Guid Id, string Kind, string DisplayName, string ObjectKey, string ContentType, int SortOrder, string? TtsKind,
        string? TtsDisplayName, string? GroupName, string? MotionKey, long? DurationMilliseconds);

    public sealed record ReadUrlRequest(string? ExpectedManifestSha256Hex, string? ExpectedItemChecksumSha256Hex);

    private sealed record ManifestResponse(
        int SchemaVersion, Guid ProductId, object Release, string ManifestSha256Hex, List<Dictionary<string, object?>> Items);
}
