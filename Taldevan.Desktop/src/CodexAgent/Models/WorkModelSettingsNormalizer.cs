namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Normalizes model settings. Empty selections are filled from a caller-provided
/// fallback; other values are trimmed.
/// </summary>
internal static class WorkModelSettingsNormalizer
{
    public static WorkModelSettings Normalize(
        WorkModelSettings? settings,
        WorkModelSettings fallback)
    {
        // A missing settings object returns the fallback instance unchanged.
        if (settings is null)
        {
            return fallback;
        }

        return new WorkModelSettings(
            NormalizeValue(settings.Model, fallback.Model),
            NormalizeValue(settings.Effort, fallback.Effort),
            NormalizeValue(settings.ServiceTier, fallback.ServiceTier));
    }

    /// <summary>
    /// Null, empty and whitespace-only values all fall back, so "  gpt  " becomes "gpt" but "   "
    /// takes the fallback; the fallback itself is returned untrimmed.
    /// </summary>
    private static string NormalizeValue(string? value, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return fallback;
    }
}
