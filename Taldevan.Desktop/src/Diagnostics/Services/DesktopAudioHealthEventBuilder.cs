/*
 * Turns a drained audio health snapshot into a diagnostics batch holding one
 * "desktop.audio.health" event per metric whose value is positive. Each event carries an
 * audio_mode group, a metric_name, a metric_value and a shared set of application and platform
 * properties, all stored as JsonElement values. Every mode and metric name is checked against the
 * shared contract's allowlist as its event is added. A name outside the allowlist throws out of
 * Create, so no partial batch is returned.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal static class DesktopAudioHealthEventBuilder
{
    private const int SchemaVersion = 2;

    internal static DesktopDiagnosticsBatchRequest Create(
        DateTimeOffset occurredAt,
        DesktopAudioHealthSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Snapshots that report no data are refused outright instead of producing a batch.
        if (!snapshot.HasData)
        {
            throw new ArgumentException(
                "At least one audio health measurement is required.",
                nameof(snapshot));
        }

        // The capacity of 15 matches the number of Add calls below. Metrics whose value is zero or
        // less are skipped, so the list can end up shorter.
        var events = new List<DesktopDiagnosticEventRequest>(15);
        Add(events, occurredAt, "initialization",
            "audio.initialization_failure_count", snapshot.InitializationFailureCount);
        Add(events, occurredAt, "capture",
            "capture.callback_count", snapshot.CaptureCallbackCount);
        Add(events, occurredAt, "capture",
            "capture.sample_count", snapshot.CaptureSampleCount);
        Add(events, occurredAt, "capture",
            "capture.dropped_sample_count", snapshot.CaptureDroppedSampleCount);
        Add(events, occurredAt, "capture",
            "capture.max_callback_gap_ms", snapshot.CaptureMaxCallbackGapMilliseconds);
        Add(events, occurredAt, "capture",
            "capture.max_queue_depth_samples", snapshot.CaptureMaxQueueDepthSamples);
        Add(events, occurredAt, "vad",
            "vad.processed_sample_count", snapshot.VadProcessedSampleCount);
        Add(events, occurredAt, "vad",
            "vad.segment_count", snapshot.VadSegmentCount);
        Add(events, occurredAt, "vad",
            "vad.failure_count", snapshot.VadFailureCount);
        Add(events, occurredAt, "tts_playback",
            "tts.playback_started_count", snapshot.TtsPlaybackStartedCount);
        Add(events, occurredAt, "tts_playback",
            "tts.playback_completed_count", snapshot.TtsPlaybackCompletedCount);
        Add(events, occurredAt, "tts_playback",
            "tts.playback_failed_count", snapshot.TtsPlaybackFailedCount);
        Add(events, occurredAt, "tts_playback",
            "tts.playback_canceled_count", snapshot.TtsPlaybackCanceledCount);
        Add(events, occurredAt, "tts_playback",
            "tts.playback_duration_ms_total", snapshot.TtsPlaybackTotalDurationMilliseconds);
        Add(events, occurredAt, "tts_playback",
            "tts.playback_duration_ms_max", snapshot.TtsPlaybackMaxDurationMilliseconds);

        // The batch id and each event id come from Guid.CreateVersion7, which embeds the creation
        // time so ids sort roughly by when they were made.
        return new DesktopDiagnosticsBatchRequest
        {
            SchemaVersion = SchemaVersion,
            BatchId = Guid.CreateVersion7(),
            Events = events
        };
    }

    private static void Add(
        ICollection<DesktopDiagnosticEventRequest> events,
        DateTimeOffset occurredAt,
        string audioMode,
        string metricName,
        long value)
    {
        // The skip happens before the allowlist check, so a name is validated only when its metric
        // has a value to report.
        if (value <= 0)
        {
            return;
        }

        if (!DesktopAudioHealthContract.IsAllowedAudioMode(audioMode) ||
            !DesktopAudioHealthContract.IsAllowedMetricName(metricName))
        {
            throw new ArgumentException(
                "Audio health dimensions must use the shared allowlist.");
        }

        // A fresh dictionary is built for every event. Each event therefore owns its properties
        // and re-reads the environment variable and entry assembly.
        var properties = CreateCommonProperties();
        AddString(properties, "audio_mode", audioMode);
        AddString(properties, "metric_name", metricName);
        AddNumber(properties, "metric_value", value);
        events.Add(new DesktopDiagnosticEventRequest
        {
            EventId = Guid.CreateVersion7(),
            Name = "desktop.audio.health",
            OccurredAt = occurredAt,
            Properties = properties
        });
    }

    private static Dictionary<string, JsonElement> CreateCommonProperties()
    {
        // GetEntryAssembly can return null; in that case this class's own assembly supplies the
        // version.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(DesktopAudioHealthEventBuilder).Assembly;
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        AddString(properties, "service", "daldalix-desktop");
        AddString(properties, "version", NormalizeToken(
            assembly.GetName().Version?.ToString() ?? "unknown",
            "unknown"));
        AddString(properties, "release_channel", ResolveReleaseChannel());
        AddString(properties, "os", ResolveOperatingSystem());
        AddString(properties, "rid", RuntimeInformation.RuntimeIdentifier);
        // Architecture enum names are lowercased, so X64 becomes "x64" and Arm64 becomes "arm64".
        AddString(properties, "process_arch",
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
        AddString(properties, "host_arch",
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
        return properties;
    }

    private static void AddString(
        IDictionary<string, JsonElement> properties,
        string name,
        string value)
    {
        // SerializeToElement turns the .NET string into a JSON string element; AddNumber does the
        // same for a JSON number.
        properties[name] = JsonSerializer.SerializeToElement(value);
    }

    private static void AddNumber(
        IDictionary<string, JsonElement> properties,
        string name,
        long value)
    {
        properties[name] = JsonSerializer.SerializeToElement(value);
    }

    /// <summary>
    /// The checks run in order and the first match wins; any other platform reports "unknown".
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
        if (OperatingSystem.IsLinux())
        {
            return "linux";
        }
        return "unknown";
    }

    /// <summary>
    /// The comparison ignores case, so "Preview" yields "preview". An unset, empty or unrecognised
    /// value yields "stable".
    /// </summary>
    private static string ResolveReleaseChannel()
    {
        var value = Environment.GetEnvironmentVariable("DALDALIX_DESKTOP_RELEASE_CHANNEL");
        if (string.Equals(value, "preview", StringComparison.OrdinalIgnoreCase))
        {
            return "preview";
        }
        if (string.Equals(value, "dev", StringComparison.OrdinalIgnoreCase))
        {
            return "dev";
        }
        return "stable";
    }

    /// <summary>
    /// Applies the same length and character rules as
    /// DesktopApplicationVersionResolver.IsSafeVersion, but returns the fallback instead of false.
    /// </summary>
    private static string NormalizeToken(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
        {
            return fallback;
        }

        foreach (var character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character) &&
                character is not '.' and not '_' and not ':' and not '+' and not '-')
            {
                return fallback;
            }
        }

        return value;
    }
}
