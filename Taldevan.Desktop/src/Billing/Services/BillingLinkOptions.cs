/*
 * Builds the frontend base address for billing links: an environment value wins, then the auth
 * options' frontend address, then its backend address. Environment values are cut down to scheme
 * and authority with a trailing slash, so PricingUri resolves against the site root.
 */
using System;
using Taldevan.Desktop.Features.Auth.Services;

namespace Taldevan.Desktop.Features.Billing.Services;

public sealed record BillingLinkOptions(Uri FrontendBaseUri)
{
    public Uri PricingUri => new(FrontendBaseUri, "pricing");

    public static BillingLinkOptions LoadFromEnvironment()
    {
        var configuredFrontendUrl = ResolveEnvironmentValue(
            "DALDALIX_DESKTOP_FRONTEND_URL",
            "TALDEVAN_FRONTEND_URL");
        var authOptions = TaldevanAuthOptions.LoadFromEnvironment();
        var defaultFrontendUrl = authOptions.FrontendBaseUri ?? authOptions.BackendBaseUri;
        return new BillingLinkOptions(NormalizeBaseUri(configuredFrontendUrl, defaultFrontendUrl));
    }

    private static string? ResolveEnvironmentValue(string name, string legacyName)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // The second name is read only when the first is unset or whitespace.
        return string.IsNullOrWhiteSpace(value) ? Environment.GetEnvironmentVariable(legacyName) : value;
    }

    private static Uri NormalizeBaseUri(string? value, Uri fallbackUri)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallbackUri;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("Invalid frontend URL: " + value);
        }
        if (uri.AbsolutePath != "/")
        {
               return new Uri(uri.Scheme + "://" + uri.Authority + "/");
        }
        return uri;
    }
}
