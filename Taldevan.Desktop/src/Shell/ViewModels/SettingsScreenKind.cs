namespace Taldevan.Desktop.Features.Shell.ViewModels;

/// <summary>
/// Top is the first member, so it is also the default value of this enum.
/// </summary>
public enum SettingsScreenKind
{
    Top,
    Vad,
    Update,
    Diagnostics
}
