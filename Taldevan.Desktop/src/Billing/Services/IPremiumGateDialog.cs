using Taldevan.Desktop.Features.Billing.Models;

namespace Taldevan.Desktop.Features.Billing.Services;

public interface IPremiumGateDialog
{
    Task ShowAsync(PremiumFeature feature, string? contextName);
}
