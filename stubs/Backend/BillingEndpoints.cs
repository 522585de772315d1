// Stand-in backend: billing (Billing/Services/DesktopBillingClient.cs). It takes no payment: every
// account is unpaid and its checkout mode is "unavailable", so the program opens the pricing page
// instead of a checkout. Only a test's own call on api/test/billing/paid, a path the program never
// calls, marks the signed-in account paid.
namespace Taldevan.Stubs.Backend;

public static class BillingEndpoints
{
    public static void MapBillingEndpoints(this WebApplication app)
    {
        app.MapGet("api/billing/plan", (StubStore store) => Results.Ok(CurrentPlan(store)));

        app.MapGet("api/billing/subscription", (HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (sessions.UserOf(context) is not { } userId)
            {
                return Results.Unauthorized();
            }

            var paidAt = store.Read<DateTimeOffset?>($"billing/{userId}.json", () => null);
            return Results.Ok(paidAt is { } at
                ? new BillingSubscription("active", true, CurrentPlan(store).PlanCode, at.AddMonths(1), false, false, "unavailable")
                : new BillingSubscription("none", false, null, null, false, false, "unavailable"));
        });

        app.MapPost("api/billing/checkout-session", (HttpContext context, StubSessions sessions) =>
            sessions.UserOf(context) is null
                ? Results.Unauthorized()
                : Results.Conflict(new { error = "checkout_unavailable" }));

        app.MapPost("api/test/billing/paid", (HttpContext context, StubStore store, StubSessions sessions) =>
        {
            if (sessions.UserOf(context) is not { } userId)
            {
                return Results.Unauthorized();
            }

            store.Write<DateTimeOffset?>($"billing/{userId}.json", DateTimeOffset.UtcNow);
            return Results.NoContent();
        });
    }

    public static BillingPlan CurrentPlan(StubStore store)
        => store.Read("billing-plan.json", () => new BillingPlan("premium", "プレミアム", 980, "JPY", true, 0, 0));
}

public sealed record BillingPlan(
    string PlanCode,
    string DisplayName,
    long MonthlyAmount,
    string Currency,
    bool TaxIncluded,
    long MonthlyCoinGrant,
    int InviteTrialDays);

public sealed record BillingSubscription(
    string? Status,
    bool IsActive,
    string? PriceId,
    DateTimeOffset? CurrentPeriodEnd,
    bool CancelAtPeriodEnd,
    bool CanManageBilling,
    string? CheckoutMode);
