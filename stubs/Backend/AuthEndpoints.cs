// Stand-in backend: desktop sign-in (Auth/Services/DesktopAuthService.cs). No sign-in service is
// rebuilt: the login page signs the one local account in at once and sends the browser back to the
// program's loopback address with a code; the token exchange checks the PKCE verifier against the
// challenge, refresh and logout check the refresh token this stand-in issued.
namespace Taldevan.Stubs.Backend;

public static class AuthEndpoints
{
    public static void MapAuthEndpoints(this WebApplication app)
    {
        app.MapGet("api/auth/desktop/login", (HttpRequest request, StubStore store, StubSessions sessions) =>
        {
            var query = request.Query;
            string redirectUri = query["redirect_uri"].ToString();
            if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != Uri.UriSchemeHttp || !redirect.IsLoopback)
            {
                return Results.BadRequest(new { error = "invalid_redirect_uri" });
            }

            var separator = string.IsNullOrEmpty(redirect.Query) ? "?" : "&";
            var state = Uri.EscapeDataString(query["state"].ToString());
            if (query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"]))
            {
                return Results.Redirect($"{redirectUri}{separator}error=invalid_request&state={state}");
            }

            var code = sessions.IssueCode(StubAccount.Local(store).Id.ToString("D"), query["code_challenge"].ToString(), redirectUri);
            return Results.Redirect($"{redirectUri}{separator}code={Uri.EscapeDataString(code)}&state={state}");
        });

        app.MapPost("api/auth/desktop/token", (TokenRequest body, StubStore store, StubSessions sessions) =>
            sessions.RedeemCode(body.Code, body.CodeVerifier, body.RedirectUri) is { } userId
                ? Results.Ok(Exchange(store, sessions, userId))
                : Results.BadRequest(new { error = "invalid_grant" }));

        app.MapPost("api/auth/desktop/refresh", (RefreshRequest body, StubStore store, StubSessions sessions) =>
            sessions.RedeemRefreshToken(body.RefreshToken) is { } userId
                ? Results.Ok(Exchange(store, sessions, userId))
                : Results.Unauthorized());

        app.MapPost("api/auth/desktop/logout", (RefreshRequest body, StubSessions sessions) =>
            sessions.RedeemRefreshToken(body.RefreshToken) is null ? Results.Unauthorized() : Results.NoContent());
    }

    private static TokenExchangeResponse Exchange(StubStore store, StubSessions sessions, string userId)
    {
        // The user object is always the one local account, whatever user id the code or refresh
        // token named.
        return new TokenExchangeResponse(
            StubAccount.Local(store),
            "Bearer",
            (int)StubSessions.AccessTokenLifetime.TotalSeconds,
            sessions.IssueAccessToken(userId),
            sessions.IssueRefreshToken(userId));
    }

    private sealed record TokenRequest(string? Code, string? CodeVerifier, string? RedirectUri);

    private sealed record RefreshRequest(string? RefreshToken);

    private sealed record TokenExchangeResponse(StubAccount User, string TokenType, int ExpiresIn, string AccessToken, string RefreshToken);
}
