/*
 * Immutable record joining update settings, the resolved feed, and check, download and policy
 * state into one value.
 */
namespace Taldevan.Desktop.Features.Updates.Models;

/// <summary>
/// Parameters after DownloadSizeBytes have defaults, so callers may omit them; TransferState then
/// is Idle and IsUpdateRequired and IsRestricted are false.
/// </summary>
public sealed record DaldalixUpdateStatusSnapshot(
    UpdateSettingsState Settings,
    DaldalixUpdateFeedResolution Feed,
    bool IsChecking,
    bool IsUpdateReady,
    DateTimeOffset? LastCheckedAt,
    string Message,
    DaldalixUpdateStatusLevel Level,
    string? AvailableVersion,
    long? DownloadSizeBytes,
    string CurrentVersion = "",
    string? MinimumSupportedVersion = null,
    bool IsUpdateRequired = false,
    DateTimeOffset? LastPolicyCheckedAt = null,
    string? PolicyError = null,
    string? RequiredReason = null,
    DaldalixUpdateTransferState TransferState = DaldalixUpdateTransferState.Idle,
    bool IsRestricted = false);
