// Stand-in backend: the plain blob addresses behind every upload target and read URL (PUT and
// GET of stub-blobs/{key}, no token, as a storage service's signed URL would be), and the owner id
// of a signed-in request. Blobs are kept under the data folder; seeded ones are read from the seed
// folder.
using System.Security.Cryptography;
using System.Text;

namespace Taldevan.Stubs.Backend;

public static class ContentBlobs
{
    public const long MaxUploadBytes = 256L * 1024 * 1024;

    public static void MapContentBlobs(this WebApplication app)
    {
        app.MapPut("stub-blobs/{**key}", async (string key, HttpRequest request, StubStore store) =>
        {
            if (!IsSafeKey(key))
                return Results.BadRequest(new { message = "invalid key" });
            var path = store.BlobPath(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = File.Create(path))
                await request.Body.CopyToAsync(file);
            return Results.Ok();
        });
        app.MapGet("stub-blobs/{**key}", (string key, StubStore store) =>
            Find(store, key) is { } path
                ? Results.File(path, ContentTypeOf(key))
                : Results.NotFound());
    }

    /// <summary>The blob's file in the data folder, else in the seed folder's blobs, else null.</summary>
    public static string? Find(StubStore store, string key)
    {
        if (!IsSafeKey(key))
            return null;
        var data = store.BlobPath(key);
        if (File.Exists(data))
            return data;
        var seed = Path.Combine(store.SeedDirectory, "blobs", key);
        return File.Exists(seed) ? seed : null;
    }

    public static long SizeOf(StubStore store, string key) =>
        Find(store, key) is { } path ? new FileInfo(path).Length : 0;

    public static string Sha256Of(StubStore store, string key) =>
        Find(store, key) is { } path ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) : string.Empty;

    public static string Url(HttpRequest request, string key) =>
        $"{request.Scheme}://{request.Host}/stub-blobs/{key}";

    /// <summary>A new key under the prefix that keeps the file's extension.</summary>
    public static string NewKey(string prefix, string? fileName) =>
        $"{prefix}/{Guid.NewGuid():N}{Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant()}";

    /// <summary>The signed-in user's id as a Guid (hashed when the session's id is not one), else null.</summary>
    public static Guid? OwnerOf(HttpContext context)
    {
        var user = context.RequestServices.GetRequiredService<StubSessions>().UserOf(context);
        if (user is null)
            return null;
        return Guid.TryParse(user, out var id) ? id : new Guid(MD5.HashData(Encoding.UTF8.GetBytes(user)));
    }

    private static bool IsSafeKey(string key) =>
        key.Length > 0
        && !key.Contains("..", StringComparison.Ordinal)
        && !key.StartsWith('/')
        && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '/' or '-' or '_' or '.');

    private static string ContentTypeOf(string key) => Path.GetExtension(key).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".wav" => "audio/wav",
        ".zip" => "application/zip",
        ".vrm" or ".vrma" or ".glb" => "model/gltf-binary",
        _ => "application/octet-stream"
    };
}
