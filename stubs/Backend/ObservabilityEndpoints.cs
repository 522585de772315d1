// Stand-in backend: crash reports, analytics and diagnostics batches
// (Diagnostics/Services/DesktopObservabilityClient.cs): each NDJSON line the program posts is
// checked to be JSON and kept in observability/{kind}.ndjson of the data folder.
using System.Text.Json;

namespace Taldevan.Stubs.Backend;

public static class ObservabilityEndpoints
{
    private const long MaximumBodyBytes = 256 * 1024;

    public static void MapObservabilityEndpoints(this WebApplication app)
    {
        foreach (var kind in new[] { "crashes", "analytics", "diagnostics" })
        {
            app.MapPost($"api/observability/{kind}", async (HttpContext context, StubStore store, StubSessions sessions) =>
            {
                if (sessions.UserOf(context) is null)
                {
                    return Results.Unauthorized();
                }

                if (context.Request.ContentLength > MaximumBodyBytes)
                {
                    return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                }

                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                try
                {
                    foreach (var line in lines)
                    {
                        using var _ = JsonDocument.Parse(line);
                    }
                }
                catch (JsonException)
                {
                    return Results.BadRequest(new { error = "invalid_ndjson" });
                }

                if (lines.Length == 0)
                {
                    return Results.BadRequest(new { error = "empty_body" });
                }

                store.Append($"observability/{kind}.ndjson", string.Concat(lines.Select(line => line + "\n")));
                return Results.Accepted();
            });
        }
    }
}
