// Stand-in backend: the signed-in account's characters (Characters/Services/DesktopCharacterClient.cs,
// Taldevan.Shared.BackendDesktop Characters DTOs), kept in characters/{userId}.json of the data folder. A create that repeats
// an Idempotency-Key gives back the character the first one made.
using System.Text.Json;
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Stubs.Backend;

public static class CharacterEndpoints
{
    private static readonly JsonElement EmptyObject = JsonSerializer.SerializeToElement(new { });

    public static void MapCharacterEndpoints(this WebApplication app)
    {
        app.MapGet("api/characters", (HttpContext context, StubStore store, StubSessions sessions) =>
            sessions.UserOf(context) is { } userId
                ? Results.Ok(Characters(store, userId).Select(character => WithPreviewUrl(context.Request, store, character)))
                : Results.Unauthorized());

        app.MapGet("api/characters/{id:guid}", (Guid id, HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (sessions.UserOf(context) is not { } userId)
            {
                return Results.Unauthorized();
            }

            return Characters(store, userId).FirstOrDefault(character => character.Id == id) is { } found
                ? Results.Ok(WithPreviewUrl(context.Request, store, found))
                : Results.NotFound();
        });

        app.MapPost("api/characters", (CharacterUpsertRequest body, HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (sessions.UserOf(context) is not { } userId)
            {
                return Results.Unauthorized();
            }

            if (string.IsNullOrWhiteSpace(body.DisplayName))
            {
                return Results.BadRequest(new { error = "displayName is required" });
            }

            var key = context.Request.Headers["Idempotency-Key"].ToString();
            // The Idempotency-Key map is kept in the same per-user file, and a delete leaves its
            // keys in place. If a key's character has been deleted, the lookup fails and a new
            // character is made, and the key is pointed at the new character.
            var created = store.Update(FileOf(userId), () => new CharacterFile(), file =>
            {
                if (key.Length > 0 && file.IdempotencyKeys.TryGetValue(key, out var earlierId)
                    && file.Characters.FirstOrDefault(character => character.Id == earlierId) is { } earlier)
                {
                    return earlier;
                }

                var now = DateTimeOffset.UtcNow;
                var character = Apply(body, new CharacterResponse(
                    Guid.NewGuid(), Guid.Parse(userId), body.DisplayName, "", "", null, null, null, "", body.CharacterLlm, null, [],
                    EmptyObject, EmptyObject, EmptyObject, now, now));
                file.Characters.Add(character);
                if (key.Length > 0)
                {
                    file.IdempotencyKeys[key] = character.Id;
                }

                return character;
            });
            return Results.Ok(WithPreviewUrl(context.Request, store, created));
        });

        app.MapPut("api/characters/{id:guid}", (Guid id, CharacterUpsertRequest body, HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (sessions.UserOf(context) is not { } userId)
            {
                return Results.Unauthorized();
            }

            if (string.IsNullOrWhiteSpace(body.DisplayName))
            {
                return Results.BadRequest(new { error = "displayName is required" });
            }

            var updated = store.Update(FileOf(userId), () => new CharacterFile(), file =>
            {
                var index = file.Characters.FindIndex(character => character.Id == id);
                if (index < 0)
                {
                    return null;
                }

                return file.Characters[index] = Apply(body, file.Characters[index]) with { UpdatedAt = DateTimeOffset.UtcNow };
            });
            return updated is null ? Results.NotFound() : Results.Ok(WithPreviewUrl(context.Request, store, updated));
        });

        app.MapDelete("api/characters/{id:guid}", (Guid id, HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (sessions.UserOf(context) is not { } userId)
            {
                return Results.Unauthorized();
            }

            // RemoveAll returns how many characters it removed, so an id this account does not own
            // gives 0 and a 404.
            var removed = store.Update(FileOf(userId), () => new CharacterFile(), file => file.Characters.RemoveAll(character => character.Id == id));
            return removed > 0 ? Results.NoContent() : Results.NotFound();
        });
    }

    /// <summary>The account's characters; the memory paths use it to find a character of the account.</summary>
    public static IReadOnlyList<CharacterResponse> Characters(StubStore store, string userId)
        => store.Read(FileOf(userId), () => new CharacterFile()).Characters;

    private static string FileOf(string userId) => $"characters/{userId}.json";

    /// <summary>Takes every field of the request; a JSON section the request leaves out keeps its stored value.</summary>
    private static CharacterResponse Apply(CharacterUpsertRequest body, CharacterResponse character)
        => character with
        {
            DisplayName = body.DisplayName.Trim(),
            Description = body.Description ?? "",
            Purpose = body.Purpose ?? "",
            PreviewAssetId = body.PreviewAssetId,
            VrmAssetId = body.VrmAssetId,
            Prompt = body.Prompt ?? "",
            CharacterLlm = body.CharacterLlm,
            VoicepacketId = body.VoicepacketId,
            FewShotExamples = body.FewShotExamples ?? [],
            Scene = body.Scene ?? character.Scene,
            Motion = body.Motion ?? character.Motion,
            Expression = body.Expression ?? character.Expression,
            OfficialVrmModelId = body.OfficialVrmModelId,
            MarketplaceVrm = body.MarketplaceVrm,
            MarketplaceVoice = body.MarketplaceVoice,
        };

    private static CharacterResponse WithPreviewUrl(HttpRequest request, StubStore store, CharacterResponse character)
        => character with { PreviewImageUrl = AssetEndpoints.PublicUrl(request, store, character.PreviewAssetId) };

    private sealed class CharacterFile
    {
        public List<CharacterResponse> Characters { get; set; } = [];

        public Dictionary<string, Guid> IdempotencyKeys { get; set; } = new(StringComparer.Ordinal);
    }
}
