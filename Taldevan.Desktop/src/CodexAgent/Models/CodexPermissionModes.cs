namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// The stored form of a Codex permission mode: "standard" or "full-access".
/// </summary>
public static class CodexPermissionModes
{
    /// <summary>
    /// Only "full-access" (trimmed, any casing) keeps full access; null, blank or unknown values
    /// become "standard".
    /// </summary>
    public static string Normalize(string? value)
        => string.Equals(value?.Trim(), CodexPermissionModeValues.FullAccess, StringComparison.OrdinalIgnoreCase)
            ? CodexPermissionModeValues.FullAccess
            : CodexPermissionModeValues.Standard;
}
