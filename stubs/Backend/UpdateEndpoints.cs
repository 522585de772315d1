// Stand-in backend: the desktop update policy (Taldevan.Shared.BackendDesktop DesktopUpdateContract, DesktopUpdatePolicy). The
// policy is update-policy.json of the data folder, else one with no minimum version; a business call
// from a version below the minimum is refused with 426 "desktop_update_required", as the program
// expects.
using Taldevan.Shared.BackendDesktop.Updates;

namespace Taldevan.Stubs.Backend;

public static class UpdateEndpoints
{
    public static void MapUpdateEndpoints(this WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            var version = context.Request.Headers[DesktopUpdateContract.VersionHeader].ToString();
            if (DesktopUpdateContract.IsBusinessPath(context.Request.Path, context.Request.Method)
                && Policy(context) is { } policy && policy.RequiresUpdate(version))
            {
                context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
                await context.Response.WriteAsJsonAsync(new DesktopUpdateRequiredResponse(DesktopUpdateContract.RequiredError, policy));
                return;
            }

            await next(context);
        });

        app.MapGet("api/desktop-releases/update-policy", (HttpContext context, string? channel) =>
            channel is null or "stable" ? Results.Ok(Policy(context)) : Results.NotFound());
    }

    private static DesktopUpdatePolicy Policy(HttpContext context)
        => context.RequestServices.GetRequiredService<StubStore>().Read(
            "update-policy.json",
            () => new DesktopUpdatePolicy("stable", null, null, 0, null, $"{context.Request.Scheme}://{context.Request.Host}/download"));
}
