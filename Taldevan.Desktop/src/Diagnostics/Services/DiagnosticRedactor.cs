/*
 * Masks bearer tokens, JWT-shaped tokens, secret query or form assignments, e-mail addresses, URL
 * query strings and the user's home folder, in that order, then cuts the result. Null passes
 * through as null.
 */
using System.Text.RegularExpressions;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Removes personal or secret text from diagnostic strings before they are written: tokens, e-mail
/// addresses, query strings and the user's home folder. The result is cut to maxLength.
/// </summary>
internal static partial class DiagnosticRedactor
{
    internal static string? Redact(string? value, int maxLength)
    {
        if (value is null)
        {
            return null;
        }

        var redacted = BearerPattern().Replace(value, "Bearer [redacted]");
        redacted = JwtPattern().Replace(redacted, "[redacted-token]");
        // $1 keeps the key, so "password=abc" becomes "password=[redacted]".
        redacted = SecretAssignmentPattern().Replace(redacted, "$1=[redacted]");
        redacted = EmailPattern().Replace(redacted, "[redacted-email]");
        // Keeps scheme, host and path, and drops the query up to any '#'.
        redacted = UrlQueryPattern().Replace(redacted, "$1?[redacted]");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A home path of one character, such as "/", is skipped, since replacing it would rewrite
        // every separator.
        if (!string.IsNullOrWhiteSpace(home) && home.Length > 1)
        {
            redacted = redacted.Replace(home, "~", StringComparison.OrdinalIgnoreCase);
        }

        // A maxLength of zero or less means no cut.
        return maxLength > 0 && redacted.Length > maxLength ? redacted[..maxLength] : redacted;
    }

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase)]
    private static partial Regex BearerPattern();

    [GeneratedRegex(@"eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+")]
    private static partial Regex JwtPattern();

    [GeneratedRegex(@"\b(access_token|refresh_token|id_token|token|code|password|secret|api_key|apikey)=[^&\s""']+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretAssignmentPattern();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"(https?://[^\s?#""']+)\?[^\s#""']*", RegexOptions.IgnoreCase)]
    private static partial Regex UrlQueryPattern();
}
