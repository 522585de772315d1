using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Taldevan.Desktop;

// Keep product-identity invariants in one small, trimmable-safe place.
//
// For metadata invariants such as internal channel overrides, use one of
// these helpers instead of sprinkling Environment.GetEnvironmentVariable,
// AssemblyMetadataAttribute lookup, or string comparisons across the desktop
// codebase. If a new managed resource needs migration, add one pair of
// current/legacy path values plus one small helper here.
internal static class DaldalixDesktopProduct {
    public const string ProductName = "daldalix-desktop";
    public const string BrandName = "Daldalix";
    public const string DisplayName = "Daldalix Desktop";
    public const string LegacyCodeName = "Taldevan";
    public const string LegacyDesktopName = "Taldevan Desktop";
    public const string UpdateUrlEnvironmentVariable = "DALDALIX_DESKTOP_UPDATE_URL";
    public const string UpdateUrlMetadataKey = "DaldalixDesktopUpdateUrl";
    public const string UpdateBaseUrlEnvironmentVariable = "DALDALIX_DESKTOP_UPDATE_BASE_URL";
    public const string UpdateBaseUrlMetadataKey = "DaldalixDesktopUpdateBaseUrl";
    public const string LegacyUpdateUrlEnvironmentVariable = "TALDEVAN_UPDATE_URL";
    public const string LegacyUpdateUrlMetadataKey = "TaldevanUpdateUrl";
    public const string BackendUrlEnvironmentVariable = "DALDALIX_DESKTOP_BACKEND_URL";
    public const string BackendUrlMetadataKey = "DaldalixDesktopBackendUrl";
    public const string FrontendUrlEnvironmentVariable = "DALDALIX_DESKTOP_FRONTEND_URL";
    public const string FrontendUrlMetadataKey = "DaldalixDesktopFrontendUrl";
    public const string MarketplaceUiEnabledMetadataKey = "DaldalixDesktopMarketplaceUiEnabled";
    public const string DebugToolsEnvironmentVariable = "DALDALIX_DESKTOP_DEBUG_TOOLS";
    public const string KeychainAccount = "daldalix-desktop-auth";
    public const string KeychainService = "daldalix-desktop Auth Session";
    public const string LegacyKeychainAccount = "taldevan-desktop-auth";
    public const string LegacyKeychainService = "Taldevan Desktop Auth Session";

    public const string TelemetrySpoolKeychainAccount = "daldalix-desktop-telemetry-spool-key";
    public const string TelemetrySpoolKeychainService = "daldalix-desktop Telemetry Spool Encryption";
    public const string MarketplaceAssetKeychainAccount = "daldalix-desktop-marketplace-asset-key";
    public const string MarketplaceAssetKeychainService = "daldalix-desktop Marketplace Asset Encryption";

    /// <summary>
    /// Ordinal key match; returns null when no attribute has that key, and the first match wins if
    /// a key repeats.
    /// </summary>
    public static string? ResolveAssemblyMetadata(string key) {
        return typeof(DaldalixDesktopProduct)
            .Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value;
    }

    public static bool IsMarketplaceUiEnabled()
        => IsStrictlyEnabled(ResolveAssemblyMetadata(MarketplaceUiEnabledMetadataKey));

    // product.json is internal release data, not a user setting. An
    // unexpected spelling must fail closed so a broken generator change
    // cannot expose an unfinished switch control.
    internal static bool IsStrictlyEnabled(string? value)
        => string.Equals(value, bool.TrueString.ToLowerInvariant(), StringComparison.Ordinal);

    /// <summary>
    /// For example ("WebView2") gives LocalApplicationData\daldalix-desktop\WebView2.
    /// </summary>
    public static string ResolveLocalAppDataPath(params string[] relativeSegments) =>
        CombineWithLocalAppDataRoot(ProductName, relativeSegments);

    public static string ResolveLegacyLocalAppDataPath(params string[] relativeSegments) =>
        CombineWithLocalAppDataRoot(LegacyCodeName, relativeSegments);

    /// <summary>
    /// Prefers the legacy path only when the current one is missing and the legacy one exists, so
    /// existing users keep their data until it moves.
    /// </summary>
    public static string ResolveExistingFileOrDefault(string currentPath, string legacyPath) {
        return !File.Exists(currentPath) && File.Exists(legacyPath) ? legacyPath : currentPath;
    }

    public static string ResolveExistingDirectoryOrDefault(string currentPath, string legacyPath) {
        return !Directory.Exists(currentPath) && Directory.Exists(legacyPath) ? legacyPath : currentPath;
    }

    // Only the exact spelling "true" turns the debug tools on, so anything else fails closed.
    public static bool AreDebugToolsEnabled() {
        return IsStrictlyEnabled(Environment.GetEnvironmentVariable(DebugToolsEnvironmentVariable));
    }

    private static string CombineWithLocalAppDataRoot(
        string appDataDirectoryName,
        string[] relativeSegments
    ) {
        string localApplicationData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData
        );
        // Some environments report no local app-data folder; the app directory is used so the path
        // stays absolute and usable.
        if (string.IsNullOrWhiteSpace(localApplicationData)) {
            localApplicationData = AppContext.BaseDirectory;
        }

        // Root and product folder take slots 0 and 1; the caller's segments follow, so zero
        // segments returns the product folder itself.
        string[] segments = new string[relativeSegments.Length + 2];
        segments[0] = localApplicationData;
        segments[1] = appDataDirectoryName;
        Array.Copy(relativeSegments, 0, segments, 2, relativeSegments.Length);
        return Path.Combine(segments);
    }
}
