using System.Diagnostics;

namespace Taldevan.Desktop.Features.Auth.Services;

/// <summary>
/// Opens a URL in the user's default browser. Only http and https addresses are opened.
/// </summary>
public sealed class SystemBrowserLauncher : ISystemBrowserLauncher
{
    public void Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Only http and https URLs can be opened.", nameof(uri));
        }

        // UseShellExecute hands the URL to the OS, which opens the default browser.
        using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
