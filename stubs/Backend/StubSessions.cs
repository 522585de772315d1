// Stand-in backend: the sign-in codes and tokens it issued to the one local account. Tokens are
// kept in the data folder (sessions.json), so a session outlives a restart of the stand-in.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Taldevan.Stubs.Backend;

public sealed class StubSessions
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    private const string FileName = "sessions.json";
    private readonly ConcurrentDictionary<string, LoginCode> _codes = new(StringComparer.Ordinal);
    private readonly StubStore _store;

    public StubSessions(StubStore store)
    {
        _store = store;
    }

    public string IssueAccessToken(string userId)
    {
        var token = NewToken();
        _store.Update(FileName, () => new SessionFile(), file =>
        {
            foreach (var expired in file.AccessTokens.Where(entry => entry.Value.ExpiresAt <= DateTimeOffset.UtcNow).ToList())
            {
                file.AccessTokens.Remove(expired.Key);
            }

            return file.AccessTokens[token] = new Grant(userId, DateTimeOffset.UtcNow + AccessTokenLifetime);
        });
        return token;
    }

    public void Revoke(string accessToken) => _store.Update(FileName, () => new SessionFile(), file => file.AccessTokens.Remove(accessToken));

    public string IssueRefreshToken(string userId)
    {
        var token = NewToken();
        _store.Update(FileName, () => new SessionFile(), file => file.RefreshTokens[token] = new Grant(userId, DateTimeOffset.MaxValue));
        return token;
    }

    /// <summary>Takes back a refresh token this stand-in issued and gives its user; null for any other.</summary>
    public string? RedeemRefreshToken(string? refreshToken)
        => refreshToken is null
            ? null
            : _store.Update(FileName, () => new SessionFile(), file => file.RefreshTokens.Remove(refreshToken, out var grant) ? grant.UserId : null);

    /// <summary>A one-time code for the sign-in redirect, bound to the PKCE challenge and the redirect address.</summary>
    public string IssueCode(string userId, string codeChallenge, string redirectUri)
    {
        var code = NewToken();
        _codes[code] = new LoginCode(userId, codeChallenge, redirectUri, DateTimeOffset.UtcNow.AddMinutes(5));
        return code;
    }

    /// <summary>The user of a code when its verifier hashes (S256) to the challenge and the redirect address matches; else null.</summary>
    public string? RedeemCode(string? code, string? codeVerifier, string? redirectUri)
    {
        if (code is null || codeVerifier is null || !_codes.TryRemove(code, out var login) || login.ExpiresAt < DateTimeOffset.UtcNow)
        {
            return null;
        }

        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return challenge == login.CodeChallenge && redirectUri == login.RedirectUri ? login.UserId : null;
    }

    /// <summary>The user of the request's bearer token, or null when it carries none this stand-in issued.</summary>
    public string? UserOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        const string prefix = "Bearer ";
        if (!header.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var token = header[prefix.Length..].Trim();
        var file = _store.Read(FileName, () => new SessionFile());
        return file.AccessTokens.TryGetValue(token, out var grant) && grant.ExpiresAt > DateTimeOffset.UtcNow ? grant.UserId : null;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    public sealed record Grant(string UserId, DateTimeOffset ExpiresAt);

    private sealed record LoginCode(string UserId, string CodeChallenge, string RedirectUri, DateTimeOffset ExpiresAt);

    public sealed class SessionFile
    {
        public Dictionary<string, Grant> AccessTokens { get; set; } = new(StringComparer.Ordinal);

        public Dictionary<string, Grant> RefreshTokens { get; set; } = new(StringComparer.Ordinal);
    }
}
