/*
 * Declares allowlists of accepted string values for two telemetry events, HTTP health and audio
 * health, and the JSON request shapes for diagnostics and analytics event batches. Each contract
 * class checks single values against its sets, and its IsAllowedPropertyValue picks a check by
 * property name. The request records accept only the JSON members they declare and fall back to
 * empty collections when a list or map is absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Observability;

/// <summary>
/// Each set uses an ordinal comparer, so matching is exact and case-sensitive.
/// </summary>
public static class DesktopHttpHealthContract
{
    public const string EventName = "desktop.http.health";

    private static readonly HashSet<string> EndpointGroups = new(StringComparer.Ordinal)
    {
        "auth_config",
        "auth_token",
        "auth_refresh",
        "auth_user",
        "characters",
        "character_assets",
        "character_memory",
        "motions",
        "motion_sets",
        "voice_catalog",
        "voice_upload",
        "voice_jobs",
        "voice_tts",
        "voice_stt",
        "llm_chat",
        "emotion_analysis"
    };

    /// <summary>
    /// Methods must be lowercase: "post" passes, "POST" does not.
    /// </summary>
    private static readonly HashSet<string> Methods = new(StringComparer.Ordinal)
    {
        "get",
        "post",
        "put",
        "patch",
        "delete",
        "head",
        "options"
    };

    /// <summary>
    /// Besides the five digit classes, the literal "none" is an accepted value.
    /// </summary>
    private static readonly HashSet<string> StatusClasses = new(StringComparer.Ordinal)
    {
        "1xx",
        "2xx",
        "3xx",
        "4xx",
        "5xx",
        "none"
    };

    private static readonly HashSet<string> Results = new(StringComparer.Ordinal)
    {
        "success",
        "http_error",
        "network_error",
        "timeout",
        "canceled",
        "in_flight"
    };

    public static bool IsAllowedEndpointGroup(string value)
    {
        // A null value returns false rather than reaching the set lookup.
        return value is not null && EndpointGroups.Contains(value);
    }

    public static bool IsAllowedMethod(string value)
    {
        return value is not null && Methods.Contains(value);
    }

    public static bool IsAllowedStatusClass(string value)
    {
        return value is not null && StatusClasses.Contains(value);
    }

    public static bool IsAllowedResult(string value)
    {
        return value is not null && Results.Contains(value);
    }

    /// <summary>
    /// Only four property names are constrained, and any other name returns true whatever its
    /// value. For example, ("method", "PATCH") is false because of case, ("status_class", "none")
    /// is true, and ("route", "x") is true because the name is unlisted.
    /// </summary>
    public static bool IsAllowedPropertyValue(string propertyName, string value)
    {
        return propertyName switch
        {
            "endpoint_group" => IsAllowedEndpointGroup(value),
            "method" => IsAllowedMethod(value),
            "status_class" => IsAllowedStatusClass(value),
            "result" => IsAllowedResult(value),
            _ => true
        };
    }
}

/// <summary>
/// Follows the same pattern as the HTTP contract, constraining the audio_mode and metric_name
/// properties of the audio health event.
/// </summary>
public static class DesktopAudioHealthContract
{
    public const string EventName = "desktop.audio.health";

    private static readonly HashSet<string> AudioModes = new(StringComparer.Ordinal)
    {
        "initialization",
        "capture",
        "vad",
        "tts_playback"
    };

    /// <summary>
    /// Metric names are matched whole, prefix included, so "capture.sample_count" passes but
    /// "sample_count" does not.
    /// </summary>
    private static readonly HashSet<string> MetricNames = new(StringComparer.Ordinal)
    {
        "audio.initialization_failure_count",
        "capture.callback_count",
        "capture.sample_count",
        "capture.dropped_sample_count",
        "capture.max_callback_gap_ms",
        "capture.max_queue_depth_samples",
        "vad.processed_sample_count",
        "vad.segment_count",
        "vad.failure_count",
        "tts.playback_started_count",
        "tts.playback_completed_count",
        "tts.playback_failed_count",
        "tts.playback_canceled_count",
        "tts.playback_duration_ms_total",
        "tts.playback_duration_ms_max"
    };

    public static bool IsAllowedAudioMode(string value)
    {
        return value is not null && AudioModes.Contains(value);
    }

    public static bool IsAllowedMetricName(string value)
    {
        return value is not null && MetricNames.Contains(value);
    }

    public static bool IsAllowedPropertyValue(string propertyName, string value)
    {
        // Unlisted property names pass whatever their value.
        return propertyName switch
        {
            "audio_mode" => IsAllowedAudioMode(value),
            "metric_name" => IsAllowedMetricName(value),
            _ => true
        };
    }
}

/// <summary>
/// With Disallow, System.Text.Json throws a JsonException on deserialization when the payload
/// carries a property that maps to no member here, instead of silently dropping it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DesktopDiagnosticsBatchRequest
{
    public int SchemaVersion { get; init; }
    public Guid BatchId { get; init; }
    /// <summary>
    /// When the payload omits events, the list is empty rather than null.
    /// </summary>
    public IReadOnlyList<DesktopDiagnosticEventRequest> Events { get; init; } = Array.Empty<DesktopDiagnosticEventRequest>();
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DesktopDiagnosticEventRequest
{
    public Guid EventId { get; init; }
    public string Name { get; init; } = string.Empty;
    public DateTimeOffset OccurredAt { get; init; }
    /// <summary>
    /// Values stay raw JsonElement, so each one keeps its JSON kind and any check has to read it as
    /// a string itself.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> Properties { get; init; } = new Dictionary<string, JsonElement>();
}

/// <summary>
/// Same shape as the diagnostics batch but a distinct type, so the two batch kinds cannot be passed
/// for each other.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DesktopAnalyticsEventsRequest
{
    public int SchemaVersion { get; init; }
    public Guid BatchId { get; init; }
    public IReadOnlyList<DesktopAnalyticsEventRequest> Events { get; init; } = Array.Empty<DesktopAnalyticsEventRequest>();
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DesktopAnalyticsEventRequest
{
    public Guid EventId { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// An absent timestamp leaves the default DateTimeOffset value rather than failing.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; }
    public IReadOnlyDictionary<string, JsonElement> Properties { get; init; } = new Dictionary<string, JsonElement>();
}
