/*
 * Turns a UI heartbeat snapshot into one diagnostics batch of metric events. CreateSnapshot always
 * emits the four pulse counters and adds the latency and outstanding-age metrics only when the
 * snapshot has values for them, so a batch holds four to six events. CreateMetric builds each
 * event on a fresh property dictionary from CreateCommonProperties, which stamps service, version,
 * release channel, OS, runtime identifier and both architectures. All events in a batch share the
 * caller's timestamp but get their own event id.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal static class DesktopUiHeartbeatTelemetryFactory
{
    /// <summary>
    /// Written into each batch's SchemaVersion, next to a fresh version-7 GUID used as the batch
    /// id.
    /// </summary>
    private const int SchemaVersion = 2;

    internal static DesktopDiagnosticsBatchRequest CreateSnapshot(
        DateTimeOffset occurredAt,
        DesktopUiHeartbeatSnapshot snapshot)
    {
        // Fails before any events or ids are created.
        ArgumentNullException.ThrowIfNull(snapshot);
        var metrics = new List<DesktopDiagnosticEventRequest>
        {
            CreateMetric(occurredAt, "ui.pulse_scheduled_count", snapshot.ScheduledPulseCount, "count"),
            CreateMetric(occurredAt, "ui.pulse_acknowledged_count", snapshot.AcknowledgedPulseCount, "count"),
            CreateMetric(occurredAt, "ui.pending_pulse_count", snapshot.PendingPulseCount, "count"),
            CreateMetric(occurredAt, "ui.dispatch_failure_count", snapshot.DispatchFailureCount, "count"),
        };
        // A null latency leaves this metric out of the batch rather than sending zero; the
        // outstanding-age block below follows the same rule.
        if (snapshot.LastAcknowledgementLatencyMilliseconds is { } acknowledgementLatency)
        {
            metrics.Add(CreateMetric(
                occurredAt,
                "ui.last_acknowledgement_latency_ms",
                acknowledgementLatency,
                "milliseconds"));
        }
        if (snapshot.OutstandingPulseAgeMilliseconds is { } outstandingPulseAge)
        {
            metrics.Add(CreateMetric(
                occurredAt,
                "ui.outstanding_pulse_age_ms",
                outstandingPulseAge,
                "milliseconds"));
        }
        return new DesktopDiagnosticsBatchRequest
        {
            SchemaVersion = SchemaVersion,
            BatchId = Guid.CreateVersion7(),
            Events = metrics,
        };
    }

    private static DesktopDiagnosticEventRequest CreateMetric(
        DateTimeOffset occurredAt,
        string metricName,
        long metricValue,
        string unit)
    {
        // Each metric gets its own dictionary, so events never share a mutable property bag; the
        // common fields, including the environment variable read, are recomputed on every call.
        var properties = CreateCommonProperties();
        AddString(properties, "subsystem", "ui");
        AddString(properties, "metric_name", metricName);
        // Negative values are clamped: -3 is sent as 0, while 7 stays 7.
        AddNumber(properties, "metric_value", Math.Max(0L, metricValue));
        AddString(properties, "unit", unit);
        return new()
        {
            EventId = Guid.CreateVersion7(),
            Name = "desktop.health.snapshot",
            OccurredAt = occurredAt,
            Properties = properties,
        };
    }

    private static Dictionary<string, JsonElement> CreateCommonProperties()
    {
        // With no entry assembly, the version comes from this library's own assembly instead of
        // the host's.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(DesktopUiHeartbeatTelemetryFactory).Assembly;
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        AddString(properties, "service", "daldalix-desktop");
        AddString(
            properties,
            "version",
            NormalizeToken(assembly.GetName().Version?.ToString(), fallback: "unknown"));
        AddString(properties, "release_channel", ResolveReleaseChannel());
        AddString(properties, "os", ResolveOperatingSystem());
        // The runtime identifier is sent as-is, without the token check applied to the version.
        AddString(properties, "rid", RuntimeInformation.RuntimeIdentifier);
        AddString(
            properties,
            "process_arch",
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
        AddString(
            properties,
            "host_arch",
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
        return properties;
    }

    private static void AddString(
        IDictionary<string, JsonElement> properties,
        string name,
        string value)
    {
        // Indexer assignment rather than Add: a repeated name replaces the earlier value instead
        // of throwing.
        properties[name] = JsonSerializer.SerializeToElement(value);
    }

    private static void AddNumber(
        IDictionary<string, JsonElement> properties,
        string name,
        long value)
    {
        properties[name] = JsonSerializer.SerializeToElement(value);
    }

    private static string ResolveOperatingSystem()
    {
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsMacOS()) return "macos";
        if (OperatingSystem.IsLinux()) return "linux";
        return "unknown";
    }

    private static string ResolveReleaseChannel()
    {
        // Matching ignores case, and anything else, including an unset variable, reports stable:
        // "Preview" gives "preview", "beta" gives "stable".
        var value = Environment.GetEnvironmentVariable("DALDALIX_DESKTOP_RELEASE_CHANNEL");
        if (string.Equals(value, "preview", StringComparison.OrdinalIgnoreCase)) return "preview";
        if (string.Equals(value, "dev", StringComparison.OrdinalIgnoreCase)) return "dev";
        return "stable";
    }

    private static string NormalizeToken(string? value, string fallback)
    {
        // Null, blank or over-128-character values give the fallback, as does any character
        // outside ASCII letters, digits and . _ : + -; "1.2.3+abc" is kept, "1.2 beta" is not.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128) return fallback;
        foreach (var character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character)
                && character is not ('.' or '_' or ':' or '+' or '-'))
            {
                return fallback;
            }
        }
        return value;
    }
}
