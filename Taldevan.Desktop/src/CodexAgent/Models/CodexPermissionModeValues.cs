namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// These are the stored forms. Normalize compares against FullAccess ignoring case, and anything
/// else falls back to Standard.
/// </summary>
public static class CodexPermissionModeValues
{
    public const string Standard = "standard";
    public const string FullAccess = "full-access";
}
