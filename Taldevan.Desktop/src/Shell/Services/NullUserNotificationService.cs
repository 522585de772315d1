/*
 * A notification sink whose members all do nothing; the shared Instance lets the premium-gate
 * dialog fallback run without any visible notification surface.
 */
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Shell.Ports;

namespace Taldevan.Desktop.Features.Shell.Services;

internal sealed class NullUserNotificationService : IUserNotificationService
{
    public static readonly NullUserNotificationService Instance = new();

    public NullUserNotificationService() { }

    public void SetStatus(string message) { }

    public void SetStatus(string message, NotificationType type) { }

    public void RequestUserAlert(UserAlertView alert) { }
}
