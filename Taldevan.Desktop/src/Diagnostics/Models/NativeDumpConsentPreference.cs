namespace Taldevan.Desktop.Features.Diagnostics.Models;

/// <summary>
/// Disabled is the zero value, so an unset preference reads as disabled.
/// </summary>
public enum NativeDumpConsentPreference
{
    Disabled,
    AskEveryTime
}
