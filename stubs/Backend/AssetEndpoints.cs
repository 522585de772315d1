// Stand-in backend: user-data assets (Characters/Services/DesktopCharacterClient.cs). An upload
// target and a read URL name the asset's blob address (ContentBlobs: a plain PUT without a token,
// then a plain GET); the blobs are files under the data folder (StubStore.BlobPath).
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Stubs.Backend;

public static class AssetEndpoints
{
    private static readonly Dictionary<string, long> MaxBytesByKind = new(StringComparer.OrdinalIgnoreCase)
    {
        ["characterPreview"] = 10_485_760L,
        ["characterVrm"] = 268_435_456L,
        ["characterMotion"] = 67_108_864L,
    };

    public static void MapAssetEndpoints(this WebApplication app)
    {
        app.MapPost("api/user-data/assets/upload-target", (CreateUserDataAssetUploadTargetRequest body, HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (sessions.UserOf(context) is not { } userId)
            {
                return Results.Unauthorized();
            }

            if (!MaxBytesByKind.TryGetValue(body.Kind, out var maxBytes) || string.IsNullOrWhiteSpace(body.FileName))
            {
                return Results.BadRequest(new { error = "invalid_asset_kind" });
            }

            if (body.ContentLength <= 0 || body.ContentLength > maxBytes)
            {
                return Results.BadRequest(new { error = "invalid_content_length", maxBytes });
            }

            var assetId = Guid.NewGuid();
            var asset = new StoredAsset(assetId, userId, body.Kind, Path.GetFileName(body.FileName), body.ContentType, body.ContentLength);
            store.Write($"assets/{assetId:D}.json", asset);
            var url = ContentBlobs.Url(context.Request, BlobId(assetId));
            // The expiry times sent back are only reported. The stub-blobs paths that this URL
            // names take no token and check neither the expiry nor the length, unlike an expiring
            // signed storage URL.
            return Results.Ok(new UserDataAssetUploadTargetResponse(
                assetId,
                body.Kind,
                IsPublic(body.Kind) ? "public" : "private",
                url,
                url,
                $"user-data/{userId}/{body.Kind}/{assetId:D}/{asset.FileName}",
                body.ContentType,
                maxBytes,
                DateTimeOffset.UtcNow.AddMinutes(15)));
        });

        app.MapGet("api/user-data/assets/{assetId:guid}/read-url", (Guid assetId, HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (sessions.UserOf(context) is not { } userId)
            {
                return Results.Unauthorized();
            }

            var asset = store.Read<StoredAsset?>($"assets/{assetId:D}.json", () => null);
            return asset is not null && asset.UserId == userId && File.Exists(store.BlobPath(BlobId(assetId)))
                ? Results.Ok(new UserDataAssetReadUrlResponse(assetId, ContentBlobs.Url(context.Request, BlobId(assetId)), DateTimeOffset.UtcNow.AddHours(1)))
                : Results.NotFound();
        });
    }

    /// <summary>The public address of an uploaded preview image, for CharacterResponse.PreviewImageUrl.</summary>
    public static string? PublicUrl(HttpRequest request, StubStore store, Guid? assetId)
        => assetId is { } id
           && store.Read<StoredAsset?>($"assets/{id:D}.json", () => null) is { } asset
           && IsPublic(asset.Kind)
            ? ContentBlobs.Url(request, BlobId(id))
            : null;

    private static string BlobId(Guid assetId) => $"assets/{assetId:D}";

    private static bool IsPublic(string kind) => string.Equals(kind, "characterPreview", StringComparison.OrdinalIgnoreCase);

    private sealed record StoredAsset(Guid AssetId, string UserId, string Kind, string FileName, string ContentType, long ContentLength);
}
