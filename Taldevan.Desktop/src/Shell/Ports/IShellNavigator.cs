namespace Taldevan.Desktop.Features.Shell.Ports;

/// <summary>
/// Each navigation returns a task, which is the only signal that it has finished.
/// </summary>
public interface IShellNavigator
{
    Task ShowSettingsTopAsync();

    Task OpenUpdateSettingsAsync();

    Task NavigateHomeAsync();
}
