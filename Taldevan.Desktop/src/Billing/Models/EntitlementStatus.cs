/*
 * Four entitlement states; Inactive is declared first, so it is the zero default.
 */
namespace Taldevan.Desktop.Features.Billing.Models;

public enum EntitlementStatus
{
    Inactive,
    Pending,
    Active,
    Error
}
