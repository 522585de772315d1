namespace Taldevan.Desktop.Features.Diagnostics.Analytics;

/// <summary>
/// Each value needs a case in the coordinator's ToToken, or processing a pass throws.
/// </summary>
internal enum DesktopScreenNavigationSource
{
    Startup,
    AuthState,
    ShellNavigation,
    SettingsNavigation,
    WizardNavigation,
    EditorNavigation,
    AuthoringState,
    IndependentWindow
}
