/*
 * Describes the update policy for a release channel and answers whether a running version falls
 * below its minimum.
 */
namespace Taldevan.Shared.BackendDesktop.Updates;

/// <summary>
/// RequiresUpdate returns false when no minimum is set or the current version fails to parse, so a
/// malformed local version cannot force an update.
/// </summary>
public sealed record DesktopUpdatePolicy(
    string Channel,
    string? MinimumSupportedVersion,
    string? Message,
    long Revision,
    DateTimeOffset? UpdatedAt,
    string? DownloadPageUrl
)
{
    /// <summary>Reports whether the running version is below the active minimum.</summary>
    public bool RequiresUpdate(string currentVersion) =>
        MinimumSupportedVersion is not null
        && SemanticVersionComparer.IsValid(currentVersion)
        && SemanticVersionComparer.Compare(currentVersion, MinimumSupportedVersion) < 0;

    /// <summary>Validates only local response invariants.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid =>
        Channel == "stable"
        && Revision >= 0
        && (MinimumSupportedVersion is null || SemanticVersionComparer.IsValid(MinimumSupportedVersion));
}
