using Avalonia.Controls.Notifications;

namespace Taldevan.Desktop.Features.Shell.Ports;

public interface IUserNotificationService
{
    void SetStatus(string message);

    /// <summary>
    /// The one-argument overload takes no notification type and leaves that choice to the
    /// implementation.
    /// </summary>
    void SetStatus(string message, NotificationType type);

    void RequestUserAlert(UserAlertView alert);
}
