using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Decides whether a crash report may leave the machine: every field must be on the contract's
/// lists, ids must be real, and every frame must belong to the product's own assemblies.
/// </summary>
internal static class DesktopCrashReportPolicy
{
    private const int MaximumTextLength = 256;

    internal static bool IsAllowed(DesktopCrashReportV2Request request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return request.SchemaVersion == DesktopCrashReportFactory.SchemaVersion
            && request.CrashId != Guid.Empty
            && request.EventId != Guid.Empty
            && request.RunId != Guid.Empty
            && request.OccurredAt != default
            && DesktopProductAnalyticsContract.IsValidUuid(request.InstallationId)
            && IsShortText(request.Version)
            && IsShortText(request.OsBuild)
            && IsShortText(request.Rid)
            && IsShortText(request.ExceptionType)
            && IsShortText(request.ErrorFingerprint)
            && DesktopProductAnalyticsContract.IsAllowedReleaseChannel(request.ReleaseChannel)
            && DesktopProductAnalyticsContract.IsAllowedOperatingSystem(request.OperatingSystem)
            && DesktopProductAnalyticsContract.IsAllowedArchitecture(request.ProcessArchitecture)
            && DesktopProductAnalyticsContract.IsAllowedArchitecture(request.HostArchitecture)
            && DesktopProductAnalyticsContract.IsAllowedCrashKind(request.CrashKind)
            && DesktopProductAnalyticsContract.IsAllowedCrashMilestone(request.Milestone)
            && DesktopProductAnalyticsContract.IsAllowedCrashDelivery(request.Delivery)
            && (request.ActiveScreen is null || DesktopProductAnalyticsContract.IsAllowedScreenName(request.ActiveScreen))
            && request.Frames.Count <= DiagnosticStackSanitizer.MaximumFrames
            && request.Frames.All(frame => frame is not null
                && DesktopProductAnalyticsContract.IsDaldalixAssembly(frame.Assembly)
                && IsShortText(frame.Type)
                && IsShortText(frame.Method));
    }

    private static bool IsShortText(string? value)
        => value is not null && value.Length <= MaximumTextLength;
}
