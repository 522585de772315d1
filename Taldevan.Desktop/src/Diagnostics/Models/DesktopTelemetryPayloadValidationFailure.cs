namespace Taldevan.Desktop.Features.Diagnostics.Models;

/// <summary>
/// The single mechanical reason a telemetry batch was rejected; None when it was accepted.
/// </summary>
internal enum DesktopTelemetryPayloadValidationFailure
{
    None,
    UnsupportedSchemaVersion,
    MissingBatchId,
    InvalidEventCount,
    MissingEventId,
    DuplicateEventId,
    UnsupportedEventName,
    MissingOccurrenceTime,
    TooManyProperties,
    UnsupportedProperty,
    InvalidPropertyValue,
    UnsafeStringValue
}
