// Stand-in backend: user-data assets (Characters/Services/DesktopCharacterClient.cs) and the plain
// blob addresses that stand in for presigned storage URLs: an upload target names blobs/{id}, the
// program PUTs the bytes there without a token, and a read URL is a plain GET of the same address.
// The blobs are files under the data folder (StubStore.BlobPath).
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

    /// <summary>
    /// The absolute address of a blob on this stand-in, for an upload target (PUT, no token) and
    /// for a read URL (GET). A blob id is a relative path of plain names, e.g. "motions/{guid}".
    /// </summary>
    public static string BlobUrl(HttpRequest request, string blobId)
        => $"{request.Scheme}://{request.Host}/blobs/{blobId}";

    public static void MapAssetEndpoints(this WebApplication app)
    {
        app.MapPut("blobs/{**blobId}", async (string blobId, HttpRequest request, StubStore store) =>
        {
            if (!IsPlainBlobId(blobId))
            {
                return Results.BadRequest();
            }

            var path = store.BlobPath(blobId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = File.Create(path))
            {
                await request.Body.CopyToAsync(file);
            }

            return Results.Ok();
        });

        app.MapGet("blobs/{**blobId}", (string blobId, StubStore store) =>
            IsPlainBlobId(blobId) && File.Exists(store.BlobPath(blobId))
                ? Results.File(store.BlobPath(blobId), "application/octet-stream")
                : Results.NotFound());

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
            var url = BlobUrl(context.Request, BlobId(assetId));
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
                ? Results.Ok(new UserDataAssetReadUrlResponse(assetId, BlobUrl(context.Request, BlobId(assetId)), DateTimeOffset.UtcNow.AddHours(1)))
                : Results.NotFound();
        });
    }

    /// <summary>The public address of an uploaded preview image, for CharacterResponse.PreviewImageUrl.</summary>
    public static string? PublicUrl(HttpRequest request, StubStore store, Guid? assetId)
        => assetId is { } id
           && store.Read<StoredAsset?>($"assets/{id:D}.json", () => null) is { } asset
           && IsPublic(asset.Kind)
            ? BlobUrl(request, BlobId(id))
            : null;

    private static string BlobId(Guid assetId) => $"assets/{assetId:D}";

    private static bool IsPublic(string kind) => string.Equals(kind, "characterPreview", StringComparison.OrdinalIgnoreCase);

    private static bool IsPlainBlobId(string blobId)
        => blobId.Split('/').All(part => part.Length > 0 && part != "." && part != ".." && !part.Contains('\\'));

    private sealed record StoredAsset(Guid AssetId, string UserId, string Kind, string FileName, string ContentType, long ContentLength);
}
