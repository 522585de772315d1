/*
 * Holds the diagnostics consent choices: consent for basic diagnostics upload, a product analytics
 * flag and a native dump preference. Default grants both and asks every time about dumps.
 * Normalize replaces enum values that are not defined members.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Diagnostics.Models;

public sealed record DiagnosticsConsentSettingsState(
    DiagnosticsUploadConsent BasicDiagnostics,
    bool ProductAnalyticsEnabled,
    NativeDumpConsentPreference NativeDumpPreference)
{
    public static DiagnosticsConsentSettingsState Default { get; } =
        new(
            DiagnosticsUploadConsent.Granted,
            ProductAnalyticsEnabled: true,
            NativeDumpConsentPreference.AskEveryTime);

    /// <summary>
    /// The derived flags are left out of JSON, so only the three constructor values are stored.
    /// </summary>
    [JsonIgnore]
    public bool AllowsBasicDiagnostics => BasicDiagnostics == DiagnosticsUploadConsent.Granted;

    [JsonIgnore]
    public bool AllowsProductAnalytics => ProductAnalyticsEnabled;

    public DiagnosticsConsentSettingsState Normalize()
    {
        var basicDiagnostics = Enum.IsDefined(BasicDiagnostics)
            ? BasicDiagnostics
            : Default.BasicDiagnostics;
        // An undefined preference becomes the enum's zero value rather than the preference set in
        // Default.
        var nativeDumpPreference = Enum.IsDefined(NativeDumpPreference)
            ? NativeDumpPreference
            : default;
        return this with
        {
            BasicDiagnostics = basicDiagnostics,
            NativeDumpPreference = nativeDumpPreference,
        };
    }
}
