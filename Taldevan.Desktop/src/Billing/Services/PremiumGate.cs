/*
 * Decides whether a premium feature may run. It first checks the stored premium flag, and only if
 * that is false does it refresh the store once and check again. If the user is still not premium,
 * it awaits the dialog for the feature and returns false. This way a stale cached state does not
 * block a user who has just become premium.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Billing.Models;
using Taldevan.Desktop.Features.Billing.Services;

namespace Taldevan.Desktop.Features.Billing.Services;

public sealed class PremiumGate : IPremiumGate
{
    private readonly EntitlementsStore _entitlements;
    private readonly IPremiumGateDialog _dialog;

    public PremiumGate(EntitlementsStore entitlements, IPremiumGateDialog dialog)
    {
        _entitlements = entitlements;
        _dialog = dialog;
    }

    public async Task<bool> EnsurePremiumAsync(PremiumFeature feature, CancellationToken cancellationToken)
    {
        // This overload passes a null context name to the full version.
        return await EnsurePremiumAsync(feature, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> EnsurePremiumAsync(
        PremiumFeature feature,
        string? contextName,
        CancellationToken cancellationToken)
    {
        // A cancelled call throws here, before any refresh or dialog starts.
        cancellationToken.ThrowIfCancellationRequested();
        if (_entitlements.IsPremium)
        {
            return true;
        }

        // The refresh happens only on the non-premium path, so premium users never wait on it.
        await _entitlements.RefreshAsync(cancellationToken).ConfigureAwait(false);
        if (_entitlements.IsPremium)
        {
            return true;
        }

        // The dialog is awaited without the cancellation token. The method returns false only
        // after the dialog finishes.
        await _dialog.ShowAsync(feature, contextName).ConfigureAwait(false);
        return false;
    }
}
