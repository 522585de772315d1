namespace Taldevan.Desktop.Features.Auth.Services;

/// <summary>
/// Where the backend and the web frontend live. FrontendBaseUri is null when none is configured.
/// </summary>
public sealed record TaldevanAuthOptions(Uri BackendBaseUri, Uri? FrontendBaseUri)
{
    /// <summary>
    /// Each address comes from its environment variable, else from the assembly metadata written at
    /// release. A missing backend address is a configuration error.
    /// </summary>
    public static TaldevanAuthOptions LoadFromEnvironment()
    {
        var backendUrl = ResolveConfiguredValue(
            DaldalixDesktopProduct.BackendUrlEnvironmentVariable,
            DaldalixDesktopProduct.BackendUrlMetadataKey);
        if (!Uri.TryCreate(backendUrl, UriKind.Absolute, out var backendUri))
        {
            throw new InvalidOperationException(
                $"Backend URL is not configured: set {DaldalixDesktopProduct.BackendUrlEnvironmentVariable}.");
        }

        var frontendUrl = ResolveConfiguredValue(
            DaldalixDesktopProduct.FrontendUrlEnvironmentVariable,
            DaldalixDesktopProduct.FrontendUrlMetadataKey);
        var frontendUri = Uri.TryCreate(frontendUrl, UriKind.Absolute, out var parsedFrontendUri)
            ? NormalizeBackendBaseUri(parsedFrontendUri)
            : null;
        return new TaldevanAuthOptions(NormalizeBackendBaseUri(backendUri), frontendUri);
    }

    /// <summary>
    /// Keeps only scheme and authority, so relative routes such as "api/..." resolve from the host
    /// root.
    /// </summary>
    public static Uri NormalizeBackendBaseUri(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        return uri.AbsolutePath == "/" && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment)
            ? uri
            : new Uri($"{uri.Scheme}://{uri.Authority}/");
    }

    private static string? ResolveConfiguredValue(string environmentVariable, string metadataKey)
    {
        var value = Environment.GetEnvironmentVariable(environmentVariable);
        return string.IsNullOrWhiteSpace(value)
            ? DaldalixDesktopProduct.ResolveAssemblyMetadata(metadataKey)
            : value;
    }
}
