using System.Net;

namespace Taldevan.Desktop.Features.Diagnostics.Models;

/// <summary>
/// Whether a synchronous delivery attempt should be retried.
/// </summary>
public enum DesktopTelemetryDeliveryDisposition
{
    /// <summary>
    /// The service accepted the NDJSON body.
    /// </summary>
    Accepted,

    /// <summary>
    /// A locally evictable payload was too large to attempt.
    /// </summary>
    PayloadTooLarge,

    /// <summary>
    /// Network, timeout, local authentication, 429, or 5xx failure; retry later.
    /// </summary>
    RetryLater,

    /// <summary>
    /// Non-429 4xx or unexpected response; retry rather than discard the diagnostic batch.
    /// </summary>
    UnexpectedFailure
}

/// <param name="StatusCode">Present when an HTTP response was received.</param>
/// <param name="RetryAfter">Present when the service supplied a delta-seconds Retry-After header.</param>
/// <param name="ErrorCode">Typed local failure category recorded persistently; no exception text, response body, URL, token, or repository path is included.</param>
public sealed record DesktopTelemetryDeliveryResult(
    DesktopTelemetryDeliveryDisposition Disposition,
    HttpStatusCode? StatusCode = null,
    TimeSpan? RetryAfter = null,
    string? ErrorCode = null)
{
    /// <summary>
    /// Successful delivery result.
    /// </summary>
    public static DesktopTelemetryDeliveryResult Accepted { get; } = new(DesktopTelemetryDeliveryDisposition.Accepted);
}
