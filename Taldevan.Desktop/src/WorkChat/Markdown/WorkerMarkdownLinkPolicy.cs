/*
 * Treats a string as openable only when it parses as an absolute http or https URI with a
 * non-blank host; relative paths, file URIs and other schemes give false and a null uri.
 */
using System;

namespace Taldevan.Desktop.Features.WorkChat.Markdown;

internal static class WorkerMarkdownLinkPolicy
{
    internal static bool TryGetOpenableUri(string value, out Uri? uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var candidate) &&
            !string.IsNullOrWhiteSpace(candidate.Host) &&
            (candidate.Scheme == Uri.UriSchemeHttp ||
                candidate.Scheme == Uri.UriSchemeHttps))
        {
            uri = candidate;
            return true;
        }

        uri = null;
        return false;
    }
}
