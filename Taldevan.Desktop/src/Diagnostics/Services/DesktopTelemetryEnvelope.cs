/*
 * Record for one telemetry entry, holding its retry scheduling (attempt count, next attempt time)
 * and serialized payload; RunId and AccountScope default to an empty Guid and null.
 */
using System;
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Durable telemetry handed to or loaded from the outbox.
/// </summary>
internal sealed record DesktopTelemetryEnvelope(
    Guid EntryId,
    DesktopTelemetryKind Kind,
    Guid BatchId,
    DateTimeOffset CreatedAt,
    int AttemptCount,
    DateTimeOffset NextAttemptAt,
    string PayloadJson,
    Guid RunId = default,
    string? AccountScope = null)
{
    /// <summary>
    /// Excluded from JSON, so the disposition is not stored with the envelope.
    /// </summary>
    [JsonIgnore]
    public DesktopTelemetryPersistenceDisposition PersistenceDisposition { get; init; }

    /// <summary>
    /// True only for the Persisted disposition; also left out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsPersisted => PersistenceDisposition == DesktopTelemetryPersistenceDisposition.Persisted;
}
