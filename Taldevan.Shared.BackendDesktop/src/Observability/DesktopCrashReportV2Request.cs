/*
 * Holds a desktop crash report as an immutable, init-only request body for System.Text.Json, with
 * its stack frames as nested frame records.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Observability;

/// <summary>
/// Deserialization throws a JsonException when the JSON holds any property not declared here, so
/// unknown fields are rejected rather than dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DesktopCrashReportV2Request
{
    /// <summary>
    /// Absent value-type members keep their defaults: 0 here, Guid.Empty for the ids, false for the
    /// flags.
    /// </summary>
    public int SchemaVersion { get; init; }
    public Guid CrashId { get; init; }
    public Guid EventId { get; init; }
    public DateTimeOffset OccurredAt { get; init; }
    /// <summary>
    /// Absent string members read as empty strings, not null; only ActiveScreen may be null.
    /// </summary>
    public string Version { get; init; } = string.Empty;
    public string ReleaseChannel { get; init; } = string.Empty;
    public string OperatingSystem { get; init; } = string.Empty;
    public string OsBuild { get; init; } = string.Empty;
    public string Rid { get; init; } = string.Empty;
    public string ProcessArchitecture { get; init; } = string.Empty;
    public string HostArchitecture { get; init; } = string.Empty;
    public Guid RunId { get; init; }
    public string InstallationId { get; init; } = string.Empty;
    public string CrashKind { get; init; } = string.Empty;
    public bool Fatal { get; init; }
    public string ExceptionType { get; init; } = string.Empty;
    public string Milestone { get; init; } = string.Empty;
    public string? ActiveScreen { get; init; }
    public bool DisplaySessionActive { get; init; }
    public string ErrorFingerprint { get; init; } = string.Empty;
    public string Delivery { get; init; } = string.Empty;
    public bool HasNativeDump { get; init; }
    /// <summary>
    /// An absent Frames property yields an empty list, never null.
    /// </summary>
    public IReadOnlyList<DesktopCrashStackFrameRequest> Frames { get; init; } =
        Array.Empty<DesktopCrashStackFrameRequest>();
}
