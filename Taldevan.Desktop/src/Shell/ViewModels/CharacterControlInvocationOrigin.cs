namespace Taldevan.Desktop.Features.Shell.ViewModels;

/// <summary>
/// Default is the zero value, so a null origin read with GetValueOrDefault becomes Default.
/// </summary>
public enum CharacterControlInvocationOrigin
{
    Default,
    RecoverySurface
}
