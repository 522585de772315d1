// Stand-in backend: the official VRM models, seeded (vrm-models.json, blobs under vrm/). Sizes are
// those of the seeded files; the model and its thumbnail are read from plain blob addresses.
namespace Taldevan.Stubs.Backend;

public static class VrmModelEndpoints
{
    public static void MapVrmModelEndpoints(this WebApplication app)
    {
        app.MapGet("api/vrm-models", (HttpContext context, StubStore store) =>
            Results.Ok(Models(store).OrderBy(model => model.SortOrder).Select(model => new
            {
                model.Id, model.Name, model.Description, model.Author, model.LicenseName, model.LicenseUrl,
                ThumbnailUrl = ContentBlobs.Url(context.Request, model.ThumbnailKey),
                SizeBytes = ContentBlobs.SizeOf(store, model.ObjectKey),
                model.SortOrder, model.Status, model.CreatedAt, model.UpdatedAt
            })));

        app.MapGet("api/vrm-models/{id:guid}/read-url", (Guid id, HttpContext context, StubStore store) =>
            Models(store).FirstOrDefault(model => model.Id == id) is { } found
                ? Results.Ok(new { vrmModelId = found.Id, url = ContentBlobs.Url(context.Request, found.ObjectKey), expiresAt = DateTimeOffset.UtcNow.AddMinutes(15) })
                : Results.NotFound(new { message = "VRMモデルが見つかりません。" }));
    }

    private static List<VrmModel> Models(StubStore store) => store.Read("vrm-models.json", () => new List<VrmModel>());

    public sealed record VrmModel(
        Guid Id, string Name, string Description, string Author, string LicenseName, string LicenseUrl, string ObjectKey,
        string ThumbnailKey, int SortOrder, string Status, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
}
