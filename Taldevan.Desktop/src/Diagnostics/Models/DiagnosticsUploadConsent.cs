namespace Taldevan.Desktop.Features.Diagnostics.Models;

/// <summary>
/// Granted is the only member, so the default value is also Granted.
/// </summary>
public enum DiagnosticsUploadConsent
{
    Granted
}
