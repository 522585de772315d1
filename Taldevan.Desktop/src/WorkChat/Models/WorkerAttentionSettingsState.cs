/*
 * Holds five notification and visibility preferences as an immutable record. Default turns all of
 * them on, and Normalize returns the same instance unchanged.
 */
namespace Taldevan.Desktop.Features.WorkChat.Models;

public sealed record WorkerAttentionSettingsState(
    bool NotifyOnApprovalWait,
    bool NotifyOnWorkCompleted,
    bool PlayNotificationSound,
    bool ShowOsNotification,
    bool KeepWorkChatVisibleWhenInactive)
{
    public static WorkerAttentionSettingsState Default { get; } = new(
        NotifyOnApprovalWait: true,
        NotifyOnWorkCompleted: true,
        PlayNotificationSound: true,
        ShowOsNotification: true,
        KeepWorkChatVisibleWhenInactive: true);

    public WorkerAttentionSettingsState Normalize() => this;
}
