/*
 * Sends crash reports, analytics events and diagnostics batches to the backend, each call taking
 * the caller's access token and reporting its outcome as a DesktopTelemetryDeliveryResult.
 */
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal interface IDesktopObservabilityClient
{
    /// <summary>
    /// The three methods share one shape, differing only in request type.
    /// </summary>
    Task<DesktopTelemetryDeliveryResult> SendCrashAsync(
        string accessToken,
        DesktopCrashReportV2Request request,
        CancellationToken cancellationToken);

    Task<DesktopTelemetryDeliveryResult> SendAnalyticsAsync(
        string accessToken,
        DesktopAnalyticsEventsRequest request,
        CancellationToken cancellationToken);

    Task<DesktopTelemetryDeliveryResult> SendDiagnosticsAsync(
        string accessToken,
        DesktopDiagnosticsBatchRequest request,
        CancellationToken cancellationToken);
}
