/*
 * Holds immutable billing records for a subscription, a plan, an identity with a token, a checkout
 * session and a cached entitlement state. They carry values only and contain no logic.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Billing.Models;

public sealed record DesktopBillingSubscription(
    string? Status,
    bool IsActive,
    string? PriceId,
    DateTimeOffset? CurrentPeriodEnd,
    bool CancelAtPeriodEnd,
    bool CanManageBilling,
    string? CheckoutMode);

public sealed record DesktopBillingPlan(
    string PlanCode,
    string DisplayName,
    long MonthlyAmount,
    string Currency,
    bool TaxIncluded,
    long MonthlyCoinGrant,
    int InviteTrialDays);

public sealed record DesktopBillingIdentity(Guid UserId, string AccessToken);

public sealed record DesktopBillingCheckoutSession(string? Url);

/// <summary>
/// RetrievedAt is always set, while CurrentPeriodEnd may be null, so this state can record a fetch
/// even when no period end is known.
/// </summary>
public sealed record EntitlementsCacheState(
    Guid UserId,
    bool IsActive,
    DateTimeOffset? CurrentPeriodEnd,
    DateTimeOffset RetrievedAt);
