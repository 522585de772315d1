// Stand-in backend: the tokens it issued to the one local account.
using System.Collections.Concurrent;

namespace Taldevan.Stubs.Backend;

public sealed class StubSessions
{
    private readonly ConcurrentDictionary<string, string> _accessTokens = new(StringComparer.Ordinal);

    public string IssueAccessToken(string userId)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        _accessTokens[token] = userId;
        return token;
    }

    public void Revoke(string accessToken) => _accessTokens.TryRemove(accessToken, out _);

    /// <summary>The user of the request's bearer token, or null when it carries none this stand-in issued.</summary>
    public string? UserOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        const string prefix = "Bearer ";
        return header.StartsWith(prefix, StringComparison.Ordinal)
            && _accessTokens.TryGetValue(header[prefix.Length..].Trim(), out var userId)
            ? userId
            : null;
    }
}
