/*
 * Turns one agent health snapshot into a schema-version-2 diagnostics batch in which each metric
 * is its own event. Every event carries the metric name, a numeric value, the agent kind and a
 * shared set of environment properties. Booleans become 1 or 0. Status and exit categories are
 * folded into the metric name with value 1. Optional process counters are dropped when they are
 * null, negative or not finite. Process and RPC metrics appear only when the snapshot includes
 * runtime data.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>Builds one additive v2 diagnostic batch from metadata-only internal health state.</summary>
internal static class AgentHealthTelemetryEventFactory
{
    internal static DesktopDiagnosticsBatchRequest Create(AgentHealthSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var agentKind = WorkerAgentProviderIds.Normalize(snapshot.ProviderId);
        // The capacity covers the worst case: 7 agent metrics plus 8 runtime metrics is 15 events.
        var events = new List<DesktopDiagnosticEventRequest>(16);

        AddBooleanMetric(events, snapshot.Timestamp, agentKind, "agent.connected", snapshot.IsConnected);
        AddBooleanMetric(events, snapshot.Timestamp, agentKind, "agent.available", snapshot.IsAvailable);
        AddBooleanMetric(events, snapshot.Timestamp, agentKind, "agent.working", snapshot.IsWorking);
        AddBooleanMetric(events, snapshot.Timestamp, agentKind, "agent.pending_approval", snapshot.HasPendingApproval);
        AddBooleanMetric(events, snapshot.Timestamp, agentKind, "agent.active_turn", snapshot.HasActiveTurn);
        AddBooleanMetric(events, snapshot.Timestamp, agentKind, "agent.has_last_error", snapshot.HasLastError);
        // One event names the current status, for example Ready gives "agent.status.ready" with
        // value 1. Any enum value not listed in ToToken is reported as "unknown".
        AddMetric(events, snapshot.Timestamp, agentKind, "agent.status." + ToToken(snapshot.StatusCategory), 1d);

        if (snapshot.Runtime is { } runtime)
        {
            var child = runtime.ChildProcess;
            AddBooleanMetric(events, snapshot.Timestamp, agentKind, "process.running", child.IsRunning);
            AddOptionalMetric(events, snapshot.Timestamp, agentKind, "process.cpu_utilization_percent", child.CpuUtilizationPercent);
            AddOptionalMetric(events, snapshot.Timestamp, agentKind, "process.working_set_bytes", child.WorkingSetBytes);
            AddOptionalMetric(events, snapshot.Timestamp, agentKind, "process.thread_count", child.ThreadCount);
            AddOptionalMetric(events, snapshot.Timestamp, agentKind, "process.handle_count", child.HandleCount);
            AddOptionalMetric(events, snapshot.Timestamp, agentKind, "process.age_ms", child.AgeMilliseconds);
            // A negative pending count is clamped and reported as 0 instead of being dropped.
            AddMetric(events, snapshot.Timestamp, agentKind, "rpc.pending_request_count", Math.Max(0, runtime.PendingRpcRequestCount));
            // The exit category goes into the name and the raw exit code into an extra property.
            // That property is added only when the code is non-null.
            AddMetric(events, snapshot.Timestamp, agentKind, "process.exit." + ToToken(child.ExitCategory), 1d, child.ExitCode);
        }

        return new DesktopDiagnosticsBatchRequest
        {
            SchemaVersion = 2,
            BatchId = Guid.CreateVersion7(),
            Events = events,
        };
    }

    private static void AddBooleanMetric(
        List<DesktopDiagnosticEventRequest> events,
        DateTimeOffset occurredAt,
        string agentKind,
        string metricName,
        bool value) =>
        AddMetric(events, occurredAt, agentKind, metricName, value ? 1d : 0d);

    private static void AddOptionalMetric(
        List<DesktopDiagnosticEventRequest> events,
        DateTimeOffset occurredAt,
        string agentKind,
        string metricName,
        double? value)
    {
        // A value of 0 is kept, while NaN, infinity and negative values emit no event at all, for
        // example a CPU reading of -1.
        if (value is { } finite && double.IsFinite(finite) && finite >= 0d)
            AddMetric(events, occurredAt, agentKind, metricName, finite);
    }

    private static void AddOptionalMetric(
        List<DesktopDiagnosticEventRequest> events,
        DateTimeOffset occurredAt,
        string agentKind,
        string metricName,
        long? value)
    {
        // Integer readings need no finiteness check, so only null and negative values are skipped.
        if (value is { } count && count >= 0) AddMetric(events, occurredAt, agentKind, metricName, count);
    }

    private static void AddOptionalMetric(
        List<DesktopDiagnosticEventRequest> events,
        DateTimeOffset occurredAt,
        string agentKind,
        string metricName,
        int? value)
    {
        if (value is { } count && count >= 0) AddMetric(events, occurredAt, agentKind, metricName, count);
    }

    private static void AddMetric(
        List<DesktopDiagnosticEventRequest> events,
        DateTimeOffset occurredAt,
        string agentKind,
        string metricName,
        double value,
        int? exitCode = null)
    {
        // Each event gets its own freshly built dictionary, so events never share one properties
        // instance.
        var properties = CreateCommonProperties();
        properties["agent_kind"] = JsonSerializer.SerializeToElement(agentKind);
        properties["metric_name"] = JsonSerializer.SerializeToElement(metricName);
        properties["metric_value"] = JsonSerializer.SerializeToElement(value);
        if (exitCode is { } code) properties["exit_code"] = JsonSerializer.SerializeToElement(code);

        events.Add(new DesktopDiagnosticEventRequest
        {
            EventId = Guid.CreateVersion7(),
            Name = "desktop.agent.health",
            OccurredAt = occurredAt,
            Properties = properties,
        });
    }

    private static Dictionary<string, JsonElement> CreateCommonProperties()
    {
        // Falls back to this type's assembly when there is no entry assembly.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AgentHealthTelemetryEventFactory).Assembly;
        return new(StringComparer.Ordinal)
        {
            ["service"] = JsonSerializer.SerializeToElement("daldalix-desktop"),
            ["version"] = JsonSerializer.SerializeToElement(NormalizeToken(assembly.GetName().Version?.ToString(), "unknown")),
            ["release_channel"] = JsonSerializer.SerializeToElement(ResolveReleaseChannel()),
            ["os"] = JsonSerializer.SerializeToElement(ResolveOperatingSystem()),
            ["rid"] = JsonSerializer.SerializeToElement(RuntimeInformation.RuntimeIdentifier),
            ["process_arch"] = JsonSerializer.SerializeToElement(RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()),
            ["host_arch"] = JsonSerializer.SerializeToElement(RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()),
        };
    }

    private static string ToToken(AgentHealthStatusCategory category) => category switch
    {
        AgentHealthStatusCategory.Stopped => "stopped",
        AgentHealthStatusCategory.Starting => "starting",
        AgentHealthStatusCategory.Ready => "ready",
        AgentHealthStatusCategory.Working => "working",
        AgentHealthStatusCategory.Unavailable => "unavailable",
        AgentHealthStatusCategory.Error => "error",
        _ => "unknown",
    };

    private static string ToToken(AgentProcessExitCategory category) => category switch
    {
        AgentProcessExitCategory.NotStarted => "not_started",
        AgentProcessExitCategory.Running => "running",
        AgentProcessExitCategory.CleanExit => "clean",
        AgentProcessExitCategory.NonZeroExit => "nonzero",
        AgentProcessExitCategory.Stopped => "stopped",
        AgentProcessExitCategory.LaunchFailed => "launch_failed",
        _ => "unknown",
    };

    private static string ResolveOperatingSystem()
    {
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsMacOS()) return "macos";
        if (OperatingSystem.IsLinux()) return "linux";
        return "unknown";
    }

    private static string ResolveReleaseChannel()
    {
        // The variable is compared case-insensitively. Unset or any other value reports "stable",
        // so only "preview" and "dev" are distinguished.
        var value = Environment.GetEnvironmentVariable("DALDALIX_DESKTOP_RELEASE_CHANNEL");
        if (string.Equals(value, "preview", StringComparison.OrdinalIgnoreCase)) return "preview";
        if (string.Equals(value, "dev", StringComparison.OrdinalIgnoreCase)) return "dev";
        return "stable";
    }

    private static string NormalizeToken(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128) return fallback;
        foreach (var ch in value)
        {
            if (!(char.IsAsciiLetterOrDigit(ch) || ch is '.' or '_' or ':' or '+' or '-')) return fallback;
        }
        return value;
    }
}
