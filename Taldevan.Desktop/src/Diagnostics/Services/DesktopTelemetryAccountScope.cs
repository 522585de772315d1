using System.Security.Cryptography;
using System.Text;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// The account a piece of telemetry belongs to, as a one-way hash of the sign-in subject, so the
/// raw account id is never stored with it.
/// </summary>
internal static class DesktopTelemetryAccountScope
{
    internal static string Create(string cognitoSub)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cognitoSub);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("daldalix-account:" + cognitoSub));
        return Convert.ToHexStringLower(hash);
    }
}
