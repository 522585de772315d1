/*
 * Checks incoming desktop telemetry batches, diagnostics and product analytics alike, against
 * fixed allow-lists of event names, property names, value types and string shapes. Both public
 * entry points map their own item type into one shared record and hand it to a single generic
 * checker. That checker stops at the first violation and reports it as a failure code through an
 * out parameter. Each event schema is the common property set merged with event-specific
 * properties. Analytics batches additionally get per-value dimension checks and cross-property
 * consistency rules.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal static class DesktopTelemetryPayloadPolicy
{
    /// <summary>
    /// A batch is accepted only when its declared schema version equals this value exactly; any
    /// other version, older or newer, is rejected.
    /// </summary>
    internal const int CurrentSchemaVersion = 2;
    /// <summary>
    /// A batch must hold between 1 and 100 events inclusive; 0 or 101 events both fail with
    /// InvalidEventCount.
    /// </summary>
    private const int MaximumEvents = 100;
    /// <summary>
    /// Caps the property count per event, including common properties. For example, screen.viewed
    /// allows 10 common plus 9 event-specific names, so 19 at most, under this cap.
    /// </summary>
    private const int MaximumProperties = 24;
    /// <summary>
    /// Upper bound on string property length used by IsSafeToken; a 129-character value is rejected
    /// even if every character is allowed.
    /// </summary>
    private const int MaximumStringLength = 128;
    /// <summary>
    /// Schema-level value types; each is matched against a JsonElement's JSON kind in MatchesKind.
    /// </summary>
    private enum ValueKind { String, Number, Boolean }
    /// <summary>
    /// Common shape that both request item types are projected into, so one validation loop serves
    /// both batch kinds.
    /// </summary>
    private sealed record EventInput(Guid EventId, string Name, DateTimeOffset OccurredAt, IReadOnlyDictionary<string, JsonElement> Properties);
    /// <summary>
    /// RequiredProperties is empty for diagnostic schemas, so every declared property there is
    /// optional; analytics schemas list the keys that must be present.
    /// </summary>
    private sealed record EventSchema(IReadOnlyDictionary<string, ValueKind> Properties, IReadOnlySet<string> RequiredProperties);
    /// <summary>
    /// Properties every event may carry on top of its own schema; CreateSchema copies these into
    /// each schema, so they are never required by this table alone.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ValueKind> CommonProperties =
        new Dictionary<string, ValueKind>(StringComparer.Ordinal) { ["service"] = ValueKind.String, ["version"] = ValueKind.String, ["release_channel"] = ValueKind.String,
            ["os"] = ValueKind.String, ["rid"] = ValueKind.String, ["process_arch"] = ValueKind.String, ["host_arch"] = ValueKind.String,
            ["run_id"] = ValueKind.String, ["session_id"] = ValueKind.String, ["installation_id"] = ValueKind.String };
    /// <summary>
    /// Diagnostic schemas are built with CreateSchema, so they require no property; validation of
    /// these events checks only names, types and string shape.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, EventSchema> DiagnosticEventSchemas = new Dictionary<string, EventSchema>(StringComparer.Ordinal)
    {
        ["desktop.health.snapshot"] = CreateSchema(("subsystem", ValueKind.String), ("metric_name", ValueKind.String),
            ("metric_value", ValueKind.Number), ("unit", ValueKind.String), ("duration_ms", ValueKind.Number)),
        [DesktopHttpHealthContract.EventName] = CreateSchema(("endpoint_group", ValueKind.String), ("method", ValueKind.String),
            ("status_class", ValueKind.String), ("result", ValueKind.String), ("request_count", ValueKind.Number),
            ("latency_avg_ms", ValueKind.Number), ("latency_max_ms", ValueKind.Number), ("network_error_count", ValueKind.Number),
            ("timeout_count", ValueKind.Number), ("in_flight", ValueKind.Number)),
        [DesktopAudioHealthContract.EventName] = CreateSchema(("audio_mode", ValueKind.String), ("metric_name", ValueKind.String),
            ("metric_value", ValueKind.Number)),
        ["desktop.crash.reported"] = CreateSchema(("subsystem", ValueKind.String), ("severity", ValueKind.String),
            ("crash_kind", ValueKind.String), ("exception_type", ValueKind.String), ("has_native_dump", ValueKind.Boolean),
            ("is_recovery_mode", ValueKind.Boolean)),
        ["desktop.agent.health"] = CreateSchema(("agent_kind", ValueKind.String), ("metric_name", ValueKind.String),
            ("metric_value", ValueKind.Number), ("exit_code", ValueKind.Number))
    };
    /// <summary>
    /// Analytics schemas are built with CreateRequiredSchema; the first argument lists required
    /// event-specific keys, and common required keys are added from the contract.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, EventSchema> AnalyticsEventSchemas = new Dictionary<string, EventSchema>(StringComparer.Ordinal)
    {
        ["screen.viewed"] = CreateRequiredSchema(["screen_view_id", "screen_name", "navigation_source"],
            ("screen_view_id", ValueKind.String),
            ("screen_name", ValueKind.String),
            ("previous_screen", ValueKind.String),
            ("navigation_source", ValueKind.String),
            ("authoring_mode", ValueKind.String),
            ("wizard_flow_id", ValueKind.String),
            ("edit_session_id", ValueKind.String),
            ("duration_ms", ValueKind.Number),
            ("duration_bucket", ValueKind.String)),
        ["character.creation.started"] = CreateRequiredSchema(["wizard_flow_id", "creation_route", "is_first_character"],
            ("wizard_flow_id", ValueKind.String),
            ("creation_route", ValueKind.String),
            ("is_first_character", ValueKind.Boolean)),
        ["character.creation.generation.completed"] = CreateRequiredSchema(
            ["wizard_flow_id", "creation_route", "result", "duration_ms", "duration_bucket"],
            ("wizard_flow_id", ValueKind.String),
            ("creation_route", ValueKind.String),
            ("result", ValueKind.String),
            ("duration_ms", ValueKind.Number),
            ("duration_bucket", ValueKind.String)),
        ["character.creation.save.completed"] = CreateRequiredSchema(
            ["wizard_flow_id", "creation_route", "result"],
            ("wizard_flow_id", ValueKind.String),
            ("creation_route", ValueKind.String),
            ("result", ValueKind.String)),
        ["character.creation.canceled"] = CreateRequiredSchema(
            ["wizard_flow_id", "creation_route", "last_screen", "reason"],
            ("wizard_flow_id", ValueKind.String),
            ("creation_route", ValueKind.String),
            ("last_screen", ValueKind.String),
            ("reason", ValueKind.String)),
        ["character.creation.exit.selected"] = CreateRequiredSchema(
            ["wizard_flow_id", "destination"],
            ("wizard_flow_id", ValueKind.String),
            ("destination", ValueKind.String)),
        ["character.creation.official_vrm_coach"] = CreateRequiredSchema(["wizard_flow_id", "action"],
            ("wizard_flow_id", ValueKind.String), ("action", ValueKind.String)),
        ["character.edit.started"] = CreateRequiredSchema(["edit_session_id"],
            ("edit_session_id", ValueKind.String)),
        ["character.edit.save.completed"] = CreateRequiredSchema(["edit_session_id", "result"],
            ("edit_session_id", ValueKind.String), ("result", ValueKind.String)),
        ["character.edit.ended"] = CreateRequiredSchema(["edit_session_id", "result", "had_unsaved_changes", "duration_ms", "duration_bucket"],
            ("edit_session_id", ValueKind.String), ("result", ValueKind.String), ("had_unsaved_changes", ValueKind.Boolean),
            ("duration_ms", ValueKind.Number), ("duration_bucket", ValueKind.String)),
        ["character.delete.completed"] = CreateRequiredSchema(["result"],
            ("result", ValueKind.String)),
        ["character.display.started"] = CreateRequiredSchema(["display_session_id", "start_reason"],
            ("display_session_id", ValueKind.String), ("start_reason", ValueKind.String)),
        ["character.display.stopped"] = CreateRequiredSchema(["display_session_id", "stop_reason", "duration_ms", "duration_bucket", "duration_known"],
            ("display_session_id", ValueKind.String), ("stop_reason", ValueKind.String), ("duration_ms", ValueKind.Number),
            ("duration_bucket", ValueKind.String), ("duration_known", ValueKind.Boolean))
    };

    /// <summary>
    /// Validates a diagnostics batch without product-dimension or cross-property rules.
    /// </summary>
    public static bool IsAllowed(DesktopDiagnosticsBatchRequest request, out DesktopTelemetryPayloadValidationFailure failure)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The lambda lifts each diagnostics item into EventInput; the generic checker never sees
        // the original item type.
        return IsAllowed(request.SchemaVersion, request.BatchId, request.Events, DiagnosticEventSchemas,
            validateProductDimensions: false,
            (item) => new EventInput(item.EventId, item.Name, item.OccurredAt, item.Properties), out failure);
    }

    /// <summary>
    /// Validates an analytics batch, enabling per-value dimension checks and cross-property rules
    /// on top of the shared checks.
    /// </summary>
    public static bool IsAllowed(DesktopAnalyticsEventsRequest request,
        out DesktopTelemetryPayloadValidationFailure failure)
    {
        ArgumentNullException.ThrowIfNull(request);
        return IsAllowed(request.SchemaVersion, request.BatchId, request.Events, AnalyticsEventSchemas,
            validateProductDimensions: true,
            (item) => new EventInput(item.EventId, item.Name, item.OccurredAt, item.Properties), out failure);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a batch with both a duplicate ID
    /// and a bad property reports DuplicateEventId. The failure is always assigned before
    /// returning, with None only on success.
    /// </summary>
    private static bool IsAllowed<TEvent>(int schemaVersion, Guid batchId, IReadOnlyList<TEvent> events,
        IReadOnlyDictionary<string, EventSchema> schemas, bool validateProductDimensions,
        Func<TEvent, EventInput> toEvent, out DesktopTelemetryPayloadValidationFailure failure)
    {
        if (schemaVersion != CurrentSchemaVersion) { failure = DesktopTelemetryPayloadValidationFailure.UnsupportedSchemaVersion; return false; }
        if (batchId == Guid.Empty) { failure = DesktopTelemetryPayloadValidationFailure.MissingBatchId; return false; }
        // Null, empty and oversized event lists all report the same InvalidEventCount code.
        if (events is null || events.Count > MaximumEvents || events.Count == 0) { failure = DesktopTelemetryPayloadValidationFailure.InvalidEventCount; return false; }
        // Tracks IDs across the whole batch, so a repeated event ID anywhere in the batch fails
        // even if the two events differ otherwise.
        var eventIds = new HashSet<Guid>();
        foreach (var item in events)
        {
            // A null item is reported as UnsupportedEventName rather than having its own code.
            if (item is null) { failure = DesktopTelemetryPayloadValidationFailure.UnsupportedEventName; return false; }
            var mapped = toEvent(item);
            if (mapped.EventId == Guid.Empty) { failure = DesktopTelemetryPayloadValidationFailure.MissingEventId; return false; }
            if (!eventIds.Add(mapped.EventId)) { failure = DesktopTelemetryPayloadValidationFailure.DuplicateEventId; return false; }
            // The lookup is ordinal and case-sensitive, so "Screen.Viewed" is not recognised.
            if (string.IsNullOrWhiteSpace(mapped.Name) || !schemas.TryGetValue(mapped.Name, out var schema))
            { failure = DesktopTelemetryPayloadValidationFailure.UnsupportedEventName; return false; }
            // An unset timestamp, the default DateTimeOffset, counts as missing.
            if (mapped.OccurredAt == default) { failure = DesktopTelemetryPayloadValidationFailure.MissingOccurrenceTime; return false; }
            // A null property map shares the TooManyProperties code with an over-limit map.
            if (mapped.Properties is null || mapped.Properties.Count > MaximumProperties)
            { failure = DesktopTelemetryPayloadValidationFailure.TooManyProperties; return false; }
            // Missing required keys are checked before individual values, so an event lacking a
            // required key reports InvalidPropertyValue even if other keys are also unknown.
            foreach (var required in schema.RequiredProperties)
                if (!mapped.Properties.ContainsKey(required))
                { failure = DesktopTelemetryPayloadValidationFailure.InvalidPropertyValue; return false; }
            foreach (var property in mapped.Properties)
            {
                if (string.IsNullOrWhiteSpace(property.Key) || !schema.Properties.TryGetValue(property.Key, out var kind))
                { failure = DesktopTelemetryPayloadValidationFailure.UnsupportedProperty; return false; }
                // The kind check must precede the later steps: they call GetString or GetDouble,
                // which require the element to be of the matching JSON kind.
                if (!MatchesKind(property.Value, kind))
                { failure = DesktopTelemetryPayloadValidationFailure.InvalidPropertyValue; return false; }
                // The null-forgiving operator holds because MatchesKind has just confirmed a JSON
                // string.
                if (kind == ValueKind.String && !IsSafeToken(property.Value.GetString()!))
                { failure = DesktopTelemetryPayloadValidationFailure.UnsafeStringValue; return false; }
                // Only analytics batches consult the contract's per-event allowed values; a
                // safe-looking token can still fail here.
                if (validateProductDimensions && kind == ValueKind.String &&
                    !DesktopProductAnalyticsContract.IsAllowedPropertyValue(mapped.Name, property.Key, property.Value.GetString()!))
                { failure = DesktopTelemetryPayloadValidationFailure.UnsafeStringValue; return false; }
                // Unlike the dimension check, the UUID check is not gated by
                // validateProductDimensions, so it applies to diagnostics batches too.
                if (kind == ValueKind.String && DesktopProductAnalyticsContract.IsUuidPropertyName(property.Key) &&
                    !DesktopProductAnalyticsContract.IsValidUuid(property.Value.GetString()))
                { failure = DesktopTelemetryPayloadValidationFailure.InvalidPropertyValue; return false; }
                // duration_ms is range-checked by the contract for every batch kind; GetDouble is
                // safe because MatchesKind already required a finite double.
                if (kind == ValueKind.Number && string.Equals(property.Key, "duration_ms", StringComparison.Ordinal) &&
                    !DesktopProductAnalyticsContract.IsAllowedDurationMilliseconds(property.Value.GetDouble()))
                { failure = DesktopTelemetryPayloadValidationFailure.InvalidPropertyValue; return false; }
            }
            // Cross-property rules run only after every individual property has passed, so they
            // can read values without rechecking types.
            if (validateProductDimensions && !HasValidCrossPropertyRules(mapped.Name, mapped.Properties))
            { failure = DesktopTelemetryPayloadValidationFailure.InvalidPropertyValue; return false; }
        }
        failure = DesktopTelemetryPayloadValidationFailure.None;
        return true;
    }

    /// <summary>
    /// Number requires both a JSON number and a finite double, so values that don't yield a finite
    /// double are rejected. Booleans accept JSON true or false but not strings such as "true".
    /// </summary>
    private static bool MatchesKind(JsonElement value, ValueKind expectedKind) => expectedKind switch
    {
        ValueKind.String => value.ValueKind == JsonValueKind.String,
        ValueKind.Number => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number),
        ValueKind.Boolean => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        _ => false
    };

    /// <summary>
    /// Accepts non-blank strings of at most 128 characters built only from ASCII letters, digits
    /// and . _ : + -. For example, "ios_17.2" passes, but "a b" fails on the space.
    /// </summary>
    private static bool IsSafeToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumStringLength) return false;
        foreach (var character in value)
            if (!char.IsAsciiLetterOrDigit(character) && character is not '.' and not '_' and not ':' and not '+' and not '-') return false;
        return true;
    }

    /// <summary>
    /// Reads run_id, session_id and, conditionally, screen_name and duration_known by direct
    /// indexing, so these keys must already be present when this runs.
    /// </summary>
    private static bool HasValidCrossPropertyRules(string eventName,
        IReadOnlyDictionary<string, JsonElement> properties)
    {
        // run_id and session_id must be identical strings under ordinal comparison.
        if (!string.Equals(properties["run_id"].GetString(), properties["session_id"].GetString(),
            StringComparison.Ordinal)) return false;
        var hasDuration = properties.TryGetValue("duration_ms", out var duration);
        var hasBucket = properties.TryGetValue("duration_bucket", out var bucket);
        // duration_ms and duration_bucket must appear together or not at all; either one alone
        // fails.
        if (hasDuration != hasBucket) return false;
        if (hasDuration && !DesktopProductAnalyticsContract.IsDurationBucketConsistent(
            eventName, duration.GetDouble(), bucket.GetString())) return false;
        if (string.Equals(eventName, "screen.viewed", StringComparison.Ordinal))
        {
            var screenName = properties["screen_name"].GetString()!;
            var hasMode = properties.TryGetValue("authoring_mode", out var authoringMode);
            var hasFlow = properties.ContainsKey("wizard_flow_id");
            var hasEdit = properties.ContainsKey("edit_session_id");
            // Authoring screens must carry authoring_mode and non-authoring screens must not.
            if (DesktopProductAnalyticsContract.IsAuthoringScreenName(screenName) != hasMode) return false;
            if (hasMode)
            {
                var mode = authoringMode.GetString();
                if (!DesktopProductAnalyticsContract.IsScreenCompatibleWithAuthoringMode(screenName, mode))
                    return false;
                // In create mode, wizard_flow_id is required and edit_session_id is forbidden; in
                // edit mode it is the reverse.
                if (string.Equals(mode, "create", StringComparison.Ordinal) && (!hasFlow || hasEdit)) return false;
                if (string.Equals(mode, "edit", StringComparison.Ordinal) && (!hasEdit || hasFlow)) return false;
                // Any mode other than create or edit fails here, even if the compatibility check
                // above accepted it.
                if (!string.Equals(mode, "create", StringComparison.Ordinal) &&
                    !string.Equals(mode, "edit", StringComparison.Ordinal)) return false;
            }
            else if (hasFlow || hasEdit) return false;
            var hasPreviousScreen = properties.ContainsKey("previous_screen");
            // For screen.viewed, previous_screen, duration_ms and duration_bucket must all be
            // present or all be absent.
            if (hasPreviousScreen != hasDuration || hasPreviousScreen != hasBucket) return false;
        }
        // When duration_known is false, the stop event must report duration_ms of exactly 0 and
        // bucket "lt_1m"; for example, 0 with "1m_5m" fails.
        if (string.Equals(eventName, "character.display.stopped", StringComparison.Ordinal) &&
            properties["duration_known"].ValueKind == JsonValueKind.False &&
            (properties["duration_ms"].GetDouble() != 0 ||
             !string.Equals(properties["duration_bucket"].GetString(), "lt_1m", StringComparison.Ordinal)))
            return false;
        return true;
    }

    /// <summary>
    /// Starts from a fresh copy of CommonProperties so schemas never share one dictionary; an
    /// event-specific name equal to a common one overwrites its kind.
    /// </summary>
    private static EventSchema CreateSchema(params (string Name, ValueKind Kind)[] eventProperties)
    {
        var properties = new Dictionary<string, ValueKind>(CommonProperties, StringComparer.Ordinal);
        foreach (var property in eventProperties) properties[property.Name] = property.Kind;
        return new EventSchema(properties, new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// Reuses CreateSchema's property map, then replaces its empty required set with the contract's
    /// common required names plus this event's listed keys.
    /// </summary>
    private static EventSchema CreateRequiredSchema(IReadOnlyCollection<string> requiredEventProperties,
        params (string Name, ValueKind Kind)[] eventProperties)
    {
        var schema = CreateSchema(eventProperties);
        var required = new HashSet<string>(DesktopProductAnalyticsContract.RequiredCommonPropertyNames,
            StringComparer.Ordinal);
        foreach (var property in requiredEventProperties) required.Add(property);
        return new EventSchema(schema.Properties, required);
    }
}
