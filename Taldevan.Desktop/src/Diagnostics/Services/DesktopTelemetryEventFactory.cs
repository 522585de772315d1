/*
 * Builds the telemetry request batches the desktop app sends: single-event analytics batches for
 * screen and character lifecycle actions, and diagnostics batches for process and runtime health,
 * aggregated HTTP health and crash journal entries. Every event starts from a shared property
 * dictionary (app version, release channel, OS, architectures, and run, session and installation
 * ids). Event-specific fields are then added through the typed Add helpers, which serialize each
 * value to a JsonElement and overwrite any earlier key. Analytics events go through
 * CreateAnalyticsBatch with a callback, and health metrics go through CreateHealthMetric and then
 * CreateHealthEvent. Batch and event ids are fresh version-7 GUIDs, except crash events, which
 * reuse the journal's id when it parses. The class keeps no state of its own; it reads the
 * environment, runtime information and the identity context on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Creates bounded desktop-owned analytics, diagnostic, and health event batches.
/// </summary>
internal static class DesktopTelemetryEventFactory
{
    /// <summary>
    /// Stamped into every analytics and diagnostics batch built here, so changing it changes the
    /// schema version of all outgoing batches at once.
    /// </summary>
    private const int SchemaVersion = 2;
    /// <summary>
    /// Upper bound on the aggregates CreateHttpHealthSnapshot turns into events; aggregates past
    /// this index are dropped without error, so 150 inputs yield 100 events.
    /// </summary>
    private const int MaximumHttpHealthAggregateCount = 100;

    /// <summary>
    /// The duration fields describe how long the previous screen was shown, not the new one, and
    /// they are left out entirely when no duration is passed.
    /// </summary>
    internal static DesktopAnalyticsEventsRequest CreateScreenViewed(
        string screenName,
        string previousScreen,
        string navigationSource,
        string authoringMode,
        Guid? wizardFlowId,
        Guid? editSessionId,
        TimeSpan? previousScreenDuration)
    {
        return CreateAnalyticsBatch(
            "screen.viewed",
            DateTimeOffset.UtcNow,
            properties =>
            {
                // A new version-7 GUID per call, so each view gets its own identifier even when
                // the same screen is shown twice in a row.
                AddString(properties, "screen_view_id", Guid.CreateVersion7().ToString("D"));
                AddString(properties, "screen_name", screenName);
                // A blank or whitespace previous screen or authoring mode is left out rather than
                // sent as an empty string; screen_name and navigation_source are always written,
                // and a null there becomes a JSON null.
                if (!string.IsNullOrWhiteSpace(previousScreen))
                {
                    AddString(properties, "previous_screen", previousScreen);
                }

                AddString(properties, "navigation_source", navigationSource);
                if (!string.IsNullOrWhiteSpace(authoringMode))
                {
                    AddString(properties, "authoring_mode", authoringMode);
                }

                if (wizardFlowId.HasValue)
                {
                    AddString(properties, "wizard_flow_id", wizardFlowId.Value.ToString("D"));
                }

                if (editSessionId.HasValue)
                {
                    AddString(properties, "edit_session_id", editSessionId.Value.ToString("D"));
                }

                if (previousScreenDuration.HasValue)
                {
                    // Clamped at zero so a negative span never reaches the payload; the bucket
                    // below clamps the same way, so the two fields agree.
                    AddNumber(properties, "duration_ms", Math.Max(0, previousScreenDuration.Value.TotalMilliseconds));
                    AddString(properties, "duration_bucket", ResolveInteractionDurationBucket(previousScreenDuration.Value));
                }
            });
    }

    /// <summary>
    /// The wizard_flow_id written here is the same key the later creation events in this class
    /// carry, so the events of one flow can be joined on it.
    /// </summary>
    internal static DesktopAnalyticsEventsRequest CreateCharacterCreationStarted(
        Guid wizardFlowId,
        string creationRoute,
        bool isFirstCharacter)
    {
        return CreateAnalyticsBatch(
            "character.creation.started",
            DateTimeOffset.UtcNow,
            properties =>
            {
                AddString(properties, "wizard_flow_id", wizardFlowId.ToString("D"));
                AddString(properties, "creation_route", creationRoute);
                AddBoolean(properties, "is_first_character", isFirstCharacter);
            });
    }

    internal static DesktopAnalyticsEventsRequest CreateCharacterCreationGenerationCompleted(
        Guid wizardFlowId,
        string creationRoute,
        string result,
        TimeSpan duration)
    {
        // Both the raw duration and its bucket are sent; a 7.5 s generation gives duration_ms 7500
        // and duration_bucket "5s_30s".
        return CreateAnalyticsBatch(
            "character.creation.generation.completed",
            DateTimeOffset.UtcNow,
            properties =>
            {
                AddString(properties, "wizard_flow_id", wizardFlowId.ToString("D"));
                AddString(properties, "creation_route", creationRoute);
                AddString(properties, "result", result);
                AddNumber(properties, "duration_ms", Math.Max(0, duration.TotalMilliseconds));
                AddString(properties, "duration_bucket", ResolveInteractionDurationBucket(duration));
            });
    }

    internal static DesktopAnalyticsEventsRequest CreateCharacterCreationSaveCompleted(
        Guid wizardFlowId,
        string creationRoute,
        string result)
    {
        return CreateAnalyticsBatch(
            "character.creation.save.completed",
            DateTimeOffset.UtcNow,
            properties =>
            {
                AddString(properties, "wizard_flow_id", wizardFlowId.ToString("D"));
                AddString(properties, "creation_route", creationRoute);
                AddString(properties, "result", result);
            });
    }

    internal static DesktopAnalyticsEventsRequest CreateCharacterCreationCanceled(
        Guid wizardFlowId,
        string creationRoute,
        string lastScreen,
        string reason)
    {
        return CreateAnalyticsBatch(
            "character.creation.canceled",
            DateTimeOffset.UtcNow,
            properties =>
            {
                AddString(properties, "wizard_flow_id", wizardFlowId.ToString("D"));
                AddString(properties, "creation_route", creationRoute);
                AddString(properties, "last_screen", lastScreen);
                AddString(properties, "reason", reason);
            });
    }

    internal static DesktopAnalyticsEventsRequest CreateCharacterCreationExitSelected(
        Guid wizardFlowId,
        string destination)
    {
        return CreateAnalyticsBatch(
            "character.creation.exit.selected",
            DateTimeOffset.UtcNow,
            properties =>
            {
                AddString(properties, "wizard_flow_id", wizardFlowId.ToString("D"));
                AddString(properties, "destination", destination);
            });
    }

    internal static DesktopAnalyticsEventsRequest CreateCharacterCreationOfficialVrmCoach(
        Guid wizardFlowId,
        string action)
    {
        return CreateAnalyticsBatch(
            "character.creation.official_vrm_coach",
            DateTimeOffset.UtcNow,
            properties =>
            {
                AddString(properties, "wizard_flow_id", wizardFlowId.ToString("D"));
                AddString(properties, "action", action);
            });
    }

    /// <summary>
    /// Only the edit session id is event-specific; everything else comes from the common
    /// properties.
    /// </summary>
    internal static DesktopAnalyticsEventsRequest CreateCharacterEditStarted(Guid editSessionId)
    {
        return CreateAnalyticsBatch(
            "character.edit.started",
            DateTimeOffset.UtcNow,
            properties => AddString(properties, "edit_session_id", editSessionId.ToString("D")));
    }

    internal static DesktopAnalyticsEventsRequest CreateCharacterEditSaveCompleted(
        Guid editSessionId,
        string result)
    {
        return CreateAnalyticsBatch(
            "character.edit.save.completed",
            DateTimeOffset.UtcNow,
            properties =>
            {
                AddString(properties, "edit_session_id", editSessionId.ToString("D"));
                AddString(properties, "result", result);
            });
    }

    internal static DesktopAnalyticsEventsRequest CreateCharacterEditEnded(
        Guid editSessionId,
        string result,
        bool hadUnsavedChanges,
        TimeSpan duration)
    {
        // Duration handling matches generation completed: a 0.4 s edit gives duration_ms 400 and
        // bucket "lt_1s".
        return CreateAnalyticsBatch(
            "character.edit.ended",
            DateTimeOffset.UtcNow,
            properties =>
            {
                AddString(properties, "edit_session_id", editSessionId.ToString("D"));
                AddString(properties, "result", result);
                AddBoolean(properties, "had_unsaved_changes", hadUnsavedChanges);
                AddNumber(properties, "duration_ms", Math.Max(0, duration.TotalMilliseconds));
                AddString(properties, "duration_bucket", ResolveInteractionDurationBucket(duration));
            });
    }

    internal static DesktopAnalyticsEventsRequest CreateCharacterDeleteCompleted(string result)
    {
        return CreateAnalyticsBatch(
            "character.delete.completed",
            DateTimeOffset.UtcNow,
            properties => AddString(properties, "result", result));
    }

    /// <summary>
    /// Unlike most analytics events here, the timestamp comes from the caller rather than the
    /// current UTC time, and the display session id is used exactly as given.
    /// </summary>
    internal static DesktopAnalyticsEventsRequest CreateCharacterDisplayStarted(
        string displaySessionId,
        string startReason,
        DateTimeOffset occurredAt)
    {
        return CreateAnalyticsBatch(
            "character.display.started",
            occurredAt,
            properties =>
            {
                AddString(properties, "display_session_id", displaySessionId);
                AddString(properties, "start_reason", startReason);
            });
    }

    /// <summary>
    /// The caller supplies the bucket and whether the duration is known, so no bucketing happens
    /// here; only the milliseconds are clamped, through the long overload, so the value stays an
    /// integer JSON number.
    /// </summary>
    internal static DesktopAnalyticsEventsRequest CreateCharacterDisplayStopped(
        string displaySessionId,
        string stopReason,
        long durationMilliseconds,
        string durationBucket,
        bool durationKnown,
        DateTimeOffset occurredAt)
    {
        return CreateAnalyticsBatch(
            "character.display.stopped",
            occurredAt,
            properties =>
            {
                AddString(properties, "display_session_id", displaySessionId);
                AddString(properties, "stop_reason", stopReason);
                AddNumber(properties, "duration_ms", Math.Max(0, durationMilliseconds));
                AddString(properties, "duration_bucket", durationBucket);
                AddBoolean(properties, "duration_known", durationKnown);
            });
    }

    /// <summary>
    /// Expands one snapshot into one diagnostics event per metric, all sharing the snapshot
    /// timestamp. Eleven metrics are always emitted, and CPU utilization and Windows handle count
    /// are added only when the snapshot has them, giving 11 to 13 events.
    /// </summary>
    internal static DesktopDiagnosticsBatchRequest CreateProcessHealthSnapshot(
        DesktopProcessHealthSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var events = new List<DesktopDiagnosticEventRequest>();
        // CPU utilization is the only metric that carries a duration, the sampling interval it was
        // measured over; AddOptionalDuration drops that interval if it is missing, negative or not
        // finite.
        if (snapshot.CpuUtilizationPercent is { } cpuUtilizationPercent)
        {
            events.Add(CreateHealthMetric(
                snapshot.Timestamp,
                "process",
                "process.cpu_utilization_percent",
                cpuUtilizationPercent,
                "percent",
                snapshot.CpuSamplingIntervalMilliseconds));
        }

        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "process",
            "process.working_set_bytes",
            snapshot.WorkingSetBytes,
            "bytes"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "process",
            "process.private_memory_bytes",
            snapshot.PrivateMemoryBytes,
            "bytes"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "runtime",
            "runtime.gc_heap_size_bytes",
            snapshot.GcHeapSizeBytes,
            "bytes"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "runtime",
            "runtime.gc_fragmented_bytes",
            snapshot.GcFragmentedBytes,
            "bytes"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "runtime",
            "runtime.total_allocated_bytes",
            snapshot.TotalAllocatedBytes,
            "bytes"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "runtime",
            "runtime.gc_gen0_collection_count",
            snapshot.GcGen0CollectionCount,
            "count"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "runtime",
            "runtime.gc_gen1_collection_count",
            snapshot.GcGen1CollectionCount,
            "count"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "runtime",
            "runtime.gc_gen2_collection_count",
            snapshot.GcGen2CollectionCount,
            "count"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "runtime",
            "runtime.thread_pool_thread_count",
            snapshot.ThreadPoolThreadCount,
            "count"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "runtime",
            "runtime.thread_pool_pending_work_item_count",
            snapshot.ThreadPoolPendingWorkItemCount,
            "count"));
        events.Add(CreateHealthMetric(
            snapshot.Timestamp,
            "process",
            "process.thread_count",
            snapshot.ProcessThreadCount,
            "count"));
        // Left out when absent rather than sent as zero.
        if (snapshot.WindowsHandleCount is { } windowsHandleCount)
        {
            events.Add(CreateHealthMetric(
                snapshot.Timestamp,
                "process",
                "process.windows_handle_count",
                windowsHandleCount,
                "count"));
        }

        return new DesktopDiagnosticsBatchRequest
        {
            SchemaVersion = SchemaVersion,
            BatchId = Guid.CreateVersion7(),
            Events = events
        };
    }

    /// <summary>
    /// Throws ArgumentException if any of the first 100 aggregates has an endpoint group, method,
    /// status class or result the contract rejects; one bad aggregate fails the whole batch, not
    /// just its own event.
    /// </summary>
    internal static DesktopDiagnosticsBatchRequest CreateHttpHealthSnapshot(
        DateTimeOffset occurredAt,
        IReadOnlyList<DesktopHttpHealthAggregate> aggregates)
    {
        ArgumentNullException.ThrowIfNull(aggregates);

        // Capacity is capped at the same limit as the Take below, so a large input list does not
        // over-allocate.
        var events = new List<DesktopDiagnosticEventRequest>(Math.Min(aggregates.Count, MaximumHttpHealthAggregateCount));
        foreach (var aggregate in aggregates.Take(MaximumHttpHealthAggregateCount))
        {
            if (!DesktopHttpHealthContract.IsAllowedEndpointGroup(aggregate.EndpointGroup) ||
                !DesktopHttpHealthContract.IsAllowedMethod(aggregate.Method) ||
                !DesktopHttpHealthContract.IsAllowedStatusClass(aggregate.StatusClass) ||
                !DesktopHttpHealthContract.IsAllowedResult(aggregate.Result))
            {
                throw new ArgumentException("HTTP health aggregate contains an unapproved dimension.", nameof(aggregates));
            }

            var properties = CreateCommonProperties();
            AddString(properties, "endpoint_group", aggregate.EndpointGroup);
            AddString(properties, "method", aggregate.Method);
            AddString(properties, "status_class", aggregate.StatusClass);
            AddString(properties, "result", aggregate.Result);
            // Counts are clamped at zero, and latencies become 0 when negative, NaN or infinite,
            // so the payload never carries a negative or non-finite number.
            AddNumber(properties, "request_count", Math.Max(0, aggregate.RequestCount));
            AddNumber(properties, "latency_avg_ms", NormalizeNonNegativeFinite(aggregate.LatencyAverageMilliseconds));
            AddNumber(properties, "latency_max_ms", NormalizeNonNegativeFinite(aggregate.LatencyMaximumMilliseconds));
            AddNumber(properties, "network_error_count", Math.Max(0, aggregate.NetworkErrorCount));
            AddNumber(properties, "timeout_count", Math.Max(0, aggregate.TimeoutCount));
            AddNumber(properties, "in_flight", Math.Max(0, aggregate.InFlight));

            events.Add(new DesktopDiagnosticEventRequest
            {
                EventId = Guid.CreateVersion7(),
                Name = "desktop.http.health",
                OccurredAt = occurredAt,
                Properties = properties
            });
        }

        // Only an empty input list reaches this, because every aggregate that passes validation
        // adds an event and a failing one throws inside the loop.
        if (events.Count == 0)
        {
            throw new ArgumentException("At least one HTTP health aggregate is required.", nameof(aggregates));
        }

        return new DesktopDiagnosticsBatchRequest
        {
            SchemaVersion = SchemaVersion,
            BatchId = Guid.CreateVersion7(),
            Events = events
        };
    }

    /// <summary>
    /// Turns one crash journal entry into a diagnostics batch holding a single event, using the
    /// entry's own timestamp.
    /// </summary>
    internal static DesktopDiagnosticsBatchRequest CreateCrashReported(DiagnosticJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The entry's version replaces the resolved application version only when it passes
        // NormalizeToken; a null or malformed version falls back to the resolved one.
        var properties = CreateCommonProperties(entry.Version);
        AddString(properties, "subsystem", "application");
        // Missing or malformed values fall back to fixed tokens; an exception type containing a
        // space, for example, becomes "unknown_exception".
        AddString(properties, "severity", NormalizeToken(entry.Severity, "error"));
        AddString(properties, "crash_kind", NormalizeToken(entry.Kind, "unknown_crash"));
        AddString(properties, "exception_type", NormalizeToken(entry.ExceptionType, "unknown_exception"));
        // Both flags are written as false for every crash event built here.
        AddBoolean(properties, "has_native_dump", false);
        AddBoolean(properties, "is_recovery_mode", false);

        return new DesktopDiagnosticsBatchRequest
        {
            SchemaVersion = SchemaVersion,
            BatchId = Guid.CreateVersion7(),
            Events =
            [
                new DesktopDiagnosticEventRequest
                {
                    // Keeps the journal entry's identifier when it parses as a GUID, so the event
                    // matches its journal entry; a null or unparseable one gets a fresh version-7
                    // id.
                    EventId = Guid.TryParse(entry.EventId, out var eventId) ? eventId : Guid.CreateVersion7(),
                    Name = "desktop.crash.reported",
                    OccurredAt = entry.Timestamp,
                    Properties = properties
                }
            ]
        };
    }

    /// <summary>
    /// Shared by every analytics factory. Common properties are built first and the callback adds
    /// event fields afterwards, so an event field with the same key as a common one overwrites it.
    /// Each batch holds exactly one event, with fresh batch and event ids.
    /// </summary>
    private static DesktopAnalyticsEventsRequest CreateAnalyticsBatch(
        string name,
        DateTimeOffset occurredAt,
        Action<Dictionary<string, JsonElement>> addEventProperties)
    {
        var properties = CreateCommonProperties();
        addEventProperties(properties);
        return new DesktopAnalyticsEventsRequest
        {
            SchemaVersion = SchemaVersion,
            BatchId = Guid.CreateVersion7(),
            Events =
            [
                new DesktopAnalyticsEventRequest
                {
                    EventId = Guid.CreateVersion7(),
                    Name = name,
                    OccurredAt = occurredAt,
                    Properties = properties
                }
            ]
        };
    }

    /// <summary>
    /// The three overloads differ only in the metric value type, so metric_value is serialized as
    /// an integer or a floating-point JSON number; the overload chosen follows the argument's
    /// static type.
    /// </summary>
    private static DesktopDiagnosticEventRequest CreateHealthMetric(
        DateTimeOffset occurredAt,
        string subsystem,
        string metricName,
        long metricValue,
        string unit,
        double? durationMilliseconds = null)
    {
        var properties = CreateCommonProperties();
        AddString(properties, "subsystem", subsystem);
        AddString(properties, "metric_name", metricName);
        AddNumber(properties, "metric_value", metricValue);
        AddString(properties, "unit", unit);
        AddOptionalDuration(properties, durationMilliseconds);
        return CreateHealthEvent(occurredAt, properties);
    }

    private static DesktopDiagnosticEventRequest CreateHealthMetric(
        DateTimeOffset occurredAt,
        string subsystem,
        string metricName,
        int metricValue,
        string unit,
        double? durationMilliseconds = null)
    {
        var properties = CreateCommonProperties();
        AddString(properties, "subsystem", subsystem);
        AddString(properties, "metric_name", metricName);
        AddNumber(properties, "metric_value", metricValue);
        AddString(properties, "unit", unit);
        AddOptionalDuration(properties, durationMilliseconds);
        return CreateHealthEvent(occurredAt, properties);
    }

    private static DesktopDiagnosticEventRequest CreateHealthMetric(
        DateTimeOffset occurredAt,
        string subsystem,
        string metricName,
        double metricValue,
        string unit,
        double? durationMilliseconds = null)
    {
        var properties = CreateCommonProperties();
        AddString(properties, "subsystem", subsystem);
        AddString(properties, "metric_name", metricName);
        AddNumber(properties, "metric_value", metricValue);
        AddString(properties, "unit", unit);
        AddOptionalDuration(properties, durationMilliseconds);
        return CreateHealthEvent(occurredAt, properties);
    }

    /// <summary>
    /// All process and runtime metrics share this event name; metric_name in the properties is what
    /// tells them apart.
    /// </summary>
    private static DesktopDiagnosticEventRequest CreateHealthEvent(
        DateTimeOffset occurredAt,
        Dictionary<string, JsonElement> properties)
    {
        return new DesktopDiagnosticEventRequest
        {
            EventId = Guid.CreateVersion7(),
            Name = "desktop.health.snapshot",
            OccurredAt = occurredAt,
            Properties = properties
        };
    }

    /// <summary>
    /// Rebuilt on every call, so changes to the environment variable or the identity context show
    /// up in the next event. GetEntryAssembly returns null when a host calls in from unmanaged
    /// code, and this assembly's version is used in that case.
    /// </summary>
    private static Dictionary<string, JsonElement> CreateCommonProperties(string? versionOverride = null)
    {
        var entryAssembly = Assembly.GetEntryAssembly() ?? typeof(DesktopTelemetryEventFactory).Assembly;
        var identity = DesktopTelemetryIdentityContext.Current;
        // Keys are compared ordinally, so "Result" and "result" would be separate keys.
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        AddString(properties, "service", "daldalix-desktop");
        // The resolved version is computed even when an override is used, and it is not passed
        // through NormalizeToken itself.
        AddString(properties, "version", NormalizeToken(versionOverride, DesktopApplicationVersionResolver.Resolve(entryAssembly)));
        AddString(properties, "release_channel", ResolveReleaseChannel());
        AddString(properties, "os", ResolveOperatingSystem());
        AddString(properties, "rid", RuntimeInformation.RuntimeIdentifier);
        // Enum names are lowercased, so X64 becomes "x64" and Arm64 becomes "arm64".
        AddString(properties, "process_arch", RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
        AddString(properties, "host_arch", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
        AddString(properties, "run_id", identity.RunId.ToString("D"));
        AddString(properties, "session_id", identity.SessionId.ToString("D"));
        AddString(properties, "installation_id", identity.InstallationId);
        return properties;
    }

    /// <summary>
    /// Thresholds are exclusive upper bounds: exactly 5 s falls in "5s_30s", 119.9 s in "30s_2m",
    /// and 600 s or more in "gte_10m". Negative spans are clamped to zero and land in "lt_1s".
    /// </summary>
    private static string ResolveInteractionDurationBucket(TimeSpan duration)
    {
        var durationSeconds = Math.Max(0d, duration.TotalSeconds);
        return durationSeconds switch
        {
            < 1d => "lt_1s",
            < 5d => "1s_5s",
            < 30d => "5s_30s",
            < 120d => "30s_2m",
            < 600d => "2m_10m",
            _ => "gte_10m"
        };
    }

    private static void AddOptionalDuration(
        IDictionary<string, JsonElement> properties,
        double? durationMilliseconds)
    {
        // An absent, negative, NaN or infinite interval leaves duration_ms unset instead of
        // writing 0.
        if (durationMilliseconds is { } value && double.IsFinite(value) && value >= 0)
        {
            AddNumber(properties, "duration_ms", value);
        }
    }

    /// <summary>
    /// Maps NaN, infinities and negatives to 0, so -3.2 becomes 0 and 12.5 stays 12.5.
    /// </summary>
    private static double NormalizeNonNegativeFinite(double value)
    {
        return double.IsFinite(value) && value >= 0 ? value : 0;
    }

    /// <summary>
    /// Uses indexer assignment, so writing a key twice keeps the last value; a null string
    /// serializes to a JSON null rather than being skipped.
    /// </summary>
    private static void AddString(IDictionary<string, JsonElement> properties, string name, string value)
    {
        properties[name] = JsonSerializer.SerializeToElement(value);
    }

    private static void AddNumber(IDictionary<string, JsonElement> properties, string name, long value)
    {
        properties[name] = JsonSerializer.SerializeToElement(value);
    }

    private static void AddNumber(IDictionary<string, JsonElement> properties, string name, int value)
    {
        properties[name] = JsonSerializer.SerializeToElement(value);
    }

    private static void AddNumber(IDictionary<string, JsonElement> properties, string name, double value)
    {
        properties[name] = JsonSerializer.SerializeToElement(value);
    }

    private static void AddBoolean(IDictionary<string, JsonElement> properties, string name, bool value)
    {
        properties[name] = JsonSerializer.SerializeToElement(value);
    }

    /// <summary>
    /// Checked in order, and any platform other than these three reports "unknown".
    /// </summary>
    private static string ResolveOperatingSystem()
    {
        if (OperatingSystem.IsWindows())
        {
            return "windows";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "macos";
        }

        return OperatingSystem.IsLinux() ? "linux" : "unknown";
    }

    /// <summary>
    /// Reads the release channel environment variable on each call. Matching is case-insensitive,
    /// so "PREVIEW" gives "preview", and any other value, including an unset variable, gives
    /// "stable".
    /// </summary>
    internal static string ResolveReleaseChannel()
    {
        var environmentValue = Environment.GetEnvironmentVariable("DALDALIX_DESKTOP_RELEASE_CHANNEL");
        if (string.Equals(environmentValue, "preview", StringComparison.OrdinalIgnoreCase))
        {
            return "preview";
        }

        return string.Equals(environmentValue, "dev", StringComparison.OrdinalIgnoreCase)
            ? "dev"
            : "stable";
    }

    /// <summary>
    /// Accepts 1 to 128 characters of ASCII letters, digits and . _ : + -, with exactly 128 still
    /// allowed. Any other input returns the fallback whole, never a trimmed or partly cleaned
    /// value, so "1.4.0+build.7" passes while "1.4.0 beta" returns the fallback.
    /// </summary>
    private static string NormalizeToken(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
        {
            return fallback;
        }

        foreach (var character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character) &&
                character is not ('.' or '_' or ':' or '+' or '-'))
            {
                return fallback;
            }
        }

        return value;
    }
}
