/*
 * A do-nothing IDesktopAudioDeviceChangeMonitor shared as one instance. Handlers added to
 * DevicesChanged are discarded, so the event never fires, and Dispose does nothing.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed class NoopDesktopAudioDeviceChangeMonitor : IDesktopAudioDeviceChangeMonitor
{
    internal static NoopDesktopAudioDeviceChangeMonitor Instance { get; } = new();

    private NoopDesktopAudioDeviceChangeMonitor()
    {
    }

    public event Action? DevicesChanged
    {
        add
        {
        }
        remove
        {
        }
    }

    public void Dispose()
    {
    }
}
