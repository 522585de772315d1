using System.Runtime.InteropServices;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Turns a journaled crash into the crash report the backend accepts. Values that are not on the
/// contract's lists become "unknown" rather than passing free text through.
/// </summary>
internal static class DesktopCrashReportFactory
{
    internal const int SchemaVersion = 2;

    internal static DesktopCrashReportV2Request Create(DiagnosticJournalEntry entry, string delivery)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var identity = DesktopTelemetryIdentityContext.Current;
        var eventId = Guid.TryParse(entry.EventId, out var parsedEventId) ? parsedEventId : Guid.CreateVersion7();
        return new DesktopCrashReportV2Request
        {
            SchemaVersion = SchemaVersion,
            // The crash id follows the journal's event id, so every delivery of one crash carries
            // the same id.
            CrashId = eventId,
            EventId = eventId,
            OccurredAt = entry.Timestamp,
            Version = entry.Version ?? "unknown",
            ReleaseChannel = DesktopTelemetryEventFactory.ResolveReleaseChannel(),
            OperatingSystem = Allowed(entry.Os, DesktopProductAnalyticsContract.IsAllowedOperatingSystem),
            OsBuild = Environment.OSVersion.Version.ToString(),
            Rid = RuntimeInformation.RuntimeIdentifier,
            ProcessArchitecture = Allowed(entry.ProcessArchitecture, DesktopProductAnalyticsContract.IsAllowedArchitecture),
            HostArchitecture = Allowed(entry.HostArchitecture, DesktopProductAnalyticsContract.IsAllowedArchitecture),
            RunId = Guid.TryParse(entry.RunId, out var runId) ? runId : identity.RunId,
            InstallationId = identity.InstallationId,
            CrashKind = ResolveCrashKind(entry),
            Fatal = entry.IsFatal,
            ExceptionType = entry.ExceptionType ?? string.Empty,
            Milestone = Allowed(entry.Stage, DesktopProductAnalyticsContract.IsAllowedCrashMilestone),
            ActiveScreen = entry.ActiveScreen is { } screen && DesktopProductAnalyticsContract.IsAllowedScreenName(screen)
                ? screen
                : null,
            DisplaySessionActive = entry.DisplaySessionActive,
            ErrorFingerprint = entry.ErrorFingerprint ?? string.Empty,
            Delivery = delivery,
            HasNativeDump = false,
            Frames = entry.Frames?
                .Select(frame => new DesktopCrashStackFrameRequest
                {
                    Assembly = frame.Assembly,
                    Type = frame.Type,
                    Method = frame.Method
                })
                .ToArray() ?? []
        };
    }

    /// <summary>
    /// The journal source names the handler that caught the crash; an earlier run that ended
    /// without a clean exit is an unconfirmed abnormal exit.
    /// </summary>
    private static string ResolveCrashKind(DiagnosticJournalEntry entry)
    {
        if (string.Equals(entry.Kind, "previous_abnormal_exit", StringComparison.Ordinal))
        {
            return "unconfirmed_abnormal_exit";
        }

        return entry.Source switch
        {
            "task_scheduler" => "managed_task_unobserved",
            { } source when DesktopProductAnalyticsContract.IsAllowedCrashKind(source) => source,
            _ => "unknown_crash"
        };
    }

    private static string Allowed(string? value, Func<string, bool> isAllowed)
        => value is not null && isAllowed(value) ? value : "unknown";
}
