// Stand-in backend: character memory (CodexAgent/Services/DesktopMemoryClient.cs, Taldevan.Shared.BackendDesktop Memory DTOs).
// No memory model runs here: the turns the program sends are kept in memory/{characterId}/turns.json,
// the context is made of the kept turns that share a word with the query (else the latest ones), and
// the settings are kept as they are put.
using Taldevan.Shared.BackendDesktop.Memory;

namespace Taldevan.Stubs.Backend;

public static class MemoryEndpoints
{
    private const int ContextTurns = 8;

    public static void MapMemoryEndpoints(this WebApplication app)
    {
        var memory = app.MapGroup("api/characters/{characterId:guid}/memory");

        memory.MapPost("turns", (Guid characterId, MemoryTurnsRequest body, HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (Check(characterId, context, store, sessions) is { } refused)
            {
                return refused;
            }

            store.Update($"memory/{characterId:D}/turns.json", () => new List<MemoryTurnMessageDto>(), turns =>
            {
                turns.AddRange(body.Messages.Where(message => !string.IsNullOrWhiteSpace(message.Text)));
                return turns.Count;
            });
            return Results.Accepted();
        });

        memory.MapPost("context", (Guid characterId, MemoryContextRequest body, HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (Check(characterId, context, store, sessions) is { } refused)
            {
                return refused;
            }

            var turns = store.Read($"memory/{characterId:D}/turns.json", () => new List<MemoryTurnMessageDto>());
            var words = (body.Query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var matching = turns.Where(turn => words.Any(word => turn.Text.Contains(word, StringComparison.OrdinalIgnoreCase))).ToList();
            var chosen = (matching.Count > 0 ? matching : turns).TakeLast(ContextTurns).ToList();
            if (chosen.Count == 0)
            {
                return Results.Ok(new MemoryContextResponse("", []));
            }

            var content = string.Join("\n", chosen.Select(turn => $"{turn.Role}: {turn.Text}"));
            var section = new MemoryContextSectionDto("conversation", "これまでの会話", content, content.Length, 0);
            return Results.Ok(new MemoryContextResponse($"## {section.Title}\n{content}", [section]));
        });

        memory.MapGet("settings", (Guid characterId, HttpContext context, StubStore store, StubSessions sessions) =>
            Check(characterId, context, store, sessions)
            ?? Results.Ok(new MemorySettingsResponse(store.Read($"memory/{characterId:D}/settings.json", () => new List<MemorySettingDto>()))));

        memory.MapPut("settings", (Guid characterId, MemorySettingsUpsertRequest body, HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (Check(characterId, context, store, sessions) is { } refused)
            {
                return refused;
            }

            var settings = body.Settings.GroupBy(setting => setting.SystemType).Select(group => group.Last()).ToList();
            store.Write($"memory/{characterId:D}/settings.json", settings);
            return Results.Ok(new MemorySettingsResponse(settings));
        });
    }

    /// <summary>401 without a token of this stand-in, 404 for a character the account does not have, else null.</summary>
    private static IResult? Check(Guid characterId, HttpContext context, StubStore store, StubSessions sessions)
        => sessions.UserOf(context) is not { } userId
            ? Results.Unauthorized()
            : CharacterEndpoints.Characters(store, userId).Any(character => character.Id == characterId)
                ? null
                : Results.NotFound();
}
