using Taldevan.Desktop.Features.Billing.Models;

namespace Taldevan.Desktop.Features.Billing.Services;

public interface IPremiumGate
{
    /// <summary>
    /// True only when the backend has granted premium; otherwise the premium prompt is shown and
    /// false is returned.
    /// </summary>
    Task<bool> EnsurePremiumAsync(PremiumFeature feature, string? contextName, CancellationToken cancellationToken);
}
