namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// The native steps of the Windows device monitor: create the device enumerator, register and
/// unregister the notification client, and release the enumerator.
/// </summary>
internal interface IWindowsDesktopAudioDeviceNotificationPort
{
    object CreateEnumerator();

    void RegisterEndpointNotificationCallback(
        object enumerator,
        IWindowsAudioEndpointNotificationClient notificationClient);

    void UnregisterEndpointNotificationCallback(
        object enumerator,
        IWindowsAudioEndpointNotificationClient notificationClient);

    void FinalRelease(object enumerator);
}
