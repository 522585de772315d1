/*
 * Holds the version header name, update-required error code and policy request path, plus a
 * classifier deciding which API request paths count as business calls.
 */
namespace Taldevan.Shared.BackendDesktop.Updates;

public static class DesktopUpdateContract
{
    public const string VersionHeader = "X-Daldalix-Desktop-Version";
    public const string RequiredError = "desktop_update_required";

    public const string PolicyPath = "api/desktop-releases/update-policy?channel=stable";

    public static bool IsBusinessPath(string path, string method = "GET")
    {
        // The query string and trailing slashes are stripped first, so "/api/orders/?x=1" is
        // checked as "/api/orders".
        path = path.Split('?', 2)[0].TrimEnd('/');
        if (method == "GET" && path.Equals("/api/users/me", StringComparison.OrdinalIgnoreCase)) return false;
        return IsWithin(path, "/api")
            && !IsWithin(path, "/api/auth")
            && !IsWithin(path, "/api/desktop-releases")
            && !IsWithin(path, "/api/observability")
            && !IsWithin(path, "/api/health")
            && !IsWithin(path, "/api/webhooks");
    }

    /// <summary>
    /// Matches the prefix itself or a child segment, so "/apiary" is not under "/api".
    /// </summary>
    static bool IsWithin(string path, string prefix) =>
        path.Equals(prefix, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
}
