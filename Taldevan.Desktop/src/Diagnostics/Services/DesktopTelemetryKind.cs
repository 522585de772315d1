namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Analytics needs product-analytics consent; Crash and Diagnostics need basic-diagnostics consent.
/// </summary>
internal enum DesktopTelemetryKind
{
    Crash,
    Analytics,
    Diagnostics
}
