/*
 * Holds four snake_case string constants naming checkout modes, matched as exact string values
 * rather than enum members.
 */
namespace Taldevan.Desktop.Features.Billing.Models;

public static class DesktopBillingCheckoutModes
{
    public const string StartNow = "start_now";
    public const string ScheduleAfterSpecial = "schedule_after_special";
    public const string Unavailable = "unavailable";
    public const string InviteRequired = "invite_required";
}
