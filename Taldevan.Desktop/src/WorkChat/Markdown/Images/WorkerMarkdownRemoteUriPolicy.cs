/*
 * Checks a remote image URI against a fixed series of rules. It returns either a normalized HTTPS
 * URI or a user-facing rejection reason. The URI must be absolute, at most 4096 characters, HTTPS,
 * free of user info, on port 443 and named by a DNS host. The host is then lowercased to ASCII and
 * checked as a fully qualified name before the URI is rebuilt.
 */
using System.Globalization;

namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal static class WorkerMarkdownRemoteUriPolicy
{
    private const int MaximumUriLength = 4096;

    public static bool TryValidate(Uri uri, out Uri normalized, out string rejectionReason)
    {
        // On failure normalized stays null despite its non-nullable type, so callers may read it
        // only when the result is true.
        normalized = null!;
        rejectionReason = string.Empty;
        if (uri is not { IsAbsoluteUri: true })
        {
            rejectionReason = "外部画像のURLが不正です。";
            return false;
        }

        if (uri.OriginalString.Length > MaximumUriLength)
        {
            rejectionReason = "外部画像のURLが長すぎます。";
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            rejectionReason = "外部画像はHTTPS URLだけ表示できます。";
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            rejectionReason = "資格情報を含む外部画像URLは表示できません。";
            return false;
        }

        // An https URI with no explicit port reports 443, so only an explicit other port fails
        // here.
        if (uri.Port != 443)
        {
            rejectionReason = "外部画像は標準の443番ポートだけ使用できます。";
            return false;
        }

        // IPv4 and IPv6 literal hosts fail here.
        if (uri.HostNameType != UriHostNameType.Dns)
        {
            rejectionReason = "外部画像はFQDNで指定してください。";
            return false;
        }

        string asciiHost;
        try
        {
            // For example, Example.COM. is trimmed to Example.COM, converted by IdnMapping and
            // lowercased to example.com. IdnMapping throws ArgumentException for names it cannot
            // convert.
            asciiHost = (new IdnMapping().GetAscii(uri.DnsSafeHost.TrimEnd('.'))).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            rejectionReason = "外部画像のホスト名が不正です。";
            return false;
        }

        if (!IsFqdn(asciiHost))
        {
            rejectionReason = "外部画像はFQDNで指定してください。";
            return false;
        }

        try
        {
            // Rebuilding keeps the path and query, drops any fragment and substitutes the ASCII
            // host.
            var builder = new UriBuilder(uri)
            {
                Scheme = Uri.UriSchemeHttps,
                Host = asciiHost,
                Port = 443,
                Fragment = string.Empty
            };
            normalized = builder.Uri;
            return true;
        }
        catch (UriFormatException)
        {
            rejectionReason = "外部画像のURLが不正です。";
            return false;
        }
    }

    private static bool IsFqdn(string host)
    {
        // The whole host needs 1 to 253 characters and a dot. Each label needs 1 to 63 ASCII
        // letters, digits or hyphens, and must start and end with a letter or digit, so a..b and
        // -a.com both fail.
        if (host.Length is > 253 or 0 || !host.Contains('.', StringComparison.Ordinal))
        {
            return false;
        }

        var labels = host.Split('.');
        return labels.Length >= 2 &&
               labels.All(label =>
                   label.Length is > 0 and <= 63 &&
                   char.IsAsciiLetterOrDigit(label[0]) &&
                   char.IsAsciiLetterOrDigit(label[^1]) &&
                   label.All(character => char.IsAsciiLetterOrDigit(character)
                       || character == '-'));
    }
}
